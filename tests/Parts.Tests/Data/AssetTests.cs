/*
 * Drives the evidence workspace through its services, with a new workspace for every test.
 * Products and users are saved in the dictionaries, assets are approved by hand or from imported
 * scans, and manual events are saved or corrected. The dashboard, history and lifecycle are then
 * read back. Refusals surface as InvalidOperationException, whose message is a code or a Czech
 * sentence that the tests compare. T0, Gtin, Scan and Zip come from the statically imported Device
 * helpers.
 */
using System;
using System.Linq;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Manual;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Users;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class AssetTests
{
    /// <summary>
    /// Every draft gets a new id from Workspace.Id(), the date 2024-01-15 and the UTC zone. The
    /// second timestamp equals at for an approval and at + 1 for any other origin.
    /// </summary>
    static ManualDraft Draft(string gtin, string serial, string origin, string code, long at, string op, string targetKind = null, string targetId = null, string reason = null, string note = null) =>
        new(Workspace.Id(), gtin, serial, "2024-01-15", origin, code, at, origin == "ASSET_APPROVAL" ? at : at + 1, "UTC", op, note, targetKind, targetId, reason);

    [Fact]
    public void HandMadeAssetGetsEventsACorrectionAndADashboardRow()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var gtin = Gtin(4);
        // The last argument is the BTK interval in months, as the products row read back in the
        // dictionary test shows.
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(gtin, "Výrobce", "Lůžko", 24));
        var op = UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        var receipt = ManualEvents.ApproveNew(w.PathDb, w.Backups, w.Post, w.Snapshots, new(gtin, "D1", "2024-01-15"), Draft(gtin, "D1", "ASSET_APPROVAL", null, T0, op));
        Assert.Equal(1L, receipt.Approval.Metadata.Revision);
        var issue = Draft(gtin, "D1", "MANUAL", "E03", T0 + 10, op);
        Assert.Equal("INSERT", ManualEvents.Save(w.PathDb, w.Backups, w.Post, issue).Status);
        // Saving the same draft again, with the same id, is skipped rather than stored twice.
        Assert.Equal("SKIP", ManualEvents.Save(w.PathDb, w.Backups, w.Post, issue).Status);
        Assert.Equal("AT_CUSTOMER", w.Read(T0 + 100).Assets.Single().Movement);
        // The correction targets the MANUAL event by id and carries a reason. Afterwards that
        // event leaves the effective list, while history keeps all three entries.
        ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "CORRECTION", "E04", T0 + 10, op, "MANUAL", issue.Id, "Omyl"));
        var data = w.Read(T0 + 100);
        var row = data.Assets.Single();
        Assert.Equal((1, 1L, "IN_TRANSIT", "Lůžko"), (data.Totals["Schválený majetek"], data.Revision, row.Movement, row.Product));
        var state = HistoryState.Read(w.PathDb).Single();
        Assert.Equal(3, state.History.Length);
        Assert.DoesNotContain(state.Effective, e => e.Id == issue.Id);
        var life = AssetLifecycle.Read(w.PathDb, gtin, "D1", T0 + 100);
        Assert.Equal("IN_TRANSIT", life.Movement);
        // An operator who isn't a registered user, code E07, and an unapproved serial are each
        // refused with their own code.
        Assert.Equal("MANUAL_IDENTITY", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "MANUAL", "E01", T0, "x"))).Message);
        Assert.Equal("MANUAL_EVENT", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "MANUAL", "E07", T0, op))).Message);
        Assert.Equal("APPROVED_ASSET_REQUIRED", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D9", "MANUAL", "E01", T0, op))).Message);
    }

    [Fact]
    public void DashboardRowsFollowTheBtkTermResultsAndHygieneRules()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var gtin = Gtin(10);
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(gtin, "Výrobce", "Lůžko", 12));
        var op = UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        // Timestamps are milliseconds. now sits a second in the past, so every saved event
        // precedes the moment the dashboard is read.
        var day = 86_400_000L; var now = Workspace.Now() - 1000;
        ManualEvents.ApproveNew(w.PathDb, w.Backups, w.Post, w.Snapshots, new(gtin, "K1", "2024-01-15"), Draft(gtin, "K1", "ASSET_APPROVAL", null, now - 100 * day, op));
        DashboardRow Row() => w.Read(Workspace.Now()).Assets.Single();
        // The first term runs from the production date: 2025-01-15 is long past.
        Assert.Equal(("OVERDUE", "2025-01-15", "FIRST_TERM_FROM_PRODUCTION_DATE"), (Row().BtkTerm, Row().Due, Row().BtkBasis));
        Assert.Equal(["MOVEMENT_SEQUENCE", "HYGIENE_REQUIRED", "BTK_OVERDUE"], Row().Process.Reasons("E02"));
        void Save(string code, long at, string note = null) => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "K1", "MANUAL", code, at, op, note: note));
        // The result is read from the note. A FAIL still brings the term into interval but raises
        // BTK_FAILURE_UNRESOLVED, which the later PASS clears.
        Save("E06", now - 50 * day, "RESULT=FAIL");
        Assert.Equal(("IN_INTERVAL", "FAIL"), (Row().BtkTerm, Row().BtkResult));
        Assert.Contains("BTK_FAILURE_UNRESOLVED", Row().Alerts);
        Save("E06", now - 40 * day, "RESULT=PASS");
        Assert.Equal("PASS", Row().BtkResult);
        Assert.DoesNotContain(Row().Alerts, a => a.StartsWith("BTK_"));
        // A dispatch needs a disinfection after the last receipt.
        Save("E01", now - 30 * day);
        // The E01 thirty days ago has no disinfection after it, so E02 is refused.
        Assert.StartsWith("Vyskladnění E02 zablokováno", Assert.Throws<InvalidOperationException>(() => Save("E02", now - 20 * day)).Message);
        // The E09 at −25 days falls between that receipt and the dispatch, which satisfies the
        // hygiene rule and leaves no alerts.
        Save("E09", now - 25 * day);
        Assert.Equal(("DISINFECTION_RECORDED", 0), (Row().Hygiene, Row().Alerts.Length));
        Save("E02", now - 20 * day);
        Assert.Equal("OUTSIDE_WAREHOUSE", Row().Movement);
    }

    [Fact]
    public void ArchivedAssetReturnsOnlyThroughANewReceipt()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        AssetArchive.Ensure(w); SpImportGuard.Ensure(w);
        var key = (Gtin(5), "E1");
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, T0)]));
        w.Approve([key], T0 + 1);
        // Archiving needs the exact confirmation phrase; "vymazat" alone is refused.
        Assert.Throws<InvalidOperationException>(() => AssetArchive.Change(w, [key], true, "vymazat"));
        AssetArchive.Change(w, [key], true, "OPRAVDU VYMAZAT");
        var now = Workspace.Now();
        Assert.Empty(w.Read(now).Assets);
        Assert.Single(w.Read(now).ArchivedAssets);
        // An archived asset can't be restored until a new scan lists it among the candidates.
        Assert.Throws<InvalidOperationException>(() => AssetArchive.RestoreFromCandidates(w, [key]));
        // A receipt dated in the future is stored but rejected by the SP guard, so it returns nothing.
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, now + 60_000)]));
        Assert.Empty(w.Read(now).Candidates);
        System.Threading.Thread.Sleep(5);
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, Workspace.Now())]));
        // A scan stamped with the current time shows up as a candidate flagged Archived, which
        // RestoreFromCandidates then accepts.
        Assert.True(w.Read(now).Candidates.Single().Archived);
        AssetArchive.RestoreFromCandidates(w, [key]);
        Assert.Single(w.Read(Workspace.Now() + 2000).Assets);
        Assert.Equal(["Vymazáno do archivu", "Obnoveno z archivu"], AssetLifecycle.Read(w.PathDb, key.Item1, key.Item2, Workspace.Now()).Entries.Where(r => r.Id.StartsWith("ARCHIVE:")).Select(r => r.Label));
    }

    [Fact]
    public void DictionaryRowsAreAddedEditedAndDeactivatedByKey()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M", 12));
        // Passing true saves over the existing key, here changing the model and interval and
        // deactivating the product. Without it, the same key is a DUPLICATE_KEY, and an interval
        // of 0 is invalid.
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M2", 6, false), true);
        Assert.Equal("DUPLICATE_KEY", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M", 12))).Message);
        Assert.Equal("PRODUCT_INVALID", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M", 0))).Message);
        var place = new Location("SKLAD", "Sklad", "Praha 1", 50.08, 14.42, 150);
        Dictionaries.SaveLocation(w.PathDb, w.Backups, place);
        Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Active = false }, true);
        Assert.Equal("UNKNOWN_KEY", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Id = "JINDE" }, true)).Message);
        Assert.Equal("LOCATION_INVALID", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Latitude = double.NaN })).Message);
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(w.PathDb);
        // The edited product reads M2, 6 months, inactive, and the location SKLAD reads inactive.
        Assert.Equal("M2|6|0;SKLAD|0", db.Scalar("SELECT (SELECT model||'|'||btk_interval_months||'|'||active FROM products)||';'||(SELECT location_id||'|'||active FROM locations)"));
    }
}
