/*
 * Manages inventory plans kept in three SQLite tables: migrating a version 6 database to version
 * 7, building a catalog of plannable assets and eligible workers, and the create, edit, approve
 * and cancel steps of a plan. Reads use read snapshots, while each write runs inside
 * BackupGuard.Execute, which passes the callback a database to change. Each write re-reads the
 * stored plan, compares its JSON with the caller's expected copy, appends an audit row with before
 * and after JSON, reads the plan back and ends with a size check. Validate replays each plan's
 * audit chain, and Digest hashes table contents so migration and restore can prove rows stayed the
 * same.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Ruian;
using static SeldeVex.Evidence.Integrity.DataIntegrity;

namespace SeldeVex.Evidence.Inventory;

internal static class InventoryPlanner
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The three plan tables; they are digested together for restore protection and must be empty
    /// right after migration.
    /// </summary>
    private static readonly string[] Tables = ["inventory_plans", "inventory_plan_items", "inventory_plan_audit"];
    private static string Lit(object v) => Literal(v);
    private static void Need(bool b, string text) { if (!b) throw new InvalidOperationException(text); }
    /// <summary>
    /// A null column value throws PLAN_NUMBER_MISSING rather than defaulting to zero; parsing is
    /// invariant, so "-5" gives -5 whatever the machine's culture.
    /// </summary>
    private static long Num(string? s) => long.Parse(s ?? throw new InvalidDataException("PLAN_NUMBER_MISSING"), Inv);
    private static long? Optional(string? s) => s is null ? null : Num(s);
    private static string Json<T>(T value) => JsonSerializer.Serialize(value);
    private static string Values(params object?[] v) => string.Join(",", v.Select(Lit));
    /// <summary>
    /// SQLite's IS compares like = but treats two NULLs as equal.
    /// </summary>
    private static string Key(string id) => "plan_id IS " + Lit(id);
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Ordinal order by GTIN, then serial, gives plans and catalogs one fixed item order, so their
    /// JSON and SequenceEqual comparisons are deterministic.
    /// </summary>
    private static PlanItem[] Sort(IEnumerable<PlanItem> xs) =>
        xs.OrderBy(x => x.Gtin, StringComparer.Ordinal).ThenBy(x => x.Serial, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Hashes schema rows and data of the given tables into one SHA-256 hex string; tables are
    /// taken in ordinal name order, so the caller's order does not change the result.
    /// </summary>
    internal static string Digest(Database.Database db, IEnumerable<string> tables)
    {
        var parts = new List<object>();
        foreach (var table in tables.OrderBy(x => x, StringComparer.Ordinal))
        {
            // The column list comes from the database's own version, so the same table may be
            // encoded with different columns at different versions.
            var cols = SeldeVex.Evidence.Database.Database.Columns(db.Version())[table];
            parts.Add(db.Query($"SELECT type,name,tbl_name,sql FROM sqlite_master WHERE tbl_name={Lit(table)} ORDER BY type,name"));
            // Each value becomes "type:payload": NULL gives "null:", reals are printed by printf
            // with extra digits, and everything else is the hex of its bytes; the integer 5 casts
            // to the text "5" and gives "integer:35", and the text "ab" gives "text:6162".
            var expression = string.Join(",", cols.Select(c => $"typeof(\"{c}\")||':'||CASE typeof(\"{c}\") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',\"{c}\") ELSE hex(CAST(\"{c}\" AS BLOB)) END"));
            // Rows are ordered by every column position, so physical row order in the file does
            // not affect the hash.
            parts.Add(db.Query($"SELECT {expression} FROM \"{table}\" ORDER BY {string.Join(",", Enumerable.Range(1, cols.Length))}"));
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts)));
    }

    /// <summary>
    /// Covers all tables defined for schema version 6.
    /// </summary>
    internal static string LegacyDigest(Database.Database db) => Digest(db, SeldeVex.Evidence.Database.Database.Columns(6).Keys);

    internal static void ApplyMigration(Database.Database db)
    {
        // The legacy digest is taken before the script runs so the check below can prove the
        // migration left existing rows alone.
        db.Validate(); Need(db.Version() == 6, "V6_REQUIRED_FOR_V7"); var before = LegacyDigest(db);
        db.Execute(SeldeVex.Evidence.Database.Database.Resource("Evidence.MigrationV7.sql")); db.Execute("PRAGMA user_version=7"); db.Validate();
        // Besides an unchanged legacy digest, every new plan table must hold zero rows after
        // migration.
        Need(before == LegacyDigest(db) && Tables.All(t => db.Scalar("SELECT count(*) FROM " + t) == "0"), "V7_MIGRATION_CHANGED_LEGACY");
    }

    internal static void EnsureV7(string path, string backups, Action<Database.Database>? capacity = null)
    {
        int version;
        // The version is read from a snapshot that is disposed before any write starts.
        using (var snapshot = Database.Database.OpenReadSnapshot(path)) version = snapshot.Version();
        Need(version is >= 6 and <= 12, "V6_OR_V7_REQUIRED");
        // Only version 6 is migrated; versions 7 to 12 pass without change, and the size check
        // runs inside the same guarded write as the migration.
        if (version == 6) BackupGuard.Execute(path, backups, db => { ApplyMigration(db); CheckCapacity(db, capacity); });
    }

    private static void CheckCapacity(Database.Database db, Action<Database.Database>? capacity)
    {
        // 33,554,432 bytes is 32 MiB; with 4096-byte pages that allows at most 8192 pages. The
        // checked multiply throws OverflowException instead of wrapping.
        Need(checked(Num(db.Scalar("PRAGMA page_count")) * Num(db.Scalar("PRAGMA page_size"))) <= 33_554_432, "Inventurní plán by překročil stávající limit databáze v záloze (32 MiB).");
        // The caller's own capacity check runs only after the fixed limit passes.
        capacity?.Invoke(db);
    }

    internal static void ProtectRestore(Database.Database current, Database.Database candidate)
    {
        // A current database below version 7, or one with no plans, has nothing to protect, so any
        // candidate is accepted.
        if (current.Version() < 7 || current.Scalar("SELECT count(*) FROM inventory_plans") == "0") return;
        // Otherwise the candidate must carry byte-for-byte equal plan, item and audit tables as
        // measured by Digest.
        Need(candidate.Version() >= 7 && Digest(current, Tables) == Digest(candidate, Tables),
            "Obnova zastavena: záloha nemá totožné inventurní plány a audit. Aktuální plány zůstávají zachovány; použij izolovanou obnovu.");
    }

    internal static PlanCatalog Catalog(string path)
    {
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(path);
        return Catalog(db);
    }

    internal static PlanCatalog Catalog(Database.Database db)
    {
        Need(db.Version() >= 7, "V7_REQUIRED"); var now = Now();
        var assets = MasterRegistry.Read(db);
        // ToDictionary throws on a repeated (GTIN, serial) pair, and the lookup at 92 throws if a
        // projected asset has no registry entry.
        var registered = assets.ToDictionary(a => (a.Gtin, a.SerialNumber));
        var products = db.Query("SELECT gtin,model FROM products").ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        // History events created or dated after now are left out, so future-dated entries do not
        // shape the current state.
        var states = HistoryState.Project(assets, HistoryState.Read(db).SelectMany(a => a.History).Where(e => e.Created <= now && e.At <= now));
        var archived = AssetArchive.Keys(db);
        // Only approved assets that are not archived become plannable items.
        IEnumerable<PlanItem> items = states.Where(a => a.Approved && !archived.Contains((a.Gtin, a.Serial))).Select(a =>
        {
            var r = registered[(a.Gtin, a.Serial)]; var loc = AssetLocations.Resolve(db, a, now);
            // The registry's product name wins; the product model is only a fallback.
            return new PlanItem(a.Gtin, a.Serial, r.ProductionDate, r.ProductName ?? products.GetValueOrDefault(a.Gtin), a.Lifecycle.Status, a.Movement.Status,
                loc.Status == "PROPOSED" ? null : loc.LocationId, loc.Status == "PROPOSED" ? "UNCONFIRMED" : loc.Status, loc.Status == "PROPOSED" ? "Nepotvrzeno – " + loc.Label : loc.Label);
        });
        // Ordering by length first sorts numeric ids naturally, so "9" comes before "10".
        var workers = db.Query("SELECT o.operator_id,o.first_name,o.last_name,o.active,p.permissions_mask FROM operators o JOIN operator_permissions p ON p.operator_id=o.operator_id ORDER BY length(o.operator_id),o.operator_id")
            .Select(r => new PlanWorker(r[0], r[1] + " " + r[2], r[3] == "1", Optional(r[4]))).ToArray();
        // A registry without metadata reports revision 0; Save and Review compare this revision to
        // detect registry changes.
        return new PlanCatalog(MasterRegistry.Metadata(db)?.Revision ?? 0, Sort(items), workers);
    }

    /// <summary>
    /// SELECT * is mapped by position, so this relies on the column order of inventory_plans.
    /// </summary>
    private static PlanHeader Header(string[] r) => new(r[0], r[1], r[2], r[3], r[4], r[5], Num(r[6]), Num(r[7]), Num(r[8]), Num(r[9]), Optional(r[10]), r[11], r[12]);
    private static PlanItem Item(string[] r) => new(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8]);

    internal static InventoryPlan[] Read(string path)
    {
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(path);
        return Read(db);
    }

    /// <summary>
    /// Plans come newest first, with ties broken by id; each plan's items are loaded by a separate
    /// query and sorted.
    /// </summary>
    internal static InventoryPlan[] Read(Database.Database db) => db.Query("SELECT * FROM inventory_plans ORDER BY created_at_ms DESC,plan_id").Select(r =>
    {
        var header = Header(r);
        return new InventoryPlan(header, Sort(db.Query("SELECT gtin,serial_number,production_date,product_name,lifecycle,movement,location_id,location_status,location_label FROM inventory_plan_items WHERE " + Key(header.Id)).Select(Item)));
    }).ToArray();

    /// <summary>
    /// Single throws when the id is missing or appears more than once.
    /// </summary>
    private static InventoryPlan Find(Database.Database db, string id) => Read(db).Single(p => p.Header.Id == id);

    private static void CheckText(string text, int max, bool required)
    {
        // Length is counted in UTF-16 chars; a required text must contain a non-whitespace
        // character, and NUL is never allowed.
        Need(text.Length <= max && (!required || !string.IsNullOrWhiteSpace(text)) && !text.Contains('\0'), "Neplatný text nebo délka.");
        // The throwing encoder rejects unpaired surrogates; the byte count itself is discarded.
        new UTF8Encoding(false, true).GetByteCount(text);
    }

    /// <summary>
    /// Only exact yyyy-MM-dd is accepted, so a day that does not exist in its month fails.
    /// </summary>
    private static void CheckDate(string date) => Need(DateOnly.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _), "Neplatný termín inventury.");

    private static void ValidatePlan(InventoryPlan p)
    {
        var h = p.Header;
        // Status rules: DRAFT has no approval time and no cancel reason, APPROVED has an approval
        // time and no reason, CANCELLED needs a reason and may keep its approval time; any
        // approval time must lie between Created and Updated.
        Need(DataContract.Uuid(h.Id) && DataContract.OperatorId(h.OperatorId) && h.Revision >= 1 && h.RegistryRevision >= 0 && h.Author is null &&
            h.Created > 0 && h.Updated >= h.Created && (h.Approved is null || (h.Approved >= h.Created && h.Approved <= h.Updated)) &&
            ((h.Status == "DRAFT" && h.Approved is null && h.CancelReason is null) || (h.Status == "APPROVED" && h.Approved is not null && h.CancelReason is null) ||
             (h.Status == "CANCELLED" && h.CancelReason is not null)), "PLAN_HEADER_INVALID");
        CheckText(h.Title, 200, true); CheckText(h.Note, 4000, false); CheckDate(h.Date); if (h.CancelReason is not null) CheckText(h.CancelReason, 1000, true);
        // At most 100,000 items, and each (GTIN, serial) pair may appear once.
        Need(p.Items.Length <= 100_000 && p.Items.Select(i => (i.Gtin, i.Serial)).Distinct().Count() == p.Items.Length, "PLAN_ITEMS_DUPLICATE_OR_LIMIT");
        foreach (var i in p.Items)
        {
            Need(DataContract.RegistryIdentity(i.Gtin, i.Serial, i.Date) && i.Lifecycle != "RETIRED", "PLAN_ITEM_INVALID");
            foreach (var v in new[] { i.Product, i.LocationId, i.LocationLabel, i.Lifecycle, i.Movement, i.LocationStatus })
                if (v is not null) { Need(!v.Contains('\0'), "PLAN_ITEM_TEXT_INVALID"); new UTF8Encoding(false, true).GetByteCount(v); }
        }
        // A plan that was ever approved, cancelled ones included, must keep at least one item.
        Need(h.Approved is null || p.Items.Length > 0, "EMPTY_APPROVED_PLAN");
    }

    internal static void Validate(Database.Database db)
    {
        // The stored schema objects must match the bundled name-to-SQL map exactly, with no extra
        // or missing objects.
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(SeldeVex.Evidence.Database.Database.Resource("Evidence.ObjectsV7.json"))!;
        var actual = db.Query("SELECT name,sql FROM sqlite_master WHERE tbl_name IN ('inventory_plans','inventory_plan_items','inventory_plan_audit') AND sql IS NOT NULL");
        Need(actual.Count == expected.Count && actual.All(r => r[0] is not null && expected.TryGetValue(r[0]!, out var sql) && sql == r[1]), "V7_SCHEMA_OBJECT_MISMATCH");
        foreach (var p in Read(db))
        {
            ValidatePlan(p); var h = p.Header;
            var audit = db.Query("SELECT action_type,before_revision,after_revision,before_json,after_json,created_at_ms,reason,audit_id,actor_id FROM inventory_plan_audit WHERE " + Key(h.Id) + " ORDER BY after_revision");
            // One audit row per revision: a plan at revision 3 needs rows 0→1, 1→2 and 2→3.
            Need(audit.Count == h.Revision, "PLAN_AUDIT_COUNT");
            string? previous = null; InventoryPlan? old = null;
            for (var r = 0; r < audit.Count; r++)
            {
                // Each row's before_json must equal the previous row's after_json, so the first
                // row has none and the chain cannot skip or reorder snapshots.
                var a = audit[r]; Need(Num(a[1]) == r && Num(a[2]) == r + 1 && a[3] == previous && a[4] is not null && DataContract.Uuid(a[7]) && a[8] is null, "PLAN_AUDIT_CHAIN");
                var snap = JsonSerializer.Deserialize<InventoryPlan>(a[4]!) ?? throw new InvalidDataException("PLAN_AUDIT_JSON");
                ValidatePlan(snap);
                Need(snap.Header.Id == h.Id && snap.Header.Revision == r + 1 && snap.Header.Updated == Num(a[5]), "PLAN_AUDIT_IDENTITY");
                // Allowed steps: the first row is CREATE to DRAFT, then EDIT keeps DRAFT, APPROVE
                // moves DRAFT to APPROVED, and CANCEL moves any non-cancelled plan to CANCELLED
                // with the audit reason equal to the stored cancel reason.
                Need(r == 0 ? a[0] == "CREATE" && snap.Header.Status == "DRAFT" : old is not null && ((a[0] == "EDIT" && old.Header.Status == "DRAFT" && snap.Header.Status == "DRAFT") ||
                    (a[0] == "APPROVE" && old.Header.Status == "DRAFT" && snap.Header.Status == "APPROVED") || (a[0] == "CANCEL" && old.Header.Status != "CANCELLED" && snap.Header.Status == "CANCELLED" && a[6] == snap.Header.CancelReason)), "PLAN_AUDIT_TRANSITION");
                if (old is not null)
                {
                    var oh = old.Header; var nh = snap.Header;
                    Need(nh.Created == oh.Created && nh.Author == oh.Author && nh.Updated >= oh.Updated, "PLAN_AUDIT_HISTORY");
                    // Approval and cancellation may change only status, times and revision, never
                    // title, note, date, worker, registry revision or items.
                    if (a[0] is "APPROVE" or "CANCEL") Need(nh.Title == oh.Title && nh.Note == oh.Note && nh.Date == oh.Date && nh.OperatorId == oh.OperatorId && nh.RegistryRevision == oh.RegistryRevision && snap.Items.SequenceEqual(old.Items), "PLAN_AUDIT_SCOPE_CHANGED");
                }
                previous = a[4]; old = snap;
            }
            // The last snapshot must serialize the same as the plan rebuilt from the tables.
            Need(previous == Json(p), "PLAN_AUDIT_READBACK");
        }
    }

    private static PlanItem[] Select(PlanCatalog now, PlanItem[] selected)
    {
        Need(selected.Length <= 100_000 && selected.Select(i => (i.Gtin, i.Serial)).Distinct().Count() == selected.Length, "Neplatný nebo duplicitní výběr.");
        var map = now.Items.ToDictionary(i => (i.Gtin, i.Serial));
        // Each selected item must equal its current catalog entry, and the catalog instances are
        // returned sorted; any drift in state or location throws and asks the user to reopen.
        return Sort(selected.Select(i => { Need(map.TryGetValue((i.Gtin, i.Serial), out var n) && n == i && n.Lifecycle != "RETIRED", "Majetek nebo jeho stav se změnil. Znovu otevři výběr."); return n; }));
    }

    private static void Worker(PlanCatalog cat, string id) => Need(cat.Workers.Any(w => w.Id == id && w.Eligible), "Pracovník musí být aktivní a mít oprávnění E07.");

    private static void InsertItems(Database.Database db, InventoryPlan p)
    {
        foreach (var i in p.Items) db.Execute("INSERT INTO inventory_plan_items VALUES(" + Values(p.Header.Id, i.Gtin, i.Serial, i.Date, i.Product, i.Lifecycle, i.Movement, i.LocationId, i.LocationStatus, i.LocationLabel) + ")");
    }
    private static void Audit(Database.Database db, string action, InventoryPlan? before, InventoryPlan after, string? reason = null)
    {
        var h = after.Header;
        // The audit row's time is the new header's Updated, and a plan's first row records before
        // revision 0 with null before JSON, matching what Validate expects.
        db.Execute("INSERT INTO inventory_plan_audit VALUES(" + Values(Guid.NewGuid().ToString("D"), h.Id, action, h.Updated, null, before?.Header.Revision ?? 0, h.Revision, before is null ? null : Json(before), Json(after), reason) + ")");
        // Reading the plan back and comparing JSON catches any stored value that differs from what
        // was meant to be written.
        Need(Json(Find(db, h.Id)) == Json(after), "PLAN_WRITE_READBACK");
    }

    internal static string Save(string path, string backups, InventoryPlan? expected, string title, string note, string date, string operatorId, long registryRevision, PlanItem[] selected, Action<Database.Database>? capacity = null)
    {
        // The title is trimmed before its checks, while the note is kept as given.
        title = title.Trim(); CheckText(title, 200, true); CheckText(note, 4000, false); CheckDate(date);
        var id = expected?.Header.Id ?? Guid.NewGuid().ToString("D");
        BackupGuard.Execute(path, backups, db =>
        {
            // The registry revision seen by the caller must still be current, and the worker must
            // still be eligible, inside the guarded write.
            var cat = Catalog(db); Need(cat.Revision == registryRevision, "Registr se změnil. Znovu otevři plán."); Worker(cat, operatorId);
            var items = Select(cat, selected); var now = Now(); var old = expected?.Header;
            // Updated never goes below the previous Updated, even if the clock went back; Created
            // is kept on edits and the revision grows by one.
            var h = new PlanHeader(id, title, note, date, operatorId, "DRAFT", checked((old?.Revision ?? 0) + 1), cat.Revision, old?.Created ?? now, Math.Max(now, old?.Updated ?? now), null, null, null);
            var p = new InventoryPlan(h, items); ValidatePlan(p);
            if (expected is null) db.Execute("INSERT INTO inventory_plans VALUES(" + Values(h.Id, h.Title, h.Note, h.Date, h.OperatorId, h.Status, h.Revision, h.RegistryRevision, h.Created, h.Updated, h.Approved, h.Author, h.CancelReason) + ")");
            else
            {
                if (old is null) throw new InvalidOperationException("PLAN_HEADER_MISSING");
                // The stored plan must still serialize exactly as the caller's copy and still be a
                // draft, so a concurrent change makes the save fail.
                Need(Json(Find(db, id)) == Json(expected) && old.Status == "DRAFT", "Plán se změnil nebo je uzamčený.");
                // When nothing changed, the save returns early with no new revision and no audit
                // row; the id is still returned.
                if (old.Title == title && old.Note == note && old.Date == date && old.OperatorId == operatorId && old.RegistryRevision == cat.Revision && expected.Items.SequenceEqual(items)) return;
                // Items are replaced completely: old rows are deleted and InsertItems writes the
                // new set.
                db.Execute("DELETE FROM inventory_plan_items WHERE " + Key(id));
                db.Execute("UPDATE inventory_plans SET title=" + Lit(title) + ",note=" + Lit(note) + ",planned_date=" + Lit(date) + ",operator_id=" + Lit(operatorId) + ",revision=" + Lit(h.Revision) + ",registry_revision=" + Lit(h.RegistryRevision) + ",updated_at_ms=" + Lit(h.Updated) + " WHERE " + Key(id));
            }
            InsertItems(db, p); Audit(db, expected is null ? "CREATE" : "EDIT", expected, p);
            CheckCapacity(db, capacity);
        });
        return id;
    }

    private static PlanReview Review(Database.Database db, InventoryPlan expected)
    {
        var old = Find(db, expected.Header.Id);
        Need(Json(old) == Json(expected) && old.Header.Status == "DRAFT", "Plán se změnil nebo je uzamčený.");
        Need(old.Items.Length > 0, "Prázdný plán nelze schválit.");
        // The draft must still reference the current registry revision; otherwise it has to be
        // saved again before approval.
        var cat = Catalog(db); Worker(cat, old.Header.OperatorId); Need(cat.Revision == old.Header.RegistryRevision, "Registr se změnil. Otevři a aktualizuj rozpracovaný plán.");
        // Select is called only to throw if any item drifted from the catalog; its result is not
        // used.
        Select(cat, old.Items);
        var keys = old.Items.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        // Warnings list uncertain movement, lifecycle or location, then overlaps with other open
        // approved inventory plans and, from version 8, with open approved maintenance plans.
        var warnings = old.Items.Where(i => i.Movement is "UNKNOWN" or "CONFLICT" || i.Lifecycle == "CONFLICT" || i.LocationStatus is not ("CONFIRMED" or "HI"))
                .Select(i => $"Nejistý stav/lokalita: {i.Gtin} / {i.Serial} ({i.Movement}, {i.LocationLabel})")
            .Concat(Read(db).Where(x => x.Header.Id != old.Header.Id && x.Header.Status == "APPROVED" && !TaskResults.Closed(db, x.Header.Id))
                .SelectMany(x => x.Items.Where(i => keys.Contains((i.Gtin, i.Serial))).Select(i => $"Překryv: {i.Gtin} / {i.Serial} – {x.Header.Id}")))
            .Concat(db.Version() < 8 ? [] :
                MaintenancePlanner.Read(db).Where(x => x.Header.Status == "APPROVED" && !TaskResults.Closed(db, x.Header.Id))
                    .SelectMany(x => x.Items.Where(i => keys.Contains((i.Gtin, i.Serial))).Select(i => $"Překryv BTK/servisu: {i.Gtin} / {i.Serial} – {x.Header.Id}")))
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return new PlanReview(old, warnings);
    }
    internal static PlanReview Review(string path, InventoryPlan expected)
    {
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(path);
        return Review(db, expected);
    }

    internal static void Approve(string path, string backups, PlanReview expected, Action<Database.Database>? capacity = null) => BackupGuard.Execute(path, backups, db =>
    {
        // The review is repeated inside the write, and its warnings must equal the ones the user
        // was shown.
        var now = Review(db, expected.Plan); Need(now.Warnings.SequenceEqual(expected.Warnings), "Upozornění se změnila. Znovu ověř plán.");
        // One time stamp serves as both Updated and Approved, keeping Approved at or before
        // Updated and not before Created.
        var h = now.Plan.Header; var t = Math.Max(Now(), h.Updated);
        var nh = h with { Status = "APPROVED", Revision = checked(h.Revision + 1), Updated = t, Approved = t };
        db.Execute("UPDATE inventory_plans SET status='APPROVED',revision=" + Lit(nh.Revision) + ",updated_at_ms=" + Lit(t) + ",approved_at_ms=" + Lit(t) + " WHERE " + Key(nh.Id));
        Audit(db, "APPROVE", now.Plan, new(nh, now.Plan.Items));
        CheckCapacity(db, capacity);
    });

    internal static void Cancel(string path, string backups, InventoryPlan expected, string reason, Action<Database.Database>? capacity = null)
    {
        reason = reason.Trim(); CheckText(reason, 1000, true);
        BackupGuard.Execute(path, backups, db =>
        {
            // Drafts and approved plans alike can be cancelled, but only while the stored copy
            // still equals the caller's.
            var old = Find(db, expected.Header.Id); Need(Json(old) == Json(expected) && old.Header.Status != "CANCELLED", "Plán se změnil nebo už byl zrušen.");
            // Items and any approval time are kept, so the plan stays valid under the rules for
            // approved plans.
            var h = old.Header; var nh = h with { Status = "CANCELLED", Revision = checked(h.Revision + 1), Updated = Math.Max(Now(), h.Updated), CancelReason = reason };
            db.Execute("UPDATE inventory_plans SET status='CANCELLED',revision=" + Lit(nh.Revision) + ",updated_at_ms=" + Lit(nh.Updated) + ",cancel_reason=" + Lit(reason) + " WHERE " + Key(nh.Id));
            Audit(db, "CANCEL", old, new(nh, old.Items), reason);
            CheckCapacity(db, capacity);
        });
    }

    internal static string Detail(string path, InventoryPlan p)
    {
        using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(path);
        // Returns the stored plan together with its full audit trail, ordered by revision, as
        // indented JSON.
        return JsonSerializer.Serialize(new { plan = Find(db, p.Header.Id), audit = db.Query("SELECT action_type,created_at_ms,before_revision,after_revision,before_json,after_json,reason FROM inventory_plan_audit WHERE " + Key(p.Header.Id) + " ORDER BY after_revision") }, new JsonSerializerOptions { WriteIndented = true });
    }
}
