/*
 * Builds device exports for the tests. Scan and Session make rows in the column order of
 * DataContract.EvidenceColumns and InventoryColumns, and Gps overwrites a row's location columns
 * in place. Csv and Zip then turn the rows into the package that Workspace.Import reads. Every row
 * carries the per-run App id. Ruian builds a small address database once per test process, on
 * first use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SeldeVex.Evidence.Contracts;

namespace Parts.Tests.Data;

/// <summary>Makes a device export (ZIP of the two CSV files) as the Android app writes it.</summary>
static class Device
{
    /// <summary>
    /// Base timestamp in milliseconds. Tests place scans, sessions and fixes at small offsets from
    /// it.
    /// </summary>
    internal const long T0 = 1_760_000_000_000;
    /// <summary>A valid GTIN-14 ending in its check digit.</summary>
    internal static string Gtin(int n)
    {
        // Thirteen digits: the fixed prefix followed by n padded to six, so Gtin(3) starts as
        // "0859400000003" before its check digit is added.
        var body = "0859400" + n.ToString("D6");
        // Tries each candidate check digit in turn and returns the first one ValidGtin accepts. If
        // none is accepted, the helper throws.
        for (var d = 0; d <= 9; d++) if (Gs1Parser.ValidGtin(body + d)) return body + d;
        throw new InvalidOperationException();
    }
    /// <summary>
    /// Index 0 is a new record id, so two Scan calls never collide, while reusing one row array
    /// repeats the id. The yymmdd date feeds both the ISO column ("20yy-mm-dd") and the raw GS1
    /// text "01"+gtin+"11"+date+"21"+serial. Index 13 holds the location status, 20 the event code
    /// and 22 the session id.
    /// </summary>
    internal static object[] Scan(string gtin, string serial, long at, string code = "E01", string session = null, string date = "240115") =>
        [Guid.NewGuid().ToString(), gtin, serial, date, "20" + date[..2] + "-" + date[2..4] + "-" + date[4..], "01" + gtin + "11" + date + "21" + serial, null, at, "Europe/Prague", "7", "Jan", "Novák",
         App, "NO_PERMISSION", null, null, null, null, null, null, code, null, session];
    /// <summary>
    /// A null end gives an OPEN session and any end gives a FINISHED one. Index 8 starts the
    /// location columns that Gps can fill.
    /// </summary>
    internal static object[] Session(string id, long start, long? end) =>
        [id, "7", App, start, end, end is null ? "OPEN" : "FINISHED", 1L, null, "NO_PERMISSION", null, null, null, null, null, null];
    /// <summary>Gives a scan or session row (location columns from 13, or 8 for a session) an ACQUIRED GPS fix.</summary>
    internal static object[] Gps(object[] row, double lat, double lon, int at = 13)
    {
        // Seven values: status, latitude, longitude, accuracy 5.0, fix time T0, provider and a
        // final 1L. Starting at 13 they fill scan columns 13 to 19, just before the event code;
        // starting at 8 they fill the last seven session columns.
        object[] fix = ["ACQUIRED", lat, lon, 5.0, T0, "gps", 1L];
        // Mutates the caller's array, so a row built by Scan keeps its record id and gains the
        // fix.
        fix.CopyTo(row, at);
        return row;
    }
    /// <summary>A small RUIAN.sqlite from 002's Builder (RuianFixture), made once per run.</summary>
    internal static string Ruian => ruian.Value;
    /// <summary>
    /// Lazy gives one build per process even when several tests read Ruian.
    /// </summary>
    static readonly Lazy<string> ruian = new(() =>
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        // With --artifacts-path X: X/bin/Parts.Tests/debug → X/bin/Builder/debug; otherwise tests/Parts.Tests/bin/Debug/net48 → 002_part/bin/Debug/net10.0.
        var builder = new[] { Path.Combine(bin, "..", "..", "Builder", "debug", "Builder.dll"), Path.Combine(bin, "..", "..", "..", "..", "..", "002_part", "bin", "Debug", "net10.0", "Builder.dll") }.First(File.Exists);
        // Each process writes into its own fresh temp folder. If neither Builder.dll path exists,
        // First above has already thrown.
        var dir = Path.Combine(Path.GetTempPath(), "evidence-ruian-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return RuianFixture.Build(builder, dir);
    });
    /// <summary>
    /// Random per run. Every Scan and Session row uses it as the app instance id, and so does the
    /// task result in PlansTests.
    /// </summary>
    internal static readonly string App = Guid.NewGuid().ToString();
    /// <summary>
    /// The output starts with the UTF-8 BOM, then the header from columns, then one line per row.
    /// Fields go through DataContract.CsvField, are joined by ";" and end in "\r\n", which is the
    /// layout ZipCsvReader.ParseCsv checks. An empty rows array gives a header-only file.
    /// </summary>
    internal static byte[] Csv(System.Collections.Generic.IReadOnlyList<string> columns, object[][] rows) =>
        [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(string.Concat(new[] { columns.Select(c => (object)c).ToArray() }.Concat(rows).Select(r => string.Join(";", r.Select(DataContract.CsvField)) + "\r\n"))) ];
    internal static string Zip(string dir, object[][] scans, object[][] sessions = null, string member = "inventory_sessions.csv")
    {
        // The random name lets each call in a test write a new package into the same folder.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip");
        // The using block closes the archive before the path is returned, so Import sees a
        // complete ZIP.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // A null member drops the second entry, and any other name replaces
            // inventory_sessions.csv; ImportTests builds its rejected packages this way. Null
            // sessions still write the header.
            foreach (var (name, bytes) in new[] { ("evidence_records.csv", Csv(DataContract.EvidenceColumns, scans)), (member, Csv(DataContract.InventoryColumns, sessions ?? [])) }.Where(m => m.Item1 != null))
            { using var s = zip.CreateEntry(name).Open(); s.Write(bytes, 0, bytes.Length); }
        }
        return path;
    }
}
