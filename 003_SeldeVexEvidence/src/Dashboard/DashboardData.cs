/*
 * Holds one dashboard snapshot built by Workspace.Read: visible and archived rows, candidates,
 * history, counts, totals, alerts.
 */
namespace SeldeVex.Evidence.Dashboard;

using SeldeVex.Evidence.History;

internal sealed record DashboardData(DashboardRow[] Assets, Registry.Candidate[] Candidates, AssetState[] History, long Revision, int Events, int Sessions, Dictionary<string, int> Totals, Dictionary<string, int> Alerts, DashboardRow[] ArchivedAssets = null!);
