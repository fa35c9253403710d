/*
 * Builds the home-screen alert tally. Each alert code counts the non-retired rows carrying it,
 * once per row. BTK_VALID_PLAN counts registered rows whose BTK term is IN_INTERVAL, WARNING or
 * DUE_TODAY.
 */
namespace SeldeVex.Evidence.Dashboard;

using Maintenance;

internal static class DashboardBtk { internal const string ValidPlanKey="BTK_VALID_PLAN";
internal static int InInterval(IEnumerable<DashboardRow> rows)=>rows.Count(r=>r.Lifecycle=="REGISTERED_NO_RETIREMENT"&&r.BtkTerm is "IN_INTERVAL" or "WARNING" or "DUE_TODAY");
internal static Dictionary<string,int> HomeAlerts(DashboardRow[] rows){var x=rows.Where(r=>r.Lifecycle!="RETIRED").SelectMany(r=>r.Alerts.Distinct()).GroupBy(x=>x,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.Ordinal);x.Add(ValidPlanKey,InInterval(rows));return x;} }
