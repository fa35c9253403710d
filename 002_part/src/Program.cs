/*
 * Builds a SQLite address database from a ZIP of CSV members. Read checks and parses each member,
 * and Projection converts the member's coordinate pairs to latitude and longitude in one batch.
 * Rows go into the address table and, when they have a point, into the spatial R-tree, all inside
 * one transaction. After the commit, integrity checks and row counts validate the database, and a
 * JSON report with hashes and accuracy is written beside it. Need conditions guard every stage.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static partial class Program
{
    /// <summary>
    /// Outside Windows, the SQLite that Sql imports as winsqlite3.dll is the system's libsqlite3.
    /// </summary>
    static Program() => NativeLibrary.SetDllImportResolver(typeof(Program).Assembly, (n, _, _) => n == "winsqlite3.dll" && !OperatingSystem.IsWindows() ? NativeLibrary.Load("libsqlite3.so.0") : 0);
    /// <summary>
    /// Without --fixture the archive must pass the national gates of the caller (6000 to 10000
    /// members, at least 2,000,000 addresses in 6000 municipalities); a fixture is a small archive
    /// for tests, and its database says so in its coverage.
    /// </summary>
    static void Build(string zip, string outDir, string projDll, string projData, bool fixture)
    {
        Need(!Directory.Exists(outDir) && !File.Exists(outDir), "Output directory exists");
        // This registration makes Encoding.GetEncoding(1250) in Read available on .NET, which does
        // not ship code-page encodings by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var source = Hash(zip);
        using var archive = ZipFile.OpenRead(zip);
        // The zero-length "CSV/" directory entry is dropped; any other entry must match the
        // anchored pattern, such as CSV/12345678_OB_123456_ADR.csv.
        var members = archive.Entries.Where(e => !(e.FullName == "CSV/" && e.Length == 0)).ToArray();
        Need(members.All(e => Regex.IsMatch(e.FullName, @"\ACSV/[0-9]{8}_OB_[0-9]{6}_ADR\.csv\z")), "Unexpected ZIP member");
        Need(fixture || members.Length is >= 6000 and <= 10000, "National ZIP gate");
        // Each position holds the Head index of one Fields name, or -1 where Array.IndexOf finds
        // no such name.
        var idx = Fields.Select(f => Array.IndexOf(Head, f)).ToArray();
        using var proj = new Projection(projDll, projData);
        Directory.CreateDirectory(outDir);
        var db = Path.Combine(outDir, "RUIAN.sqlite");
        long rows = 0, indexed = 0; long[] counts;
        using (var sql = new Sql(db))
        {
            sql.Exec("CREATE TABLE metadata(key TEXT PRIMARY KEY, value TEXT NOT NULL);" +
                "CREATE TABLE address(adm INTEGER PRIMARY KEY, municipality_code INTEGER NOT NULL, municipality TEXT NOT NULL, district TEXT, prague_district TEXT, part TEXT, street TEXT, building_type TEXT NOT NULL, house TEXT NOT NULL, orientation TEXT, orientation_suffix TEXT, postal TEXT, y REAL, x REAL, lat REAL, lon REAL, valid_from TEXT);" +
                "CREATE VIRTUAL TABLE spatial USING rtree(adm, min_lat, max_lat, min_lon, max_lon);BEGIN");
            // The 17 values are adm, the Fields values, Y, X, lat, lon and valid_from, so Fields
            // must name exactly 11 columns.
            using (var address = sql.Prepare("INSERT INTO address VALUES(?1,?2,?3,?4,?5,?6,?7,?8,?9,?10,?11,?12,?13,?14,?15,?16,?17)"))
            using (var spatial = sql.Prepare("INSERT INTO spatial VALUES(?1,?2,?2,?3,?3)"))
                for (int i = 0; i < members.Length; i++)
                {
                    var batch = Read(members[i], idx);
                    var points = batch.Where(r => r.Y != null).ToArray();
                    // Read lets Y and X be empty only together, so every row with Y also has X
                    // here.
                    var latLon = proj.Convert(points.Select(r => (r.Y!.Value, r.X!.Value)).ToArray());
                    int k = 0;
                    foreach (var r in batch)
                    {
                        (double Lat, double Lon)? p = r.Y == null ? null : latLon[k++];
                        // Empty CSV fields are stored as NULL rather than as empty text.
                        address.Insert([r.Adm, .. r.Fields.Select(f => f.Length == 0 ? null : f), r.Y, r.X, p?.Lat, p?.Lon, r.Valid]);
                        if (p != null) spatial.Insert(r.Adm, p.Value.Lat, p.Value.Lon);
                    }
                    rows += batch.Length; indexed += points.Length;
                    Console.WriteLine($"IMPORT CSV={i + 1}/{members.Length} {members[i].FullName} ROWS={rows} INDEXED={indexed}");
                }
            using (var meta = sql.Prepare("INSERT INTO metadata VALUES(?1,?2)"))
                foreach (var (k, v) in new (string, object)[] { ("schema", "1.0"), ("distribution_profile", "COMPACT_V1"), ("coverage", fixture ? "FIXTURE" : "CZ"), ("source_sha256", source), ("operation_accuracy_m", proj.MaxAccuracy) })
                    meta.Insert(k, JsonSerializer.Serialize(v));
            sql.Exec("COMMIT");
            Console.WriteLine("VALIDATION integrity_check, rtreecheck, counts");
            Need(sql.Scalar("PRAGMA integrity_check") == "ok" && sql.Scalar("SELECT rtreecheck('spatial')") == "ok", "Database integrity");
            counts = new[] { "SELECT count(*) FROM address", "SELECT count(*) FROM spatial", "SELECT count(*) FROM address WHERE lat IS NULL AND lon IS NULL", "SELECT count(DISTINCT municipality_code) FROM address" }.Select(s => long.Parse(sql.Scalar(s), CultureInfo.InvariantCulture)).ToArray();
        }
        // The rows without a point must equal the difference, so 1000 rows with 950 indexed must
        // leave exactly 50 with NULL lat and lon.
        Need(counts[0] == rows && counts[1] == indexed && counts[2] == rows - indexed, "Import counts");
        Need(fixture || counts[0] >= 2000000 && counts[3] >= 6000, "National count gate");
        // Once the connection is closed, no -wal, -shm or -journal file may remain, so the
        // database is a single file.
        Need(!new[] { "-wal", "-shm", "-journal" }.Any(s => File.Exists(db + s)), "SQLite sidecar left");
        var acc = proj.MaxAccuracy;
        // The margin is never below 5.0 m: an accuracy of 3.2 gives 5.0, and 7.5 gives 7.5.
        File.WriteAllText(Path.Combine(outDir, "BUILD-REPORT.json"), JsonSerializer.Serialize(new
        {
            status = "REPORT_READY_NOT_ACCEPTED", source_sha256 = source, database_sha256 = Hash(db), database_bytes = new FileInfo(db).Length,
            csv_members = members.Length, rows, indexed, missing_coordinates = counts[2], municipalities = counts[3],
            operation_accuracy_trace = proj.Operations, operation_accuracy_m = acc, effective_margin_m = Math.Max(5.0, acc)
        }));
    }
    /// <summary>
    /// One member: windows-1250, ';'-separated, its first line exactly Head. Y and X are both
    /// given or both empty.
    /// </summary>
    static Row[] Read(ZipArchiveEntry e, int[] idx)
    {
        using var r = new StreamReader(e.Open(), Encoding.GetEncoding(1250));
        Need(r.ReadLine()?.Split(';').SequenceEqual(Head) == true, "Unexpected CSV header: " + e.FullName);
        var res = new List<Row>();
        for (string? line; (line = r.ReadLine()) != null;)
        {
            var c = line.Split(';');
            long adm = 0;
            // NumberStyles.None rejects signs, spaces and separators, so adm must be plain digits
            // above 0. Columns 16 and 17, the Y and X values, must be both empty or both filled.
            Need(c.Length == Head.Length && long.TryParse(c[0], NumberStyles.None, CultureInfo.InvariantCulture, out adm) && adm > 0 && (c[16] == "") == (c[17] == ""), "Invalid CSV row: " + e.FullName);
            // Columns 16, 17 and 18 become Y, X and the validity text, and the idx columns become
            // Fields in Fields order.
            res.Add(new Row(adm, idx.Select(i => c[i]).ToArray(), c[16] == "" ? null : Number(c[16]), c[17] == "" ? null : Number(c[17]), c[18]));
        }
        return res.ToArray();
    }
}
