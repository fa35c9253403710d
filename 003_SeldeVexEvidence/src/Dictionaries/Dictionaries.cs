/*
 * Maintains the product, operator and location dictionaries and the schema step from version 1 to
 * 2 that creates their tables. Migration fingerprints every version-1 table before and after
 * running the embedded script. It fails unless the fingerprint is unchanged and the new tables are
 * empty. Each public save validates its record, then Save checks the schema version and key
 * existence and reads the written row back inside BackupGuard.Execute.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Users;

namespace SeldeVex.Evidence.Dictionaries;

internal sealed record Location(string Id, string Name, string Address, double Latitude, double Longitude, double ToleranceM, bool Active = true);

internal static class Dictionaries
{
    static void Need(bool b, string code) { if (!b) throw new InvalidOperationException(code); }
    static bool Text(string? s, int max) => !string.IsNullOrWhiteSpace(s) && s.Length <= max && !s.Any(char.IsControl);
    static string Lit(object? o) => DataIntegrity.Literal(o);

    /// <summary>
    /// Hashes the schema rows and full contents of every version-1 table into a lowercase SHA-256
    /// hex string. Tables go in ordinal name order and rows are sorted by all columns. Each cell is
    /// encoded as its storage type plus either a 26-significant-digit real or the hex of its bytes,
    /// so any change of type or value alters the hash.
    /// </summary>
    internal static string LegacyState(Database.Database db)
    {
        var evidence = new List<object?>();
        foreach (var (table, columns) in Database.Database.Columns(1).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            evidence.Add(db.Query($"SELECT type,name,tbl_name,sql FROM sqlite_master WHERE tbl_name={Lit(table)} ORDER BY type,name"));
            var cols = string.Join(",", columns.Select(c => $"""typeof("{c}")||':'||CASE typeof("{c}") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',"{c}") ELSE hex(CAST("{c}" AS BLOB)) END"""));
            evidence.Add(db.Query($"SELECT {cols} FROM \"{table}\" ORDER BY {string.Join(",", Enumerable.Range(1, columns.Length))}"));
        }
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(evidence))).ToLowerInvariant();
    }

    internal static void ApplyMigration(Database.Database db)
    {
        db.Validate(); Need(db.Version() == 1, "MIGRATION_REQUIRES_V1");
        var before = LegacyState(db);
        db.Execute(Database.Database.Resource("Evidence.MigrationV2.sql"));
        // The checks run after the version bump, so a script that edits version-1 data or seeds
        // the new tables throws instead of completing.
        db.Execute("PRAGMA user_version=2"); db.Validate(); Need(LegacyState(db) == before, "MIGRATION_LEGACY_CHANGED");
        foreach (var t in new[] { "products", "operators", "locations" }) Need(db.Scalar($"SELECT count(*) FROM {t}") == "0", "MIGRATION_NONEMPTY");
    }

    internal static BackupReceipt Migrate(string path, string backups) => BackupGuard.Execute(path, backups, ApplyMigration);

    // Each write runs through the backup guard.
    static BackupReceipt Save(string path, string backups, string table, object[] values, bool update) => BackupGuard.Execute(path, backups, (Action<Database.Database>)(db =>
    {
        Need(db.Version() >= 2, "DICTIONARIES_REQUIRE_V2");
        // Operator writes through this path stop at schema 6; SaveOperator reroutes updates before
        // reaching here.
        Need(table != "operators" || db.Version() < 6, "V6_AUTO_OPERATOR_ID_REQUIRED");
        var cols = Database.Database.Columns(2)[table];
        // The first column of Columns(2)[table] is the key, so values must follow that column
        // order.
        var keyPredicate = $"{cols[0]} IS {Lit(values[0])}";
        Need(db.Scalar($"SELECT count(*) FROM {table} WHERE {keyPredicate}") == (update ? "1" : "0"), update ? "UNKNOWN_KEY" : "DUPLICATE_KEY");
        if (update) db.Execute($"UPDATE {table} SET " + string.Join(",", cols.Skip(1).Select((c, i) => $"{c}={Lit(values[i + 1])}")) + $" WHERE {keyPredicate}");
        else db.Execute($"INSERT INTO {table} ({string.Join(",", cols)}) VALUES ({string.Join(",", values.Select(Lit))})");
        // Readback requires exactly one row equal to every written value under binary collation,
        // which catches type coercion, truncation or an update that matched nothing.
        Need(db.Scalar($"SELECT count(*) FROM {table} WHERE " + string.Join(" AND ", cols.Select((c, i) => $"{c} IS {Lit(values[i])} COLLATE BINARY"))) == "1", "DICTIONARY_WRITE_MISMATCH");
    }));

    internal static BackupReceipt SaveProduct(string p, string b, Product v, bool update = false)
    {
        Need(Gs1Parser.ValidGtin(v.Gtin) && Text(v.Manufacturer, 200) && Text(v.Model, 200) && v.BtkMonths >= 1 && v.BtkMonths <= 1200, "PRODUCT_INVALID");
        return Save(p, b, "products", [v.Gtin, v.Manufacturer, v.Model, v.BtkMonths, v.Active == false ? 0L : 1L], update);
    }

    internal static BackupReceipt SaveOperator(string p, string b, Operator v, bool update = false)
    {
        Need(DataContract.OperatorId(v.Id) && DataContract.Name(v.FirstName) && DataContract.Name(v.LastName), "OPERATOR_INVALID");
        int schema;
        // The schema version is read from a separate read snapshot before any write to choose the
        // path; from version 6 only updates are allowed, and they go to UserRegistry.UpdateLegacy.
        using (var db = Database.Database.OpenReadSnapshot(p)) schema = db.Version();
        if (schema >= 6)
        {
            Need(update, "V6_AUTO_OPERATOR_ID_REQUIRED");
            return UserRegistry.UpdateLegacy(p, b, v);
        }
        return Save(p, b, "operators", [v.Id, v.FirstName, v.LastName, v.Active == false ? 0L : 1L], update);
    }

    internal static BackupReceipt SaveLocation(string p, string b, Location v, bool update = false)
    {
        // Reject NaN and ±Infinity explicitly: NaN satisfies neither range comparison, while Infinity
        // must not be treated as a sane WGS-84 coordinate or geofence tolerance.
        Need(Text(v.Id, 64) && Text(v.Name, 200) && Text(v.Address, 500) && double.IsFinite(v.Latitude) && v.Latitude >= -90 && v.Latitude <= 90 && double.IsFinite(v.Longitude) && v.Longitude >= -180 && v.Longitude <= 180 && double.IsFinite(v.ToleranceM) && v.ToleranceM > 0 && v.ToleranceM <= 100000, "LOCATION_INVALID");
        return Save(p, b, "locations", [v.Id, v.Name, v.Address, v.Latitude, v.Longitude, v.ToleranceM, v.Active == false ? 0L : 1L], update);
    }
}
