/*
 * Upgrades the database to version 12, which adds a table of rejected movement records, and
 * screens incoming evidence rows against registry, history, archive and service-plan state. Ensure
 * migrates under a backup only when a read snapshot reports a version below 12, and requires that
 * the version-11 columns hash the same before and after the migration script. Check returns null
 * to accept a row, or one or more reason codes joined by semicolons; Mark stores a reason and
 * reads it back. Validate and ProtectRestore compare the rejection table with an expected object
 * list and with a restore candidate.
 */
using System.Globalization;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Maintenance;
using SeldeVex.Evidence.Registry;
using System.Text.Json;

namespace SeldeVex.Evidence.Dashboard;
static class SpImportGuard
{
    const string Table = "sp_rejected_movements";
    static string L(object? v) => DataIntegrity.Literal(v);
    /// <summary>
    /// The capacity check runs inside the backup action, after the migration has been validated.
    /// </summary>
    internal static void Ensure(Workspace w){w.Check();Ensure(w.PathDb,w.Backups,db=>{WorkspaceBackup.CheckPlanCapacity(w,db);});}
    internal static void Ensure(string path,string backups,Action<Database.Database> capacity=null)
    {
    // The snapshot is disposed before the backup starts, and version 12 or newer returns without
    // writing.
    using (var p=Database.Database.OpenReadSnapshot(path))if(p.Version()>=12)return;
    BackupGuard.Execute(path,backups,db=>
    {
    Workspace.Need(db.Version()==11,"SP_V11_REQUIRED");
    var before=InventoryPlanner.Digest(db,Database.Database.Columns(11).Keys);
    db.Execute(Database.Database.Resource("Evidence.MigrationV12.sql"));db.Execute("PRAGMA user_version=12");db.Validate();
    var after=InventoryPlanner.Digest(db,Database.Database.Columns(11).Keys);
    // The migration must leave version-11 data unchanged and the new table empty, or the whole
    // backup action fails.
    Workspace.Need(before==after&&Rejected(db).Count==0,"SP_V12_CHANGED_LEGACY");
    capacity?.Invoke(db);
    });
    }
    /// <summary>
    /// Below version 12 the table is not queried and an empty ordinal dictionary is returned; a
    /// repeated record_id would make ToDictionary throw.
    /// </summary>
    internal static Dictionary<string,string> Rejected(Database.Database db)=>db.Version()>=12?db.Query("SELECT record_id,reason FROM "+Table).ToDictionary(r=>r[0],r=>r[1],StringComparer.Ordinal):new Dictionary<string,string>(StringComparer.Ordinal);
    internal static void Validate(Database.Database db)
    {
        var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(Database.Database.Resource("Evidence.ObjectsV12.json"))!;
        var objects=db.Query("SELECT name,sql FROM sqlite_master WHERE tbl_name='sp_rejected_movements' AND sql IS NOT NULL");
        // The counts must match and each name must map to identical SQL, so a missing or extra
        // object fails.
        Workspace.Need(objects.Count==expected.Count&&objects.All(r=>r[0]!=null&&expected.TryGetValue(r[0],out var sql)&&sql==r[1]),"SP_REJECTION_SCHEMA");
        Workspace.Need(db.Scalar("SELECT count(*) FROM sp_rejected_movements s JOIN evidence_records e ON e.record_id=s.record_id WHERE e.event_type IS NULL OR e.event_type NOT IN ('E01','E02','E03','E04')")=="0","SP_REJECTION_EVENT");
    }
    internal static void ProtectRestore(Database.Database current,Database.Database candidate)
    {
        // A restore is constrained only when the current database holds rejections, and the
        // candidate must then carry an identical rejection table.
        if(Rejected(current).Count==0)return;
        Workspace.Need(candidate.Version()>=12&&InventoryPlanner.Digest(current,new[]{Table})==InventoryPlanner.Digest(candidate,new[]{Table}),"Obnova zastavena: rozhodnutí SP se liší.");
    }
    internal static void Mark(Database.Database db,string id,string reason){db.Execute($"INSERT INTO sp_rejected_movements (record_id,reason,decided_at_ms) VALUES ({L(id)},{L(reason)},{L(Workspace.Now())})");Workspace.Need(Rejected(db).GetValueOrDefault(id)==reason,"SP_REJECTION_READBACK");}
    internal static string Check(Database.Database db,DataIntegrity.Typed row)
    {
        // Only evidence_records rows with movement types E01 to E04 are screened, and any other
        // row returns null.
        if(row.Table!="evidence_records"||row.Values[20] is not string type||type is not("E01"or"E02"or"E03"or"E04"))return null;
        var gtin=(string)row.Values[1];var serial=(string)row.Values[2];var manufacturing=(string)row.Values[4];var at=(long)row.Values[7];
        var key=(gtin,serial);
        var asset=MasterRegistry.Read(db).SingleOrDefault(a=>a.Gtin==gtin&&a.SerialNumber==serial);
        var state=HistoryState.Read(db).SingleOrDefault(a=>a.Gtin==gtin&&a.Serial==serial);
        if(at>Workspace.Now())return "FUTURE_MOVEMENT";
        if(asset!=null&&asset.ProductionDate!=manufacturing)return "PRODUCTION_DATE_CONFLICT";
        // An earlier effective movement or E08 at the same or a later time rejects the row: with
        // an E01 at 1000, a new row at 1000 fails because 1000 is not less than 1000.
        if(state!=null&&state.Effective.Any(e=>e.Code is"E01"or"E02"or"E03"or"E04"or"E08"&&!(e.At<at)))return "STALE_OR_SIMULTANEOUS_MOVEMENT";
        // An unregistered asset is accepted only as an E01 when its movement status is absent or
        // UNKNOWN.
        if(asset==null)return type=="E01"&&(state?.Movement.Status is null or "UNKNOWN")?null:"UNAPPROVED_ASSET";
        if(AssetArchive.Keys(db).Contains(key))
        {
            var last=AssetArchive.History(db,gtin,serial).Last();
            // An archived asset may come back only through an E01 later than the second item of
            // its last archive entry, and only if no effective E01 already follows that entry.
            return type=="E01"&&at>last.Item2&&(state==null||!state.Effective.Any(e=>e.Code=="E01"&&e.At>last.Item2))?null:"ASSET_ARCHIVED";
        }
        if(state==null)return "ASSET_STATE_MISSING";
        var now=Workspace.Now();
        // A missing product, or a plan interval outside 1..1200 months or not an integer, is
        // treated as having no interval.
        var interval=long.TryParse(db.Query("SELECT btk_interval_months FROM products WHERE gtin IS "+L(gtin)).SingleOrDefault()?[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out var plan)&&plan is>=1 and<=1200?plan:(long?)null;
        // The calendar date comes from the same now reading, converted to Central Europe time.
        var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(now),TZConvert.GetTimeZoneInfo("Central Europe Standard Time")).DateTime);
        var plans=ProcessGuard.ReadServicePlans(db);
        var service=BtkService.Evaluate(state,interval,now,today,asset.ProductionDate);
        var reasons=ProcessGuard.Evaluate(state,service,now,false,plans.Open.Contains(key),plans.Closed[key]).Reasons(type!).ToList();
        if(type=="E02"&&!HygieneGuard.AllowsDispatch(state.Effective,at))reasons.Add("HYGIENE_REQUIRED");
        // The remaining reasons are deduplicated ordinally, and an empty list means the row is
        // accepted.
        return reasons.Count==0?null:string.Join(";",reasons.Distinct(StringComparer.Ordinal));
    }
}
