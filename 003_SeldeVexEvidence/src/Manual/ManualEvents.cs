/*
 * Records operator-entered evidence (manual events, corrections and asset approvals) in the
 * evidence database, and migrates that database from schema version 2 to 3, which adds the
 * manual_events table. Each write runs inside BackupGuard.Execute, and that receipt becomes
 * Before. Post then makes a second BackupGuard pass to confirm that the logical hash still equals
 * the one taken inside the write. Insert is the shared core: it validates the draft, records the
 * operator's names and turns a repeat of an identical draft into a skip. Approvals go through
 * MasterRegistry.Merge, which runs a precheck and then the insert.
 */
namespace SeldeVex.Evidence.Manual;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Backup;
using Contracts;
using Dashboard;
using Database;
using Integrity;
using Maintenance;
using Registry;

internal sealed record ManualDraft(string Id, string Gtin, string Serial,
    string ProductionDate, string Origin, string? EventType, long EventAtMs,
    long CreatedAtMs, string TimeZone, string OperatorId, string? Note = null,
    string? TargetKind = null, string? TargetId = null, string? Reason = null);

internal sealed record ManualReceipt(string Status, BackupReceipt Before,
    BackupReceipt After, string LogicalSha256, MergeResult? Approval = null);

/// <summary>
/// Signals that the write committed but the backup or hash check after it failed; Before lets the
/// caller find the receipt of the committed change.
/// </summary>
internal sealed class PostCommitBackupException(BackupReceipt before,
    Exception inner) : IOException("COMMIT_SUCCEEDED_POST_BACKUP_FAILED", inner)
{ internal BackupReceipt Before { get; } = before; }

