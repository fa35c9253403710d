/*
 * Builds a per-asset lifecycle report as of a cut-off time in milliseconds. Read loads the asset's
 * history and projects its current state from registry rows and the history up to the cut. It then
 * turns each history event, plus related location assignments, inventory sessions, location
 * decisions and archive actions, into timeline rows. Summarize pairs the effective movement events
 * into closed stays and totals their days, recording inconsistencies as issue texts instead of
 * failing.
 */
namespace SeldeVex.Evidence.History;

using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Ruian;
using SeldeVex.Evidence.Registry;
using System.Globalization;

internal static class AssetLifecycle {
    internal static LifecycleStats Summarize(IEnumerable<HistoryEvent> effective, long at) {
        // An event counts only if both its event time and its creation time are at or before the
        // cut; sorting by At and then Id keeps the walk deterministic when times tie.
        var all = effective.Where(e => e.At <= at && e.Created <= at).OrderBy(e => e.At).ThenBy(e => e.Id, StringComparer.Ordinal).ToArray();
        var closed = new List<Stay>();
        var issues = new List<string>();
        HistoryEvent? open = null; var tainted = false; int sales = 0;
        // GroupBy keeps the sorted order, so movements are handled in time order. Two or more at
        // the same time cannot be paired, so they drop any open stay, and an E08 among them still
        // blocks all later movements.
        foreach (var simultaneous in all.Where(e => e.Code is "E01" or "E02" or "E03" or "E04" or "E08").GroupBy(e => e.At)) {
            var ev = simultaneous.ToArray();
            if (ev.Length != 1) {issues.Add("Nejednoznačný současný pohyb: " + string.Join(", ", ev.Select(e => e.Id))); if (ev.Any(e => e.Code == "E08")) tainted = true; open = null; continue; }
            var e = ev[0];
            if (tainted) { issues.Add("Pohyb po vyřazení: " + e.Id); continue; }
            if (e.Code == "E08") {
                if (open != null) issues.Add("Pobyt bez doloženého ukončení před vyřazením: " + open.Id);
                tainted = true; open = null;
                continue;
            }
            // Sales count every lone E03, even one that later fails to pair.
            if (e.Code == "E03") sales++;
            if (open != null) {
                // Only E01 followed by E02, or E03 followed by E04, closes a stay. Any other event
                // discards the open stay and is then checked as a possible new start.
                if ((open.Code == "E01" && e.Code == "E02") || (open.Code == "E03" && e.Code == "E04")) {
                    closed.Add(new Stay(open.Code == "E01" ? "WAREHOUSE" : "CUSTOMER", open.Id, e.Id, open.At, e.At)); open = null; continue; }
                issues.Add("Neúplný nebo opakovaný pohyb: " + open.Id + " / " + e.Id);
                open = null;
            }
            if (e.Code is "E01" or "E03") open = e; else issues.Add("Chybí začátek pobytu: " + e.Id);
        }
        if (open != null) issues.Add("Otevřený pobyt – nezahrnut do součtu: " + open.Id);
        // Durations are days from millisecond times: a stay from 0 to 172800000 gives 2.0. The
        // code counts use all events within the cut, not just movements.
        double S(string k)=>closed.Where(x=>x.Kind==k).Sum(x=>(x.End-x.Start)/86400000.0); int C(string c)=>all.Count(e=>e.Code==c);
        return new(sales,C("E05"),C("E06"),C("E09"),C("E07"),S("CUSTOMER"),S("WAREHOUSE"),closed.ToArray(),issues.ToArray());
    }
    /// <summary>
    /// The snapshot is disposed once the report is built.
    /// </summary>
    internal static LifecycleReport Read(string path,string gtin,string serial,long at){using var db=Database.OpenReadSnapshot(path);return Read(db,gtin,serial,at);}
    internal static LifecycleReport Read(Database db,string gtin,string serial,long at) {
        // Single throws unless exactly one asset matches. When no registry row matches, the
        // projection yields null, which the report shows as UNKNOWN.
        var state = HistoryState.Read(db).Single(a=>a.Gtin==gtin&&a.Serial==serial);
        var cur = HistoryState.Project(MasterRegistry.Read(db).Where(r=>r.Gtin==gtin&&r.SerialNumber==serial),state.History.Where(e=>e.At<=at&&e.Created<=at)).SingleOrDefault();
        var effectiveIds = (cur?.Effective??Array.Empty<HistoryEvent>()).Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);
        // The seen sets keep an assignment or inventory session shared by several events from
        // being listed twice.
        var rows=new List<LifecycleEntry>(); var seenAssignments=new HashSet<string>(StringComparer.Ordinal); var seenInventory=new HashSet<string>(StringComparer.Ordinal);
        void AddAssignments(Assignment[] list) {
            foreach(var a in list.Where(a=>a.CreatedAtMs<=at))
                if(seenAssignments.Add(a.Id))
                    rows.Add(new(a.Id,a.CreatedAtMs,a.CreatedAtMs,"WIN",null,a.SupersedesId==null?"Přiřazení lokality":"Korekce lokality","Zásah HI",a.OperatorId,a.LocationAddress,a.Reason,a));
        }
        // Every history event is listed, including those after the cut, which get a future status
        // label; assignments, decisions and archive rows are filtered by the cut.
        foreach(var e in state.History) {
            var op=e.Source?.GetValueOrDefault("operator_id");
            string? loc=null;
            object source;
            if(e.Origin!="ASSET_APPROVAL") {
                var o=GpsLocations.Read(db,e.Origin=="SCAN"?"SCAN":"MANUAL",e.Id); AddAssignments(o.History);
                // The location is the latest assignment made by the cut.
                loc=o.History.LastOrDefault(a=>a.CreatedAtMs<=at)?.LocationAddress;
                var inv=e.Source?.GetValueOrDefault("inventory_session_id");LocationObservation? invLocation=null;
                if(e.Code=="E07"&&inv!=null){invLocation=GpsLocations.Read(db,"SESSION",inv);AddAssignments(invLocation.History);
                    // A session's location is used only when the event has no assignment of its
                    // own and the session is FINISHED.
                    if(loc==null&&db.Scalar("SELECT inventory_status FROM inventory_sessions WHERE inventory_session_id IS "+DataIntegrity.Literal(inv))=="FINISHED")loc=invLocation.History.LastOrDefault(a=>a.CreatedAtMs<=at)?.LocationAddress;
                    if(seenInventory.Add(inv)){
                        var s=db.Query("SELECT inventory_status,started_at_ms,finished_at_ms,operator_id,inventory_note FROM inventory_sessions WHERE inventory_session_id IS "+DataIntegrity.Literal(inv)).Single();
                        var start=long.Parse(s[1],CultureInfo.InvariantCulture);
                        rows.Add(new(inv,start,start,"ANDROID",null,"Inventurní relace",s[0],s[3],loc,s[4],new{location=invLocation,row=s}));
                    }
                }
                AssetPosition? effective=null;
                // Resolved positions need schema version 11 or later and apply only to effective
                // E01, E03 and E07 events; only a CONFIRMED one replaces the assignment address.
                if(db.Version()>=11&&cur!=null&&effectiveIds.Contains(e.Id)&&e.Code is "E01" or "E03" or "E07")
                {effective=AssetLocations.ResolveEvent(db,cur,e,at);if(effective.Status=="CONFIRMED")loc=effective.Label;}
                source=db.Version()<11?new{@event=e,assignment=o,observation=invLocation}:new{@event=e,assignment=o,observation=invLocation,position=effective};
            }else source=e;
            // Status labels are checked in this order: outside the cut, asset approval, no code,
            // SP conflict, then effective or replaced by correction.
            rows.Add(new(e.Id,e.At,e.Created,e.Origin,e.Code,e.Code==null?(e.Origin=="ASSET_APPROVAL"?"Schválení majetku":"Sken bez operace"):DataContract.Events.GetValueOrDefault(e.Code)??e.Code,e.At>at||e.Created>at?"Budoucí / mimo čas řezu":e.Origin=="ASSET_APPROVAL"?"Schválení majetku":e.Code==null?"Bez kódu operace":e.SpRejection!=null?"SP – konflikt: "+e.SpRejection:effectiveIds.Contains(e.Id)?"Efektivní":"Nahrazeno korekcí",op,loc,e.Note,source));
        }
        foreach(var loc in AssetLocations.Decisions(db,gtin,serial).Where(d=>d.At<=at))
            rows.Add(new(loc.Id,loc.At,loc.At,"WIN",null,"Rozhodnutí o lokalitě","Zásah HI",loc.OperatorId,loc.Address,loc.Reason,loc));
        foreach(var x in AssetArchive.History(db,gtin,serial).Where(x=>x.AtMs<=at))
            rows.Add(new("ARCHIVE:"+x.Sequence.ToString(CultureInfo.InvariantCulture),x.AtMs,x.AtMs,"WIN",null,x.Archived?"Vymazáno do archivu":"Obnoveno z archivu","Zásah HI",null,null,null,new{x.Sequence,x.AtMs,x.Archived}));
        // Rows sort by event time, then creation time, then ordinal Id, so ties stay stable; the
        // summary uses only effective events.
        return new(gtin,serial,cur?.Movement.Status??"UNKNOWN",cur?.Lifecycle.Status??"UNKNOWN",cur==null?"Lokalita nepotvrzena":AssetLocations.Resolve(db,cur,at).Label,rows.OrderBy(r=>r.At).ThenBy(r=>r.Created).ThenBy(r=>r.Id,StringComparer.Ordinal).ToArray(),Summarize(cur?.Effective??Array.Empty<HistoryEvent>(),at));
    }
}
