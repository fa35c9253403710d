/*
 * Stores and checks task results and delivery acknowledgements in an evidence database. It
 * upgrades the schema to versions 9 and 10, decodes incoming result packets and cross-checks them
 * against plans, evidence records and inventory sessions, then reports on results and evaluates
 * them. Every write runs inside BackupGuard.Execute; Stage, Delivery and the upgrades first decide
 * from a read snapshot whether a write is needed, and Stage and Evaluate read back afterwards.
 * CheckLinks yields a VALID, WAITING or CONFLICT pair with a reason, which Stage stores and
 * Status, Report, Closed and Evaluate later read. Read returns nothing below version 9, so callers
 * still work on files without these tables.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Inventory;

namespace SeldeVex.Evidence.Dashboard;

internal static class TaskResults
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Renders a value as an SQL literal through DataIntegrity.Literal; row values placed into SQL
    /// text below go through it.
    /// </summary>
    static string L(object? x) => DataIntegrity.Literal(x);
    /// <summary>
    /// Parses a database text cell as an invariant-culture long; a null cell throws RESULT_NUMBER
    /// rather than reading as zero.
    /// </summary>
    static long Num(string? x) => long.Parse(x ?? throw new InvalidDataException("RESULT_NUMBER"), Inv);
    /// <summary>
    /// Throws InvalidOperationException carrying the code when the condition is false; the
    /// attribute lets the compiler treat the condition as true afterwards, so null tests inside it
    /// narrow nullability.
    /// </summary>
    static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool b, string code) { if (!b) throw new InvalidOperationException(code); }
    /// <summary>
    /// The two tables added at version 9, used for emptiness checks and restore digests.
    /// </summary>
    static string[] Tables => ["task_results", "task_delivery"];
    /// <summary>
    /// Upgrades a version 8 file to 9; versions 9 to 12 return unchanged and anything else throws.
    /// The capacity callback runs inside the guarded write after the migration checks pass.
    /// </summary>
    internal static void EnsureV9(string path, string backups, Action<Database.Database>? capacity = null)
    {
        // The version comes from a snapshot that is disposed before the guarded write opens the
        // file.
        int v; using (var db = Database.Database.OpenReadSnapshot(path)) v = db.Version();
        Need(v is >= 8 and <= 12, "V8_OR_LATER_REQUIRED"); if (v >= 9) return;
        BackupGuard.Execute(path, backups, db =>
        {
            // Repeated inside the guard so a file upgraded between the snapshot and the write is
            // left alone.
            if (db.Version() >= 9) return;
            // Digest of all version 8 tables taken before the script runs; it must match
            // afterwards, so the migration may add objects but not alter legacy data.
            var before = InventoryPlanner.Digest(db, Database.Database.Columns(8).Keys);
            db.Execute(Database.Database.Resource("Evidence.MigrationV9.sql")); db.Execute("PRAGMA user_version=9"); db.Validate();
            // Both new tables must also be empty straight after migration; either failure throws
            // inside the guard.
            Need(before == InventoryPlanner.Digest(db, Database.Database.Columns(8).Keys) && Tables.All(t => db.Scalar("SELECT count(*) FROM " + t) == "0"), "V9_CHANGED_LEGACY");
            capacity?.Invoke(db);
        });
    }
    /// <summary>
    /// Fingerprints task_results as a SHA-256 hex string over all rows, ordered by every column.
    /// Each cell becomes type:value, with null as empty, real printed to 26 significant digits and
    /// anything else as the hex of its blob cast, so a change of storage class also changes the
    /// hash; integer 5 becomes integer:35.
    /// </summary>
    static string ResultRows(Database.Database db)
    {
        var c = Database.Database.Columns(9)["task_results"];
        // Columns come from the version 9 layout, so the same lanes are read before and after the
        // version 10 script.
        string lanes = string.Join(",", c.Select(x => $"typeof(\"{x}\")||':'||CASE typeof(\"{x}\") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',\"{x}\") ELSE hex(CAST(\"{x}\" AS BLOB)) END"));
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(db.Query("SELECT " + lanes + " FROM task_results ORDER BY " + string.Join(",", Enumerable.Range(1, c.Length))))));
    }
    /// <summary>
    /// Brings the file to version 9 first, then applies the version 10 script once.
    /// </summary>
    internal static void EnsureV10(string path, string backups, Action<Database.Database>? capacity = null)
    {
        EnsureV9(path, backups, capacity);
        int v; using (var db = Database.Database.OpenReadSnapshot(path)) v = db.Version();
        if (v >= 10) return;
        BackupGuard.Execute(path, backups, db =>
        {
            // Inside the guard the file must still be exactly version 9; a newer file throws here
            // instead of returning.
            Need(db.Version() == 9, "V9_REQUIRED_FOR_V10");
            // task_results is left out of the digest and compared by row fingerprint instead, so
            // the script may redefine that table but not change its values.
            var cols = Database.Database.Columns(9).Keys.Where(t => t != "task_results").ToArray(); string before=InventoryPlanner.Digest(db,cols), rows=ResultRows(db);
            db.Execute(Database.Database.Resource("Evidence.MigrationV10.sql")); db.Execute("PRAGMA user_version=10"); db.Validate();
            Need(before==InventoryPlanner.Digest(db,cols)&&rows==ResultRows(db),"V10_MIGRATION_CHANGED_DATA"); capacity?.Invoke(db);
        });
    }
    /// <summary>
    /// Allows any restore when the current file predates version 9 or has no result or delivery
    /// rows. Otherwise the candidate must be version 9 or later with identical digests of both
    /// tables, or the restore stops with a message pointing to isolated restore.
    /// </summary>
    internal static void ProtectRestore(Database.Database current, Database.Database candidate)
    {
        if (current.Version() < 9 || Tables.All(t => current.Scalar("SELECT count(*) FROM " + t) == "0")) return;
        Need(candidate.Version() >= 9 && InventoryPlanner.Digest(current, Tables) == InventoryPlanner.Digest(candidate, Tables), "Obnova zastavena: výsledky úkolů a potvrzení se liší. Použij izolovanou obnovu.");
    }
    /// <summary>
    /// Validates a packet against its address and returns the parsed result, throwing on the first
    /// broken rule. The checks run in this order: part list and hash, field lists of the root and
    /// of each item, identity, session id, per-item rules, and item order.
    /// </summary>
    internal static ResultData Decode(ResultAddress a, TransferPacket p)
    {
        // The part list that the manifest implies for this address must equal the packet's parts
        // element by element before the payload hash is verified.
        Need(TransferFormat.ResultManifest(p.Manifest, a).SequenceEqual(p.Parts), "RESULT_PART_SPEC"); TransferFormat.Verify(p, a.sha256);
        using var doc = TransferFormat.Parse(p.Payload); var e = doc.RootElement;
        TransferFormat.Fields(e, ["type", "version", "result_id", "plan_id", "plan_revision", "operator_id", "app_instance_id", "kind", "status", "started_at_ms", "finished_at_ms", "inventory_session_id", "note", "items"]);
        foreach (var x in e.GetProperty("items").EnumerateArray()) TransferFormat.Fields(x, ["gtin", "serial_number", "record_id", "raw_text", "raw_hex", "scanned_at_ms", "scan_time_zone_id", "observation_note"]);
        var d = JsonSerializer.Deserialize<ResultData>(e) ?? throw new InvalidDataException("RESULT_JSON");
        // Every identity field must equal the address and status must be FINISHED or CANCELLED.
        // The finish time may equal the start time but not precede it.
        Need(d.type == "HIAI_TASK_RESULT" && d.version == 1 && d.result_id == a.result_id && d.plan_id == a.plan_id && d.plan_revision == a.plan_revision && d.operator_id == a.operator_id && d.app_instance_id == a.app_instance_id && d.kind == a.kind && d.status is "FINISHED" or "CANCELLED" && d.started_at_ms > 0 && d.finished_at_ms >= d.started_at_ms && d.note is not null && d.items is not null, "RESULT_PAYLOAD_IDENTITY");
        // An INVENTURA result must carry a UUID session id; every other kind must carry none.
        Need(d.kind == "INVENTURA" ? DataContract.Uuid(d.inventory_session_id) : d.inventory_session_id is null, "RESULT_SESSION_ID");
        // keys rejects a repeated GTIN and serial pair; recordIds rejects one record id used by
        // two items.
        var keys = new HashSet<(string, string)>(); var recordIds = new HashSet<string>(StringComparer.Ordinal);
        // A missing record id is allowed only for INVENTURA, as an observation outside the
        // register; a present id must be a UUID used once.
        foreach (var i in d.items!) { Need(i is not null && i.gtin is not null && i.serial_number is not null && Gs1Parser.ValidGtin(i.gtin) && Gs1Parser.ValidSerial(i.serial_number) && i.raw_text is not null && i.scan_time_zone_id is not null && i.observation_note is not null && i.scanned_at_ms > 0 && keys.Add((i.gtin, i.serial_number)), "RESULT_OBSERVATION"); Need(i.record_id is null ? d.kind == "INVENTURA" : DataContract.Uuid(i.record_id) && recordIds.Add(i.record_id), "RESULT_RECORD_ID"); }
        // Items must already be sorted ordinally by GTIN then serial; with the uniqueness check
        // this makes the order strict.
        Need(d.items.SequenceEqual(d.items.OrderBy(i => i.gtin, StringComparer.Ordinal).ThenBy(i => i.serial_number, StringComparer.Ordinal)), "RESULT_ITEM_ORDER");
        return d;
    }
    /// <summary>
    /// Finds the plan among inventory plans, typed INVENTURA, and maintenance plans, typed through
    /// TaskPublisher.Kind; SingleOrDefault throws if the id matches more than one.
    /// </summary>
    static TaskPublication? Plan(Database.Database db, string id)
        => InventoryPlanner.Read(db).Where(p => p.Header.Id == id).Select(p => new TaskPublication(p.Header, "INVENTURA", p.Items))
            .Concat(MaintenancePlanner.Read(db).Where(p => p.Header.Id == id).Select(p => new TaskPublication(p.Header.AsInventory(), TaskPublisher.Kind(p.Header.Kind), p.Items))).SingleOrDefault();
    /// <summary>
    /// Conflicts return at once, while missing evidence or an unfinished session only sets waiting.
    /// A later call can therefore turn WAITING into VALID once the data arrives.
    /// </summary>
    internal static (string, string) CheckLinks(Database.Database db, ResultData r)
    {
        var plan = Plan(db, r.plan_id); if (plan is null) return ("WAITING", "PLAN_MISSING");
        var h = plan.Header;
        // The result must report the revision the plan had when work started. For a cancelled plan
        // that is one below the header, so header revision 4 marked cancelled expects
        // plan_revision 3. A CANCELLED result needs a cancelled plan.
        if (!TaskPublisher.Eligible(h) || h.OperatorId != r.operator_id || plan.Kind != r.kind || r.plan_revision != (h.Status == "CANCELLED" ? h.Revision - 1 : h.Revision) || (r.status == "CANCELLED" && h.Status != "CANCELLED")) return ("CONFLICT", "PLAN_IDENTITY_OR_REVISION");
        if (db.Version() >= 9)
        {
            var claimed = r.items.Where(i => i.record_id is not null).Select(i => i.record_id!).ToHashSet(StringComparer.Ordinal);
            // A record already claimed by a VALID result of another plan cannot be claimed again.
            if (Read(db).Any(x => x.Data.plan_id != r.plan_id && x.Validation == "VALID" && x.Data.items.Any(i => i.record_id is not null && claimed.Contains(i.record_id)))) return ("CONFLICT", "EVIDENCE_ALREADY_LINKED_TO_OTHER_PLAN");
        }
        var expected = plan.Items.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        // Maintenance results may report only planned items; inventory results may include
        // unplanned ones.
        if (r.kind != "INVENTURA" && r.items.Any(i => !expected.Contains((i.gtin, i.serial_number)))) return ("CONFLICT", "UNPLANNED_MAINTENANCE");
        // The event type each linked record must carry: E07 for inventory, E06 for BTK, and E05
        // for any other kind.
        bool waiting = false; var evt = r.kind == "INVENTURA" ? "E07" : r.kind == "BTK" ? "E06" : "E05";
        foreach (var i in r.items)
        {
            // An unregistered observation must parse from its raw text to the same GTIN and serial
            // it claims.
            if (i.record_id is null) { var id = Gs1Parser.Parse(i.raw_text).Identity; if (id is null || id.Gtin != i.gtin || id.SerialNumber != i.serial_number) return ("CONFLICT", "UNKNOWN_OBSERVATION_GS1"); continue; }
            var e = db.Query("SELECT gtin,serial_number,operator_id,app_instance_id,scanned_at_ms,event_type,inventory_session_id,raw_text,raw_hex,scan_time_zone_id FROM evidence_records WHERE record_id=" + L(i.record_id)).SingleOrDefault();
            // A record not yet imported makes the result wait rather than conflict.
            if (e is null) { waiting = true; continue; }
            // All ten stored columns must match the item and the result; the scan time is compared
            // as a number.
            if (e[0] != i.gtin || e[1] != i.serial_number || e[2] != r.operator_id || e[3] != r.app_instance_id || Num(e[4]) != i.scanned_at_ms || e[5] != evt || e[6] != r.inventory_session_id || e[7] != i.raw_text || e[8] != i.raw_hex || e[9] != i.scan_time_zone_id) return ("CONFLICT", "EVIDENCE_IDENTITY_MISMATCH");
        }
        if (r.inventory_session_id is not null)
        {
            var s = db.Query("SELECT operator_id,app_instance_id,inventory_status,started_at_ms,finished_at_ms FROM inventory_sessions WHERE inventory_session_id=" + L(r.inventory_session_id)).SingleOrDefault();
            if (s is null) waiting = true;
            else
            {
                // Operator, app instance and start time must match even while the session is still
                // open.
                if (s[0] != r.operator_id || s[1] != r.app_instance_id || Num(s[3]) != r.started_at_ms) return ("CONFLICT", "SESSION_IDENTITY");
                if (s[2] != "FINISHED") waiting = true;
                else
                {
                    if (Num(s[4]) != r.finished_at_ms) return ("CONFLICT", "SESSION_FINISH_TIME");
                    var sessionIds = db.Query("SELECT record_id FROM evidence_records WHERE inventory_session_id=" + L(r.inventory_session_id)).Select(x => x[0]).ToHashSet(StringComparer.Ordinal);
                    var linkedIds = r.items.Where(i => i.record_id is not null).Select(i => i.record_id!).ToHashSet(StringComparer.Ordinal);
                    // Session evidence missing from the result is a conflict. Linked ids not yet
                    // present in the session only leave the result waiting.
                    if (sessionIds.Except(linkedIds).Any()) return ("CONFLICT", "SESSION_EXTRA_EVIDENCE");
                    if (!sessionIds.SetEquals(linkedIds)) waiting = true;
                }
            }
        }
        return waiting ? ("WAITING", "EVIDENCE_MISSING") : ("VALID", "");
    }
    /// <summary>
    /// Rebuilds the address from the stored id, plan, device and hash columns plus revision,
    /// operator, app instance and kind from the manifest, then runs Decode again. A stored row that
    /// no longer decodes throws when read.
    /// </summary>
    static StoredResult ReadRow(string[] row)
    {
        var manifest = TransferFormat.Utf.GetBytes(row[5]); var payload = TransferFormat.Utf.GetBytes(row[6]);
        using var envelope = TransferFormat.Parse(manifest); var root = envelope.RootElement;
        var identity = new ResultAddress(row[2], row[0], row[1], TransferFormat.N(root, "plan_revision"), TransferFormat.S(root, "operator_id"), TransferFormat.S(root, "app_instance_id"), TransferFormat.S(root, "kind"), row[3], row[4]);
        var data = Decode(identity, new TransferPacket(manifest, payload, TransferFormat.ResultManifest(manifest, identity)));
        // Cells 8 to 11 hold the validation, reason, evaluation time and evaluation note written
        // by Stage and Evaluate.
        return new StoredResult(identity, data, row[8], row[9], row[10] is null ? null : Num(row[10]), row[11]);
    }
    /// <summary>
    /// Rows are ordered by receipt time, then result id.
    /// </summary>
    internal static StoredResult[] Read(Database.Database db, string? plan = null)
        => db.Version() < 9 ? [] : db.Query("SELECT * FROM task_results" + (plan is null ? "" : " WHERE plan_id=" + L(plan)) + " ORDER BY received_at_ms,result_id").Select(ReadRow).ToArray();
    /// <summary>
    /// Requires the stored definitions on both tables to match the version 9 or 10 JSON exactly, by
    /// count and SQL text. It then requires every evaluated result to be VALID and every delivery
    /// row to be well-formed.
    /// </summary>
    internal static void Validate(Database.Database db)
    {
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(Database.Database.Resource(db.Version() >= 10 ? "Evidence.ObjectsV10.json" : "Evidence.ObjectsV9.json"))!;
        var rows = db.Query("SELECT name,sql FROM sqlite_master WHERE tbl_name IN ('task_results','task_delivery') AND sql IS NOT NULL");
        Need(rows.Count == expected.Count && rows.All(r => r[0] is not null && expected.TryGetValue(r[0]!, out var sql) && sql == r[1]), "TASK_RESULT_SCHEMA_OBJECT_MISMATCH");
        foreach (var r in Read(db)) Need(r.Evaluated is null || r.Validation == "VALID", "RESULT_EVALUATION_STATE");
        foreach (var d in db.Query("SELECT plan_id,revision,sha256 FROM task_delivery")) Need(DataContract.Uuid(d[0]) && Num(d[1]) > 0 && TransferFormat.HashOk(d[2]), "DELIVERY_STATE");
    }
    /// <summary>
    /// True only when the plan has exactly one result, and that result is VALID and evaluated.
    /// </summary>
    internal static bool Closed(Database.Database db, string id) => db.Version() >= 9 && db.Scalar("SELECT count(*) FROM task_results WHERE plan_id=" + L(id)) == "1" && db.Scalar("SELECT count(*) FROM task_results WHERE plan_id=" + L(id) + " AND validation='VALID' AND evaluated_at_ms IS NOT NULL") == "1";
    internal static string Status(Database.Database db, PlanHeader h)
    {
        // More than one result for a plan shows as a result conflict, whatever their states.
        if (db.Version() < 9) return "—"; var r = Read(db, h.Id); if (r.Length > 1) return "KONFLIKT VÝSLEDKŮ";
        if (r.Length == 1) return r[0].Validation switch { "WAITING" => "ČEKÁ NA EVIDENCI", "CONFLICT" => "K OVĚŘENÍ", _ => r[0].Evaluated is null ? "K VYHODNOCENÍ" : "VYHODNOCENO" };
        // With no result, the plan shows as delivered only when a delivery row exists for its
        // current revision.
        return db.Scalar("SELECT count(*) FROM task_delivery WHERE plan_id=" + L(h.Id) + " AND revision=" + L(h.Revision)) == "1" ? "DORUČENO ACK-A" : "—";
    }
    internal static bool Stage(Workspace w, ResultAddress a, TransferPacket packet) => Stage(w.PathDb, w.Backups, a, packet, db => WorkspaceBackup.CheckPlanCapacity(w, db));
    /// <summary>
    /// Returns true only when the result is VALID and is the only result for its plan. The guarded
    /// write is skipped when the stored validation and reason are already current. A resend with a
    /// different address throws, and an evaluated result cannot leave VALID.
    /// </summary>
    internal static bool Stage(string path, string backups, ResultAddress a, TransferPacket packet, Action<Database.Database> capacity)
    {
        var data = Decode(a, packet); var manifest = TransferFormat.Utf.GetString(packet.Manifest); var payload = TransferFormat.Utf.GetString(packet.Payload); bool changed;
        using (var read = Database.Database.OpenReadSnapshot(path))
        {
            var old = Read(read, data.plan_id).SingleOrDefault(x => x.Data.result_id == data.result_id);
            if (old is not null) Need(old.Address == a, "RESULT_IMMUTABLE_CONFLICT"); var check = CheckLinks(read, data); changed = old is null || old.Validation != check.Item1 || old.Reason != check.Item2;
        }
        if (changed) BackupGuard.Execute(path, backups, db =>
        {
            // Recomputed under the guard because the database may have changed since the snapshot.
            var old = Read(db, data.plan_id).SingleOrDefault(x => x.Data.result_id == data.result_id); var check = CheckLinks(db, data);
            // New rows record receipt time now and leave the evaluation time and note null.
            if (old is null) db.Execute("INSERT INTO task_results VALUES(" + string.Join(",", new object?[]{a.result_id,a.plan_id,a.device,a.manifest_sha256,a.sha256,manifest,payload,Workspace.Now(),check.Item1,check.Item2,null,null}.Select(L)) + ")");
            else { Need(old.Address == a, "RESULT_IMMUTABLE_CONFLICT"); Need(old.Evaluated is null || check.Item1 == "VALID", "EVALUATED_RESULT_CHANGED"); db.Execute("UPDATE task_results SET validation=" + L(check.Item1) + ",validation_reason=" + L(check.Item2) + " WHERE result_id=" + L(a.result_id)); }
            capacity(db);
        });
        // A fresh snapshot confirms the row exists with the same address.
        using var db2 = Database.Database.OpenReadSnapshot(path); var saved = Read(db2, data.plan_id).Single(x => x.Data.result_id == data.result_id); Need(saved.Address == a, "RESULT_READBACK"); return saved.Validation == "VALID" && Read(db2, data.plan_id).Length == 1;
    }
    /// <summary>
    /// Keeps one delivery hash per plan revision; a repeat with the same hash does nothing, and a
    /// different hash throws DELIVERY_CONFLICT.
    /// </summary>
    internal static void Delivery(Workspace w, TaskPacket p)
    {
        using (var db = Database.Database.OpenReadSnapshot(w.PathDb)) { var old = db.Scalar("SELECT max(sha256) FROM task_delivery WHERE plan_id=" + L(p.Id) + " AND revision=" + L(p.Revision)); if (old is not null) { Need(old == p.Hash, "DELIVERY_CONFLICT"); return; } }
        BackupGuard.Execute(w.PathDb, w.Backups, db => { db.Execute("INSERT INTO task_delivery VALUES(" + L(p.Id) + "," + L(p.Revision) + "," + L(p.Hash) + ")"); WorkspaceBackup.CheckPlanCapacity(w, db); });
    }
    /// <summary>
    /// Builds a text report: plan header lines, then for each result the counts of items done,
    /// missing, outside the plan and outside the register, followed by the missing list and one
    /// line per item.
    /// </summary>
    internal static string Report(string path, string id)
    {
        using var db = Database.Database.OpenReadSnapshot(path); var plan = Plan(db, id) ?? throw new InvalidOperationException("PLAN_MISSING"); var results = Read(db, id);
        var expected = plan.Items.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        var l = new List<string> { plan.Header.Title, "PLÁN: " + id, "PRACOVNÍK: " + plan.Header.OperatorId, "STAV: " + Status(db, plan.Header), "PLÁNOVÁNO: " + plan.Items.Length };
        foreach (var r in results)
        {
            // Only items with record ids count as observed, so a planned but unregistered item
            // still counts as missing.
            var observed = r.Data.items.Where(i => i.record_id is not null).Select(i => (Gtin: i.gtin, Serial: i.serial_number)).ToHashSet();
            l.Add(""); l.Add("VÝSLEDEK: " + r.Data.result_id + " | " + r.Data.status + " | " + r.Validation + " " + r.Reason); l.Add("REVIZE ZAHÁJENÍ: " + r.Data.plan_revision); l.Add((r.Validation == "VALID" ? "HOTOVO: " : "HLÁŠENO (NEOVĚŘENO): ") + expected.Intersect(observed).Count() + " / " + expected.Count); l.Add("NENALEZENO / NEPROVEDENO: " + expected.Except(observed).Count()); l.Add("MIMO PLÁN: " + r.Data.items.Count(i => !expected.Contains((i.gtin, i.serial_number)))); l.Add("MIMO REGISTR: " + r.Data.items.Count(i => i.record_id is null)); l.Add("POZNÁMKA: " + r.Data.note);
            foreach (var m in expected.Except(observed).OrderBy(k => k.Gtin, StringComparer.Ordinal).ThenBy(k => k.Serial, StringComparer.Ordinal)) l.Add("CHYBÍ | " + m.Gtin + " / " + m.Serial);
            // For maintenance kinds, the linked record's event note maps to a verdict tag, and a
            // missing record or any other note gives UNKNOWN; inventory lines get no tag.
            foreach (var o in r.Data.items) { var evalResult = o.record_id is null ? null : db.Scalar("SELECT max(event_note) FROM evidence_records WHERE record_id=" + L(o.record_id)); string q = r.Data.kind == "INVENTURA" ? "" : evalResult switch { "RESULT=PASS" => " PASS", "RESULT=FAIL" => " FAIL", "RESULT=REPAIRED" => " REPAIRED", "RESULT=UNRESOLVED" => " UNRESOLVED", _ => " UNKNOWN" };
                l.Add((o.record_id is null ? "MIMO REGISTR" : expected.Contains((o.gtin, o.serial_number)) ? "EVIDOVÁNO" : "MIMO PLÁN") + q + " | " + o.gtin + " / " + o.serial_number + " | " + o.record_id + " | " + o.observation_note); }
            if (r.Evaluated is not null) l.Add("VYHODNOCENÍ: " + r.EvaluationNote);
            if (plan.Header.Status == "CANCELLED") l.Add("VÝJIMKA: PLÁN BYL ZRUŠEN.");
        }
        return string.Join(Environment.NewLine, l);
    }
    /// <summary>
    /// Marks the plan's single VALID, unevaluated result as evaluated. Links and
    /// ServiceClosureGuard reasons are rechecked inside the guarded write, and any reason blocks
    /// the evaluation and is listed in the message.
    /// </summary>
    internal static void Evaluate(Workspace w, string id, string note)
    {
        Need(!string.IsNullOrWhiteSpace(note) && note.Length <= 4000, "Uveď poznámku k vyhodnocení.");
        BackupGuard.Execute(w.PathDb, w.Backups, db =>
        {
            var rows = Read(db, id); Need(rows.Length == 1 && rows[0].Validation == "VALID" && rows[0].Evaluated is null && CheckLinks(db, rows[0].Data).Item1 == "VALID", "Výsledek není připraven k vyhodnocení nebo je v konfliktu.");
            var plan = Plan(db, id) ?? throw new InvalidOperationException("PLAN_MISSING");
            var skipRisks = ServiceClosureGuard.Reasons(db, plan, rows[0], Workspace.Now());
            Need(skipRisks.Length == 0, "SP STOP – servis nelze uzavřít:\n" + string.Join("\n", skipRisks));
            // The evaluation time is never earlier than the receipt time, even if the clock is
            // behind the stored value.
            db.Execute("UPDATE task_results SET evaluated_at_ms=max(received_at_ms," + L(Workspace.Now()) + "),evaluation_note=" + L(note) + " WHERE result_id=" + L(rows[0].Data.result_id));
            WorkspaceBackup.CheckPlanCapacity(w, db);
        });
        // A fresh snapshot confirms that Closed now holds for the plan.
        using var read = Database.Database.OpenReadSnapshot(w.PathDb); Need(Closed(read, id), "RESULT_EVALUATION_READBACK");
    }
}
