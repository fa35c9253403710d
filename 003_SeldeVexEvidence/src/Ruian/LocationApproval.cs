/*
 * Groups consolidation results into parent locations, turns candidate evidence into approval
 * choices, and records an approved location against scan or session targets. Parents, Choices,
 * Support and Distances shape what a user picks from. ToLocation checks an administrative choice
 * and builds a Location. Approve runs inside BackupGuard.Execute: it rechecks every target against
 * the database, optionally inserts the location, then inserts and reads back one assignment per
 * row. Each check goes through Need, which throws InvalidOperationException and ends the work.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Integrity;

namespace SeldeVex.Evidence.Ruian;

internal sealed record LocationParent(string Key, string Label, ConsolidationGroup[] Groups)
{
    /// <summary>
    /// Rows, Events and Assets are recomputed from Groups on every access.
    /// </summary>
    internal DiscoveryRow[] Rows=>Groups.SelectMany(g=>g.Rows).ToArray();
    internal int Events=>Groups.Sum(g=>g.Members.Length);
    /// <summary>
    /// Counts distinct (Gtin, Serial) pairs, so repeated events for one item count once: members
    /// (A,1), (A,1), (B,2) give 2.
    /// </summary>
    internal int Assets=>Groups.SelectMany(g=>g.Members).Select(m=>(m.Gtin,m.Serial)).Distinct().Count();
}
internal sealed record ApprovalChoice(string Key,string Address,double? Lat,double? Lon,string? Name=null)
{
    /// <summary>
    /// Choices gives this prefix to entries with a positive adm number, and ToLocation accepts only
    /// such keys.
    /// </summary>
    internal bool IsAdm=>Key.StartsWith("ADM:",StringComparison.Ordinal);
}

internal static class LocationApproval
{
    static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
    static void Need(bool ok,string msg){if(!ok)throw new InvalidOperationException(msg);}
    static string Lit(object? v)=>DataIntegrity.Literal(v);
    /// <summary>
    /// Null, blank, longer than max, or containing any control character fails.
    /// </summary>
    static bool Text(string? s,int max)=>!string.IsNullOrWhiteSpace(s)&&s.Length<=max&&!s.Any(char.IsControl);

    internal static LocationParent[] Parents(ConsolidationResult result)
    {
        // Groups whose rows all share one non-null first-candidate key merge under it. Keys X,X
        // give X. Keys X,Y, or a row with no candidate (null), give GROUP:id, so that group stays
        // alone.
        string Key(ConsolidationGroup g)
        {
            string[] keys=g.Rows.Select(r=>LocationConsolidation.Candidates(r).FirstOrDefault()?.Key).Distinct(StringComparer.Ordinal).ToArray();
            return keys.Length==1&&keys[0]!=null ? keys[0]! : "GROUP:"+g.Id;
        }
        // GROUP parents take the first group's Address as label, others the first row's first
        // candidate label; ties on label sort by key, ordinal.
        var parents=result.Groups.GroupBy(Key,StringComparer.Ordinal).Select(g=>new LocationParent(g.Key,g.Key.StartsWith("GROUP:",StringComparison.Ordinal)?g.First().Address:LocationConsolidation.Candidates(g.First().Rows[0])[0].Label,g.ToArray()))
            .OrderBy(g=>g.Label,StringComparer.CurrentCulture).ThenBy(g=>g.Key,StringComparer.Ordinal).ToArray();
        // The parents must account for exactly the events, groups and target rows of the result,
        // or PARENT_BALANCE is thrown.
        Need(parents.Sum(p=>p.Events)==result.Events&&parents.Sum(p=>p.Groups.Length)==result.Groups.Length&&parents.Sum(p=>p.Rows.Length)==result.Targets,"PARENT_BALANCE");
        return parents;
    }

    internal static ApprovalChoice[] Choices(IEnumerable<DiscoveryRow> rows)
    {
        var by=new Dictionary<string,ApprovalChoice>(StringComparer.Ordinal);
        // Rows without evidence or a candidates entry are skipped; the entry is serialized to JSON
        // and enumerated as an array.
        foreach(var row in rows)if(row.Evidence!=null&&row.Evidence.TryGetValue("candidates",out var cand)&&cand!=null)
        foreach(var x in JsonSerializer.SerializeToElement(cand).EnumerateArray())
        {
            // Entries with a positive integer adm use lowercase address, lat and lon; others
            // become LOC choices from Id, Address and Name with no coordinates. A missing property
            // throws.
            ApprovalChoice choice=x.TryGetProperty("adm",out var a)&&a.TryGetInt64(out long adm)&&adm>0
                ? new($"ADM:{adm.ToString(Inv)}",x.GetProperty("address").GetString()!,x.GetProperty("lat").GetDouble(),x.GetProperty("lon").GetDouble())
                : new($"LOC:{x.GetProperty("Id").GetString()!}",x.GetProperty("Address").GetString()!,null,null,x.GetProperty("Name").GetString()!);
            // A key seen twice must yield an equal record, compared by record value equality, or
            // the call throws.
            if(by.TryGetValue(choice.Key,out var old))Need(choice==old,"CANDIDATE_ID_CONFLICT");else by[choice.Key]=choice;
        }
        return by.Values.ToArray();
    }
    /// <summary>
    /// Counts rows listing the key among any of their candidates, not only the first.
    /// </summary>
    internal static int Support(DiscoveryRow[] rows,string key)=>rows.Count(r=>LocationConsolidation.Candidates(r).Any(c=>c.Key==key));
    internal static string[] Distances(DiscoveryRow[] rows,string key)
    {
        double[] v=rows.SelectMany(LocationConsolidation.Candidates).Where(c=>c.Key==key&&c.DistanceM.HasValue).Select(c=>c.DistanceM!.Value).ToArray();
        // Returns min and max with two decimals in the current culture, or two dashes when no
        // candidate has a distance.
        return v.Length==0 ? new[]{"—","—"} : new[]{v.Min().ToString("0.00",CultureInfo.CurrentCulture),v.Max().ToString("0.00",CultureInfo.CurrentCulture)};
    }
    internal static Operator[] Operators(string path)
    {
        using var db=Database.Database.OpenReadSnapshot(path);
        // The query keeps only active operators, so each Operator is built with true.
        return db.Query("SELECT operator_id,first_name,last_name FROM operators WHERE active=1 ORDER BY last_name,first_name,operator_id").Select(r=>new Operator(r[0],r[1],r[2],true)).ToArray();
    }
    internal static Location[] Known(string path)
    {
        using var db=Database.Database.OpenReadSnapshot(path);
        return GpsLocations.Locations(db).Where(l=>l.Active).ToArray();
    }
    internal static Location ToLocation(ApprovalChoice choice,string name,double tolerance)
    {
        // NumberStyles.None rejects signs and spaces, and the round trip rejects leading zeros:
        // ADM:007 parses to 7, but ADM:7 differs, so it fails.
        Need(choice.IsAdm&&long.TryParse(choice.Key.AsSpan(4),NumberStyles.None,Inv,out long adm)&&adm>0&&choice.Key=="ADM:"+adm.ToString(Inv),"Neplatný ADM.");
        Need(Text(name,200)&&Text(choice.Address,500)&&choice.Lat is {} lat&&double.IsFinite(lat)&&Math.Abs(lat)<=90&&choice.Lon is {} lon&&double.IsFinite(lon)&&Math.Abs(lon)<=180&&double.IsFinite(tolerance)&&tolerance>0&&tolerance<=100000,"Neplatná lokalita nebo tolerance.");
        return new(choice.Key,name,choice.Address,choice.Lat!.Value,choice.Lon!.Value,tolerance,true);
    }
    internal static BackupReceipt Approve(string path,string backups,DiscoveryRow[] rows,Location location,bool create,string operatorId,long now,string reason,Action<Database.Database>? validateScope=null)
    {
        // Targets must be non-empty and unique by (Kind, Id).
        Need(rows.Length>0&&rows.Select(r=>(r.Input.Kind,r.Input.Id)).Distinct().Count()==rows.Length,"Prázdný nebo duplicitní výběr.");
        Need(DataContract.OperatorId(operatorId)&&Text(reason,2000)&&now>0&&now<=253402300799999,"Neplatný pracovník, čas nebo důvod.");
        // Member event ids must be unique across all rows together; null Members count as zero.
        Need(rows.SelectMany(r=>r.Input.Members??[]).Select(m=>m.Id).Distinct().Count()==rows.Sum(r=>r.Input.Members?.Length??0),"Duplicitní událost.");
        return BackupGuard.Execute(path,backups,db=>{
        // Schema version 4 is required, and the caller's optional scope check runs before any
        // target is read.
        Need(db.Version()>=4,"V4_REQUIRED"); validateScope?.Invoke(db);
        foreach(var row in rows)
        {
            var input=row.Input;
            Need(input.Kind is "SCAN" or "SESSION","TARGET_KIND");
            Need(!input.MissingSession,"Chybí relace inventury; použij individuální ruční kontrolu.");
            // The stored fix must still equal the one the proposal was built from, and the target
            // must have no assignment history.
            Need(GpsLocations.ReadFix(db,input.Kind,input.Id)==input.Fix,"GPS se změnila; obnov návrhy.");
            Need(GpsLocations.History(db,input.Kind,input.Id).Length==0,"Cíl již byl přiřazen; obnov návrhy.");
            var members=input.Members??throw new InvalidOperationException("Chybí členové návrhu.");
            // A SCAN selects its one record. A SESSION selects its E07 events that have no SCAN
            // assignment of their own.
            string pred=input.Kind=="SCAN"
                ? "record_id IS "+Lit(input.Id)
                : "inventory_session_id IS "+Lit(input.Id)+" AND event_type='E07' AND NOT EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SCAN' AND a.target_id=e.record_id)";
            var records=db.Query("SELECT record_id,gtin,serial_number,event_type,scanned_at_ms,inventory_session_id FROM evidence_records e WHERE "+pred);
            // The live record ids must match the proposal's members exactly, in count and as a
            // set.
            Need(records.Count==members.Length&&records.Select(r=>r[0]).ToHashSet(StringComparer.Ordinal).SetEquals(members.Select(m=>m.Id)),"Členství skupiny se změnilo; obnov návrhy.");
            // A lone scan must be outside any session and not E07; a session must be FINISHED.
            if(input.Kind=="SCAN")Need(records.Count==1&&records[0][5]==null&&records[0][3]!="E07","Sken inventury nelze schválit samostatně.");
            else Need(db.Scalar("SELECT inventory_status FROM inventory_sessions WHERE inventory_session_id IS "+Lit(input.Id))=="FINISHED","Nejdříve ukonči inventurní relaci.");
            foreach(var m in members)
            {
                var rec=records.Single(x=>x[0]==m.Id);
                // Every stored field and the member's own fix must equal the proposal snapshot;
                // the timestamp is parsed as invariant.
                Need(rec[1]==m.Gtin&&rec[2]==m.Serial&&rec[3]==m.Event&&long.Parse(rec[4],Inv)==m.At&&GpsLocations.ReadFix(db,"SCAN",m.Id)==m.Fix,"Událost se změnila; obnov návrhy.");
            }
        }
        // Operator names are read here and copied into each assignment.
        var op=db.Query("SELECT first_name,last_name FROM operators WHERE active=1 AND operator_id IS "+Lit(operatorId)).SingleOrDefault();
        Need(op!=null,"Vyžadován aktivní pracovník.");
        var known=GpsLocations.Locations(db);
        Location? current=known.SingleOrDefault(l=>l.Id==location.Id);
        if(create)
        {
            // Rerunning ToLocation on the location's fields and requiring equality applies the
            // same validation as a fresh choice.
            Need(location.Active&&location==ToLocation(new(location.Id,location.Address,location.Latitude,location.Longitude),location.Name,location.ToleranceM),"Neplatná nová lokalita.");
            Need(current==null,"ID lokality již existuje; obnov výběr.");
            // The address check covers all stored locations, including inactive ones, and ignores
            // case.
            Need(!known.Any(l=>string.Equals(l.Address,location.Address,StringComparison.OrdinalIgnoreCase)),"Tato adresa již existuje v číselníku; vyber existující lokalitu.");
            object?[] values=[location.Id,location.Name,location.Address,location.Latitude,location.Longitude,location.ToleranceM,1L];
            // Column names come from the version 2 list and must line up with values.
            db.Execute("INSERT INTO locations ("+string.Join(",",Database.Database.Columns(2)["locations"])+") VALUES ("+string.Join(",",values.Select(Lit))+")");
        }
        else Need(current==location&&location.Active,"Lokalita se změnila nebo není aktivní; obnov výběr.");
        // The stored location must read back equal to the one used.
        Need(GpsLocations.Locations(db).Single(l=>l.Id==location.Id)==location,"LOCATION_READBACK");
        var cols=Database.Database.Columns(4)["location_assignments"];
        foreach(var row in rows)
        {
            var input=row.Input;
            string id=Guid.NewGuid().ToString("D");
            // Values follow the version 4 column order, one to one.
            object?[] values={id,input.Kind,input.Id,location.Id,location.Name,location.Address,location.Latitude,location.Longitude,location.ToleranceM,operatorId,op![0],op[1],now,reason,null};
            db.Execute("INSERT INTO location_assignments ("+string.Join(",",cols)+") VALUES ("+string.Join(",",values.Select(Lit))+")");
            // This is the exact value committed inside this transaction; global latest-row comparisons are not cryptographic provenance.
            Need(db.Scalar("SELECT count(*) FROM location_assignments WHERE "+string.Join(" AND ",cols.Select((c,i)=>c+" IS "+Lit(values[i])+" COLLATE BINARY")))=="1","ASSIGNMENT_READBACK");
            // The target's history must now hold exactly this new assignment.
            Need(GpsLocations.History(db,input.Kind,input.Id).Single().Id==id,"ASSIGNMENT_HISTORY_READBACK");
        }});
    }
}
