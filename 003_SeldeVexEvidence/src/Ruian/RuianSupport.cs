/*
 * Builds a read-only snapshot of the scans and inventory sessions that still have no location
 * assignment, then turns each one into a suggestion row without writing anything. Capture reads
 * the database once, folding E07 scans that carry a session id into their session's input. Process
 * resolves each input in order through checks for a missing session, a missing GPS fix, a catalog
 * match and finally a RÚIAN lookup. Run opens the RÚIAN package if one is present and keeps it
 * open for the whole Process call, falling back to rows without RÚIAN if opening fails.
 */
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Gps;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace SeldeVex.Evidence.Ruian;

/// <summary>Discovery row; a location or address suggestion only, never an assignment.</summary>
internal sealed record DiscoveryRow(DiscoveryInput Input, string Status, string? Address, string Source, string Detail, Dictionary<string, object?>? Evidence = null);

/// <summary>Progress of a discovery phase.</summary>
internal sealed record DiscoveryProgress(string Phase, long Done, long Total);

/// <summary>Rows of one discovery run with the counts taken from its snapshot.</summary>
internal sealed record DiscoveryResult(DiscoveryRow[] Rows, int Assigned, int SharedScans, string RuianState);

/// <summary>Discovery pipeline: fixed SELECT grammar, checked shared scan grouping, shortlist-only results.</summary>
internal static class LocationDiscovery
{
    /// <summary>
    /// The two queries return only targets with no assignment row of their kind, in a stable id
    /// order; Capture reads scan columns by position, so the SELECT column order must stay as
    /// written.
    /// </summary>
    internal const string AcceptedHash = "44b37540a054dd42a25755b0deff7fab029bdff537ee0df582d3f038173bfcd5", ScanSql = "SELECT record_id,serial_number,event_type,inventory_session_id,gtin,scanned_at_ms FROM evidence_records e WHERE NOT EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SCAN' AND a.target_id=e.record_id) ORDER BY record_id", SessionSql = "SELECT inventory_session_id FROM inventory_sessions s WHERE NOT EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SESSION' AND a.target_id=s.inventory_session_id) ORDER BY inventory_session_id";
    internal const long AcceptedBytes = 558678016;
    internal static DiscoverySnapshot Capture(string path)
    {
        using Database.Database db = Database.Database.OpenReadSnapshot(path);
        Location[] locations = GpsLocations.Locations(db);
        List<DiscoveryInput> inputs = [];
        int shared = 0;
        Dictionary<string, List<DiscoveryMember>> groups = new(StringComparer.Ordinal);
        foreach (string[] r in db.Query(ScanSql))
        {
            GpsFix fix = GpsLocations.ReadFix(db, "SCAN", r[0]);
            DiscoveryMember member = new(r[0], r[4], r[1], r[2], long.Parse(r[5], CultureInfo.InvariantCulture), fix);
            // E07 scans that have a session id do not become inputs of their own; they are counted
            // as shared and attached to that session. E07 scans with no session id fall through as
            // standalone SCAN inputs, with the flag argument set to true.
            if (r[2] == "E07" && r[3] != null) { shared++; if (!groups.TryGetValue(r[3], out var list)) groups.Add(r[3], list = []); list.Add(member); }
            else inputs.Add(new("SCAN", r[0], r[1], r[2], fix, r[2] == "E07", [member]));
        }

        foreach (string[] r in db.Query(SessionSql))
        {
            string id = r[0];
            // A session with no grouped scans still becomes an input, with an empty member array.
            DiscoveryMember[] members = groups.TryGetValue(id, out var list) ? [.. list] : [];
            inputs.Add(new("SESSION", id, null, "E07", GpsLocations.ReadFix(db, "SESSION", id), false, members));
        }

        HashSet<string> included = new(inputs.Where(x => x.Kind == "SESSION").Select(x => x.Id), StringComparer.Ordinal), assigned = new(db.Query("SELECT DISTINCT target_id FROM location_assignments WHERE target_kind='SESSION'").Select(r => r[0]), StringComparer.Ordinal);
        // Every session id used by a shared scan must be either an unassigned session from the
        // loop above or an already-assigned session. Otherwise those scans would disappear from
        // both the inputs and the counts, so capture fails instead.
        if (groups.Keys.Any(id => !included.Contains(id) && !assigned.Contains(id))) throw new InvalidDataException("UNACCOUNTED_SHARED_SCAN");
        // Counts targets that already have an assignment, scans plus sessions; this becomes the
        // snapshot's Assigned value.
        int result = int.Parse(db.Scalar("SELECT (SELECT count(*) FROM evidence_records e WHERE EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SCAN' AND a.target_id=e.record_id))+(SELECT count(*) FROM inventory_sessions s WHERE EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SESSION' AND a.target_id=s.inventory_session_id))")!, CultureInfo.InvariantCulture);
        return new([.. inputs], locations, result, shared);
    }
    internal static DiscoveryRow Resolve(DiscoveryInput input, Location[] locations, Func<double, double, double?, Dictionary<string, object?>>? query, string unavailable)
    {
        // The checks run in a fixed order, and the first one that matches decides the row; only
        // inputs that pass all four reach RÚIAN.
        if (input.MissingSession) return new(input, "SESSION_MISSING", null, null!, "Historická inventura bez vazby na relaci; ruční kontrola.");
        if (input.Fix.Status != "ACQUIRED") return new(input, "GPS_MISSING", null, null!, "GPS nebyla získána; ruční určení.");
        GpsMatch match = GpsLocations.Match(input.Fix, locations);
        if (match.Status != "NO_MATCH")
        {
            // Single throws if a candidate id is missing from locations or appears more than once
            // there, so match candidates must come from this same array.
            var candidates = match.Candidates.Select(c => { Location l = locations.Single(x => x.Id == c.Id); return new { l.Id, l.Name, l.Address, c.DistanceM, c.ToleranceM, c.FullyInside, c.Intersects }; }).ToArray();
            Dictionary<string, object?> measurements = new() { ["requires_hi_approval"] = true, ["status"] = match.Status, ["candidates"] = candidates };
            string? known = match.LocationId == null ? null : locations.Single(x => x.Id == match.LocationId).Name;
            // The Address slot holds the matched location's name, or null when the match names no
            // single location; Detail lists every candidate.
            return new(input, "KNOWN_" + match.Status, known, "Číselník", string.Join(" | ", candidates.Select(c => c.Name + " — " + c.Address)), measurements);
        }
        if (query == null) return new(input, "RUIAN_UNAVAILABLE", null, "RÚIAN", unavailable);
        // Coordinates are dereferenced without checks, so an ACQUIRED fix must carry latitude and
        // longitude.
        Dictionary<string, object?> result = query(input.Fix.Latitude!.Value, input.Fix.Longitude!.Value, input.Fix.AccuracyM);
        // The query result must contain a "candidates" entry that enumerates dictionaries;
        // otherwise the cast throws.
        var rowCandidates = ((System.Collections.IEnumerable)result["candidates"]!).Cast<Dictionary<string, object?>>();
        return FromRuian(input, result, rowCandidates);
    }

