/*
 * Walks inventory and maintenance plans through their life. Registry sets up two approved assets
 * and a worker, and the planners save, review and approve a plan. A device import and a staged
 * task result then feed TaskResults, and TaskPlanActions and Inventory.Read report the outcome.
 * Every planner write takes the same capacity check: WorkspaceBackup.CheckPlanCapacity, bound to
 * the workspace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Users;
using SeldeVex.Evidence.ZipCsv;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class PlansTests
{
    /// <summary>Two approved assets at revision 1 and a worker with the given permission bits.</summary>
    static (Workspace, string) Registry(long mask)
    {
        var w = Evidence.DataRoot.NewWorkspace();
        // Both beds share a GTIN and carry a fix at the same point.
        w.Import(Zip(w.Folder, [Gps(Scan(Gtin(7), "F1", T0), 50.08, 14.42), Gps(Scan(Gtin(7), "F2", T0), 50.08, 14.42)]));
        // Approval creates registry revision 1, whose snapshot file the inventory test reads
        // later.
        w.Approve([(Gtin(7), "F1"), (Gtin(7), "F2")], T0 + 1);
        var op = UserRegistry.Create(w.PathDb, w.Backups, "Jan", "Novák");
        // ReadPermissions supplies the current permission record, which SetPermissions needs
        // alongside the new mask.
        UserRegistry.SetPermissions(w.PathDb, w.Backups, UserRegistry.ReadPermissions(w.PathDb, op), mask);
        return (w, op);
    }

    [Fact]
    public void InventoryPlanIsApprovedAndItsResultStoredEvaluatedAndRead()
    {
        // Mask 64 is the one under which Save accepts this worker for an inventory plan.
        var (w, op) = Registry(64);
        // Passed to every planner write; the planner calls it with the open database.
        Action<SeldeVex.Evidence.Database.Database> capacity = db => WorkspaceBackup.CheckPlanCapacity(w, db);
        var catalog = InventoryPlanner.Catalog(w.PathDb);
        // The unknown worker id "999" is refused with the permission message.
        Assert.Equal("Pracovník musí být aktivní a mít oprávnění E07.", Assert.Throws<InvalidOperationException>(() => InventoryPlanner.Save(w.PathDb, w.Backups, null, "Inventura", "", "2026-12-31", "999", catalog.Revision, catalog.Items, capacity)).Message);
        // The title has surrounding spaces; the read-back below shows it trimmed.
        var id = InventoryPlanner.Save(w.PathDb, w.Backups, null, " Inventura ", "", "2026-12-31", op, catalog.Revision, catalog.Items, capacity);
        var review = InventoryPlanner.Review(w.PathDb, InventoryPlanner.Read(w.PathDb).Single());
        Assert.Equal(2, review.Warnings.Length); // no location is confirmed yet
        // After approval the header reports revision 2, the number the task result must quote.
        InventoryPlanner.Approve(w.PathDb, w.Backups, review, capacity);
        var plan = InventoryPlanner.Read(w.PathDb).Single();
        Assert.Equal(("APPROVED", 2L, "Inventura"), (plan.Header.Status, plan.Header.Revision, plan.Header.Title));

        // The worker's device sends its session and scans, then the task result.
        var session = Guid.NewGuid().ToString();
        var scans = new[] { Gps(Scan(Gtin(7), "F1", T0 + 150, "E07", session), 50.08, 14.42) };
        // Column 9 is the operator id, so this makes the scan the worker's own.
        scans[0][9] = op;
        // Session location columns start at 8, and column 1 is the session's operator.
        var s = Gps(Session(session, T0 + 100, T0 + 200), 50.08, 14.42, 8); s[1] = op;
        Assert.Equal("PASS", w.Import(Zip(w.Folder, scans, [s])).status);
        // The result quotes plan revision 2 and the session id. It lists the scanned item with the
        // record id, raw text, time and time zone copied from the scan row.
        var result = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "HIAI_TASK_RESULT", version = 1, result_id = Guid.NewGuid().ToString(), plan_id = id, plan_revision = 2L, operator_id = op, app_instance_id = App, kind = "INVENTURA",
            status = "FINISHED", started_at_ms = T0 + 100, finished_at_ms = T0 + 200, inventory_session_id = session, note = "",
            items = scans.Select(x => new { gtin = x[1], serial_number = x[2], record_id = x[0], raw_text = x[5], raw_hex = (string)null, scanned_at_ms = x[7], scan_time_zone_id = x[8], observation_note = "" }),
        });
        // A single transfer part covers the whole result, with its hash.
        var parts = new[] { new TransferPart(0, result.Length, ZipCsvReader.Hash(result)) };
        // The manifest hash starts as null because the manifest itself is built from this
        // address's fields.
        var address = new ResultAddress("tablet-1", JsonDocument.Parse(result).RootElement.GetProperty("result_id").GetString(), id, 2, op, App, "INVENTURA", null, ZipCsvReader.Hash(result));
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { type = "BRAVIRA_TASK_RESULT_MANIFEST", version = 1, bytes = result.Length, sha256 = address.sha256, parts, address.result_id, address.plan_id, address.plan_revision, address.operator_id, address.app_instance_id, address.kind });
        // The hash can only be set once the manifest is serialized; the with expression makes a
        // changed copy of the record.
        address = address with { manifest_sha256 = ZipCsvReader.Hash(manifest) };
        // Stage returns true when it accepts the packet.
        Assert.True(TaskResults.Stage(w, address, new TransferPacket(manifest, result, parts)));
        // One of the two planned items was scanned.
        Assert.Contains("HOTOVO: 1 / 2", TaskResults.Report(w.PathDb, id));
        // Evaluate closes the plan with a note. After that the plan shows as CLOSED, and its
        // removal action is ARCHIVE.
        TaskResults.Evaluate(w, id, "Chybí F2.");
        using (var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(w.PathDb))
        {
            var p = TaskPlanActions.Read(db).Single();
            Assert.Equal(("CLOSED", "ARCHIVE"), (TaskPlanActions.DisplayState(db, p), TaskPlanActions.Removal(db, p)));
        }
        TaskPlanActions.SaveArchive(w, [id]);
        // The archive list read back holds just this plan id.
        Assert.Equal([id], TaskPlanActions.LoadArchive(w));

        // Without a registry binding, the inventory is not checked against the registry.
        Assert.Equal("REGISTRY_UNVERIFIED", Inventory.Read(w.PathDb, session, null, null, null).RegistryStatus);
        var snapshot = File.ReadAllBytes(Path.Combine(w.Snapshots, "revision-0000000000000000001.json"));
        // The binding ties the session and app to revision 1 and to the ZipCsvReader.Hash of the
        // snapshot file.
        var binding = new RegistryBinding(session, App, 1, ZipCsvReader.Hash(snapshot));
        // With the binding the registry is verified, but without a scope the location is not. One
        // observation is counted.
        Assert.Equal(("REGISTRY_VERIFIED", "LOCATION_UNVERIFIED", 1), Inventory.Read(w.PathDb, session, binding, snapshot, null) is var r ? (r.RegistryStatus, r.Status, r.Observations) : default);
        // With the store confirmed as the scope, the scanned bed is found and the other one is missing.
        var scope = new InventoryScope("SKLAD", [new("SKLAD", "Sklad", "Praha", 50.08, 14.42, 100)], true);
        var verified = Inventory.Read(w.PathDb, session, binding, snapshot, scope);
        // Expected counts both approved beds.
        Assert.Equal(("FINISHED_IMPORTED_DATA", 2), (verified.Status, verified.Expected));
        Assert.Equal(["F1:NALEZENO", "F2:CHYBI"], verified.Items.Select(i => i.Serial + ":" + i.Category));
    }

    [Fact]
    public void MaintenancePlanIsCancelledAndDraftsAreDeleted()
    {
        // Mask 32 is the one under which the maintenance planner accepts this worker.
        var (w, op) = Registry(32);
        Action<SeldeVex.Evidence.Database.Database> capacity = db => WorkspaceBackup.CheckPlanCapacity(w, db);
        var catalog = MaintenancePlanner.Catalog(w.PathDb);
        // A SERVICE plan is refused here, while the BTK plan below with a single item is saved.
        Assert.Throws<InvalidOperationException>(() => MaintenancePlanner.Save(w.PathDb, w.Backups, null, "SERVICE", "Servis", "", "2026-12-31", op, catalog.Revision, catalog.Items, capacity));
        MaintenancePlanner.Save(w.PathDb, w.Backups, null, "BTK", "BTK", "", "2026-12-31", op, catalog.Revision, catalog.Items.Take(1).ToArray(), capacity);
        var plan = MaintenancePlanner.Read(w.PathDb).Single();
        // Review runs on the read plan, and its result is passed to Approve.
        MaintenancePlanner.Approve(w.PathDb, w.Backups, MaintenancePlanner.Review(w.PathDb, plan), capacity);
        // The plan is read again after approval, so Cancel gets the current copy.
        plan = MaintenancePlanner.Read(w.PathDb).Single();
        MaintenancePlanner.Cancel(w.PathDb, w.Backups, plan, "Nepotřebné", capacity);
        // A second BTK plan with all items stays a draft.
        MaintenancePlanner.Save(w.PathDb, w.Backups, null, "BTK", "Návrh", "", "2026-12-31", op, catalog.Revision, catalog.Items, capacity);
        TaskPublication[] plans;
        using (var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(w.PathDb))
        {
            plans = TaskPlanActions.Read(db);
            // The cancelled plan can only be archived, and the draft can only be deleted.
            Assert.Equal(["ARCHIVE", "DELETE"], plans.Select(p => TaskPlanActions.Removal(db, p)).OrderBy(x => x));
        }
        // Passing all plans, including the cancelled one, makes DeleteDrafts throw.
        Assert.Throws<InvalidOperationException>(() => TaskPlanActions.DeleteDrafts(w.PathDb, w.Backups, plans, capacity));
        TaskPlanActions.DeleteDrafts(w.PathDb, w.Backups, plans.Where(p => p.Header.Status == "DRAFT").ToArray(), capacity);
        // After the draft is deleted, only the cancelled plan is left.
        Assert.Equal("CANCELLED", MaintenancePlanner.Read(w.PathDb).Single().Header.Status);
    }
}