internal static class ManualEvents
{
    /// <summary>
    /// Strict UTF-8 with no BOM: invalid input throws rather than being replaced, which Decode and
    /// Validate rely on.
    /// </summary>
    static readonly UTF8Encoding Utf = new(false, true);
    static void Need(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }
    static string Lit(object? value) => DataIntegrity.Literal(value);
    /// <summary>
    /// Returns text as hex of its raw bytes, so the exact stored bytes reach Decode; NULL stays
    /// NULL.
    /// </summary>
    static string Hex(string c) => $@"CASE WHEN {c} IS NULL THEN NULL ELSE hex(CAST({c} AS BLOB)) END";
    static string? Decode(string? h) => h is null ? null : Utf.GetString(Convert.FromHexString(h));
    /// <summary>
    /// Fingerprints every version-2 table, both its sqlite_master rows and all of its data. Tables
    /// are sorted ordinally so the hash is stable; the result is lowercase SHA-256 hex of the JSON.
    /// </summary>
    internal static string V2State(Database db)
    {
        var parts = new List<object>();
        foreach (var (table, columns) in Database.Columns(2).OrderBy(x => x.Key,
            StringComparer.Ordinal))
        {
            parts.Add(db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master " +
                "WHERE tbl_name=" + Lit(table) + " ORDER BY type,name"));
            // Each cell becomes type:value, so integer 1 gives "integer:31" while text '1' gives
            // "text:31". Reals use printf %!.26g to keep full precision.
            string select = string.Join(",", columns.Select(column =>
                $"typeof(\"{column}\")||':'||CASE typeof(\"{column}\") WHEN 'null' " +
                $"THEN '' WHEN 'real' THEN printf('%!.26g',\"{column}\") ELSE " +
                $"hex(CAST(\"{column}\" AS BLOB)) END"));
            // ORDER BY 1,2,…,n sorts on every column, so row order cannot vary between runs.
            parts.Add(db.Query($@"SELECT {select} FROM ""{table}"" ORDER BY {
                string.Join(",", Enumerable.Range(1, columns.Length))}"));
        }
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts))).ToLowerInvariant();
    }
    /// <summary>
    /// Requires version 2, then applies the script and sets the version to 3. Afterwards the legacy
    /// fingerprint must be unchanged and manual_events must be empty.
    /// </summary>
    internal static void ApplyMigration(Database db)
    {
        db.Validate();
        Need(db.Version() == 2, "MIGRATION_REQUIRES_V2");
        string before = V2State(db);
        db.Execute(Database.Resource("Evidence.MigrationV3.sql"));
        db.Execute("PRAGMA user_version=3");
        db.Validate();
        Need(V2State(db) == before && db.Scalar("SELECT count(*) FROM manual_events") == "0",
            "MIGRATION_CHANGED_LEGACY");
    }
    internal static BackupReceipt Migrate(string path, string backups) =>
        BackupGuard.Execute(path, backups, ApplyMigration);
    static void Validate(ManualDraft d)
    {
        Need(DataContract.Uuid(d.Id) && DataContract.RegistryIdentity(d.Gtin,
            d.Serial, d.ProductionDate) && DataContract.OperatorId(d.OperatorId), "MANUAL_IDENTITY");
        // The event may not be later than its creation time; CreatedAtMs has a fixed upper bound.
        Need(d.EventAtMs > 0 && d.CreatedAtMs >= d.EventAtMs &&
            d.CreatedAtMs <= 253402300799999 && DataContract.TimeZone(d.TimeZone), "MANUAL_TIME");
        Need(d.Origin is "MANUAL" or "CORRECTION" or "ASSET_APPROVAL", "MANUAL_ORIGIN");
        // Approvals carry no event type and take their event time from creation time. Every other
        // origin needs a known event code other than E07.
        Need(d.Origin == "ASSET_APPROVAL"
            ? d.EventType is null && d.EventAtMs == d.CreatedAtMs
            : d.EventType is not null && DataContract.Events.ContainsKey(d.EventType) && d.EventType != "E07", "MANUAL_EVENT");
        // Only corrections may link to a target, and that target must be a different record with a
        // non-blank reason.
        if (d.Origin == "CORRECTION")
            Need(d.TargetKind is "SCAN" or "MANUAL" && DataContract.Uuid(d.TargetId) &&
                d.TargetId != d.Id && !string.IsNullOrWhiteSpace(d.Reason), "CORRECTION_LINK");
        else Need(d.TargetKind is null && d.TargetId is null && d.Reason is null, "CORRECTION_LINK");
        // Counting bytes with the strict encoding throws on text that is not valid UTF-8, such as
        // an unpaired surrogate.
        foreach (string? text in new[] { d.Note, d.Reason, d.TimeZone })
            if (text is not null) _ = Utf.GetByteCount(text);
    }
    /// <summary>
    /// Returns true when it inserts, false when an identical row already exists; a different row
    /// with the same id throws.
    /// </summary>
    static bool Insert(Database db, ManualDraft d)
    {
        Validate(d);
        Need(db.Version() >= 3, "V3_REQUIRED");
        string byId = "record_id IS " + Lit(d.Id);
        var columns = Database.Columns(3)["manual_events"];
        var existing = db.Query("SELECT " + Hex("operator_first_name") + "," +
            Hex("operator_last_name") + " FROM manual_events WHERE " + byId).SingleOrDefault();
        string? first, last;
        // Reuses the names already stored, so a rename of the operator cannot make an identical
        // resubmission look like a conflict.
        if (existing is not null)
        {
            first = Decode(existing[0]);
            last = Decode(existing[1]);
        }
        else
        {
            var op = db.Query("SELECT " + Hex("first_name") + "," + Hex("last_name") +
                " FROM operators WHERE active=1 AND operator_id IS " + Lit(d.OperatorId)).SingleOrDefault();
            Need(op is not null, "ACTIVE_OPERATOR_REQUIRED");
            first = Decode(op![0]);
            last = Decode(op[1]);
        }
        // Paired by index with the manual_events columns, so this order must match the column
        // order.
        object?[] values = [d.Id, d.Gtin, d.Serial, d.ProductionDate, d.Origin,
            d.EventType, d.EventAtMs, d.CreatedAtMs, d.TimeZone, d.OperatorId,
            first, last, d.Note, d.TargetKind, d.TargetId, d.Reason];
        // IS compares NULL safely, and COLLATE BINARY requires exact bytes.
        string sameValues = string.Join(" AND ", columns.Select((c, i) => $"{c} IS {Lit(values[i])} COLLATE BINARY"));
        if (existing is not null)
        {
            Need(db.Scalar("SELECT count(*) FROM manual_events WHERE " + sameValues) == "1",
                "MANUAL_UUID_CONFLICT");
            return false;
        }
        // The id must not already be used by an imported evidence record.
        Need(db.Scalar("SELECT count(*) FROM evidence_records WHERE record_id IS " + Lit(d.Id)) == "0",
            "CROSS_SOURCE_UUID_CONFLICT");
        Need(db.Scalar("SELECT count(*) FROM master_registry WHERE gtin IS " + Lit(d.Gtin) +
            " AND serial_number IS " + Lit(d.Serial) + " AND production_date IS " +
            Lit(d.ProductionDate)) == "1", "APPROVED_ASSET_REQUIRED");
        // A correction may not target a movement that SpImportGuard lists as rejected.
        if (d.Origin == "CORRECTION" && d.TargetId is not null)
            Need(!SpImportGuard.Rejected(db).ContainsKey(d.TargetId), "SP_REJECTED_MOVEMENT_IMMUTABLE");
        if (d.Origin == "MANUAL" && d.EventType == "E02")
            HygieneGuard.RequireDispatch(db, d.Gtin, d.Serial, d.EventAtMs, d.CreatedAtMs);
        db.Execute("INSERT INTO manual_events (" + string.Join(",", columns) + ") VALUES (" +
            string.Join(",", values.Select(Lit)) + ")");
        // Reads the row back to confirm that exactly one stored row matches every value.
        Need(db.Scalar("SELECT count(*) FROM manual_events WHERE " + sameValues) == "1",
            "MANUAL_READBACK");
        return true;
    }
    /// <summary>
    /// Any failure, including a hash mismatch, is wrapped together with the pre-commit receipt.
    /// </summary>
    static BackupReceipt Post(string path, string postRoot, string expected, BackupReceipt before)
    {
        try
        {
            return BackupGuard.Execute(path, postRoot, db =>
            Need(BackupGuard.LogicalHash(db) == expected, "POST_COMMIT_STATE_CHANGED"));
        }
        catch (Exception ex) { throw new PostCommitBackupException(before, ex); }
    }
    /// <summary>
    /// Status SKIP means an identical row already existed. Both backup passes still run, and hash
    /// is set inside the callback.
    /// </summary>
    internal static ManualReceipt Save(string path, string backups, string postRoot, ManualDraft d)
    {
        Validate(d);
        Need(d.Origin != "ASSET_APPROVAL", "USE_EXPLICIT_APPROVAL");
        bool inserted = false;
        string? hash = null;
        var receipt = BackupGuard.Execute(path, backups, db =>
        {
            inserted = Insert(db, d);
            hash = BackupGuard.LogicalHash(db);
        });
        return new(inserted ? "INSERT" : "SKIP", receipt,
            Post(path, postRoot, hash!, receipt), hash!);
    }
    /// <summary>
    /// The draft must name the same asset, and the registry must not hold that asset yet. A
    /// matching candidate must list only that production date. Unlike Save, an existing identical
    /// draft is an error here.
    /// </summary>
    internal static ManualReceipt ApproveNew(string path, string backups, string postRoot,
        string snapshots, RegistryAsset asset, ManualDraft d)
    {
        Validate(d);
        Need(d.Origin == "ASSET_APPROVAL" && d.Gtin == asset.Gtin &&
            d.Serial == asset.SerialNumber && d.ProductionDate == asset.ProductionDate,
            "APPROVAL_IDENTITY");
        string? hash = null;
        var merged = MasterRegistry.Merge(path, backups, snapshots, [asset], d.Id, d.CreatedAtMs, db =>
        {
            Need(db.Version() >= 3, "V3_REQUIRED");
            Need(!MasterRegistry.Read(db).Any(a => a.Gtin == asset.Gtin &&
                a.SerialNumber == asset.SerialNumber), "ALREADY_APPROVED");
            var candidate = MasterRegistry.Candidates(db).SingleOrDefault(c =>
                c.Gtin == asset.Gtin && c.SerialNumber == asset.SerialNumber);
            Need(candidate is null || (candidate.Dates.Length == 1 &&
                candidate.Dates[0] == asset.ProductionDate), "CANDIDATE_DATE_CONFLICT");
        }, db =>
        {
            Need(Insert(db, d), "APPROVAL_ALREADY_LOGGED");
            hash = BackupGuard.LogicalHash(db);
        });
        return new("INSERT", merged.Backup, Post(path, postRoot, hash!, merged.Backup), hash!, merged);
    }
}
