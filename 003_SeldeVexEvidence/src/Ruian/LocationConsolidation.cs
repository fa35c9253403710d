/*
 * Partitions discovery rows into consolidation groups and labels each group with the rule that
 * justified it. Build first validates targets and members. It then puts non-scan rows and rows
 * with an unusable fix into single-row groups, buckets valid scans by a shared known match or else
 * by identical coordinates, and greedily merges the coordinate buckets into proximity groups
 * through NearbyCompatible. Node wraps a row with its parsed candidates and exposes the derived
 * keys that Rule and the merge tests compare. Before returning the counts, Build checks that the
 * row and member totals balance.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using SeldeVex.Evidence.Gps;

namespace SeldeVex.Evidence.Ruian;

internal static class LocationConsolidation
{
    /// <summary>
    /// Upper bound for Near, compared against the value GpsLocations.Distance returns; raising it
    /// lets more coordinate buckets merge.
    /// </summary>
    internal const double NearbyM = 50.0;

    /// <summary>
    /// Parses the candidates evidence into keyed candidates in their original order. A missing or
    /// null entry yields an empty array, while a non-array value or an element matching neither
    /// shape throws. Keys are prefixed ADM: or LOC: so both kinds can share one ordinal set, e.g.
    /// adm 1234 becomes ADM:1234.
    /// </summary>
    internal static ConsolidationCandidate[] Candidates(DiscoveryRow row)
    {
        if (row.Evidence == null ||
            !row.Evidence.TryGetValue("candidates", out var value) ||
            value == null)
        {
            return [];
        }

        // Serializing the evidence value to a JsonElement lets its shape be inspected whatever its
        // runtime type.
        var node = JsonSerializer.SerializeToElement(value);
        if (node.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("INVALID_CONSOLIDATION_CANDIDATES");
        }

        var result = new List<ConsolidationCandidate>();
        foreach (var candidate in node.EnumerateArray())
        {
            // An adm of zero or below, or one that does not fit Int64, falls through to the Id
            // shape instead of being accepted.
            if (candidate.TryGetProperty("adm", out var adm) && adm.TryGetInt64(out var admValue) && admValue > 0)
            {
                result.Add(new ConsolidationCandidate(
                    "ADM:" + admValue.ToString(CultureInfo.InvariantCulture),
                    candidate.GetProperty("address").GetString() ?? "",
                    candidate.GetProperty("distance_m").GetDouble()));
            }
            else if (candidate.TryGetProperty("Id", out var id) && id.ValueKind == JsonValueKind.String)
            {
                // A null Name or Address becomes empty text in the label, while a missing property
                // throws from GetProperty.
                result.Add(new ConsolidationCandidate(
                    "LOC:" + id.GetString(),
                    candidate.GetProperty("Name").GetString() + " — " +
                    candidate.GetProperty("Address").GetString(),
                    candidate.GetProperty("DistanceM").GetDouble()));
            }
            else
            {
                throw new InvalidDataException("INVALID_CONSOLIDATION_CANDIDATE");
            }
        }

        return [.. result];
    }

    /// <summary>
    /// Falls back to the visible count when the evidence has no candidate_count; a value
    /// Convert.ToInt32 cannot handle throws.
    /// </summary>
    internal static int CandidateCount(DiscoveryRow row, int visible)
    {
        if (row.Evidence == null ||
            !row.Evidence.TryGetValue("candidate_count", out var value) ||
            value == null)
        {
            return visible;
        }

        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pairs a row with its parsed candidates; every comparison below derives from the row status,
    /// its fix and the candidate keys.
    /// </summary>
    private sealed record Node(DiscoveryRow Row, ConsolidationCandidate[] Candidates)
    {
        /// <summary>
        /// Only rows not flagged MissingSession, with an ACQUIRED fix whose coordinates are finite
        /// and in range, take part in bucketing and proximity tests.
        /// </summary>
        internal bool Valid =>
            !Row.Input.MissingSession &&
            Row.Input.Fix is { Status: "ACQUIRED", Latitude: { } lat, Longitude: { } lon } &&
            double.IsFinite(lat) &&
            double.IsFinite(lon) &&
            Math.Abs(lat) <= 90 &&
            Math.Abs(lon) <= 180;

        /// <summary>
        /// Requires exactly one candidate, so a KNOWN_MATCH with several candidates is bucketed by
        /// coordinates like any other valid scan.
        /// </summary>
        internal string? Known =>
            Row.Status == "KNOWN_MATCH" && Candidates.Length == 1
                ? Candidates[0].Key
                : null;

        /// <summary>
        /// Only the first candidate counts, so two proposals agree when their leading keys match
        /// even if later candidates differ.
        /// </summary>
        internal string? Adm =>
            Row.Status == "RUIAN_PROPOSAL" && Candidates.Length > 0
                ? Candidates[0].Key
                : null;

        internal bool Ambiguous =>
            Row.Status is "RUIAN_AMBIGUOUS" or "KNOWN_AMBIGUOUS";

        /// <summary>
        /// Invalid fixes never match, not even against the same node.
        /// </summary>
        internal bool Exact(Node other)
        {
            if (!Valid || !other.Valid)
            {
                return false;
            }

            return Row.Input.Fix.Latitude == other.Row.Input.Fix.Latitude &&
                   Row.Input.Fix.Longitude == other.Row.Input.Fix.Longitude;
        }

        internal bool Near(Node other)
        {
            if (!Valid || !other.Valid)
            {
                return false;
            }

            return GpsLocations.Distance(
                Row.Input.Fix.Latitude!.Value,
                Row.Input.Fix.Longitude!.Value,
                other.Row.Input.Fix.Latitude!.Value,
                other.Row.Input.Fix.Longitude!.Value) <= NearbyM;
        }
    }

    /// <summary>
    /// Intersects candidate keys across all nodes and stops as soon as the intersection is empty;
    /// an empty sequence yields false because the set is never created. Example: {ADM:1, ADM:2} and
    /// {ADM:2, LOC:a} leave {ADM:2}, so the result is true.
    /// </summary>
    private static bool Common(IEnumerable<Node> nodes)
    {
        HashSet<string>? result = null;
        foreach (var node in nodes)
        {
            if (result == null)
            {
                result = node.Candidates.Select(x => x.Key).ToHashSet(StringComparer.Ordinal);
            }
            else
            {
                result.IntersectWith(node.Candidates.Select(x => x.Key));
            }

            if (result.Count == 0)
            {
                return false;
            }
        }

        return result is { Count: > 0 };
    }

    /// <summary>
    /// Merging is allowed when every node in both lists shares the first node's non-null Adm key,
    /// or when every node is ambiguous and some candidate key is common to all of them. In either
    /// case every cross pair must also pass Near.
    /// </summary>
    private static bool NearbyCompatible(List<Node> first, List<Node> second)
    {
        var reference = first[0];
        if ((reference.Adm == null ||
             !first.Concat(second).All(x => x.Adm == reference.Adm)) &&
            (!first.Concat(second).All(x => x.Ambiguous) ||
             !Common(first.Concat(second))))
        {
            return false;
        }

        // Every node in first must be near every node in second, so a group cannot chain outward
        // through a single close member.
        return first.All(a => second.All(b => a.Near(b)));
    }

    /// <summary>
    /// Checks run in order and the first match wins, so a known bucket stays KNOWN even with
    /// identical coordinates. Coordinate and proximity groups never hold known matches, so they
    /// resolve to SINGLE, EXACT, ADM or AMBIGUOUS.
    /// </summary>
    private static string Rule(List<Node> group)
    {
        var reference = group[0];
        if (reference.Row.Input.Kind == "SESSION")
        {
            return "SESSION";
        }

        if (!reference.Valid)
        {
            return "UNRESOLVED";
        }

        if (reference.Known != null && group.All(x => x.Known == reference.Known))
        {
            return "KNOWN";
        }

        if (group.Count == 1)
        {
            return "SINGLE";
        }

        if (group.All(x => reference.Exact(x)))
        {
            return "EXACT";
        }

        if (reference.Adm != null && group.All(x => x.Adm == reference.Adm))
        {
            return "ADM";
        }

        // Reached by merged groups joined through a common candidate among ambiguous rows rather
        // than through a shared Adm key.
        return "AMBIGUOUS";
    }

    internal static ConsolidationResult Build(
        DiscoveryResult result,
        CancellationToken token = default,
        IProgress<DiscoveryProgress>? progress = null)
    {
        var targets = new HashSet<(string Kind, string Id)>();
        var members = new HashSet<string>(StringComparer.Ordinal);
        var groups = new List<List<Node>>();
        var known = new Dictionary<string, List<Node>>(StringComparer.Ordinal);
        var exact = new Dictionary<(double, double), List<Node>>();
        var index = 0;
        progress?.Report(new DiscoveryProgress(
            "Příprava skupin",
            0,
            result.Rows.Length));

        // Sorting by Kind then Id in ordinal order keeps grouping and merge decisions
        // deterministic for the same set of rows.
        foreach (var row in result.Rows.OrderBy(r => r.Input.Kind, StringComparer.Ordinal)
                     .ThenBy(r => r.Input.Id, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var input = row.Input;
            // Each (Kind, Id) pair may appear only once; the set later supplies the target count.
            if (!targets.Add((input.Kind, input.Id)))
            {
                throw new InvalidDataException("DUPLICATE_CONSOLIDATION_TARGET");
            }

            // A SCAN must carry exactly one member whose Id equals its own, while other kinds may
            // carry any number, including none.
            if (input.Members == null ||
                (input.Kind == "SCAN" &&
                 (input.Members.Length != 1 || input.Members[0].Id != input.Id)))
            {
                throw new InvalidDataException("MISSING_CONSOLIDATION_MEMBERS");
            }

            foreach (var member in input.Members)
            {
                // Member Ids must be unique across all rows, which lets the member total in the
                // balance check equal members.Count.
                if (!members.Add(member.Id))
                {
                    throw new InvalidDataException("DUPLICATE_CONSOLIDATION_MEMBER");
                }
            }

            var node = new Node(row, Candidates(row));
            // Non-scan rows and rows whose fix is unusable are never merged and each forms its own
            // group.
            if (input.Kind != "SCAN" || !node.Valid)
            {
                groups.Add([node]);
            }
            else if (node.Known is { } knownKey)
            {
                if (!known.TryGetValue(knownKey, out var list))
                {
                    known.Add(knownKey, list = []);
                }

                list.Add(node);
            }
            else
            {
                // Valid guarantees both coordinates have values here; the bucket key is the exact
                // coordinate pair.
                var key = (input.Fix.Latitude!.Value, input.Fix.Longitude!.Value);
                if (!exact.TryGetValue(key, out var exactList))
                {
                    exact.Add(key, exactList = []);
                }

                exactList.Add(node);
            }

            index++;
            // Reports every 25 rows and once at the end; an empty input reports only the initial
            // zero.
            if (index % 25 == 0 || index == result.Rows.Length)
            {
                progress?.Report(new DiscoveryProgress(
                    "Příprava skupin",
                    index,
                    result.Rows.Length));
            }
        }

        // Each known-match bucket becomes one group without any distance check.
        groups.AddRange(known.Values);

        var proximityGroups = new List<List<Node>>();
        var consolidated = 0;
        progress?.Report(new DiscoveryProgress(
            "Konsolidace skupin",
            0,
            exact.Count));
        // Buckets are visited by their first node's Id, which is the smallest Id in the bucket
        // because rows were sorted, so merge results do not depend on dictionary order.
        foreach (var candidate in exact.Values.OrderBy(
                     v => v[0].Row.Input.Id,
                     StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var compatible = new List<List<Node>>();
            foreach (var existing in proximityGroups)
            {
                token.ThrowIfCancellationRequested();
                if (NearbyCompatible(existing, candidate))
                {
                    compatible.Add(existing);
                }
            }

            // A bucket joins an existing group only when exactly one group is compatible; with
            // none or several it starts a new group. Merging grows that group, so later buckets
            // must be near all of its nodes. Example: buckets A and B 30 apart with the same Adm
            // merge, but a bucket compatible with both A+B and another group stays alone.
            if (compatible.Count == 1)
            {
                compatible[0].AddRange(candidate);
            }
            else
            {
                proximityGroups.Add(candidate);
            }

            consolidated++;
            if (consolidated % 25 == 0 || consolidated == exact.Count)
            {
                progress?.Report(new DiscoveryProgress(
                    "Konsolidace skupin",
                    consolidated,
                    exact.Count));
            }
        }

        groups.AddRange(proximityGroups);

        token.ThrowIfCancellationRequested();

        // Each group is named after its first node's Kind:Id and sorted by that name to keep the
        // output stable.
        var output = groups.Select(g => new ConsolidationGroup(
                g[0].Row.Input.Kind + ":" + g[0].Row.Input.Id,
                Rule(g),
                g.Select(n => n.Row).ToArray(),
                g.SelectMany(n => n.Row.Input.Members).ToArray()))
            .OrderBy(g => g.Id, StringComparer.Ordinal)
            .ToArray();

        // Total members held by session rows; they are subtracted from SharedScans in the result.
        var sessions = result.Rows.Where(r => r.Input.Kind == "SESSION")
            .Sum(r => r.Input.Members.Length);

        // Every row lands in exactly one group, so these totals must match; a mismatch, or more
        // session members than shared scans, throws.
        if (output.Sum(g => g.Rows.Length) != result.Rows.Length ||
            output.Sum(g => g.Members.Length) != members.Count ||
            sessions > result.SharedScans)
        {
            throw new InvalidDataException("CONSOLIDATION_BALANCE");
        }

        // The distinct (Gtin, Serial) count can be lower than members.Count, since uniqueness was
        // enforced only on member Id.
        return new ConsolidationResult(
            output,
            targets.Count,
            members.Count,
            output.SelectMany(g => g.Members)
                .Select(m => (m.Gtin, m.Serial))
                .Distinct()
                .Count(),
            output.Sum(g => g.Sessions),
            result.Assigned,
            result.SharedScans - sessions);
    }
}
