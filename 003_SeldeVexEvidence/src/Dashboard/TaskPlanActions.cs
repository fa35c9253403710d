/*
 * Sorts inventory and maintenance task plans into dashboard actions and deletes drafts that were
 * never released. Read merges the plans of both planners into TaskPublication records. Removal,
 * DisplayState, CanEvaluate and CanCancel decide what can be done with a plan from its status, its
 * deliveries and its submitted results. DeleteDrafts runs under BackupGuard: it checks the
 * expected plans, drops the plan tables' no-delete triggers, deletes the plans, restores the
 * triggers and verifies the result before calling capacity. Archived plan ids are kept in a JSON
 * file in the workspace folder.
 */
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Integrity;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>Úkolový plán je uzavřená pracovní smlouva; po vydání nelze upravovat ani mazat jeho skutečný obsah.</summary>
static class TaskPlanActions
{
    internal static string L(object value) => DataIntegrity.Literal(value);
    /// <summary>
    /// Gives the table-name prefix for a plan kind. "BTK" and "SERVIS" share the maintenance
    /// tables, and any other kind throws PLAN_KIND.
    /// </summary>
    internal static string Prefix(string kind) => kind switch
    {
        "INVENTURA" => "inventory",
        "BTK" or "SERVIS" => "maintenance",
        _ => throw new InvalidOperationException("PLAN_KIND")
    };
    /// <summary>
    /// Maintenance headers go through AsInventory, so plans of both kinds share one header type.
    /// </summary>
    internal static TaskPublication[] Read(Database.Database db) =>
        InventoryPlanner.Read(db).Select(p => new TaskPublication(p.Header, "INVENTURA", p.Items))
            .Concat(MaintenancePlanner.Read(db).Select(p => new TaskPublication(p.Header.AsInventory(), TaskPublisher.Kind(p.Header.Kind), p.Items))).ToArray();

    internal static string Removal(Database.Database db, TaskPublication p)
    {
        var h = p.Header;
        var results = TaskResults.Read(db, h.Id);
        var delivered = db.Scalar("SELECT count(*) FROM task_delivery WHERE plan_id=" + L(h.Id)) != "0";
        // Only a draft that was never approved, never delivered and has no results can be deleted.
        if (h.Status == "DRAFT" && !h.Approved.HasValue && !delivered && results.Length == 0) return "DELETE";
        // The && binds tighter than ||, so a plan can be archived if it is closed, or if it is
        // cancelled and has no results. Anything else, such as a delivered draft, is protected.
        if (TaskResults.Closed(db, h.Id) || h.Status == "CANCELLED" && results.Length == 0) return "ARCHIVE";
        return "PROTECTED";
    }
    internal static string DisplayState(Database.Database db, TaskPublication p) =>
        TaskResults.Closed(db, p.Header.Id) ? "CLOSED" : TaskResults.Status(db, p.Header) == "K VYHODNOCENÍ" ? "REVIEW" : p.Header.Status;
    internal static bool CanEvaluate(Database.Database db, string id)
    {
        var submissions = TaskResults.Read(db, id);
        // The list pattern needs exactly one submission that is VALID and not yet evaluated. Zero
        // or two submissions give false.
        return submissions is [{ Validation: "VALID", Evaluated: null } submission] && TaskResults.CheckLinks(db, submission.Data).Item1 == "VALID";
    }
    internal static bool CanCancel(Database.Database db, TaskPublication p) => p.Header.Status != "CANCELLED" && TaskResults.Read(db, p.Header.Id).Length == 0;

