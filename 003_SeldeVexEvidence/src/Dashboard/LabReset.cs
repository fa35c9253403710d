/*
 * Resets a lab workspace: publishes a manual backup of the live workspace, restores that backup's
 * database into a new candidate workspace, and empties the work tables in the candidate while
 * keeping the master data tables. ClearCandidate does all its work in one immediate transaction
 * and rolls back on any failure. Prepare then confirms that the live database's logical hash still
 * matches the backup manifest before it returns the candidate and the receipt.
 */
namespace SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.ZipCsv;
using System.Text.Json;

internal static class LabReset
{
    /// <summary>
    /// Tables emptied for every supported schema version; ClearCandidate adds version-specific
    /// tables in front of these.
    /// </summary>
    internal static readonly string[] Cleared = [
        "task_results","task_delivery","maintenance_plan_audit","maintenance_plan_items","maintenance_plans",
        "inventory_plan_audit","inventory_plan_items","inventory_plans","location_assignments","asset_location_decisions",
        "manual_events","evidence_records","inventory_sessions","master_registry","registry_metadata","engine_probe"];
    /// <summary>
    /// Tables left untouched; their contents must read back with the same digest after clearing.
    /// </summary>
    internal static readonly string[] Kept = ["products","operators","locations","operator_profiles","operator_permissions","operator_id_reservations","operator_audit"];
    /// <summary>
    /// Quotes an SQL identifier by doubling embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static string Schema(Database db) => JsonSerializer.Serialize(db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master ORDER BY type,name"));
    internal static void ClearCandidate(string candidate, string expectedLogicalHash)
    {
        using var db = Database.OpenExisting(candidate);
        db.Execute("BEGIN IMMEDIATE");
        try
        {
            string[] cleared = db.Version() >= 11 ? ["asset_archive_audit", .. Cleared] : Cleared;
            if (db.Version() >= 12) cleared = ["sp_rejected_movements", .. cleared];
            // Accepts only versions 10 to 12, and only if the cleared and kept lists together
            // match the version's table set exactly, so no table is left out or unknown.
            Workspace.Need(new[] {10, 11, 12}.Contains(db.Version()) && new HashSet<string>(Database.Columns(db.Version()).Keys, StringComparer.Ordinal).SetEquals([.. cleared, .. Kept]), "LAB_RESET_SCHEMA_SCOPE");
            Workspace.Need(BackupGuard.LogicalHash(db) == expectedLogicalHash, "LAB_RESET_SOURCE_HASH");
            var schema = Schema(db); var digest = InventoryPlanner.Digest(db, Kept);
            // Triggers on cleared tables are dropped before the deletes so they do not fire, then
            // recreated from their stored SQL.
            var triggers = db.Query("SELECT name,tbl_name,sql FROM sqlite_master WHERE type='trigger' ORDER BY name").Where(r => r[1] is not null && cleared.Contains(r[1], StringComparer.Ordinal)).ToArray();
            foreach(var t in triggers) db.Execute("DROP TRIGGER " + Q(t[0]));
            foreach (var table in cleared) db.Execute("DELETE FROM " + Q(table));
            foreach(var t in triggers) db.Execute(t[2]);
            db.Validate();
            // After clearing, the schema text and the kept-table digest must be unchanged, and
            // every cleared table must count zero.
            Workspace.Need(Schema(db) == schema && InventoryPlanner.Digest(db, Kept) == digest && cleared.All(t => db.Scalar("SELECT count(*) FROM "+Q(t)) == "0"), "LAB_RESET_READBACK");
            db.Execute("COMMIT");
        }
        catch { db.Execute("ROLLBACK"); throw; }
    }
    internal static (Workspace live, BundleReceipt backup) Prepare(Workspace current)
    {
        var receipt = WorkspaceBackup.Publish(current, "MANUAL", Workspace.Now(), null, true);
        var bytes = File.ReadAllBytes(receipt.Path);
        // Re-reads the published file and compares its hash with the receipt before the bundle is
        // trusted for restore.
        Workspace.Need(ZipCsvReader.Hash(bytes) == receipt.Sha256, "LAB_RESET_BACKUP_HASH");
        var (_, files) = WorkspaceBackup.Verify(bytes);
        var candidate = Workspace.RestoreCandidate();
        ZipCsvReader.WriteNew(candidate.PathDb, files["evidence.db"]);
        // The manifest's logical hash ties the candidate to exactly the data that was backed up.
        ClearCandidate(candidate.PathDb, receipt.Manifest.logical_sha256);
        candidate.Check(); candidate.Read(Workspace.Now());
        using (var source = Database.OpenReadSnapshot(current.PathDb))
            Workspace.Need(BackupGuard.LogicalHash(source) == receipt.Manifest.logical_sha256, "LAB_RESET_LIVE_CHANGED");
        return (candidate, receipt);
    }
}
