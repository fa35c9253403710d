/*
 * Checks that every item of an approved, finished service plan has proof of a successful repair,
 * and returns one message for each item without it; Reasons pairs each item's history with its
 * observed record id and passes both to Repaired.
 */
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
namespace SeldeVex.Evidence.Dashboard;
internal static class ServiceClosureGuard
{
    internal static bool Repaired(IEnumerable<HistoryEvent> effective, long approvedAt,
        string? linkedId, long now)
    {
        // Events dated or recorded after now are ignored, so future entries cannot close a
        // service.
        HistoryEvent[] service = [.. effective.Where(e => e.Code == "E05" && e.At <= now &&
            e.Created <= now)];
        if (service.Length == 0) return false;
        long last = service.Max(x => x.At);
        HistoryEvent[] latest = [.. service.Where(e => e.At == last)];
        // All events at the latest time must carry the repaired note (a single other note there
        // gives false), and one of them must be a scan that matches the observed record or is
        // dated after approval.
        return latest.All(e => e.Note == "RESULT=REPAIRED") && latest.Any(e => e.Origin == "SCAN" && (e.Id == linkedId || e.At > approvedAt));
    }
    internal static string[] Reasons(Database.Database db, TaskPublication plan, StoredResult result, long now)
    {
        if (plan.Kind != "SERVIS") return [];
        if (plan.Header.Status != "APPROVED" || plan.Header.Approved is not { } approved ||
            result.Data.status != "FINISHED") return ["Servisní plán není schválený a řádně dokončený."];
        var evidence = HistoryState.Read(db).ToDictionary(a => (a.Gtin, a.Serial));
        var observations = result.Data.items.ToDictionary(i => (i.gtin, i.serial_number));
        return [.. plan.Items.Where(i => !evidence.TryGetValue((i.Gtin, i.Serial), out var a) ||
            !Repaired(a.Effective, approved, observations.GetValueOrDefault((i.Gtin, i.Serial))?.record_id, now))
            .Select(i => i.Gtin + " / " + i.Serial + ": chybí doložená úspěšná oprava nebo trvá rozpor. Proveď následný servis.")];
    }
}
