/*
 * Drives Workspace.Import with packages from Device. It covers a clean import and its replay, a
 * changed row, malformed packages, an event without its session and a movement after approval. It
 * also checks the CSV reader's format rules one at a time. Each Fact works in its own workspace.
 */
using System.IO;
using System.Linq;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Dashboard;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class ImportTests
{
    [Fact]
    public void DeviceExportIsStoredWithItsAuditFilesAndAReplayIsSkipped()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var s = System.Guid.NewGuid().ToString();
        // Both scans share one GTIN and serial at different times. The E07 scan at T0+10 names the
        // session, which runs from T0+5 to T0+20.
        var zip = Zip(w.Folder, [Gps(Scan(Gtin(1), "A1", T0), 50.075596, 14.4378), Scan(Gtin(1), "A1", T0 + 10, "E07", s)], [Session(s, T0 + 5, T0 + 20)]);
        var r = w.Import(zip);
        // The tuple checks status, evidence rows inserted, sessions inserted and a null reason in
        // one assertion.
        Assert.Equal(("PASS", 2, 1, null), (r.status, r.evidence_insert, r.sessions_insert, r.reason));
        // The source record shows the fix as it was imported.
        var source = SeldeVex.Evidence.History.HistoryState.Read(w.PathDb).Single().History.First().Source;
        // Accuracy 5.0 from Gps is recorded as the text "5".
        Assert.Equal(("50.075596", "14.4378", "5"), (source["latitude"], source["longitude"], source["accuracy_m"]));
        // The audit folder lies directly under w.Imports.
        Assert.Equal(Path.Combine(w.Imports, Path.GetFileName(r.audit)), r.audit);
        Assert.Equal(["original.zip", "prepared.json", "result.json"], Directory.GetFiles(r.audit).Select(Path.GetFileName).OrderBy(x => x));
        // Importing the same file again inserts nothing; both scans and the session are counted as
        // skipped.
        var again = w.Import(zip);
        Assert.Equal(("PASS", 0, 2, 1), (again.status, again.evidence_insert, again.evidence_skip, again.sessions_skip));
    }

    [Fact]
    public void ChangedRowIsAConflictAndBadPackagesAreQuarantined()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var row = Scan(Gtin(2), "B1", T0);
        // row keeps its record id at index 0, so the next import sends the same id with different
        // content.
        Assert.Equal("PASS", w.Import(Zip(w.Folder, [row])).status);
        // Column 10 is the operator's first name, the field conflict.json is expected to name.
        row[10] = "Petr";
        var conflict = w.Import(Zip(w.Folder, [row]));
        Assert.Equal(("CONFLICT", "UUID_CONFLICT"), (conflict.status, conflict.reason));
        Assert.Contains("operator_first_name", File.ReadAllText(Path.Combine(conflict.audit, "conflict.json")));
        // One package lacks the session member and the other names it extra.csv. Both are rejected
        // whole, with nothing inserted.
        foreach (var bad in new[] { Zip(w.Folder, [Scan(Gtin(2), "B2", T0)], member: null), Zip(w.Folder, [Scan(Gtin(2), "B2", T0)], member: "extra.csv") })
        {
            var r = w.Import(bad);
            Assert.Equal(("REJECT", "ZIP_OR_CSV_INVALID", 0), (r.status, r.reason, r.evidence_insert));
            Assert.True(File.Exists(Path.Combine(r.audit, "quarantine.json")));
        }
        // An E07 code with no session id fails with EVENT_LINK.
        var e07WithoutSession = Scan(Gtin(2), "B3", T0, "E07");
        Assert.Equal("EVENT_LINK", w.Import(Zip(w.Folder, [e07WithoutSession])).reason);
        var empty = Path.Combine(w.Folder, "empty.zip"); File.WriteAllBytes(empty, []);
        // A zero-byte file does not produce a REJECT result; Import throws with ZIP_SIZE instead.
        Assert.Equal("ZIP_SIZE", Assert.Throws<InvalidDataException>(() => w.Import(empty)).Message);
    }

    [Fact]
    public void MovementOfAnApprovedBedWithoutAProductRowIsStored()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        // Both guards are set up before the key is imported and approved.
        AssetArchive.Ensure(w); SpImportGuard.Ensure(w);
        var key = (Gtin(3), "C1");
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, T0)]));
        w.Approve([key], T0 + 1);
        // An E03 scan of the approved key, timed shortly before Workspace.Now(), is stored.
        var r = w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, Workspace.Now() - 1000, "E03")]));
        Assert.Equal(("PASS", 1), (r.status, r.evidence_insert));
    }

    /// <summary>
    /// Each case breaks one rule for a two-column file with header a;b: no BOM, LF line ends, a
    /// swapped header, unquoted text x, a third field, and a quote never closed. Only the first
    /// case omits the BOM, so every other case reaches the later checks.
    /// </summary>
    [Theory]
    [InlineData("\"a\";\"b\"\r\n\"x\";1\r\n", "CSV_BOM_OR_SIZE", false)]
    [InlineData("\"a\";\"b\"\n", "CSV_EXPECT_CRLF", true)]
    [InlineData("\"b\";\"a\"\r\n", "CSV_HEADER", true)]
    [InlineData("\"a\";\"b\"\r\nx;1\r\n", "CSV_UNQUOTED_NOT_NUMBER", true)]
    [InlineData("\"a\";\"b\"\r\n\"x\";1;2\r\n", "CSV_COLUMN_COUNT", true)]
    [InlineData("\"a\";\"b\"\r\n\"x;1\r\n", "CSV_UNCLOSED_QUOTE", true)]
    public void CsvNeedsBomCrlfQuotedHeaderAndTypedFields(string text, string error, bool bom)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // Prepends EF BB BF when bom is set, and expects ParseCsv to throw with the exact error
        // code as its message.
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => SeldeVex.Evidence.ZipCsv.ZipCsvReader.ParseCsv(bom ? [0xEF, 0xBB, 0xBF, .. bytes] : bytes, ["a", "b"])).Message);
    }
}
