/*
 * Keeps maintenance plans of kind BTK or SERVICE, each a header plus a sorted list of registry
 * items, in three tables added by the v8 migration, and proves their state against an audit chain.
 * Save, Approve and Cancel run inside BackupGuard.Execute. Each re-reads the stored plan and
 * requires it to serialize to the same JSON as the caller's expected copy. It then updates rows
 * and appends one audit row whose after_json must read back identical to the plan. Review computes
 * the warnings that Approve re-checks before approving, and Validate replays every plan's audit
 * rows from revision 0 up to the stored state.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Integrity;

namespace SeldeVex.Evidence.Inventory;

// Čistý v8 plánovač prohlídek/servisu nad v7 identity kódů.
internal static class MaintenancePlanner
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The three v8 tables: the migration must leave them empty, and ProtectRestore compares their
    /// digest between databases.
    /// </summary>
    static readonly string[] Tables = ["maintenance_plans", "maintenance_plan_items", "maintenance_plan_audit"];
    static string Lit(object? v) => DataIntegrity.Literal(v);

    static void Need(bool b, string text)
    {
        if (!b) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Parses with invariant culture; a null value throws PLAN_NUMBER_MISSING before long.Parse is
    /// reached.
    /// </summary>
    static long Num(string? s) => long.Parse(s ?? throw new InvalidDataException("PLAN_NUMBER_MISSING"), Inv);
    static long? Optional(string? s) => s is null ? null : Num(s);
    static string Json<T>(T value) => JsonSerializer.Serialize(value);
    static string Values(params object?[] v) => string.Join(",", v.Select(Lit));
    /// <summary>
    /// IS keeps the comparison a true or false result even when a side is NULL.
    /// </summary>
    static string Key(string id) => "plan_id IS " + Lit(id);
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Ordinal Gtin-then-Serial order makes item lists independent of row order, so JSON
    /// comparisons of plans are stable.
    /// </summary>
    static PlanItem[] Sort(IEnumerable<PlanItem> xs) => [.. xs.OrderBy(x => x.Gtin, StringComparer.Ordinal).ThenBy(x => x.Serial, StringComparer.Ordinal)];
    static string Digest(Database.Database db, IEnumerable<string> tables) => InventoryPlanner.Digest(db, tables);
    /// <summary>
    /// Digest over the table names listed in the v7 column map, used to prove the migration leaves
    /// legacy data untouched.
    /// </summary>
    internal static string LegacyDigest(Database.Database db) => Digest(db, Database.Database.Columns(7).Keys);

    // Stará data se nemění; nové tabulky jsou odvozený návrh ověřený auditem.
    internal static void ApplyMigration(Database.Database db)
    {
        db.Validate();
        Need(db.Version() == 7, "V7_REQUIRED_FOR_V8");
        // Taken before the migration script so the check below can compare the v7 tables before
        // and after it.
        var before = LegacyDigest(db);
        db.Execute(Database.Database.Resource("Evidence.MigrationV8.sql"));
        db.Execute("PRAGMA user_version=8");
        db.Validate();
        // Both conditions share one error: the legacy digest is unchanged and every new table
        // still has zero rows.
        Need(before == LegacyDigest(db) && Tables.All(t => db.Scalar("SELECT count(*) FROM " + t) == "0"), "V8_MIGRATION_CHANGED_LEGACY");
    }

    internal static void EnsureV8(string path, string backups, Action<Database.Database>? capacity = null)
    {
        int version;
        // Only the version is read, from a snapshot disposed before any write starts.
        using (var db = Database.Database.OpenReadSnapshot(path)) version = db.Version();
        Need(version is >= 7 and <= 12, "V7_OR_V8_REQUIRED");
        // Versions 8 to 12 pass unchanged; only 7 is migrated, followed by the size limit and any
        // caller check on the same db.
        if (version == 7) BackupGuard.Execute(path, backups, db => { ApplyMigration(db); CheckCapacity(db, capacity); });
    }

    static void CheckCapacity(Database.Database db, Action<Database.Database>? capacity)
    {
        // checked makes an overflowing product throw instead of wrapping; 32 MiB is 33,554,432
        // bytes, so 8192 pages of 4096 bytes sit exactly at the limit.
        Need(checked(Num(db.Scalar("PRAGMA page_count")) * Num(db.Scalar("PRAGMA page_size"))) <= 32L * 1024 * 1024,
            "Plán BTK/servisu by překročil stávající limit databáze v záloze (32 MiB).");
        // The optional caller check runs only after the built-in limit has passed.
        capacity?.Invoke(db);
    }

    internal static void ProtectRestore(Database.Database current, Database.Database candidate)
    {
        // Nothing to protect when the current database predates v8 or holds no plans; any
        // candidate may then be restored.
        if (current.Version() < 8 || current.Scalar("SELECT count(*) FROM maintenance_plans") == "0") return;
        // Otherwise the candidate must be v8 or later and match the plan, item and audit tables by
        // digest.
        Need(candidate.Version() >= 8 && Digest(current, Tables) == Digest(candidate, Tables),
            "Obnova zastavena: záloha nemá totožné plány BTK/servisu a audit. Aktuální plány zůstávají zachovány; použij izolovanou obnovu.");
    }

    internal static PlanCatalog Catalog(string path) => InventoryPlanner.Catalog(path);

    internal static PlanCatalog Catalog(Database.Database db)
    {
        Need(db.Version() >= 8, "V8_REQUIRED");
        return InventoryPlanner.Catalog(db);
    }

    /// <summary>
    /// Permission bits tested against a worker's mask in Worker; a mask of 48 allows both kinds, 16
    /// only SERVICE.
    /// </summary>
    internal static long Bit(string kind) => kind switch
    {
        "BTK" => 32,
        "SERVICE" => 16,
        _ => throw new InvalidOperationException("MAINTENANCE_KIND_INVALID"),
    };

    /// <summary>
    /// Maps a maintenance_plans row by position: columns 6 to 9 are revision, registry revision,
    /// created and updated times, and 10 is the optional approval time.
    /// </summary>
    static MaintenanceHeader Header(string[] r) => new(r[0], r[1], r[2], r[3], r[4], r[5], Num(r[6]), Num(r[7]), Num(r[8]), Num(r[9]),
        Optional(r[10]), r[11], r[12], r[13]);

    static PlanItem Item(string[] r) => new(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8]);

    internal static MaintenancePlan[] Read(string path)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return Read(db);
    }

    /// <summary>
    /// Plans come newest-created first with ties broken by plan_id; each plan's items are loaded by
    /// a separate query and sorted with Sort.
    /// </summary>
    internal static MaintenancePlan[] Read(Database.Database db) => db.Query("SELECT * FROM maintenance_plans ORDER BY created_at_ms DESC,plan_id")
        .Select(r => { var h = Header(r); return new MaintenancePlan(h, Sort(db.Query("SELECT gtin,serial_number,production_date,product_name,lifecycle,movement,location_id,location_status,location_label FROM maintenance_plan_items WHERE " + Key(h.Id)).Select(Item))); }).ToArray();

    /// <summary>
    /// Single throws when the id is absent, so callers fail instead of acting on a missing plan.
    /// </summary>
    static MaintenancePlan Find(Database.Database db, string id) => Read(db).Single(p => p.Header.Id == id);

    static void CheckText(string text, int max, bool required)
    {
        // Length counts UTF-16 units; required text needs a non-whitespace character, and no text
        // may contain NUL.
        Need(text.Length <= max && (!required || !string.IsNullOrWhiteSpace(text)) && !text.Contains('\0'), "Neplatný text nebo délka.");
        // The throwing UTF-8 encoder rejects unpaired surrogates; the byte count itself is
        // discarded.
        new UTF8Encoding(false, true).GetByteCount(text);
    }

    static void CheckDate(string date) =>
        Need(DateOnly.TryParseExact(date, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _), "Neplatný termín úkonu.");

    static void ValidatePlan(MaintenancePlan p)
    {
        var h = p.Header;
        // Called only for its throw on an unknown kind.
        Bit(h.Kind);
        // Status decides which optional fields exist: DRAFT has neither approval time nor cancel
        // reason, APPROVED has an approval time, and CANCELLED has a reason and may keep an
        // earlier approval time. Author must be null, and any approval time must lie between the
        // created and updated times.
        Need(DataContract.Uuid(h.Id) && DataContract.OperatorId(h.OperatorId) && h.Revision >= 1 && h.RegistryRevision >= 0 &&
            ((h.Status == "DRAFT" && h.Approved is null && h.CancelReason is null) || (h.Status == "APPROVED" && h.Approved is not null && h.CancelReason is null) || (h.Status == "CANCELLED" && h.CancelReason is not null)) &&
            h.Author is null && h.Created > 0 && h.Updated >= h.Created && (h.Approved is not { } dt || (dt >= h.Created && dt <= h.Updated)), "PLAN_HEADER_INVALID");
        CheckText(h.Title, 200, true); CheckText(h.Note, 4000, false); CheckDate(h.Date);
        if (h.CancelReason is not null) CheckText(h.CancelReason, 1000, true);
        // Items are capped at 100,000, and each (Gtin, Serial) pair may appear once.
        Need(p.Items.Length <= 100000 && p.Items.Select(i => (i.Gtin, i.Serial)).Distinct().Count() == p.Items.Length, "PLAN_ITEMS_DUPLICATE_OR_LIMIT");
        foreach (var i in p.Items)
        {
            Need(DataContract.RegistryIdentity(i.Gtin, i.Serial, i.Date) && i.Lifecycle != "RETIRED", "PLAN_ITEM_INVALID");
            foreach (var s in new[] { i.Product, i.LocationId, i.LocationLabel, i.Lifecycle, i.Movement, i.LocationStatus })
                if (s is not null) { Need(!s.Contains('\0'), "PLAN_ITEM_TEXT_INVALID"); new UTF8Encoding(false, true).GetByteCount(s); }
        }
        // An approval time requires items, which also applies to a plan cancelled after approval.
        Need(h.Approved is null || p.Items.Length > 0, "EMPTY_APPROVED_PLAN");
    }

    internal static void Validate(Database.Database db)
    {
        // The expected schema maps each object name to its exact CREATE sql text, so any extra,
        // missing or altered object fails.
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(Database.Database.Resource("Evidence.ObjectsV8.json"))!;
        var objects = db.Query("SELECT name,sql FROM sqlite_master WHERE tbl_name IN ('maintenance_plans','maintenance_plan_items','maintenance_plan_audit') AND sql IS NOT NULL");
        Need(objects.Count == expected.Count && objects.All(r => r[0] is not null && expected.TryGetValue(r[0]!, out var s) && s == r[1]), "V8_SCHEMA_OBJECT_MISMATCH");
        foreach (var plan in Read(db))
        {
            ValidatePlan(plan);
            var h = plan.Header;
            // Ordered by after_revision so that index i is the step from revision i to i+1.
            var audit = db.Query("SELECT action_type,before_revision,after_revision,before_json,after_json,created_at_ms,reason,audit_id,actor_id FROM maintenance_plan_audit WHERE " + Key(h.Id) + " ORDER BY after_revision");
            // One audit row per revision: a plan at revision 3 must have exactly three rows.
            Need(audit.Count == h.Revision, "PLAN_AUDIT_COUNT");
            string? previous = null; MaintenancePlan? prior = null;
            for (var i = 0; i < audit.Count; i++)
            {
                // Each row links to the previous one: before_json equals the prior after_json
                // (null for the first), audit_id is a UUID and actor_id stays null.
                var r = audit[i]; Need(Num(r[1]) == i && Num(r[2]) == i + 1 && r[3] == previous && r[4] is not null && DataContract.Uuid(r[7]) && r[8] is null, "PLAN_AUDIT_CHAIN");
                var after = JsonSerializer.Deserialize<MaintenancePlan>(r[4]!) ?? throw new InvalidDataException("PLAN_AUDIT_JSON");
                // The row's timestamp must equal the snapshot's updated time, which is what Audit
                // writes.
                ValidatePlan(after); Need(after.Header.Id == h.Id && after.Header.Revision == i + 1 && after.Header.Updated == Num(r[5]), "PLAN_AUDIT_IDENTITY");
                // Allowed steps: CREATE only as the first row and into DRAFT, EDIT from draft to
                // draft, APPROVE from draft to approved, and CANCEL from any non-cancelled status
                // with the row reason equal to the snapshot's reason.
                Need(i == 0 && r[0] == "CREATE" && after.Header.Status == "DRAFT" || prior is not null && ((r[0] == "EDIT" && prior.Header.Status == "DRAFT" && after.Header.Status == "DRAFT") || (r[0] == "APPROVE" && prior.Header.Status == "DRAFT" && after.Header.Status == "APPROVED") || (r[0] == "CANCEL" && prior.Header.Status != "CANCELLED" && after.Header.Status == "CANCELLED" && r[6] == after.Header.CancelReason)), "PLAN_AUDIT_TRANSITION");
                if (prior is not null)
                {
                    // Kind, creation time and author never change, and the updated time never goes
                    // backwards.
                    var pre = prior.Header; Need(after.Header.Kind == pre.Kind && after.Header.Created == pre.Created && after.Header.Author == pre.Author && after.Header.Updated >= pre.Updated, "PLAN_AUDIT_HISTORY");
                    // Approving or cancelling may not alter the title, note, date, operator,
                    // registry revision or items.
                    if (r[0] is "APPROVE" or "CANCEL") Need(after.Header.Title == pre.Title && after.Header.Note == pre.Note && after.Header.Date == pre.Date && after.Header.OperatorId == pre.OperatorId && after.Header.RegistryRevision == pre.RegistryRevision && after.Items.SequenceEqual(prior.Items), "PLAN_AUDIT_SCOPE_CHANGED");
                }
                previous = r[4]; prior = after;
            }
            // The last snapshot must serialize exactly like the stored plan, tying the live rows
            // to the chain.
            Need(previous == Json(plan), "PLAN_AUDIT_READBACK");
        }
    }

    static PlanItem[] Select(PlanCatalog now, PlanItem[] selected)
    {
        // Same limit and uniqueness rule as ValidatePlan, applied to the caller's selection.
        Need(selected.Length <= 100000 && selected.Select(i => (i.Gtin, i.Serial)).Distinct().Count() == selected.Length, "Neplatný nebo duplicitní výběr.");
        // ToDictionary throws if the current catalog itself repeats a (Gtin, Serial) key.
        var map = now.Items.ToDictionary(i => (i.Gtin, i.Serial));
        // Each selected item must still exist and compare equal to its catalog entry, so any
        // change since the selection was shown fails; the catalog instances are returned, sorted.
        return Sort(selected.Select(i => { Need(map.TryGetValue((i.Gtin, i.Serial), out var n) && n == i && n.Lifecycle != "RETIRED", "Majetek nebo jeho stav se změnil. Znovu otevři výběr."); return n; }));
    }

    /// <summary>
    /// Requires an active worker with this id whose non-null mask contains the kind's bit.
    /// </summary>
    static void Worker(PlanCatalog cat, string id, string kind) => Need(cat.Workers.Any(w => w.Id == id && w.Active && w.Mask is { } m && (m & Bit(kind)) != 0), "Pracovník musí být aktivní a mít oprávnění k vybranému úkonu.");

    static void InsertItems(Database.Database db, MaintenancePlan p)
    {
        // One INSERT per item; the positional VALUES list must follow the maintenance_plan_items
        // column order.
        foreach (var i in p.Items) db.Execute("INSERT INTO maintenance_plan_items VALUES(" + Values(p.Header.Id, i.Gtin, i.Serial, i.Date, i.Product, i.Lifecycle, i.Movement, i.LocationId, i.LocationStatus, i.LocationLabel) + ")");
    }

    static void Audit(Database.Database db, string action, MaintenancePlan? before, MaintenancePlan after, string? reason = null)
    {
        var h = after.Header;
        // Positional row: new audit id, plan id, action, the plan's updated time as the timestamp,
        // null actor, the revision before (0 on create) and after, both JSON snapshots, and the
        // reason.
        db.Execute("INSERT INTO maintenance_plan_audit VALUES(" + Values(Guid.NewGuid().ToString("D"), h.Id, action, h.Updated, null, before?.Header.Revision ?? 0, h.Revision,
            before is null ? null : Json(before), Json(after), reason) + ")");
        // Reading the plan back and comparing JSON proves the rows just written match the snapshot
        // stored in the audit.
        Need(Json(Find(db, h.Id)) == Json(after), "PLAN_WRITE_READBACK");
    }

    internal static string Save(string path, string backups, MaintenancePlan? expected, string kind, string title, string note, string date,
        string operatorId, long registryRevision, PlanItem[] selected, Action<Database.Database>? capacity = null)
    {
        // Only the title is trimmed; the note is stored as given.
        title = title.Trim();
        CheckText(title, 200, true); CheckText(note, 4000, false); CheckDate(date);
        // An existing plan keeps its id; a new one gets a fresh UUID before the guarded block
        // runs.
        var id = expected?.Header.Id ?? Guid.NewGuid().ToString("D");
        BackupGuard.Execute(path, backups, db =>
        {
            var cat = Catalog(db);
            // Optimistic check: the caller's registry revision must equal the catalog's current
            // one.
            Need(cat.Revision == registryRevision, "Registr se změnil. Znovu otevři plán.");
            Worker(cat, operatorId, kind);
            Need(expected is null || expected.Header.Kind == kind, "Typ existujícího plánu nelze změnit.");
            var items = Select(cat, selected); var now = Now(); var old = expected?.Header;
            // Revision rises by one with overflow checking, creation time is kept, and updated
            // time never moves back: old updated 1000 with the clock at 900 gives 1000. Status
            // returns to DRAFT with approval time, author and reason cleared.
            var header = new MaintenanceHeader(id, title, note, date, operatorId, "DRAFT", checked((old?.Revision ?? 0) + 1), cat.Revision,
                old?.Created ?? now, Math.Max(now, old?.Updated ?? now), null, null, null, kind);
            var plan = new MaintenancePlan(header, items); ValidatePlan(plan);
            if (expected is null)
                db.Execute("INSERT INTO maintenance_plans VALUES(" + Values(header.Id, header.Title, header.Note, header.Date, header.OperatorId, header.Status, header.Revision,
                    header.RegistryRevision, header.Created, header.Updated, header.Approved, header.Author, header.CancelReason, header.Kind) + ")");
            else
            {
                if (old is null) throw new InvalidOperationException("PLAN_HEADER_MISSING");
                // The stored plan must still match the caller's copy exactly and still be a draft.
                Need(Json(Find(db, id)) == Json(expected) && old.Status == "DRAFT", "Plán se změnil nebo je uzamčený.");
                // An unchanged edit leaves the block with no revision bump, no audit row and no
                // capacity check, and Save still returns the id.
                if (old.Title == title && old.Note == note && old.Date == date && old.OperatorId == operatorId && old.RegistryRevision == cat.Revision &&
                    expected.Items.SequenceEqual(items)) return;
                // Old items are removed here and the new selection is inserted after the header
                // update.
                db.Execute("DELETE FROM maintenance_plan_items WHERE " + Key(id));
                db.Execute("UPDATE maintenance_plans SET title=" + Lit(title) + ",note=" + Lit(note) + ",planned_date=" + Lit(date) + ",operator_id=" + Lit(operatorId) + ",revision=" + Lit(header.Revision) + ",registry_revision=" + Lit(header.RegistryRevision) + ",updated_at_ms=" + Lit(header.Updated) + " WHERE " + Key(id));
            }
            InsertItems(db, plan); Audit(db, expected is null ? "CREATE" : "EDIT", expected, plan);
            CheckCapacity(db, capacity);
        });
        return id;
    }

    static MaintenanceReview Review(Database.Database db, MaintenancePlan expected)
    {
        var current = Find(db, expected.Header.Id);
        Need(Json(current) == Json(expected) && current.Header.Status == "DRAFT", "Plán se změnil nebo je uzamčený.");
        Need(current.Items.Length > 0, "Prázdný plán nelze schválit.");
        var cat = Catalog(db);
        Worker(cat, current.Header.OperatorId, current.Header.Kind);
        Need(cat.Revision == current.Header.RegistryRevision, "Registr se změnil. Otevři a aktualizuj rozpracovaný plán.");
        // The result is discarded; the call re-verifies each item against the catalog and throws
        // on any change.
        Select(cat, current.Items);
        var keys = current.Items.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        // Warnings cover items with uncertain movement, lifecycle or location, and overlaps with
        // other approved maintenance or inventory plans that TaskResults.Closed does not report
        // closed. Ordinal sorting lets Approve compare the lists element by element.
        var warnings = current.Items.Where(i => i.Movement is "UNKNOWN" or "CONFLICT" || i.Lifecycle == "CONFLICT" || i.LocationStatus is not ("CONFIRMED" or "HI"))
            .Select(i => $"Nejistý stav/lokalita: {i.Gtin} / {i.Serial} ({i.Movement}, {i.LocationLabel})")
            .Concat(Read(db).Where(x => x.Header.Id != current.Header.Id && x.Header.Status == "APPROVED" && !TaskResults.Closed(db, x.Header.Id)).SelectMany(x => x.Items.Where(i => keys.Contains((i.Gtin, i.Serial))).Select(i => $"Překryv: {i.Gtin} / {i.Serial} – {x.Header.Id}")))
            .Concat(InventoryPlanner.Read(db).Where(x => x.Header.Status == "APPROVED" && !TaskResults.Closed(db, x.Header.Id)).SelectMany(x => x.Items.Where(i => keys.Contains((i.Gtin, i.Serial))).Select(i => $"Překryv inventury: {i.Gtin} / {i.Serial} – {x.Header.Id}")))
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return new MaintenanceReview(current, warnings);
    }

    internal static MaintenanceReview Review(string path, MaintenancePlan expected)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return Review(db, expected);
    }

    internal static void Approve(string path, string backups, MaintenanceReview expected, Action<Database.Database>? capacity = null) => BackupGuard.Execute(path, backups, db =>
    {
        var now = Review(db, expected.Plan);
        // Approval is refused if the warnings differ, in content or order, from those the caller
        // reviewed.
        Need(now.Warnings.SequenceEqual(expected.Warnings), "Upozornění se změnila. Znovu ověř plán.");
        // t serves as both the updated and the approval time, so ValidatePlan's range check on the
        // approval time holds.
        var h = now.Plan.Header; var t = Math.Max(Now(), h.Updated);
        var header = h with { Status = "APPROVED", Revision = checked(h.Revision + 1), Updated = t, Approved = t };
        db.Execute("UPDATE maintenance_plans SET status='APPROVED',revision=" + Lit(header.Revision) + ",updated_at_ms=" + Lit(t) + ",approved_at_ms=" + Lit(t) + " WHERE " + Key(header.Id));
        Audit(db, "APPROVE", now.Plan, new MaintenancePlan(header, now.Plan.Items));
        CheckCapacity(db, capacity);
    });

    internal static void Cancel(string path, string backups, MaintenancePlan expected, string reason, Action<Database.Database>? capacity = null)
    {
        // Reason is trimmed and checked before the guarded block, with the same 1000 limit
        // ValidatePlan applies.
        reason = reason.Trim(); CheckText(reason, 1000, true);
        BackupGuard.Execute(path, backups, db =>
        {
            var current = Find(db, expected.Header.Id);
            // Drafts and approved plans can be cancelled; an already cancelled one cannot.
            Need(Json(current) == Json(expected) && current.Header.Status != "CANCELLED", "Plán se změnil nebo už byl zrušen.");
            var h = current.Header;
            // Any approval time is kept; only status, revision, updated time and reason change.
            var header = h with { Status = "CANCELLED", Revision = checked(h.Revision + 1), Updated = Math.Max(Now(), h.Updated), CancelReason = reason };
            db.Execute("UPDATE maintenance_plans SET status='CANCELLED',revision=" + Lit(header.Revision) + ",updated_at_ms=" + Lit(header.Updated) + ",cancel_reason=" + Lit(reason) + " WHERE " + Key(header.Id));
            Audit(db, "CANCEL", current, new MaintenancePlan(header, current.Items), reason);
            CheckCapacity(db, capacity);
        });
    }

    internal static string Detail(string path, MaintenancePlan p)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        // Audit rows are emitted as raw column arrays in revision order beside the plan, with
        // indented output.
        return JsonSerializer.Serialize(new { plan = Find(db, p.Header.Id), audit = db.Query("SELECT action_type,created_at_ms,before_revision,after_revision,before_json,after_json,reason FROM maintenance_plan_audit WHERE " + Key(p.Header.Id) + " ORDER BY after_revision") }, new JsonSerializerOptions { WriteIndented = true });
    }
}
