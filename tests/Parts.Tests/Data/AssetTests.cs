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
    static ManualDraft Draft(string gtin, string serial, string origin, string code, long at, string op, string targetKind = null, string targetId = null, string reason = null) =>
        new(Workspace.Id(), gtin, serial, "2024-01-15", origin, code, at, origin == "ASSET_APPROVAL" ? at : at + 1, "UTC", op, null, targetKind, targetId, reason);

    [Fact]
    public void HandMadeAssetGetsEventsACorrectionAndADashboardRow()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var gtin = Gtin(4);
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(gtin, "Výrobce", "Lůžko", 24));
        var op = UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        var receipt = ManualEvents.ApproveNew(w.PathDb, w.Backups, w.Post, w.Snapshots, new(gtin, "D1", "2024-01-15"), Draft(gtin, "D1", "ASSET_APPROVAL", null, T0, op));
        Assert.Equal(1L, receipt.Approval.Metadata.Revision);
        var issue = Draft(gtin, "D1", "MANUAL", "E03", T0 + 10, op);
        Assert.Equal("INSERT", ManualEvents.Save(w.PathDb, w.Backups, w.Post, issue).Status);
        Assert.Equal("SKIP", ManualEvents.Save(w.PathDb, w.Backups, w.Post, issue).Status);
        Assert.Equal("AT_CUSTOMER", w.Read(T0 + 100).Assets.Single().Movement);
        ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "CORRECTION", "E04", T0 + 10, op, "MANUAL", issue.Id, "Omyl"));
        var data = w.Read(T0 + 100);
        var row = data.Assets.Single();
        Assert.Equal((1, 1L, "IN_TRANSIT", "Lůžko"), (data.Totals["Schválený majetek"], data.Revision, row.Movement, row.Product));
        var state = HistoryState.Read(w.PathDb).Single();
        Assert.Equal(3, state.History.Length);
        Assert.DoesNotContain(state.Effective, e => e.Id == issue.Id);
        var life = AssetLifecycle.Read(w.PathDb, gtin, "D1", T0 + 100);
        Assert.Equal("IN_TRANSIT", life.Movement);
        Assert.Equal("MANUAL_IDENTITY", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "MANUAL", "E01", T0, "x"))).Message);
        Assert.Equal("MANUAL_EVENT", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D1", "MANUAL", "E07", T0, op))).Message);
        Assert.Equal("APPROVED_ASSET_REQUIRED", Assert.Throws<InvalidOperationException>(() => ManualEvents.Save(w.PathDb, w.Backups, w.Post, Draft(gtin, "D9", "MANUAL", "E01", T0, op))).Message);
    }

    [Fact]
    public void ArchivedAssetReturnsOnlyThroughANewReceipt()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        AssetArchive.Ensure(w); SpImportGuard.Ensure(w);
        var key = (Gtin(5), "E1");
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, T0)]));
        w.Approve([key], T0 + 1);
        Assert.Throws<InvalidOperationException>(() => AssetArchive.Change(w, [key], true, "vymazat"));
        AssetArchive.Change(w, [key], true, "OPRAVDU VYMAZAT");
        var now = Workspace.Now();
        Assert.Empty(w.Read(now).Assets);
        Assert.Single(w.Read(now).ArchivedAssets);
        Assert.Throws<InvalidOperationException>(() => AssetArchive.RestoreFromCandidates(w, [key]));
        // A receipt dated in the future is stored but rejected by the SP guard, so it returns nothing.
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, now + 60_000)]));
        Assert.Empty(w.Read(now).Candidates);
        System.Threading.Thread.Sleep(5);
        w.Import(Zip(w.Folder, [Scan(key.Item1, key.Item2, Workspace.Now())]));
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
        Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M2", 6, false), true);
        Assert.Equal("DUPLICATE_KEY", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M", 12))).Message);
        Assert.Equal("PRODUCT_INVALID", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveProduct(w.PathDb, w.Backups, new(Gtin(6), "A", "M", 0))).Message);
        var place = new Location("SKLAD", "Sklad", "Praha 1", 50.08, 14.42, 150);
        Dictionaries.SaveLocation(w.PathDb, w.Backups, place);
        Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Active = false }, true);
        Assert.Equal("UNKNOWN_KEY", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Id = "JINDE" }, true)).Message);
        Assert.Equal("LOCATION_INVALID", Assert.Throws<InvalidOperationException>(() => Dictionaries.SaveLocation(w.PathDb, w.Backups, place with { Latitude = double.NaN })).Message);
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(w.PathDb);
        Assert.Equal("M2|6|0;SKLAD|0", db.Scalar("SELECT (SELECT model||'|'||btk_interval_months||'|'||active FROM products)||';'||(SELECT location_id||'|'||active FROM locations)"));
    }
}
