/*
 * Decides whether an asset may be dispatched by checking its E01, E04 and E09 events up to a given
 * time. RequireDispatch rebuilds one asset's history and throws on failure. UnprotectedDispatches
 * re-checks each scanned E02 at its own timestamp.
 */
namespace SeldeVex.Evidence.Maintenance;

using SeldeVex.Evidence.History;

internal static class HygieneGuard
{
    internal static bool AllowsDispatch(IEnumerable<HistoryEvent> effective, long at)
    {
        var relevant = effective.Where(e => e.At <= at && e.Code is "E01" or "E04" or "E09").ToArray();
        if (relevant.Length == 0)
            return false;
        var latest = relevant.Max(e => e.At);
        // Passes only if the latest relevant event is strictly earlier than `at` and every event
        // sharing that timestamp is E09. For example, E01 at 100, E09 at 150 and `at` 200 gives
        // true; an E04 also at 150 gives false.
        return latest < at && relevant.Where(e => e.At == latest).All(e => e.Code == "E09");
    }
    internal static void RequireDispatch(Database.Database db, string gtin, string serial, long at, long created)
    {
        // Only events both created and dated at or before `created` are projected, and Single
        // throws unless exactly one asset matches the key.
        if (!AllowsDispatch(History.HistoryState.Project(Registry.MasterRegistry.Read(db), History.HistoryState.Read(db).SelectMany(a => a.History).Where(e => e.Created <= created && e.At <= created)).Single(a => a.Gtin == gtin && a.Serial == serial).Effective, at))
            throw new InvalidOperationException("Vyskladnění E02 zablokováno: před vyskladněním není jednoznačně evidována dezinfekce E09.");
    }
    internal static HistoryEvent[] UnprotectedDispatches(History.AssetState asset, long asOf)
    {
        var events = asset.Effective.Where(e => e.At <= asOf).ToArray();
        return events
            .Where(e => e.Code == "E02" && e.Origin == "SCAN" && !AllowsDispatch(events, e.At))
            .ToArray();
    }
}