    internal static void DeleteDrafts(string path, string backups, TaskPublication[] expected, Action<Database.Database> capacity)
    {
        // Empty or duplicate id lists are rejected before the database is opened.
        if (expected.Length == 0 || expected.Select(p => p.Header.Id).Distinct().Count() != expected.Length) throw new InvalidOperationException("Vyber jedinečné rozpracované plány.");
        BackupGuard.Execute(path, backups, db =>
        {
            var plans = Read(db).ToDictionary(p => p.Header.Id, StringComparer.Ordinal);
            // Each plan is compared with a fresh read. A changed or undeletable plan throws before
            // any row is deleted.
            foreach (var p in expected)
                if (!plans.TryGetValue(p.Header.Id, out var current) || current.Header != p.Header || current.Kind != p.Kind ||
                    !current.Items.SequenceEqual(p.Items) || Removal(db, current) != "DELETE") throw new InvalidOperationException("Plán se změnil nebo je chráněný. Nic nebylo smazáno.");
            // All schema tables count as protected except the "_plan" tables of the kinds being
            // deleted. For example, deleting only inventory plans keeps the maintenance_plan
            // tables in the digest, which must match after the deletion.
            var protectedTables = Database.Database.Columns(db.Version()).Keys.Where(t => !expected.Any(p => t.StartsWith(Prefix(p.Kind) + "_plan", StringComparison.Ordinal))).ToArray();
            var digest = InventoryPlanner.Digest(db, protectedTables);
            foreach (var g in expected.GroupBy(p => Prefix(p.Kind)))
            {
                var kind = g.Key;
                var guards = new[] { kind + "_plan_no_delete", kind + "_plan_audit_no_delete" };
                // The trigger SQL is saved before the drop so it can be re-run later. A missing
                // trigger throws before anything is dropped.
                var sql = guards.Select(n => db.Scalar("SELECT sql FROM sqlite_master WHERE type='trigger' AND name=" + L(n)) ?? throw new InvalidOperationException("PLAN_GUARD_MISSING")).ToArray();
                foreach (var n in guards) db.Execute("DROP TRIGGER " + n);
                foreach (var p in g)
                {
                    var where = " WHERE plan_id=" + L(p.Header.Id);
                    // Items and audit rows are deleted before the plan row that they reference by
                    // plan_id.
                    db.Execute("DELETE FROM " + kind + "_plan_items" + where);
                    db.Execute("DELETE FROM " + kind + "_plan_audit" + where);
                    db.Execute("DELETE FROM " + kind + "_plans" + where);
                }
                // Restores the no-delete triggers after each kind's plans are deleted.
                foreach (var s in sql) db.Execute(s);
            }
            var remaining = Read(db).ToDictionary(p => p.Header.Id, StringComparer.Ordinal);
            var removed = expected.Select(p => p.Header.Id).ToHashSet(StringComparer.Ordinal);
            // The plan count must fall by exactly the number removed, and each removed id must be
            // gone. Every other plan must read back unchanged.
            if (remaining.Count != plans.Count - removed.Count || plans.Any(kv => removed.Contains(kv.Key) ? remaining.ContainsKey(kv.Key) :
                !remaining.TryGetValue(kv.Key, out var p) || p.Header != kv.Value.Header || p.Kind != kv.Value.Kind || !p.Items.SequenceEqual(kv.Value.Items)) ||
                digest != InventoryPlanner.Digest(db, protectedTables)) throw new InvalidOperationException("DELETE_READBACK_MISMATCH");
            // Runs only after all the readback checks pass.
            capacity(db);
        });
    }
    static string ArchivePath(Workspace w) => Path.Combine(w.Folder, "task-plan-archive.json");
    internal static HashSet<string> LoadArchive(Workspace w)
    {
        var path = ArchivePath(w);
        if (!File.Exists(path)) return new HashSet<string>(StringComparer.Ordinal);
        var ids = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? throw new InvalidDataException("ARCHIVE_JSON");
        // Every id must be a GUID in "D" form, so one malformed entry rejects the whole file.
        if (ids.Any(x => !Guid.TryParseExact(x, "D", out _))) throw new InvalidDataException("ARCHIVE_ID");
        return ids.ToHashSet(StringComparer.Ordinal);
    }
    internal static void SaveArchive(Workspace w, HashSet<string> ids)
    {
        var path = ArchivePath(w);
        // The random suffix gives each save its own temp file, and CreateNew fails rather than
        // overwrite one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Ids are sorted ordinally so that the same set always gives the same JSON.
            // Flush(true) pushes the bytes to disk before the move.
            using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { System.Text.Json.JsonSerializer.Serialize(s, ids.OrderBy(x => x, StringComparer.Ordinal).ToArray()); s.Flush(true); }
            // Replaces the archive in one move. If anything throws first, finally deletes the temp
            // file.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
/// <summary>
/// Items is an array, which record equality compares by reference, so callers use SequenceEqual.
/// </summary>
internal sealed record TaskPublication(SeldeVex.Evidence.Inventory.PlanHeader Header, string Kind, SeldeVex.Evidence.Inventory.PlanItem[] Items);
internal sealed record TaskPacket(string Id, long Revision, string OperatorId, string Hash, byte[] Bytes);
internal sealed record TaskSyncReceipt(int Total, int Stored, string? Error);
