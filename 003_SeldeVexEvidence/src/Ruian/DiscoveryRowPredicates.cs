namespace SeldeVex.Evidence.Ruian;

/// <summary>A consolidation candidate: a keyed label with an optional distance in metres.</summary>
internal sealed record ConsolidationCandidate(string Key, string Label, double? DistanceM);

/// <summary>A consolidation group: one address group with computed totals.</summary>
internal sealed record ConsolidationGroup(string Id, string Rule, DiscoveryRow[] Rows, DiscoveryMember[] Members)
{
    /// <summary>
    /// Members sharing Gtin and Serial count as one asset.
    /// </summary>
    internal int Assets => Members.Select(m => (m.Gtin, m.Serial)).Distinct().Count();
    internal int Sessions => Rows.Count(r => r.Input.Kind == "SESSION");
    /// <summary>
    /// Unlike Address, blank addresses count here, so a row without an address beside one with it
    /// marks the group uncertain.
    /// </summary>
    internal bool Uncertain => Rows.Any(r => r.Status is not ("KNOWN_MATCH" or "RUIAN_PROPOSAL")) || Rows.Select(r => r.Address).Distinct(StringComparer.Ordinal).Count() > 1;
    internal string Address
    {
        get
        {
            // Blank addresses are skipped; none yields "—", several yield a label with their
            // count.
            string[] options = Rows.Select(r => r.Address).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray();
            return options.Length switch { 0 => "—", 1 => options[0], _ => $"Více návrhů ({options.Length})" };
        }
    }
}

/// <summary>Aggregate summary of all groups.</summary>
internal sealed record ConsolidationResult(ConsolidationGroup[] Groups, int Targets, int Events, int UniqueAssets, int Sessions, int Assigned, int SharedOutside);
