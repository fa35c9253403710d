/*
 * Matches GPS fixes against configured locations, records manual location assignments and migrates
 * the schema from version 3 to 4. Rows has SQLite hex-encode each column and decodes it back as
 * strict UTF-8 text, and D and L parse those strings with the invariant culture. Read combines the
 * stored fix, a geofence match and the assignment chain from History, and the latest assignment
 * overrides the automatic match. Assign appends to that chain inside BackupGuard.Execute, and an
 * identical replay changes nothing.
 */
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Integrity;
using System.Globalization;

namespace SeldeVex.Evidence.Gps;

internal static class GpsLocations
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string[] FixCols = ["location_status", "latitude", "longitude", "accuracy_m", "location_at_ms", "location_provider", "precise_permission"];
    static void Need(bool ok, string code) { if (!ok) throw new InvalidOperationException(code); }
    static string Lit(object? value) => DataIntegrity.Literal(value);
    static bool Coord(double lat, double lon) => double.IsFinite(lat) && lat >= -90 && lat <= 90 && double.IsFinite(lon) && lon >= -180 && lon <= 180;
    static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);
    static long L(string s) => long.Parse(s, Inv);
    static double? ND(string? s) => s == null ? null : D(s);
    static long? NL(string? s) => s == null ? null : L(s);
    /// <summary>
    /// Reals go through printf('%!.26g') before hex encoding, so they come back as decimal text
    /// that D parses; other values are hexed as their bytes, and NULL stays null.
    /// </summary>
    static string Hex(string c) => $"CASE WHEN {c} IS NULL THEN NULL WHEN typeof({c})='real' THEN hex(CAST(printf('%!.26g',{c}) AS BLOB)) ELSE hex(CAST({c} AS BLOB)) END";
    /// <summary>
    /// The UTF-8 decoder is built to throw, so stored bytes that are not valid UTF-8 raise an
    /// exception instead of being replaced.
    /// </summary>
    static string? Decode(string? v) => v == null ? null : new System.Text.UTF8Encoding(false, true).GetString(Convert.FromHexString(v));
    static string[][] Rows(Database.Database db, string table, string[] cols, string where = "1") =>
        [.. db.Query($"SELECT {string.Join(",", cols.Select(Hex))} FROM {table} WHERE {where}").Select(r => r.Select(Decode).ToArray())];

    internal static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        Need(Coord(lat1, lon1) && Coord(lat2, lon2), "INVALID_COORDINATES");
        // IEEERemainder wraps the longitude difference into -180..180, so longitudes 179 and -179
        // give 2 degrees rather than -358.
        var p = Math.PI / 180; var latA = lat1 * p; var latB = lat2 * p; var d = Math.IEEERemainder(lon2 - lon1, 360) * p;
        var h = Math.Pow(Math.Sin((latB - latA) / 2), 2) + Math.Cos(latA) * Math.Cos(latB) * Math.Pow(Math.Sin(d / 2), 2);
        // Haversine distance is 2R·asin(√h), so the constant is the sphere's diameter in metres;
        // the clamp keeps rounding from pushing h outside the asin domain.
        return 12742017.6 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }

    internal static GpsMatch Match(GpsFix f, IEnumerable<Location> locations)
    {
        Need(DataContract.Location(f.Status, f.Latitude, f.Longitude, f.AccuracyM, f.At, f.Provider, f.Precise, true), "INVALID_GPS");
        if (f.Status != "ACQUIRED") return new GpsMatch("UNKNOWN", null, []);
        var all = locations.Where(l => l.Active).ToArray();
        Need(all.Select(l => l.Id).Distinct(StringComparer.Ordinal).Count() == all.Length, "DUPLICATE_LOCATION");
        var rows = new List<LocationDistance>();
        foreach (var l in all)
        {
            Need(Coord(l.Latitude, l.Longitude) && double.IsFinite(l.ToleranceM) && l.ToleranceM > 0 && l.ToleranceM <= 100000, "INVALID_LOCATION");
            var distance = Distance(f.Latitude!.Value, f.Longitude!.Value, l.Latitude, l.Longitude);
            var accuracy = f.AccuracyM!.Value;
            // A location is a candidate when the accuracy circle reaches its tolerance radius, and
            // fully inside when the whole circle fits. For distance 40, accuracy 15 and tolerance
            // 50, 25 ≤ 50 adds it, but 55 > 50 leaves it not fully inside.
            if (distance - accuracy <= l.ToleranceM) rows.Add(new(l.Id, distance, l.ToleranceM, distance + accuracy <= l.ToleranceM, distance - accuracy <= l.ToleranceM));
        }
        // Ordinal id order keeps the list stable. One candidate gives MATCH only when fully inside
        // and otherwise UNCERTAIN with no location id, while several give AMBIGUOUS even if one is
        // fully inside.
        var top = rows.OrderBy(r => r.Id, StringComparer.Ordinal).ToArray();
        if (top.Length == 0) return new("NO_MATCH", null, top);
        if (top.Length > 1) return new("AMBIGUOUS", null, top);
        return new(top[0].FullyInside ? "MATCH" : "UNCERTAIN", top[0].FullyInside ? top[0].Id : null, top);
    }

    /// <summary>
    /// Fingerprints the version-3 tables the same way Dictionaries.LegacyState does for version 1,
    /// so the migration can prove they are untouched.
    /// </summary>
    internal static string V3State(Database.Database db)
    {
        var parts = new List<object>();
        foreach (var (t, cols) in Database.Database.Columns(3).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            parts.Add(db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master WHERE tbl_name=" + Lit(t) + " ORDER BY type,name"));
            var sel = string.Join(",", cols.Select(c => $"typeof(\"{c}\")||':'||CASE typeof(\"{c}\") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',\"{c}\") ELSE hex(CAST(\"{c}\" AS BLOB)) END"));
            parts.Add(db.Query($"SELECT {sel} FROM \"{t}\" ORDER BY {string.Join(",", Enumerable.Range(1, cols.Length))}"));
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(parts))).ToLowerInvariant();
    }

    internal static void ApplyMigration(Database.Database db)
    {
        db.Validate(); Need(db.Version() == 3, "MIGRATION_REQUIRES_V3"); var before = V3State(db);
        db.Execute(Database.Database.Resource("Evidence.MigrationV4.sql"));
        db.Execute("PRAGMA user_version=4"); db.Validate(); Need(V3State(db) == before && db.Scalar("SELECT count(*) FROM location_assignments") == "0", "MIGRATION_CHANGED_LEGACY");
    }

    internal static BackupReceipt Migrate(string path, string backups) => BackupGuard.Execute(path, backups, ApplyMigration);
    /// <summary>
    /// Cells follow Columns(2)["locations"] order; active is true only for the stored value 1.
    /// </summary>
    internal static Location[] Locations(Database.Database db) => [.. Rows(db, "locations", Database.Database.Columns(2)["locations"]).Select(r => new Location(r[0]!, r[1]!, r[2], D(r[3]!), D(r[4]!), D(r[5]!), r[6] == "1"))];

    static (string Table, string Pk) Target(string kind) => kind switch
    {
        "SCAN" => ("evidence_records", "record_id"),
        "MANUAL" => ("manual_events", "record_id"),
        "SESSION" => ("inventory_sessions", "inventory_session_id"),
        _ => throw new InvalidOperationException("TARGET_KIND")
    };

    internal static GpsFix ReadFix(Database.Database db, string kind, string id)
    {
        // Manual events whose origin is ASSET_APPROVAL are excluded from the target lookup.
        Need(DataContract.Uuid(id), "TARGET_UUID"); var (table, pk) = Target(kind); var where = pk + " IS " + Lit(id) + (kind == "MANUAL" ? " AND origin<>'ASSET_APPROVAL'" : "");
        // Manual events carry no fix, so once the row is confirmed an all-null fix is returned.
        if (kind == "MANUAL") { Need(db.Scalar($"SELECT count(*) FROM {table} WHERE {where}") == "1", "MISSING_TARGET"); return new(null, null, null, null, null, null, null); }
        var r = Rows(db, table, FixCols, where).SingleOrDefault(); Need(r != null, "MISSING_TARGET");
        // Cells map to FixCols in order; precise_permission must fit an int or the checked cast
        // throws.
        return new(r![0], ND(r[1]), ND(r[2]), ND(r[3]), NL(r[4]), r[5], r[6] == null ? null : checked((int)L(r[6]!)));
    }

    /// <summary>
    /// Maps cells by position in Columns(4)["location_assignments"]; indexes 5, 13 and 14 may be
    /// null.
    /// </summary>
    static Assignment Parse(string[] r) => new(r[0]!, r[1]!, r[2]!, r[3]!, r[4]!, r[5], D(r[6]!), D(r[7]!), D(r[8]!), r[9]!, r[10]!, r[11]!, L(r[12]!), r[13], r[14]);

    internal static Assignment[] History(Database.Database db, string kind, string id)
    {
        Need(db.Version() >= 4, "V4_REQUIRED");
        // Called only so an unknown kind throws TARGET_KIND.
        Target(kind);
        Need(DataContract.Uuid(id), "TARGET_UUID");
        var rows = Rows(db, "location_assignments", Database.Database.Columns(4)["location_assignments"], "target_kind IS " + Lit(kind) + " AND target_id IS " + Lit(id)).Select(Parse).ToArray();
        if (rows.Length == 0) return [];
        // Single throws unless exactly one assignment lacks a predecessor, and ToDictionary throws
        // when two supersede the same one, so the history must form one linear chain.
        var start = rows.Single(a => a.SupersedesId == null);
        var nextBySupersedes = rows.Where(a => a.SupersedesId != null).ToDictionary(a => a.SupersedesId!, StringComparer.Ordinal);
        var chain = new List<Assignment> { start };
        while (nextBySupersedes.TryGetValue(chain[^1].Id, out var next))
        {
            Need(!chain.Any(a => a.Id == next.Id) && next.CreatedAtMs >= chain[^1].CreatedAtMs, "ASSIGNMENT_CHAIN");
            chain.Add(next);
        }
        // Rows not reachable from the root make the counts differ and fail the check.
        Need(chain.Count == rows.Length, "ASSIGNMENT_CHAIN");
        return [.. chain];
    }

    internal static LocationObservation Read(Database.Database db, string kind, string id)
    {
        var fix = ReadFix(db, kind, id);
        // An E07 scan is labelled SESSION_SHARED and gets an UNKNOWN match without any geofence
        // computation.
        var propagated = kind == "SCAN" && db.Scalar("SELECT event_type FROM evidence_records WHERE record_id IS " + Lit(id)) == "E07";
        var match = propagated
            ? new GpsMatch("UNKNOWN", null, [])
            : Match(fix, Locations(db));
        var assignments = History(db, kind, id);
        var current = assignments.LastOrDefault();
        // A current manual assignment overrides the automatic result with status MANUAL and its
        // own location id; the last argument classifies the observation by kind.
        return new(kind, id, fix, match, assignments, current, current == null ? match.Status : "MANUAL", current == null ? match.LocationId : current.LocationId, propagated ? "SESSION_SHARED" : kind == "SESSION" ? "SESSION" : kind == "MANUAL" ? "NOT_ACQUIRED" : "INDEPENDENT");
    }

    internal static LocationObservation Read(string path, string kind, string id) { using var db = Database.Database.OpenReadSnapshot(path); return Read(db, kind, id); }
    static bool Text(string? s, int max) => !string.IsNullOrWhiteSpace(s) && s!.Length <= max && !s.Any(char.IsControl);

    internal static BackupReceipt Assign(string path, string backups, AssignmentDraft d)
    {
        Target(d.Kind);
        Need(DataContract.Uuid(d.Id) && DataContract.Uuid(d.TargetId) && DataContract.OperatorId(d.OperatorId)
             && Text(d.LocationId, 64) && Text(d.Reason, 2000) && d.CreatedAtMs > 0 && d.CreatedAtMs <= 253402300799999
             && (d.SupersedesId == null || DataContract.Uuid(d.SupersedesId) && d.SupersedesId != d.Id), "ASSIGNMENT_INVALID");
        return BackupGuard.Execute(path, backups, db =>
        {
            Need(db.Version() >= 4, "V4_REQUIRED"); ReadFix(db, d.Kind, d.TargetId);
            var cols = Database.Database.Columns(4)["location_assignments"];
            // An existing assignment with this id counts as a replay: identical fields return
            // without writing, and any difference throws.
            var existing = Rows(db, "location_assignments", cols, "assignment_id IS " + Lit(d.Id)).Select(Parse).SingleOrDefault();
            if (existing != null)
            {
                Need(existing.Kind == d.Kind && existing.TargetId == d.TargetId && existing.LocationId == d.LocationId && existing.OperatorId == d.OperatorId && existing.CreatedAtMs == d.CreatedAtMs && existing.Reason == d.Reason && existing.SupersedesId == d.SupersedesId, "ASSIGNMENT_UUID_CONFLICT");
                return;
            }
            // The draft must supersede the current tail, or give null when the target has none, so
            // a stale draft fails.
            Need(History(db, d.Kind, d.TargetId).LastOrDefault()?.Id == d.SupersedesId, "ASSIGNMENT_PREDECESSOR_CONFLICT");
            var loc = Locations(db).SingleOrDefault(l => l.Id == d.LocationId && l.Active); Need(loc != null, "ACTIVE_LOCATION_REQUIRED");
            var op = Rows(db, "operators", ["first_name", "last_name"], "operator_id IS " + Lit(d.OperatorId) + " AND active=1").SingleOrDefault(); Need(op != null, "ACTIVE_OPERATOR_REQUIRED");
            // Location and operator details are copied into the row, so History never reads them
            // back from the dictionary tables.
            object?[] values = [d.Id, d.Kind, d.TargetId, d.LocationId, loc!.Name, loc.Address, loc.Latitude, loc.Longitude, loc.ToleranceM, d.OperatorId, op![0], op[1], d.CreatedAtMs, d.Reason, d.SupersedesId];
            db.Execute("INSERT INTO location_assignments (" + string.Join(",", cols) + ") VALUES (" + string.Join(",", values.Select(Lit)) + ")");
            Need(db.Scalar("SELECT count(*) FROM location_assignments WHERE " + string.Join(" AND ", cols.Select((c, i) => c + " IS " + Lit(values[i]) + " COLLATE BINARY"))) == "1", "ASSIGNMENT_READBACK");
            // Rereading the chain confirms the new row became its tail.
            Need(History(db, d.Kind, d.TargetId).Last().Id == d.Id, "ASSIGNMENT_CHAIN_READBACK");
        });
    }
}
