/*
 * Keeps the operator directory in a versioned SQLite database. Reads of profiles, permissions and
 * photos come from read snapshots, and the write entry points run their changes inside
 * BackupGuard.Execute callbacks. Each such write re-reads the stored row and requires it to equal
 * the state the caller loaded. It returns early when nothing would change; otherwise it updates,
 * reads back to verify, and appends an operator_audit row. ApplyMigration builds the version-6
 * profile, permission and ID-reservation tables from version 5, then proves through a hash that
 * the version-5 tables were left unchanged. New IDs come from NextId over all reserved IDs, so an
 * ID already used in operators or history tables is not handed out again.
 */
using System.Globalization;
using System.Net.Mail;
using System.Numerics;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Integrity;
using System.Drawing.Imaging;

namespace SeldeVex.Evidence.Users;

/// <summary>
/// Holds no mutable state. Each method either opens its own snapshot from a path or works on the
/// database handle passed in by BackupGuard or a caller.
/// </summary>
internal static class UserRegistry
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// These are the tables whose operator_id values count as used IDs besides operators itself.
    /// IdQuery unions them, and Validate requires every ID found there to have a reservation row.
    /// </summary>
    private static readonly string[] HistoryTables = ["evidence_records", "inventory_sessions", "manual_events", "location_assignments", "asset_location_decisions"];
    /// <summary>
    /// Trims non-blank text and turns null or whitespace-only text into null, e.g. "  a " becomes
    /// "a" and "   " becomes null.
    /// </summary>
    internal static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    internal static UserPermissionState ReadPermissions(string path, string id)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return ReadPermissions(db, id);
    }
    /// <summary>
    /// Requires schema 6 or later and a well-formed ID, and throws if the operator has no
    /// permissions row. A NULL mask stays null, distinct from 0. The revision must be at least 1
    /// and the timestamp positive.
    /// </summary>
    private static UserPermissionState ReadPermissions(Database.Database db, string id)
    {
        Need(db.Version() >= 6 && DataContract.OperatorId(id), "V6_OR_OPERATOR_ID_INVALID");
        var r = db.Query("SELECT permissions_mask,permissions_revision,updated_at_ms FROM operator_permissions WHERE operator_id IS " + Lit(id)).SingleOrDefault() ?? throw new InvalidOperationException("Oprávnění pracovníka nenalezena.");
        long? mask = r[0] is null ? null : long.Parse(r[0]!, Inv);
        long rev = long.Parse(r[1]!, Inv), at = long.Parse(r[2]!, Inv);
        Need(PermissionBits.Valid(mask) && rev >= 1 && at > 0, "PERMISSIONS_INVALID");
        return new(id, mask, rev, at);
    }
    /// <summary>
    /// The caller passes the state it displayed, and nothing is written unless the stored state
    /// still equals it. Because of the null checks, a null mask can only be kept, never newly
    /// assigned: null is accepted only when expected is already null, and then the equality check
    /// returns before any write.
    /// </summary>
    internal static BackupReceipt SetPermissions(string path, string backups, UserPermissionState expected, long? mask)
    {
        Need(PermissionBits.Valid(mask), "Neplatná maska oprávnění.");
        Need(mask is not null || expected.Mask is null, "NULL nelze nově nastavit.");
        return BackupGuard.Execute(path, backups, db =>
        {
            var current = ReadPermissions(db, expected.Id);
            Need(current == expected, "Oprávnění se mezitím změnila. Znovu otevři detail pracovníka.");
            if (current.Mask == mask) return;
            // The revision increment is checked for overflow. updated_at never moves backward if
            // the clock has: stored 1000 with now 900 gives 1000, while the audit row still
            // records now.
            long nextRev = checked(current.Revision + 1), now = Now(), updated = Math.Max(now, current.UpdatedAt);
            db.Execute("UPDATE operator_permissions SET permissions_mask=" + Lit(mask) + ",permissions_revision=" + Lit(nextRev) + ",updated_at_ms=" + Lit(updated) + " WHERE operator_id IS " + Lit(current.Id));
            // Reading back the whole record and comparing it to the intended state makes an
            // ignored or altered update throw instead of passing silently.
            var readback = ReadPermissions(db, current.Id);
            Need(readback == new UserPermissionState(current.Id, mask, nextRev, updated), "PERMISSIONS_READBACK");
            Audit(db, current.Id, "PERMISSIONS", now, JsonSerializer.Serialize(current), JsonSerializer.Serialize(readback));
        });
    }
    /// <summary>
    /// The first column separates a NULL blob from an empty one. A hash stored without a blob is
    /// treated as inconsistent. A stored photo is rehashed and revalidated, so corrupt stored bytes
    /// throw instead of being returned.
    /// </summary>
    private static byte[]? ReadPhoto(Database.Database db, string id)
    {
        var r = db.Query("SELECT photo_blob IS NULL,hex(photo_blob),photo_sha256 FROM operator_profiles WHERE operator_id IS " + Lit(id)).SingleOrDefault() ?? throw new InvalidOperationException("UNKNOWN_OPERATOR");
        if (r[0] == "1") { Need(r[2] is null, "PHOTO_HASH_WITHOUT_BLOB"); return null; }
        var bytes = Convert.FromHexString(r[1]!);
        Need(UserPhotos.Hash(bytes) == r[2], "PHOTO_HASH_MISMATCH");
        ValidatePhoto(bytes);
        return bytes;
    }
    /// <summary>
    /// Checks that the profile still equals the caller's copy in the same snapshot before reading
    /// the photo, so the photo belongs to the profile being shown.
    /// </summary>
    internal static byte[]? ReadPhoto(string path, UserProfile expected)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        Need(ReadProfiles(db).SingleOrDefault(p => p.Id == expected.Id) == expected, "Profil se mezitím změnil. Znovu jej načti.");
        return ReadPhoto(db, expected.Id);
    }
    /// <summary>
    /// The input is copied with ToArray, so the array that is validated and written cannot be
    /// changed through the caller's reference. Validation runs before any backup or write.
    /// checkCapacity runs last inside the callback, after the audit row, so it sees the database
    /// with the new photo and can reject it by throwing.
    /// </summary>
    internal static BackupReceipt SetPhoto(string path, string backups, UserProfile expected, byte[]? input, Action<Database.Database> checkCapacity)
    {
        ArgumentNullException.ThrowIfNull(checkCapacity);
        var bytes = input?.ToArray();
        if (bytes is not null) ValidatePhoto(bytes);
        return BackupGuard.Execute(path, backups, db =>
        {
            Need(ReadProfiles(db).SingleOrDefault(p => p.Id == expected.Id) == expected, "Profil se mezitím změnil. Znovu jej načti.");
            var current = ReadPhoto(db, expected.Id);
            // Returns when there is no photo on either side or the bytes are identical, so no
            // revision bump and no audit row are produced.
            if ((current is null && bytes is null) || (current is not null && bytes is not null && current.AsSpan().SequenceEqual(bytes))) return;
            string? before = current is null ? null : UserPhotos.Hash(current), after = bytes is null ? null : UserPhotos.Hash(bytes);
            // The revision is derived from expected, which equals the stored profile after the
            // check above.
            long now = Now(), nextRev = checked(expected.Revision + 1);
            // Bytes are written as a hex blob literal. Removal writes SQL NULL, and Lit(after) is
            // then null too, keeping the NULL-blob/NULL-hash pairing that ReadPhoto requires.
            string blob = bytes is null ? "NULL" : "X'" + Convert.ToHexString(bytes) + "'";
            db.Execute("UPDATE operator_profiles SET photo_blob=" + blob + ",photo_sha256=" + Lit(after) + ",profile_revision=" + Lit(nextRev) + ",updated_at_ms=max(updated_at_ms," + Lit(now) + ") WHERE operator_id IS " + Lit(expected.Id));
            var profile = ReadProfiles(db).Single(p => p.Id == expected.Id);
            var photo = ReadPhoto(db, expected.Id);
            bool same = bytes is null ? photo is null : photo is not null && bytes.AsSpan().SequenceEqual((ReadOnlySpan<byte>)photo);
            // A photo change must leave the profile fields untouched, raise the revision by
            // exactly one, and store bytes identical to the input.
            Need(profile.Fields == expected.Fields && profile.Revision == nextRev && same, "PHOTO_READBACK");
            // The audit records the photo hashes and revisions, not the image bytes.
            Audit(db, expected.Id, bytes is null ? "PHOTO_REMOVE" : "PHOTO_SET", now, JsonSerializer.Serialize(new { hash = before, rev = expected.Revision }), JsonSerializer.Serialize(new { hash = after, rev = nextRev }));
            checkCapacity(db);
        });
    }
    /// <summary>
    /// Normalization makes empty and whitespace-only contacts equal to null, so Fields comparisons
    /// elsewhere treat them as the same value.
    /// </summary>
    internal static UserFields ValidateFields(UserFields f)
    {
        var clean = f with
        {
            FirstName = f.FirstName.Trim(),
            LastName = f.LastName.Trim(),
            Email = NullIfBlank(f.Email),
            Phone = NullIfBlank(f.Phone),
            Note = NullIfBlank(f.Note)
        };
        Need(DataContract.Name(clean.FirstName) && DataContract.Name(clean.LastName), "Zadej platné jméno a příjmení (nejvýše 100 znaků). ");
        // The parsed address must reproduce the input exactly and carry no display name. Any
        // whitespace or control character is rejected before parsing.
        if (clean.Email is { } e) Need(e.Length <= 254 && !e.Any(char.IsWhiteSpace) && !e.Any(char.IsControl) && MailAddress.TryCreate(e, out var mail) && mail.Address == e && mail.DisplayName.Length == 0, "Neplatný e-mail.");
        // At least one ASCII digit is required, and only digits and the listed punctuation and
        // space are allowed. For example, "+420 123" passes and "abc" fails.
        if (clean.Phone is { } p) Need(p.Length <= 64 && p.Any(char.IsDigit) && p.All(c => char.IsAsciiDigit(c) || "+()- ./".Contains(c)), "Neplatný telefon.");
        // Carriage return, line feed and tab are the only control characters accepted in notes.
        if (clean.Note is { } n) Need(n.Length <= 2000 && !n.Any(c => char.IsControl(c) && c is not '\r' and not '\n' and not '\t'), "Neplatná poznámka (nejvýše 2000 znaků).");
        return clean;
    }
    internal static UserProfile[] ReadProfiles(string path)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return ReadProfiles(db);
    }
    /// <summary>
    /// The inner join means an operator without a profile row is not listed. Photo and permissions
    /// are read separately. Sorting by length and then by text gives numeric order for digit IDs,
    /// e.g. "99" before "100".
    /// </summary>
    private static UserProfile[] ReadProfiles(Database.Database db)
    {
        Need(db.Version() >= 6, "V6_REQUIRED");
        return db.Query("SELECT o.operator_id,o.first_name,o.last_name,o.active,p.email,p.phone,p.admin_note,p.profile_revision FROM operators o JOIN operator_profiles p ON p.operator_id=o.operator_id ORDER BY length(o.operator_id),o.operator_id")
            .Select(r => new UserProfile(r[0]!, new(r[1]!, r[2]!, r[4], r[5], r[6], r[3] == "1"), long.Parse(r[7]!, CultureInfo.InvariantCulture)))
            .ToArray();
    }
    /// <summary>
    /// Matching ignores case and skips exceptId. A null email yields no duplicates. The result is
    /// ordinally sorted so it can be compared with the approved list.
    /// </summary>
    internal static string[] DuplicateEmailIds(IEnumerable<UserProfile> profiles, string? email, string? exceptId)
        => email is null ? [] : profiles.Where(p => p.Id != exceptId && string.Equals(p.Fields.Email, email, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).OrderBy(static id => id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Duplicates are allowed only when the caller approved exactly the current set of clashing
    /// IDs, in any order. If another operator gained the same email since the caller looked, the
    /// sets differ and the call throws.
    /// </summary>
    private static void CheckEmail(Database.Database db, UserFields fields, string? id, string[] approved)
    {
        var duplicates = DuplicateEmailIds(ReadProfiles(db), fields.Email, id);
        Need(duplicates.Length == 0 || duplicates.SequenceEqual(approved.OrderBy(static x => x, StringComparer.Ordinal)), "E-mail je již přiřazen jinému pracovníkovi. Zkontroluj a potvrď aktuální seznam ID.");
    }
    /// <summary>
    /// Creation passes increment false so the new profile stays at revision 1. updated_at only
    /// moves forward.
    /// </summary>
    private static void SetContacts(Database.Database db, string id, UserFields f, long at, bool increment)
        => db.Execute("UPDATE operator_profiles SET email=" + Lit(f.Email) + ",phone=" + Lit(f.Phone) + ",admin_note=" + Lit(f.Note) + ",profile_revision=profile_revision+" + (increment ? "1" : "0") + ",updated_at_ms=max(updated_at_ms," + Lit(at) + ") WHERE operator_id IS " + Lit(id));
    /// <summary>
    /// CaptureHistory runs before NextId so every ID in operators or the history tables is
    /// reserved, and the new ID is greater than all of them. The new ID is then reserved as
    /// ALLOCATED. The result is captured from the callback, and a missing result throws.
    /// </summary>
    internal static string CreateProfile(string path, string backups, UserFields input, string[] approvedDuplicates)
    {
        var fields = ValidateFields(input);
        string? result = null;
        BackupGuard.Execute(path, backups, db =>
        {
            Need(db.Version() >= 6, "V6_REQUIRED");
            CheckEmail(db, fields, null, approvedDuplicates);
            long now = Now();
            CaptureHistory(db, now);
            string id = NextId(Reservations(db).Select(x => x.Id));
            Reserve(db, new(id, "ALLOCATED", now));
            // The positional VALUES list depends on the column order of operators: id, first name,
            // last name, active.
            db.Execute("INSERT INTO operators VALUES(" + Lit(id) + "," + Lit(fields.FirstName) + "," + Lit(fields.LastName) + "," + Lit(fields.Active ? 1L : 0L) + ")");
            // New operators get permission mask 0, while migrated operators get a null mask.
            AddProfile(db, id, now, 0);
            SetContacts(db, id, fields, now, false);
            var readback = ReadProfiles(db).Single(p => p.Id == id);
            Need(readback.Fields == fields && readback.Revision == 1, "PROFILE_READBACK");
            Audit(db, id, "CREATE", now, null, JsonSerializer.Serialize(readback));
            result = id;
        });
        return result ?? throw new InvalidOperationException("ALLOCATION_NO_RESULT");
    }
    /// <summary>
    /// Returns without writing when the normalized fields equal the stored ones. The audit action
    /// is ACTIVATE or DEACTIVATE when the active flag flips, and UPDATE otherwise.
    /// </summary>
    internal static BackupReceipt UpdateProfile(string path, string backups, UserProfile expected, UserFields input, string[] approvedDuplicates)
    {
        var fields = ValidateFields(input);
        return BackupGuard.Execute(path, backups, db =>
        {
            var old = ReadProfiles(db).SingleOrDefault(p => p.Id == expected.Id);
            Need(old is not null && old == expected, "Profil se mezitím změnil. Znovu jej načti a zkontroluj údaje.");
            if (old!.Fields == fields) return;
            CheckEmail(db, fields, old.Id, approvedDuplicates);
            long now = Now();
            db.Execute("UPDATE operators SET first_name=" + Lit(fields.FirstName) + ",last_name=" + Lit(fields.LastName) + ",active=" + Lit(fields.Active ? 1L : 0L) + " WHERE operator_id IS " + Lit(old.Id));
            SetContacts(db, old.Id, fields, now, true);
            var readback = ReadProfiles(db).Single(p => p.Id == old.Id);
            Need(readback.Fields == fields && readback.Revision == old.Revision + 1L, "PROFILE_READBACK");
            Audit(db, old.Id, old.Fields.Active == fields.Active ? "UPDATE" : fields.Active ? "ACTIVATE" : "DEACTIVATE", now, JsonSerializer.Serialize(old), JsonSerializer.Serialize(readback));
        });
    }
    /// <summary>
    /// activity 0 keeps everyone, 1 keeps active operators and 2 keeps inactive ones; any other
    /// value matches nobody. A trimmed empty query matches all. The search covers the ID, both name
    /// orders, email and phone, ignoring case in the current culture.
    /// </summary>
    internal static UserProfile[] FilterProfiles(IEnumerable<UserProfile> profiles, string query, int activity)
    {
        var q = query.Trim();
        bool Contains(string? s) => s?.Contains(q, StringComparison.CurrentCultureIgnoreCase) is true;
        return profiles.Where(p => (activity == 0 || (activity == 1 && p.Fields.Active) || (activity == 2 && !p.Fields.Active)) && (q.Length == 0 || Contains(p.Id) || Contains(p.Fields.FirstName + " " + p.Fields.LastName) || Contains(p.Fields.LastName + " " + p.Fields.FirstName) || Contains(p.Fields.Email) || Contains(p.Fields.Phone))).ToArray();
    }
    /// <summary>
    /// Permissions and photo are read with their own checks, so one operator with a missing
    /// permissions row or invalid photo makes ReadPublications throw as a whole.
    /// </summary>
    private static Dashboard.UserPublication Publication(Database.Database db, UserProfile p)
        => new(p, ReadPermissions(db, p.Id), ReadPhoto(db, p.Id));
    internal static Dashboard.UserPublication[] ReadPublications(string path)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return ReadProfiles(db).Select(p => Publication(db, p)).ToArray();
    }
    internal static Dashboard.UserPublication ReadPublication(string path, string id)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        var profile = ReadProfiles(db).SingleOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("UNKNOWN_OPERATOR");
        return Publication(db, profile);
    }
    /// <summary>
    /// The profile and permissions come from one snapshot, so they describe the same moment.
    /// </summary>
    internal static (UserProfile User, UserPermissionState Permissions) ReadQrUser(string path, string id)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return (ReadProfiles(db).SingleOrDefault(p => p.Id == id) ?? throw new InvalidOperationException("Pracovník již neexistuje."), ReadPermissions(db, id));
    }
    private static string Lit(object? x) => DataIntegrity.Literal(x);
    /// <summary>
    /// Every check in this class fails with InvalidOperationException, carrying either a code or a
    /// user-facing message as its text.
    /// </summary>
    private static void Need(bool b, string code) { if (!b) throw new InvalidOperationException(code); }
    /// <summary>
    /// Timestamps are UTC Unix milliseconds.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// UNION removes duplicates, so each used ID appears once across operators and all history
    /// tables.
    /// </summary>
    private static string IdQuery => string.Join(" UNION ", new[] { "operators" }.Concat(HistoryTables).Select(t => $"SELECT operator_id FROM {t}"));
    /// <summary>
    /// Turns the hex of a stored ID back into text and validates it. A NULL or malformed ID
    /// anywhere stops the operation instead of being skipped.
    /// </summary>
    private static string ExactId(string? hex)
    {
        Need(hex is not null, "NULL_OPERATOR_ID");
        var id = System.Text.Encoding.UTF8.GetString(Convert.FromHexString(hex!));
        Need(DataContract.OperatorId(id), "INVALID_HISTORICAL_OPERATOR_ID");
        return id;
    }
    /// <summary>
    /// Fingerprints the version-5 tables. For each table, in ordinal name order, it records the
    /// sqlite_master entries and every row. Each value is encoded as type:value, with reals printed
    /// at full precision and all else as hex, so integer 1 and text '1' differ. Rows are ordered by
    /// all columns. The payload is hashed with SHA-256 over its JSON and returned as lowercase hex,
    /// so any schema or data change alters the result.
    /// </summary>
    internal static string LegacyState(Database.Database db)
    {
        var payload = new List<object?>();
        foreach (var t in Database.Database.Columns(5).OrderBy(static x => x.Key, StringComparer.Ordinal))
        {
            var table = t.Key;
            var columns = t.Value;
            payload.Add(db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master WHERE tbl_name=" + Lit(table) + " ORDER BY type,name"));
            var values = string.Join(",", columns.Select(c => $"typeof(\"{c}\")||':'||CASE typeof(\"{c}\") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',\"{c}\") ELSE hex(CAST(\"{c}\" AS BLOB)) END"));
            payload.Add(db.Query($"SELECT {values} FROM \"{table}\" ORDER BY {string.Join(",", Enumerable.Range(1, columns.Length))}"));
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload))).ToLowerInvariant();
    }
    /// <summary>
    /// Inserts only if the ID is absent, so the first origin and timestamp are kept and repeated
    /// captures are idempotent.
    /// </summary>
    private static void Reserve(Database.Database db, IdReservation r)
    {
        Need(DataContract.OperatorId(r.Id) && r.At > 0 && r.Origin is "EXISTING" or "HISTORY" or "ALLOCATED", "RESERVATION_INVALID");
        if (db.Scalar("SELECT count(*) FROM operator_id_reservations WHERE operator_id IS " + Lit(r.Id)) == "0")
            db.Execute("INSERT INTO operator_id_reservations VALUES(" + Lit(r.Id) + "," + Lit(r.Origin) + "," + Lit(r.At) + ")");
    }
    /// <summary>
    /// IDs currently in operators are reserved as EXISTING, and IDs found only in history tables as
    /// HISTORY. Existing reservations are left untouched, so an origin recorded earlier is not
    /// revised.
    /// </summary>
    internal static void CaptureHistory(Database.Database db, long at)
    {
        Need(db.Version() >= 6, "V6_REQUIRED");
        var current = db.Query("SELECT hex(operator_id) FROM operators").Select(r => ExactId(r[0])).ToHashSet(StringComparer.Ordinal);
        foreach (var r in db.Query("SELECT hex(operator_id) FROM (" + IdQuery + ") ORDER BY operator_id"))
        {
            var id = ExactId(r[0]);
            Reserve(db, new(id, current.Contains(id) ? "EXISTING" : "HISTORY", at));
        }
    }
    /// <summary>
    /// Validates the database before listing reservations, which are sorted by ID text.
    /// </summary>
    internal static IdReservation[] Reservations(Database.Database db)
    {
        Need(db.Version() >= 6, "RESERVATION_HISTORY_UNVERIFIED");
        db.Validate();
        return db.Query("SELECT hex(operator_id),reservation_origin,reserved_at_ms FROM operator_id_reservations ORDER BY operator_id")
            .Select(r => new IdReservation(ExactId(r[0]), r[1]!, long.Parse(r[2]!, Inv))).ToArray();
    }
    /// <summary>
    /// The profile starts at revision 1 with created and updated set to the same time, and a
    /// permissions row at revision 1 is created with the given mask.
    /// </summary>
    private static void AddProfile(Database.Database db, string id, long at, long? mask)
    {
        db.Execute("INSERT INTO operator_profiles(operator_id,profile_revision,created_at_ms,updated_at_ms) VALUES(" + Lit(id) + ",1," + Lit(at) + "," + Lit(at) + ")");
        db.Execute("INSERT INTO operator_permissions VALUES(" + Lit(id) + "," + Lit(mask) + ",1," + Lit(at) + ")");
    }
    /// <summary>
    /// Validates, requires exactly version 5 and hashes the legacy tables. It then runs the script,
    /// sets user_version 6 and reserves history with one timestamp. Next it gives every operator a
    /// profile and a null-mask permissions row. It validates again and requires the hash to be
    /// unchanged, so the migration may only add to the version-5 data.
    /// </summary>
    internal static void ApplyMigration(Database.Database db)
    {
        db.Validate();
        Need(db.Version() == 5, "MIGRATION_REQUIRES_V5");
        string before = LegacyState(db);
        long at = Now();
        db.Execute(Database.Database.Resource("Evidence.MigrationV6.sql"));
        db.Execute("PRAGMA user_version=6");
        CaptureHistory(db, at);
        foreach (var r in db.Query("SELECT hex(operator_id) FROM operators ORDER BY operator_id")) AddProfile(db, ExactId(r[0]), at, null);
        db.Validate();
        Need(LegacyState(db) == before, "MIGRATION_CHANGED_V5");
    }
    internal static void EnsureV6(string path, string backups)
    {
        int v;
        // The version is read in a snapshot that is disposed before any migration opens the
        // database for writing.
        using (var db = Database.Database.OpenReadSnapshot(path)) v = db.Version();
        // Versions 5 through 12 pass, but only version 5 is migrated; any later version is left as
        // it is.
        Need(v is >= 5 and <= 12, "SCHEMA_V5_OR_V6_REQUIRED");
        if (v == 5) BackupGuard.Execute(path, backups, ApplyMigration);
    }
    /// <summary>
    /// Takes the largest numeric value among the reserved IDs, adds one and pads to three digits.
    /// No IDs gives "001", {"007","012"} gives "013", and "999" gives "1000". BigInteger avoids
    /// overflow, NumberStyles.None accepts digits only, and the result may be at most 32
    /// characters.
    /// </summary>
    internal static string NextId(IEnumerable<string> reserved)
    {
        BigInteger max = 0;
        foreach (var id in reserved) { Need(DataContract.OperatorId(id), "RESERVATION_INVALID"); var n = BigInteger.Parse(id, NumberStyles.None, Inv); if (n > max) max = n; }
        var next = (max + 1).ToString(Inv).PadLeft(3, '0');
        Need(next.Length <= 32, "OPERATOR_ID_RANGE_EXHAUSTED");
        return next;
    }
    private static string Snapshot(Operator op) => JsonSerializer.Serialize(op);
    /// <summary>
    /// Each audit row gets a fresh GUID and a fixed source label, along with the JSON before and
    /// after states.
    /// </summary>
    private static void Audit(Database.Database db, string id, string action, long at, string? before, string? after)
        => db.Execute("INSERT INTO operator_audit VALUES(" + Lit(Guid.NewGuid().ToString("D")) + "," + Lit(id) + "," + Lit(action) + "," + Lit(at) + ",'WIN_ADMIN_WORKSTATION'," + Lit(before) + "," + Lit(after) + ")");
    /// <summary>
    /// Creates an operator with no contacts and no approved duplicate emails.
    /// </summary>
    internal static string Create(string path, string backups, string first, string last, bool active = true)
        => CreateProfile(path, backups, new(first, last, null, null, null, active), []);
    /// <summary>
    /// Changes only the operators row and bumps the profile revision, leaving contacts untouched.
    /// It returns without writing when the stored row equals op.
    /// </summary>
    internal static BackupReceipt UpdateLegacy(string path, string backups, Operator op)
    {
        Need(DataContract.OperatorId(op.Id) && DataContract.Name(op.FirstName) && DataContract.Name(op.LastName), "OPERATOR_INVALID");
        return BackupGuard.Execute(path, backups, db =>
        {
            Need(db.Version() >= 6, "V6_REQUIRED");
            var current = db.Query("SELECT first_name,last_name,active FROM operators WHERE operator_id IS " + Lit(op.Id)).SingleOrDefault() ?? throw new InvalidOperationException("UNKNOWN_OPERATOR");
            var old = new Operator(op.Id, current[0]!, current[1]!, current[2] == "1");
            if (old == op) return;
            long at = Now();
            db.Execute("UPDATE operators SET first_name=" + Lit(op.FirstName) + ",last_name=" + Lit(op.LastName) + ",active=" + Lit(op.Active ? 1L : 0L) + " WHERE operator_id IS " + Lit(op.Id));
            db.Execute("UPDATE operator_profiles SET profile_revision=profile_revision+1,updated_at_ms=max(updated_at_ms," + Lit(at) + ") WHERE operator_id IS " + Lit(op.Id));
            Audit(db, op.Id, old.Active == op.Active ? "UPDATE" : op.Active ? "ACTIVATE" : "DEACTIVATE", at, Snapshot(old), Snapshot(op));
        });
    }
    /// <summary>
    /// Re-inserts the given reservations. Any already present keep their stored origin and time.
    /// </summary>
    internal static void PreserveReservations(string path, string backups, IdReservation[] current)
    {
        ArgumentNullException.ThrowIfNull(current);
        BackupGuard.Execute(path, backups, db => { Need(db.Version() >= 6, "V6_REQUIRED"); foreach (var r in current) Reserve(db, r); });
    }
    /// <summary>
    /// Walks the JPEG marker structure. It needs the FF D8 start, a size from 4 to MaxOutput, and
    /// an end marker at the final byte. It forbids marker 01, a second start marker, APP1 (E1) and
    /// restart markers outside a scan. Each segment's two-byte big-endian length counts itself and
    /// must fit in the buffer.
    /// </summary>
    internal static void ValidatePhoto(byte[] bytes)
    {
        int n = bytes.Length;
        Need(n is >= 4 and <= UserPhotos.MaxOutput && bytes[0] == 0xff && bytes[1] == 0xd8, "PHOTO_JPEG_REQUIRED");
        bool frame = false, scan = false, eoi = false, entropy = false; int i = 2;
        while (i < bytes.Length)
        {
            // Inside entropy-coded data, bytes are skipped up to the next FF. Running off the end
            // leaves eoi false, so the photo is rejected as incomplete.
            if (entropy) { while (i < bytes.Length && bytes[i] != 0xff) i++; if (i == bytes.Length) break; }
            Need(bytes[i++] == 0xff, "JPEG_MARKER_INVALID");
            while (i < bytes.Length && bytes[i] == 0xff) i++;
            Need(i < bytes.Length, "JPEG_MARKER_INVALID");
            int m = bytes[i++];
            // Within a scan, 00 (byte stuffing) and restart markers D0–D7 keep scanning. Any other
            // marker ends the scan and is then processed normally.
            if (entropy && m != 0 && m is < 0xd0 or > 0xd7) { entropy = false; }
            if (entropy) continue;
            if (m == 0xd9) { Need(i == bytes.Length, "JPEG_TRAILING_DATA"); eoi = true; break; }
            Need(m is not (0 or 1 or 0xd8 or 0xe1 or >= 0xd0 and <= 0xd7) && i + 2 <= bytes.Length, "PHOTO_METADATA_OR_MARKER_INVALID");
            int len = (bytes[i] << 8) | bytes[i + 1];
            Need(len >= 2 && i + len <= bytes.Length, "JPEG_SEGMENT_INVALID");
            // C4, C8 and CC share the frame-marker range but are not frames. Only C0, C1 or C2 are
            // accepted, and only once. In the frame header, the height sits at i+3..4 and the
            // width at i+5..6, and both must equal UserPhotos.Size.
            bool sof = m is >= 0xc0 and <= 0xcf && m is not (0xc4 or 0xc8 or 0xcc);
            if (sof) { Need(!frame && m is 0xc0 or 0xc1 or 0xc2 && len >= 8, "JPEG_FRAME_INVALID"); Need(((bytes[i + 3] << 8) | bytes[i + 4]) == UserPhotos.Size && ((bytes[i + 5] << 8) | bytes[i + 6]) == UserPhotos.Size, "PHOTO_DIMENSIONS_INVALID"); frame = true; }
            // A scan is accepted only after a frame. It switches to entropy mode, and its header
            // is skipped by the segment length first.
            if (m == 0xda) { Need(frame, "JPEG_SCAN_BEFORE_FRAME"); scan = true; entropy = true; }
            i += len;
        }
        Need(frame && scan && eoi, "JPEG_INCOMPLETE");
        using var source = new MemoryStream(bytes, writable: false);
        // After the structural walk, the image must also decode with data validation, report the
        // JPEG format and the required size, and carry no Exif IFD (0x8769) or GPS IFD (0x8825)
        // property tag.
        using var image = System.Drawing.Image.FromStream(source, useEmbeddedColorManagement: true, validateImageData: true);
        Need(image.RawFormat.Guid == ImageFormat.Jpeg.Guid && image.Width == UserPhotos.Size && image.Height == UserPhotos.Size && !image.PropertyIdList.Any(id => id is 0x8769 or 0x8825), "PHOTO_STANDARD_INVALID");
    }
    /// <summary>
    /// Requires every operator to have both a profile and a permissions row, and every ID in
    /// operators or the history tables to be reserved. Every stored photo must match its lowercase
    /// SHA-256 hex and pass ValidatePhoto.
    /// </summary>
    internal static void Validate(Database.Database db)
    {
        Need(db.Scalar("SELECT count(*) FROM operators o WHERE NOT EXISTS(SELECT 1 FROM operator_profiles p WHERE p.operator_id=o.operator_id) OR NOT EXISTS(SELECT 1 FROM operator_permissions p WHERE p.operator_id=o.operator_id)") == "0", "V6_OPERATOR_PROFILE_MISSING");
        Need(db.Scalar("SELECT count(*) FROM (" + IdQuery + ") h WHERE NOT EXISTS(SELECT 1 FROM operator_id_reservations r WHERE r.operator_id=h.operator_id)") == "0", "V6_ID_RESERVATION_MISSING");
        foreach (var r in db.Query("SELECT hex(photo_blob),photo_sha256 FROM operator_profiles WHERE photo_blob IS NOT NULL"))
        { var p = Convert.FromHexString(r[0]!); Need(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(p)).ToLowerInvariant() == r[1], "PHOTO_HASH_MISMATCH"); ValidatePhoto(p); }
    }
}
