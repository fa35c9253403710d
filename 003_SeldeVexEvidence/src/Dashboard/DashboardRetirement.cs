/*
 * Derives an asset's retirement reason from its effective E08 events. Known note codes map to
 * labels, blank notes get a placeholder, duplicates drop and the rest join with " | ". No E08
 * gives null.
 */
namespace SeldeVex.Evidence.Dashboard;

using History;

internal static class DashboardRetirement {
    internal static string Reason(AssetState asset) { var values=asset.Effective.Where(e=>e.Code=="E08").Select(e=>NoteLabel(e.Note)).Distinct(StringComparer.Ordinal).ToArray(); return values.Length==0?null:string.Join(" | ",values); }
    private static string NoteLabel(string note)=>string.IsNullOrWhiteSpace(note)?"Neuvedeno":note switch{"PRODEJ"=>"Prodáno","LIKVIDACE"=>"Likvidace","ZTRATA"=>"Ztráta","OSTATNI"=>"Ostatní",_=>note};
}
