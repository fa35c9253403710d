/*
 * Builds a ProcessAssessment for an asset. It first reads approved SERVICE plans into open keys
 * and closed services. Evaluate then combines hygiene from HygieneGuard, BTK term and result,
 * service state and evidence conflicts into release blocks, and derives the active flag.
 */
namespace SeldeVex.Evidence.Maintenance;

using System.Text.Json;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Inventory;

internal static class ProcessGuard
{
    internal sealed record ClosedService(long ApprovedAt, string? RecordId);

    internal sealed record ServicePlans(
        HashSet<(string Gtin, string Serial)> Open,
        ILookup<(string Gtin, string Serial), ClosedService> Closed);

    internal static ServicePlans ReadServicePlans(Database db)
    {
        var open = new HashSet<(string, string)>();
        var closed = new List<((string Gtin, string Serial) Key, ClosedService Service)>();
        // Below schema version 8, no plans are read, so both collections come back empty.
        if (db.Version() >= 8)
            foreach (var p in MaintenancePlanner.Read(db).Where(p => p.Header.Kind == "SERVICE" && p.Header.Status == "APPROVED"))
            {
                // A plan without closed task results marks every one of its items as open service.
                if (!TaskResults.Closed(db, p.Header.Id))
                {
                    foreach (var i in p.Items) open.Add((i.Gtin, i.Serial));
                    continue;
                }
                // Single throws unless exactly one result record exists. Items missing from the
                // results get a null record id.
                var results = TaskResults.Read(db, p.Header.Id).Single().Data.items
                    .ToDictionary(i => (i.gtin, i.serial_number));
                foreach (var i in p.Items)
                {
                    var result = results!.GetValueOrDefault((i.Gtin, i.Serial));
                    // The approval time falls back to Updated when Approved is null.
                    closed.Add(((i.Gtin, i.Serial), new(p.Header.Approved ?? p.Header.Updated, result?.record_id)));
                }
            }
        return new(open, closed.ToLookup(x => x.Key, x => x.Service));
    }
    internal static HashSet<(string Gtin, string Serial)> OpenServiceKeys(Database db)
        => ReadServicePlans(db).Open;

    internal static ProcessAssessment Evaluate(
        AssetState asset, MaintenanceState maintenance, long at,
        bool archived, bool openService,
        IEnumerable<ClosedService>? closedService = null)
    {
        var effective = asset.Effective.Where(e => e.At <= at).ToArray();
        // For an asset outside the warehouse, hygiene is judged at its movement time, or at `at`
        // if that is null.
        var hygieneAt = asset.Movement.Status == "OUTSIDE_WAREHOUSE" ? asset.Movement.At ?? at : at;
        var hygiene = HygieneGuard.AllowsDispatch(effective, hygieneAt);
        var blocks = new List<string>();
        if (!hygiene)
            blocks.Add("HYGIENE_REQUIRED");
        if (maintenance.Term.Status == "OVERDUE")
            blocks.Add("BTK_OVERDUE");
        else if (maintenance.Term.Status is not ("IN_INTERVAL" or "WARNING" or "DUE_TODAY"))
            blocks.Add("BTK_TERM_UNVERIFIED");
        if (maintenance.PriorBtkFailureUnresolved || maintenance.BtkResult.Status == "FAIL") blocks.Add("BTK_FAILED");
        else if (maintenance.BtkResult.Status == "CONFLICT" || maintenance.BtkResult.Status != "PASS" && maintenance.BtkResult.At.HasValue)
            blocks.Add("BTK_RESULT_UNVERIFIED");
        if (openService)
            blocks.Add("SERVICE_OPEN");
        // Each closed service needs an E05 with RESULT=REPAIRED that matches its record id or
        // falls after its approval. One unmatched service is enough to add the block.
        if (closedService?.Any(p =>
                !effective.Any(e => e.Code == "E05"
                    && e.Note == "RESULT=REPAIRED"
                    && (e.Id == p.RecordId || e.At > p.ApprovedAt))) == true)
            blocks.Add("SERVICE_INCOMPLETE");
        if (maintenance.PriorServiceFaultUnresolved || maintenance.Service.Status == "UNRESOLVED") blocks.Add("SERVICE_FAULT");
        if (maintenance.Service.Status == "CONFLICT") blocks.Add("SERVICE_CONFLICT");
        if (asset.Conflicts.Contains("PRODUCTION_DATE_CONFLICT", StringComparer.Ordinal))
            blocks.Add("EVIDENCE_CONFLICT");
        // Active requires approval, no archiving, and the REGISTERED_NO_RETIREMENT lifecycle
        // state.
        var active = asset.Approved && !archived && asset.Lifecycle.Status == "REGISTERED_NO_RETIREMENT";
        return new(asset.Movement.Status, active, hygiene, [.. blocks]);
    }
}
