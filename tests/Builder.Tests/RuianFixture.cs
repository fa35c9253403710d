using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Test data: a small ČÚZK-style address archive (windows-1250, ';', one CSV per municipality;
/// Prague and Brno addresses, two without coordinates) and a run of the Builder on it with
/// Debian's PROJ. Plain C# that also compiles for net48, so other test projects can link it.
/// </summary>
public static class RuianFixture
{
    public const string Proj = "/usr/lib/x86_64-linux-gnu/libproj.so.25", ProjData = "/usr/share/proj";
    public const string Head = "Kód ADM;Kód obce;Název obce;Kód MOMC;Název MOMC;Kód obvodu Prahy;Název obvodu Prahy;Kód části obce;Název části obce;Kód ulice;Název ulice;Typ SO;Číslo domovní;Číslo orientační;Znak čísla orientačního;PSČ;Souřadnice Y;Souřadnice X;Platí Od";
    /// <summary>ADM 21710001 lies at 50.0909 N, 14.4005 E; 19180001 at 49.1951 N, 16.6068 E.</summary>
    public static readonly (string Name, string[] Lines)[] Members =
    {
        ("CSV/20261031_OB_554782_ADR.csv", new[] { Head,
            "21710001;554782;Praha;500119;Praha 1;19;Praha 1;490067;Hradčany;455211;Loretánské náměstí;č.p.;101;7;;11800;744228.68;1042431.78;2026-10-01",
            "21710002;554782;Praha;500119;Praha 1;19;Praha 1;490067;Hradčany;;;č.p.;57;;;11800;744188,68;1042403,62;2026-10-01",
            "21710003;554782;Praha;500119;Praha 1;19;Praha 1;490067;Hradčany;;;č.ev.;12;;;11800;;;2026-10-01" }),
        ("CSV/20261031_OB_582786_ADR.csv", new[] { Head,
            "19180001;582786;Brno;551082;Brno-střed;;;411981;Brno-město;2114;náměstí Svobody;č.p.;1;2;a;60200;598248.74;1160744.68;2026-10-01",
            "19180002;582786;Brno;551082;Brno-střed;;;411981;Brno-město;2114;náměstí Svobody;č.ev.;3;;;60200;;;2026-10-01" }),
        ("CSV/20261031_OB_563021_ADR.csv", new[] { Head,
            "5630001;563021;Kovářská;;;;;563021;Kovářská;;;č.p.;44;;;43186;833584.79;990719.45;2026-10-01" }),
    };
    public static string Zip(string path, params (string Name, string[] Lines)[] members)
    {
#if NET
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var (name, lines) in members)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.GetEncoding(1250)))
                    foreach (var line in lines) w.Write(line + "\r\n");
        return path;
    }
    /// <summary>Runs `dotnet BUILDER.dll ARGS`; gives the exit code and stdout + stderr.</summary>
    public static (int Code, string Output) Run(string builder, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet", string.Join(" ", new[] { builder }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync(); var output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }
    /// <summary>Builds DIR/ruian.zip from Members and DIR/out/RUIAN.sqlite from it with --fixture.</summary>
    public static string Build(string builder, string dir)
    {
        var (code, output) = Run(builder, Zip(Path.Combine(dir, "ruian.zip"), Members), Path.Combine(dir, "out"), Proj, ProjData, "--fixture");
        if (code != 0) throw new InvalidOperationException(output);
        return Path.Combine(dir, "out", "RUIAN.sqlite");
    }
}