    private static DiscoveryRow FromRuian(DiscoveryInput input, Dictionary<string, object?> result, IEnumerable<Dictionary<string, object?>> candidates)
    {
        // Takes the first candidate in the order the query returned; if there is none, the address
        // is null and the detail says no address was suggested.
        Dictionary<string, object?>? first = candidates.FirstOrDefault();
        string status = (string)result["status"]!;
        return new(input, "RUIAN_" + status, first?.GetValueOrDefault("address") as string, "RÚIAN", first == null ? "Bez návrhu adresy." : $"Nejbližší kandidát: {first["distance_m"]} m; pouze návrh.", result);
    }

    internal static DiscoveryResult Process(DiscoverySnapshot snapshot, Func<double, double, double?, Dictionary<string, object?>>? query, string ruianState, IProgress<DiscoveryProgress>? progress, CancellationToken token)
    {
        List<DiscoveryRow> rows = [];
        HashSet<(string Kind, string Id)> keys = [];
        int total = snapshot.Inputs.Length;
        progress?.Report(new("Zpracování GPS", 0, total));
        foreach (var input in snapshot.Inputs)
        {
            token.ThrowIfCancellationRequested();
            // A repeated (Kind, Id) pair aborts the whole run rather than producing two rows for
            // one target.
            if (!keys.Add((input.Kind, input.Id))) throw new InvalidDataException("DUPLICATE_DISCOVERY_TARGET");
            rows.Add(Resolve(input, snapshot.Locations, query, ruianState));
            // Progress is reported every 25 rows and once more at the end; with 60 inputs the
            // reports are 0, 25, 50 and 60.
            if (rows.Count == total || rows.Count % 25 == 0) progress?.Report(new("Zpracování GPS", rows.Count, total));
        }
        token.ThrowIfCancellationRequested();
        return new([.. rows], snapshot.Assigned, snapshot.SharedScans, ruianState);
    }

    /// <summary>Opens only a verified RÚIAN package, keeps its retained stream open while matching, then runs discovery.</summary>
    internal static DiscoveryResult Run(DiscoverySnapshot snapshot, string path, IProgress<DiscoveryProgress>? progress, CancellationToken token)
    {
        // This default state is kept when no package exists at the path.
        FileStream? retained = null; RuianEngine? engine = null; string ruianState = "RÚIAN není připraven (U05.4).";
        try
        {
            if (RuianDistribution.HasAny(path))
            {
                try
                {
                    var verified = RuianDistribution.OpenVerified(path, progress, token);
                    // The stream stays in retained until the finally block, so the engine can keep
                    // reading from it while Process runs.
                    retained = verified.Item2; token.ThrowIfCancellationRequested(); engine = new(verified.Item1); ruianState = verified.Item3;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                { ruianState = "RÚIAN nepoužit: " + ex.Message; engine?.Dispose(); engine = null; retained?.Dispose(); retained = null; }
            }
            // Each lookup passes the fix's coordinates and accuracy, plus the fixed arguments 100
            // and 5.
            var queryFunc = engine == null ? null : new Func<double, double, double?, Dictionary<string, object?>>((a, b, c) => engine.Query(a, b, c, 100d, 5));
            return Process(snapshot, queryFunc, ruianState, progress, token);
        }
        finally { try { engine?.Dispose(); } finally { retained?.Dispose(); } }
    }
}
