/*
 * Runs the Builder as a separate dotnet process on a small generated archive and checks what it
 * leaves behind. It queries the SQLite database the way its readers do and reads the JSON build
 * report. It also checks runs that must end with exit code 1 and a given message. Each test
 * instance works in its own temporary directory, which Dispose deletes along with everything built
 * in it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Xunit;

public class BuilderTests : IDisposable
{
    static readonly string Builder = Path.Combine(AppContext.BaseDirectory, "Builder.dll");
    readonly string dir = Directory.CreateTempSubdirectory("builder-").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    /// <summary>
    /// Returns each row as an object array of raw values: long, double, string or DBNull. Pooling
    /// is off, so no pooled connection keeps the file open when Dispose deletes the directory.
    /// </summary>
    static object[][] Rows(string db, string sql, params double[] args)
    {
        using var c = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False"); c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("?" + (i + 1), args[i]);
        using var r = cmd.ExecuteReader(); var rows = new List<object[]>();
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
        return rows.ToArray();
    }
    static void Refused(string message, params string[] args)
    {
        var (code, output) = RuianFixture.Run(Builder, args);
        Assert.Equal(1, code); Assert.Contains(message, output);
    }
    // The SELECT that RuianAddressSearch runs, before its WHERE clause.
    const string Search = "SELECT adm,municipality,part,street,building_type,house,orientation,orientation_suffix,postal,printf('%!.26g',lat),printf('%!.26g',lon),lat IS NULL OR lon IS NULL FROM address WHERE ";

    [Fact]
    public void BuildsFixtureDatabase()
    {
        var db = RuianFixture.Build(Builder, dir);
        // SQLite names its journal and WAL side files after the database with these suffixes, so
        // none of them may remain after the build.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(db)!, "RUIAN.sqlite-*"));
        Assert.Equal("ok", Rows(db, "PRAGMA integrity_check")[0][0]);
        Assert.Equal("ok", Rows(db, "SELECT rtreecheck('spatial')")[0][0]);
        // What RuianEngine reads: metadata, both tables' columns, then the box around a GPS point.
        var meta = Rows(db, "SELECT key,value FROM metadata").ToDictionary(r => (string)r[0], r => JsonSerializer.Deserialize<object>((string)r[1])!.ToString());
        // Each metadata value is stored as JSON text. Deserializing it to object yields a
        // JsonElement whose ToString gives the bare string.
        Assert.Equal(("1.0", "COMPACT_V1", "FIXTURE"), (meta["schema"], meta["distribution_profile"], meta["coverage"]));
        Assert.Equal("adm,municipality_code,municipality,district,prague_district,part,street,building_type,house,orientation,orientation_suffix,postal,y,x,lat,lon,valid_from", string.Join(",", Rows(db, "PRAGMA table_info(address)").Select(r => r[1])));
        Assert.Equal("adm,min_lat,max_lat,min_lon,max_lon", string.Join(",", Rows(db, "PRAGMA table_info(spatial)").Select(r => r[1])));
        // At about 110 km per degree of latitude, 100 m gives dLat ≈ 0.000909°. A degree of
        // longitude shrinks by the cosine of the latitude, which is about 0.642 at the box's
        // northern edge near 50.09°, giving dLon ≈ 0.00142°.
        double lat = 50.0909, lon = 14.4005, dLat = 100.0 / 110000, dLon = 100 / (110000 * Math.Cos((lat + dLat) * Math.PI / 180));
        // A box overlaps the query box when, on both axes, its minimum is at most the upper edge
        // and its maximum is at least the lower edge; ?1 to ?4 are the north, south, east and west
        // edges.
        var near = Rows(db, "SELECT a.adm,a.municipality,a.part,a.district,a.street,a.building_type,a.house,a.orientation,a.orientation_suffix,a.postal,a.lat,a.lon,a.valid_from FROM spatial s JOIN address a ON a.adm=s.adm WHERE s.min_lat<=?1 AND s.max_lat>=?2 AND s.min_lon<=?3 AND s.max_lon>=?4", lat + dLat, lat - dLat, lon + dLon, lon - dLon);
        // 21710003 has no coordinates, so only the other two Hradčany addresses fall inside the
        // box.
        Assert.Equal(new object[] { 21710001L, 21710002L }, near.Select(r => r[0]).Order());
        var castle = near.Single(r => (long)r[0] == 21710001);
        // The empty orientation suffix in the CSV comes back as NULL, not as an empty string.
        Assert.Equal(new object[] { "Praha", "Hradčany", "Praha 1", "Loretánské náměstí", "č.p.", "101", "7", DBNull.Value, "11800" }, castle[1..10]);
        Assert.InRange((double)castle[10], lat - 1e-5, lat + 1e-5); Assert.InRange((double)castle[11], lon - 1e-5, lon + 1e-5);
        // What RuianAddressSearch runs: an exact search, then a prefix search that meets a row without coordinates.
        Assert.Equal(21710001L, Rows(db, Search + "municipality='Praha' COLLATE NOCASE AND house='101' AND (street='Loretánské náměstí' COLLATE NOCASE OR part='Loretánské náměstí' COLLATE NOCASE) ORDER BY adm LIMIT 201").Single()[0]);
        var brno = Rows(db, Search + "substr(municipality,1,length('Br'))='Br' COLLATE NOCASE ORDER BY adm LIMIT 201");
        // Each row contributes its adm and the missing-coordinates flag from Search's last column:
        // 19180001 has coordinates (0) and 19180002 has none (1). Kovářská does not match the
        // prefix.
        Assert.Equal(new object[] { 19180001L, 0L, 19180002L, 1L }, brno.SelectMany(r => new[] { r[0], r[11] }));
        // The report that RuianMonthly checks.
        var r = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dir, "out", "BUILD-REPORT.json"))).RootElement;
        long N(string k) => r.GetProperty(k).GetInt64();
        Assert.Equal("REPORT_READY_NOT_ACCEPTED", r.GetProperty("status").GetString());
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(dir, "ruian.zip")))).ToLowerInvariant(), r.GetProperty("source_sha256").GetString());
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(db))).ToLowerInvariant(), r.GetProperty("database_sha256").GetString());
        // Four of the six rows have coordinates; 21710003 and 19180002 have none.
        Assert.Equal((new FileInfo(db).Length, 3, 6, 4, 2, 3), (N("database_bytes"), N("csv_members"), N("rows"), N("indexed"), N("missing_coordinates"), N("municipalities")));
        // These checks are invariants rather than fixture counts. Every row is either indexed or
        // missing coordinates, and the trace counts add up to the indexed rows. The overall
        // accuracy is the worst traced value, and the margin equals that accuracy but is never
        // below 5 m.
        Assert.Equal(N("rows"), N("indexed") + N("missing_coordinates"));
        var trace = r.GetProperty("operation_accuracy_trace").EnumerateArray().ToArray();
        Assert.Equal(N("indexed"), trace.Sum(t => t.GetProperty("count").GetInt64()));
        Assert.Equal(trace.Max(t => t.GetProperty("accuracy_m").GetDouble()), r.GetProperty("operation_accuracy_m").GetDouble());
        Assert.Equal(Math.Max(5, r.GetProperty("operation_accuracy_m").GetDouble()), r.GetProperty("effective_margin_m").GetDouble());
    }

    [Theory]
    [InlineData("Souřadnice Y;Souřadnice X", "Y;X", "Unexpected CSV header")]
    [InlineData("744228.68;1042431.78", "0;1042431.78", "Invalid S-JTSK coordinate")]
    [InlineData("744228.68;1042431.78", "744228.68;-1042431.78", "Invalid S-JTSK coordinate")]
    [InlineData("744228.68;1042431.78", "807161.08;1279658.19", "Coordinate outside CZ bounds")]
    public void RefusesBadArchive(string from, string to, string message)
    {
        // The text is replaced in every line of every member. A header change therefore reaches
        // all three CSVs, while a coordinate change only alters the Praha row holding that pair.
        var zip = RuianFixture.Zip(Path.Combine(dir, "bad.zip"), RuianFixture.Members.Select(m => (m.Name, m.Lines.Select(l => l.Replace(from, to)).ToArray())).ToArray());
        Refused(message, zip, Path.Combine(dir, "out"), RuianFixture.Proj, RuianFixture.ProjData, "--fixture");
    }

    [Fact]
    public void RefusesWrongArgumentsExistingOutputAndSmallArchiveWithoutFixture()
    {
        var zip = RuianFixture.Zip(Path.Combine(dir, "ruian.zip"), RuianFixture.Members);
        Refused("Usage: Builder");
        Refused("Usage: Builder", zip, Path.Combine(dir, "out"), RuianFixture.Proj, RuianFixture.ProjData, "--force");
        // dir already exists from the field initializer and holds ruian.zip, so it is refused as
        // an output directory.
        Refused("Output directory exists", zip, dir, RuianFixture.Proj, RuianFixture.ProjData, "--fixture");
        // Without --fixture, the same three-member archive is stopped by the national ZIP gate.
        Refused("National ZIP gate", zip, Path.Combine(dir, "out"), RuianFixture.Proj, RuianFixture.ProjData);
    }
}
