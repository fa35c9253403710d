/*
 * Checks registry approval and publication, and checks Gs1Parser on raw scan text.
 */
using System.IO;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dashboard;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class RegistryTests
{
    [Fact]
    public void ApprovedCandidatesRaiseTheRevisionAndThePublishedExportVerifies()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        // C3 is scanned twice with different production dates, so it has no single candidate.
        w.Import(Zip(w.Folder, [Scan(Gtin(3), "C1", T0), Scan(Gtin(3), "C2", T0), Scan(Gtin(3), "C3", T0, date: "240116"), Scan(Gtin(3), "C3", T0, date: "240117")]));
        var merged = w.Approve([(Gtin(3), "C1"), (Gtin(3), "C2")], T0);
        // Two inserted keys give revision 1. The snapshot is named by the revision padded to 19
        // digits.
        Assert.Equal((2, 1L), (merged.Inserted, merged.Metadata.Revision));
        Assert.Equal(Path.Combine(w.Snapshots, "revision-0000000000000000001.json"), merged.Snapshot);
        // Approving the conflicting C3 throws with CANDIDATE_MISSING_OR_DATE_CONFLICT.
        Assert.Equal("CANDIDATE_MISSING_OR_DATE_CONFLICT", Assert.Throws<System.InvalidOperationException>(() => w.Approve([(Gtin(3), "C3")], T0)).Message);
        // Publish names the export by the revision padded to six digits. Verify reads it back to
        // revision 1 with two assets.
        var receipt = RegistryExport.Publish(w, T0 + 1);
        Assert.StartsWith("EVIDENCE_REGISTRY_R000001_", Path.GetFileName(receipt.Path));
        var (export, assets) = RegistryExport.Verify(File.ReadAllBytes(receipt.Path));
        Assert.Equal((1L, 2), (export.registry_revision, assets.Length));
    }

    /// <summary>
    /// A leading "]d2" symbology identifier with a leap-day date parses without error. A wrong
    /// check digit, a February 29 in a non-leap year, a doubled GS and a missing AI 11 each return
    /// their own message.
    /// </summary>
    [Theory]
    [InlineData("]d201" + "08594000000037" + "11240229" + "21AB", null)]
    [InlineData("01" + "08594000000036" + "11240115" + "21AB", "Neplatný GTIN.")]
    [InlineData("01" + "08594000000037" + "11230229" + "21AB", "Neplatné datum výroby.")]
    [InlineData("01" + "08594000000037" + "11240115" + "21A\x1d\x1d", "Nadbytečný oddělovač GS.")]
    [InlineData("01" + "08594000000037" + "21AB", "Chybí AI 11 (datum výroby).")]
    public void Gs1ParserChecksDigitDateAndSeparators(string raw, string error) => Assert.Equal(error, Gs1Parser.Parse(raw).Error);
}
