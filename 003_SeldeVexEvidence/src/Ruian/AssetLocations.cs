/*
 * Records and resolves where registered assets are located. A migration to schema version 5 adds a
 * table of operator location decisions, and it is accepted only when a hash of every version 4
 * table and its schema objects is unchanged. Resolve combines an asset's projected history with
 * those decisions: Project picks the latest decisive event or decision, and ResolveEvent turns one
 * event into a position from GPS assignments, finished inventory sessions, a unique remembered
 * location or a fresh GPS match. Writing a decision captures targets with a content hash, rechecks
 * them inside BackupGuard.Execute, inserts the location and decisions, and reads each decision
 * back through Resolve.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Registry;

namespace SeldeVex.Evidence.Ruian;

/// <summary>Append-only operator-confirmed asset locations.</summary>
internal static class AssetLocations
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Every SQL value in this class is spliced into statements as the literal text this returns.
    /// </summary>
    private static string Lit(object? o) => DataIntegrity.Literal(o);
    private static void Need(bool ok, string msg) { if (!ok) throw new InvalidOperationException(msg); }
    /// <summary>
    /// Fingerprints the version 4 part of the database. For each table from Columns(4), in ordinal
    /// name order, it collects the table's sqlite_master entries and its full contents, then hashes
    /// the JSON of all results with SHA-256. Any changed row, index, trigger or table definition
    /// changes the hash.
    /// </summary>
    private static string V4State(Database.Database db)
    {
        List<object> rows = [];
        foreach (var (table, columns) in Database.Database.Columns(4).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            rows.Add(db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master WHERE tbl_name=" + Lit(table) +
                " ORDER BY type,name"));
            // Each cell becomes its storage type plus a value: empty for null, 26 significant
            // digits for reals so no precision is lost, and the hex of the raw bytes otherwise. An
            // integer 1 and the text '1' therefore encode differently.
            string values = string.Join(",", columns.Select(c =>
                $"typeof(\"{c}\")||':'||CASE typeof(\"{c}\") WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',\"{c}\") " +
                $"ELSE hex(CAST(\"{c}\" AS BLOB)) END"));
            // Ordering by every column position (1, 2, … n) makes the row order independent of
            // physical storage, so equal contents give an equal hash.
            rows.Add(db.Query($"SELECT {values} FROM \"{table}\" ORDER BY " +
                string.Join(",", Enumerable.Range(1, columns.Length))));
        }
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows)));
    }
    /// <summary>
    /// Upgrades a version 4 database to version 5 in place and requires the upgrade to be purely
    /// additive. The fingerprint taken before the script must equal the one taken after, and the
    /// new decisions table must be empty. Otherwise it throws to the caller.
    /// </summary>
    internal static void ApplyMigration(Database.Database db)
    {
        db.Validate();
        Need(db.Version() == 4, "MIGRATION_REQUIRES_V4");
        var before = V4State(db);
        db.Execute(Database.Database.Resource("Evidence.MigrationV5.sql"));
        db.Execute("PRAGMA user_version=5");
        db.Validate();
        Need(V4State(db) == before && db.Scalar("SELECT count(*) FROM asset_location_decisions") == "0",
            "MIGRATION_CHANGED_V4");
    }

    /// <summary>
    /// Accepts schema versions 4 through 12 and migrates only version 4, through
    /// BackupGuard.Execute. Versions 5 to 12 are left untouched.
    /// </summary>
    internal static void EnsureV5(string path, string backups)
    {
        int version;
        // The using scope disposes the read snapshot before BackupGuard.Execute opens the same
        // file.
        using (var db = Database.Database.OpenReadSnapshot(path)) version = db.Version();
        Need(version is >= 4 and <= 12, "SCHEMA_V4_OR_LATER_REQUIRED");
        if (version == 4) BackupGuard.Execute(path, backups, ApplyMigration);
    }

    /// <summary>
    /// Returns one asset's decisions, oldest first by created_at_ms. A version 4 database has no
    /// such table, so it yields an empty array.
    /// </summary>
    internal static AssetLocationDecision[] Decisions(Database.Database db, string gtin, string serial)
    {
        if (db.Version() == 4) return [];
        var c = Database.Database.Columns(5)["asset_location_decisions"];
        // The three real columns are read through printf('%!.26g') so that double.Parse recovers
        // every significant digit.
        var cols = string.Join(",", c.Select(x => x.StartsWith("location_") &&
            x is ("location_latitude" or "location_longitude" or "location_tolerance_m")
                ? "printf('%!.26g'," + x + ")" : x));
        // The indices below follow the column order of Columns(5): 6 to 8 are latitude, longitude
        // and tolerance, and 12 is the creation time. Write builds its insert values in the same
        // order, so the two must change together.
        return [.. db.Query($"SELECT {cols} FROM asset_location_decisions WHERE gtin IS {Lit(gtin)} AND serial_number IS {Lit(serial)} ORDER BY created_at_ms")
            .Select(r => new AssetLocationDecision(r[0], r[1], r[2], r[3], r[4], r[5],
                double.Parse(r[6], Inv), double.Parse(r[7], Inv), double.Parse(r[8], Inv),
                r[9], r[10], r[11], long.Parse(r[12], Inv), r[13]))];
    }

    /// <summary>
    /// Codes that bear on position. Project treats E02 and E04 as transit, and the other codes are
    /// resolved through ResolveEvent.
    /// </summary>
    private static bool PositionEvent(HistoryEvent e) => e.Code is "E01" or "E02" or "E03" or "E04" or "E07";

    /// <summary>
    /// Position as of at. Only decisions made at or before at count, and each event at the decisive
    /// time is resolved with the same cutoff.
    /// </summary>
    internal static AssetPosition Resolve(Database.Database db, AssetState asset, long at) =>
        Project(asset, [.. Decisions(db, asset.Gtin, asset.Serial).Where(d => d.At <= at)],
            e => ResolveEvent(db, asset, e, at));

    /// <summary>Automatically selects only one currently matching prior location; never chooses by position.</summary>
    internal static string? RememberedCandidate(GpsMatch match, IEnumerable<string> approved)
    {
        // Only candidates of the current match whose id is among the approved ids count. Example:
        // candidates A (25 m away, tolerance 50 m) and B with approved {A, A} gives A; approved
        // {A, B} gives null; A at 60 m with tolerance 50 m gives null.
        HashSet<string> ids = [.. approved];
        LocationDistance[] reusable = [.. match.Candidates.Where(c => ids.Contains(c.Id))];
        return reusable is [var c] && c.DistanceM <= c.ToleranceM ? c.Id : null;
    }

    /// <summary>
    /// Tries, in order, a GPS assignment for the event, one for its finished inventory session, a
    /// unique remembered location, a current GPS match, and then a new-location proposal when a fix
    /// was acquired. Assignment lookups take the newest entry created at or before at, so later
    /// entries do not rewrite an earlier view.
    /// </summary>
    internal static AssetPosition ResolveEvent(Database.Database db, AssetState asset, HistoryEvent e, long at)
    {
        string domain = e.Origin == "SCAN" ? "SCAN" : "MANUAL";
        string id = e.Id;
        var exact = GpsLocations.History(db, domain, id).LastOrDefault(x => x.CreatedAtMs <= at);
        if (exact is not null) return new("CONFIRMED", exact.LocationAddress, e.At, domain, id, exact.Id, null, exact.LocationId);
        // A validly closed session explains the code-7 event. No active session is used.
        if (e.Code == "E07" && e.Origin == "SCAN" && e.Source is not null &&
            e.Source.TryGetValue("inventory_session_id", out string? sessionId) && sessionId is not null &&
            db.Scalar("SELECT inventory_status FROM inventory_sessions WHERE inventory_session_id IS " + Lit(sessionId)) == "FINISHED")
        {
            // From here on the domain is SESSION, so the later guard against scan E07 events no
            // longer applies and the session's own fix is matched.
            domain = "SESSION"; id = sessionId;
            exact = GpsLocations.History(db, domain, id).LastOrDefault(x => x.CreatedAtMs <= at);
            if (exact is not null) return new("CONFIRMED", exact.LocationAddress, e.At, domain, id, exact.Id, null, exact.LocationId);
        }
        // Only from schema version 11 do placing events reach GPS matching. Transit codes,
        // non-position codes and scan E07 events without a finished session end as unconfirmed.
        if (db.Version() < 11 || !PositionEvent(e) || e.Code is "E02" or "E04" || domain == "SCAN" && e.Code == "E07")
            return new("UNCONFIRMED", "Lokalita nepotvrzena", e.At, domain, id, null, null, null);
        Location[] locations = GpsLocations.Locations(db); GpsFix fix = GpsLocations.ReadFix(db, domain, id);
        GpsMatch newMatch = GpsLocations.Match(fix, locations);
        // reuse precedes probable site; only unique matches obtained from the immutable prior trail are eligible
        List<(string LocationId, string? AssignmentId, string? DecisionId, long At)> prior = [];
        // Builds the prior trail from earlier placing events that had an assignment, plus earlier
        // decisions. The strict x.At < e.At keeps the event being resolved out of its own trail.
        foreach (var old in asset.Effective.Where(x => PositionEvent(x) && x.At < e.At &&
            x.Code is not "E02" and not "E04"))
        {
            string oldDomain = old.Origin == "SCAN" ? "SCAN" : "MANUAL";
            var assignment = GpsLocations.History(db, oldDomain, old.Id).LastOrDefault(x => x.CreatedAtMs <= at);
            // An earlier E07 without its own assignment falls back to its session, unless that
            // session is the one being resolved now.
            if (assignment is null && old.Code == "E07" && old.Source?.GetValueOrDefault("inventory_session_id") is string s && s != id)
                assignment = GpsLocations.History(db, "SESSION", s).LastOrDefault(x => x.CreatedAtMs <= at);
            // An assignment created after the event being resolved does not count as prior, even
            // when it exists by at.
            if (assignment is not null && assignment.CreatedAtMs <= e.At) prior.Add((assignment.LocationId, assignment.Id, null, assignment.CreatedAtMs));
        }
        foreach (var d in Decisions(db, asset.Gtin, asset.Serial).Where(d => d.At < e.At))
            prior.Add((d.LocationId, null, d.Id, d.At));
        string? reuse = RememberedCandidate(newMatch, prior.Select(x => x.LocationId));
        if (reuse is not null)
        {
            // When a location appears several times in the trail, the newest entry supplies the
            // assignment or decision id. Single throws unless the location list holds that id
            // exactly once.
            var p = prior.Where(x => x.LocationId == reuse).OrderBy(x => x.At).Last(); var l = locations.Single(x => x.Id == reuse);
            return new("CONFIRMED", l.Address, e.At, domain, id, p.AssignmentId, p.DecisionId, l.Id);
        }
        if (newMatch.Candidates.Length > 0)
        {
            // One candidate proposes its address and id. Several candidates give a generic label
            // and no location id.
            var l = newMatch.Candidates.Length == 1 ? locations.Single(x => x.Id == newMatch.Candidates[0].Id) : null;
            return new("PROPOSED", l?.Address ?? "Více návrhů lokality", e.At, domain, id, null, null, l?.Id);
        }
        // With no candidate, an acquired fix proposes a new location, and any other fix status
        // leaves the event unconfirmed.
        return fix.Status == "ACQUIRED"
            ? new("PROPOSED", "Nová lokalita – návrh", e.At, domain, id, null, null, null)
            : new("UNCONFIRMED", "Lokalita nepotvrzena", e.At, domain, id, null, null, null);
    }

    /// <summary>
    /// A decision wins only when it is strictly newer than the newest position event. Example: an
    /// E01 at 100 and a decision at 150 give HI with the decision's address. A decision at exactly
    /// 100 gives a time conflict, and one at 90 leaves the E01 to decide. With no events and no
    /// decision, the position is unknown.
    /// </summary>
    internal static AssetPosition Project(AssetState asset, AssetLocationDecision[] decisions,
        Func<HistoryEvent, AssetPosition> lookup)
    {
        // RETIRED is the explicit effective lifecycle result, not merely the latest static event.
        if (asset.Lifecycle.Status == "RETIRED") return new("RETIRED", "— Vyřazeno", asset.Lifecycle.At, null, null, null, null, null);
        if (asset.Lifecycle.Status == "CONFLICT" || asset.Movement.Status == "CONFLICT")
            return new("CONFLICT", "Rozpor evidence");
        var events = asset.Effective.Where(PositionEvent).ToArray();
        long? latest = events.Length == 0 ? null : events.Max(e => e.At);
        AssetLocationDecision? selected = decisions.OrderBy(x => x.At).LastOrDefault();
        if (selected is not null && (latest is null || selected.At > latest))
            return new("HI", selected.Address, selected.At, null, null, null, selected.Id, selected.LocationId);
        if (selected is not null && selected.At == latest) return new("CONFLICT", "Rozpor času umístění", latest);
        if (latest is null) return new("UNKNOWN", "Lokalita neznámá");
        var at = events.Where(e => e.At == latest).ToArray();
        var codes = at.Select(e => e.Code).Distinct().ToArray();
        // Transit applies only to a single code, E02 or E04, at the latest time; E02 with E04 (a
        // simultaneous movement) or a mix with placing events is a conflict.
        if (codes.Contains("E02") || codes.Contains("E04"))
            return codes.Length == 1 ? new("TRANSIT", "Na cestě – lokalita neznámá", latest)
                : new("CONFLICT", "Rozpor evidence", latest);
        // Events sharing the latest time are resolved separately and must agree. If all are
        // confirmed to the same location and label, that position is returned with Kind, TargetId
        // and AssignmentId cleared. If all are unconfirmed, it stays unconfirmed, and any other
        // mix is a conflict.
        AssetPosition[] positions = [.. at.Select(lookup)];
        if (positions.Length == 1) return positions[0];
        if (positions.All(p => p.Status == "CONFIRMED" && p.LocationId == positions[0].LocationId &&
            p.Label == positions[0].Label)) return positions[0] with { Kind = null, TargetId = null, AssignmentId = null };
        if (positions.All(p => p.Status == "UNCONFIRMED")) return new("UNCONFIRMED", "Lokalita nepotvrzena", latest);
        return new("CONFLICT", "Rozpor adres nebo nepotvrzené cíle", latest);
    }

    /// <summary>
    /// Captures one asset's resolved position plus a SHA-256 over the JSON of its history, position
    /// and decisions. Only approved, non-archived assets that are neither retired nor in conflict
    /// pass.
    /// </summary>
    private static AssetLocationTarget Capture(Database.Database db, AssetState a, long at)
    {
        var p = Resolve(db, a, at);
        Need(a.Approved && !AssetArchive.Keys(db).Contains((a.Gtin, a.Serial)) &&
            p.Status is not ("RETIRED" or "CONFLICT"), "Vyřazený majetek nebo rozpor evidence nelze takto měnit.");
        string json = JsonSerializer.Serialize(new { a.History, Position = p, Decisions = Decisions(db, a.Gtin, a.Serial) });
        return new(a.Gtin, a.Serial, p, Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(json))));
    }
    /// <summary>
    /// An event counts only if it both happened (At) and was recorded (Created) no later than at.
    /// </summary>
    private static AssetState[] States(Database.Database db, long at) =>
        HistoryState.Project(MasterRegistry.Read(db), HistoryState.Read(db)
            .SelectMany(a => a.History).Where(e => e.At <= at && e.Created <= at));
    internal static AssetLocationTarget[] Capture(string path, (string Gtin, string Serial)[] keys, long at)
    {
        using var db = Database.Database.OpenReadSnapshot(path); return Capture(db, keys, at);
    }
    private static AssetLocationTarget[] Capture(Database.Database db, (string Gtin, string Serial)[] keys, long at)
    {
        // Keys must be non-empty and distinct. A key without a projected state makes the
        // dictionary lookup throw KeyNotFoundException.
        Need(keys.Length > 0 && keys.Distinct().Count() == keys.Length, "Vyber různé schválené položky majetku.");
        var all = States(db, at).ToDictionary(a => (a.Gtin, a.Serial));
        return [.. keys.Select(k => Capture(db, all[k], at))];
    }

    /// <summary>
    /// Recaptures the same keys at now and requires element-by-element equality with the earlier
    /// capture. Any change to a chosen asset's history, position or decisions since selection
    /// therefore aborts the write.
    /// </summary>
    internal static void ValidateTargets(Database.Database db, AssetLocationTarget[] targets, long now)
    {
        Need(Capture(db, [.. targets.Select(t => (t.Gtin, t.Serial))], now).SequenceEqual(targets),
            "Evidence nebo umístění se změnilo. Obnov výběr.");
    }

    /// <summary>
    /// Resolves the address key through the verified RÚIAN session into an approval choice and
    /// passes everything to Write.
    /// </summary>
    internal static BackupReceipt Update(string path, string backups, AssetLocationTarget[] targets,
        RuianAddressSearch.VerifiedSession ruian, string key, string name, double tolerance,
        string op, long now, string reason) =>
        Write(path, backups, targets, ruian.Resolve(key), name, tolerance, op, now, reason);

    internal static BackupReceipt Write(string path, string backups, AssetLocationTarget[] targets,
        ApprovalChoice choice, string name, double tolerance, string op, long now, string reason)
    {
        Need(targets.Length > 0 && DataContract.OperatorId(op) && !string.IsNullOrWhiteSpace(reason) &&
            reason.Length <= 2000 && !reason.Any(char.IsControl) && now > 0 && now <= 253402300799999,
            "Neplatný výběr, pracovník, čas nebo důvod.");
        // The proposed location is built before BackupGuard.Execute is called, so a failing choice
        // throws before the guarded callback runs.
        Location proposed = LocationApproval.ToLocation(choice, name, tolerance);
        return BackupGuard.Execute(path, backups, db =>
        {
            Need(db.Version() >= 5, "V5_REQUIRED");
            // Validation runs inside the callback, against the database that is about to be
            // written.
            ValidateTargets(db, targets, now);
            var o = db.Query("SELECT first_name,last_name FROM operators WHERE active=1 AND operator_id IS " + Lit(op))
                .SingleOrDefault();
            Need(o is not null, "Vyžadován aktivní pracovník.");
            Location[] stored = GpsLocations.Locations(db);
            Location? existing = stored.SingleOrDefault(x => x.Id == proposed.Id);
            // An address may belong to only one location id, compared case-insensitively.
            Need(!stored.Any(x => x.Id != proposed.Id && string.Equals(x.Address, proposed.Address,
                StringComparison.OrdinalIgnoreCase)), "Duplicitní adresa v číselníku.");
            if (existing is null)
            {
                existing = proposed;
                object[] l = [existing.Id, existing.Name, existing.Address, existing.Latitude, existing.Longitude,
                    existing.ToleranceM, 1L];
                db.Execute("INSERT INTO locations (" + string.Join(",", Database.Database.Columns(2)["locations"]) +
                    ") VALUES (" + string.Join(",", l.Select(Lit)) + ")");
            }
            else Need(existing == proposed && existing.Active,
                "Existující lokalita neodpovídá ověřenému RÚIAN nebo není aktivní.");
            var cols = Database.Database.Columns(5)["asset_location_decisions"];
            foreach (var t in targets)
            {
                // The new decision must be strictly later than the asset's decisive time. At equal
                // times, Project would report a time conflict instead of the decision.
                Need(t.Position.At is null || now > t.Position.At,
                    "Čas nového umístění musí být pozdější než poslední rozhodující událost.");
                // Unless the current status is PROPOSED, a target that already has this location
                // id and address as label is rejected.
                Need(t.Position.Status is "PROPOSED" || t.Position.LocationId != existing.Id || t.Position.Label != existing.Address,
                    "Lůžko již má tuto adresu; vyber jen změněné položky.");
                string id = Guid.NewGuid().ToString("D");
                // Values follow the Columns(5) order that Decisions reads by index. o[0] and o[1]
                // are the operator's first and last name.
                object[] v = [id, t.Gtin, t.Serial, existing.Id, existing.Name, existing.Address, existing.Latitude, existing.Longitude,
                    existing.ToleranceM, op, o![0], o[1], now, reason];
                db.Execute("INSERT INTO asset_location_decisions (" + string.Join(",", cols) + ") VALUES (" +
                    string.Join(",", v.Select(Lit)) + ")");
                // Reads the row back with every column compared by IS under binary collation.
                // Exactly one match is required.
                Need(db.Scalar("SELECT count(*) FROM asset_location_decisions WHERE " +
                    string.Join(" AND ", cols.Select((c, i) => c + " IS " + Lit(v[i]) + " COLLATE BINARY"))) == "1",
                    "ASSET_DECISION_READBACK");
                // Projects the asset again at now. Because the decision's time is strictly later
                // than the previous decisive time, Resolve must return the new id as DecisionId.
                var current = States(db, now).Single(x => x.Gtin == t.Gtin && x.Serial == t.Serial);
                Need(Resolve(db, current, now).DecisionId == id, "ASSET_POSITION_READBACK");
            }
        });
    }
}
