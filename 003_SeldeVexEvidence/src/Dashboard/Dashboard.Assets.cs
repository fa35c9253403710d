/*
 * Keeps an append-only archive log for assets keyed by GTIN and serial number in the evidence
 * database, and adds checkbox selection to asset grids. Schema migration to version 11 and every
 * archive change run inside BackupGuard.Execute, with digest and readback checks through
 * Workspace.Need that abort the operation. An asset's current state is the archived flag on its
 * highest-sequence row, and Keys, ReturnCandidates and Change all read state that way.
 * ProtectRestore stops a restore whose archive history differs from the live one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Registry;

namespace SeldeVex.Evidence.Dashboard;
using Database = SeldeVex.Evidence.Database.Database;
internal static class AssetArchive{
 const string Table="asset_archive_audit";
 static string L(object v)=>DataIntegrity.Literal(v);
 internal static void Ensure(Workspace w){w.Check();Ensure(w.PathDb,w.Backups,db=>WorkspaceBackup.CheckPlanCapacity(w,db));}
 internal static void Ensure(string path,string backups,Action<Database>? capacity=null){
  // The version is read from a read snapshot first, so an already-migrated database returns
  // without going through BackupGuard.
  int initial; using(var probe=Database.OpenReadSnapshot(path)) initial=probe.Version();
  if(initial>=11)return;
  BackupGuard.Execute(path,backups,db=>{
   // Migration starts only from exactly version 10. The digest of the version 10 tables must match
   // before and after, and the new audit table must be empty, so the migration cannot touch legacy
   // data.
   Workspace.Need(db.Version()==10,"V10_REQUIRED_FOR_V11");
   var before=InventoryPlanner.Digest(db,Database.Columns(10).Keys);
   db.Execute(Database.Resource("Evidence.MigrationV11.sql")); db.Execute("PRAGMA user_version=11"); db.Validate();
   Workspace.Need(before==InventoryPlanner.Digest(db,Database.Columns(10).Keys)&&db.Scalar("SELECT count(*) FROM asset_archive_audit")=="0","V11_CHANGED_LEGACY");
   capacity?.Invoke(db);
  });
 }
 internal static void Validate(Database db){
  var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(Database.Resource("Evidence.ObjectsV11.json"))!;
  var rows=db.Query("SELECT name,sql FROM sqlite_master WHERE tbl_name='asset_archive_audit' AND sql IS NOT NULL");
  // The objects defined on the audit table must match the resource exactly: same count, and every
  // name present with identical SQL.
  Workspace.Need(rows.Count==expected.Count&&rows.All(r=>r[0]!=null&&expected.TryGetValue(r[0],out var e)&&e==r[1]),"ASSET_ARCHIVE_SCHEMA");
  var latest=new Dictionary<(string,string),bool>();
  // Each row must flip its key's state. A missing key defaults to false, so a key's first row must
  // archive it. Rows 1,0,1 pass, while 1,1 fails.
  foreach(var r in db.Query("SELECT gtin,serial_number,archived FROM asset_archive_audit ORDER BY sequence")){var k=(r[0],r[1]); var v=r[2]=="1";Workspace.Need(latest.GetValueOrDefault(k)!=v,"ASSET_ARCHIVE_SEQUENCE");latest[k]=v;}
 }
 /// <summary>
 /// Below version 11 no asset counts as archived. Otherwise a key is returned when its latest row
 /// has archived=1.
 /// </summary>
 internal static HashSet<(string,string)> Keys(Database db)=>db.Version()<11
  ? new()
  : db.Query($"SELECT a.gtin,a.serial_number FROM {Table} a WHERE a.archived=1 AND a.sequence=(SELECT max(b.sequence) FROM {Table} b WHERE b.gtin=a.gtin AND b.serial_number=a.serial_number)")
    .Select(r=>(r[0],r[1])).ToHashSet();
 internal static void ProtectRestore(Database current,Database candidate){
  // The check applies only when the live database has archive rows. The candidate must then be
  // version 11 or later, with an identical digest of the audit table.
  if(current.Version()<11||current.Scalar($"SELECT count(*) FROM {Table}")=="0")return;
  Workspace.Need(candidate.Version()>=11&&InventoryPlanner.Digest(current,[Table])==InventoryPlanner.Digest(candidate,[Table]),"Obnova zastavena: archiv majetku se liší.");
 }
 /// <summary>
 /// Comparing with IS lets a null GTIN or serial match null columns. Results are in sequence order.
 /// </summary>
 internal static (long Sequence,long AtMs,bool Archived)[] History(Database db,string? gtin,string? serial)=>db.Version()<11
  ? Array.Empty<(long,long,bool)>()
  : db.Query($"SELECT sequence,at_ms,archived FROM {Table} WHERE gtin IS {L(gtin)} AND serial_number IS {L(serial)} ORDER BY sequence").Select(r=>(long.Parse(r[0],CultureInfo.InvariantCulture),long.Parse(r[1],CultureInfo.InvariantCulture),r[2]=="1")).ToArray();
 internal static Candidate[] ReturnCandidates(Database db){
  if(db.Version()<11)return Array.Empty<Candidate>();
  // From version 12, records listed as rejected movements are left out of the count.
  var acceptance=db.Version()>=12?" AND NOT EXISTS(SELECT 1 FROM sp_rejected_movements s WHERE s.record_id=e.record_id)":"";
  // This counts E01 events scanned after the latest archive row of a currently archived asset,
  // with one row per production date.
  var sql=$"SELECT e.gtin,e.serial_number,e.production_date_iso,count(*) FROM evidence_records e JOIN {Table} a ON a.gtin=e.gtin AND a.serial_number=e.serial_number WHERE a.archived=1 AND a.sequence=(SELECT max(b.sequence) FROM {Table} b WHERE b.gtin=a.gtin AND b.serial_number=a.serial_number) AND e.event_type='E01' AND e.scanned_at_ms>a.at_ms{acceptance} GROUP BY e.gtin,e.serial_number,e.production_date_iso ORDER BY e.gtin,e.serial_number,e.production_date_iso";
  // Rows are merged per asset. Two production dates with 3 and 1 records give Dates of length 2
  // and a count of 4.
  return db.Query(sql).GroupBy(r=>(r[0],r[1])).Select(g=>new Candidate(g.Key.Item1,g.Key.Item2,g.Select(r=>r[2]).ToArray(),g.Sum(r=>long.Parse(r[3],CultureInfo.InvariantCulture)),true)).ToArray();
 }
 /// <summary>
 /// Restoring always unarchives with no confirmation text, and it requires a matching return
 /// candidate.
 /// </summary>
 internal static void RestoreFromCandidates(Workspace w,(string,string)[] keys){w.Check();Change(w.PathDb,w.Backups,keys,false,null,db=>WorkspaceBackup.CheckPlanCapacity(w,db),true);}
 internal static bool Confirmation(string value)=>value=="OPRAVDU VYMAZAT";
 internal static void Change(Workspace w,(string,string)[] keys,bool archive,string? confirmation){w.Check();Change(w.PathDb,w.Backups,keys,archive,confirmation,db=>WorkspaceBackup.CheckPlanCapacity(w,db));}
 internal static void Change(string path,string backups,(string,string)[] keys,bool archive,string? confirmation,Action<Database>? capacity=null,
  bool requireNewReceipt=false)
 {
  // Keys must be non-empty and distinct. Only archiving needs the exact confirmation text.
  Workspace.Need(keys.Length!=0&&keys.Distinct().Count()==keys.Length,"Vyber různé položky majetku.");Workspace.Need(!archive||Confirmation(confirmation??""),"Vymazání vyžaduje přesný potvrzovací text.");
  // Every key must be registered and currently in the opposite state to the one requested.
  BackupGuard.Execute(path,backups,db=>{Workspace.Need(db.Version()>=11,"V11_REQUIRED");var registered=MasterRegistry.Read(db).Select(x=>(x.Gtin,x.SerialNumber)).ToHashSet();var current=Keys(db);Workspace.Need(keys.All(k=>registered.Contains(k)&&current.Contains(k)!=archive),"Majetek se změnil. Obnov výběr.");
   // A restored asset needs a candidate with exactly one production date, and that date must equal
   // the registry's production date.
   if(requireNewReceipt){Workspace.Need(!archive,"INVALID_RESTORE_MODE");var candidates=ReturnCandidates(db).ToDictionary(c=>(c.Gtin,c.SerialNumber));var assets=MasterRegistry.Read(db).ToDictionary(a=>(a.Gtin,a.SerialNumber));Workspace.Need(keys.All(k=>candidates.TryGetValue(k,out var c)&&c.Dates.Length==1&&c.Dates[0]==assets[k].ProductionDate),"Kandidát se změnil nebo má rozporné datum výroby. Obnov přehled.");}
   // Because && binds tighter than ||, items in any DRAFT plan, or in an APPROVED plan that is not
   // yet closed, are reserved.
   if(archive){var reserved=InventoryPlanner.Read(db).Where(p=>p.Header.Status=="DRAFT"||p.Header.Status=="APPROVED"&&!TaskResults.Closed(db,p.Header.Id)).SelectMany(p=>p.Items).Concat(MaintenancePlanner.Read(db).Where(p=>p.Header.Status=="DRAFT"||p.Header.Status=="APPROVED"&&!TaskResults.Closed(db,p.Header.Id)).SelectMany(p=>p.Items)).Select(i=>(i.Gtin,i.Serial)).ToHashSet();Workspace.Need(!keys.Any(reserved.Contains),"Majetek je v neuzavřeném plánu. Nejprve plán dokonči nebo zruš.");}
   // All rows in one batch share one timestamp.
   var at=Workspace.Now();foreach(var(gtin,serial)in keys)db.Execute($"INSERT INTO {Table} (gtin,serial_number,archived,at_ms) VALUES ({L(gtin)},{L(serial)},{(archive?1:0)},{L(at)})");
   // The state is read back after inserting, and the capacity check runs last, inside the guarded
   // operation.
   var result=Keys(db);Workspace.Need(keys.All(k=>result.Contains(k)==archive),"ASSET_ARCHIVE_READBACK");capacity?.Invoke(db);
  });
 }
}
internal static class AssetSelection{
 internal const string Column="Výběr";
 internal static void Setup(DataGridView g,Label count){
  // Existing columns become read-only, so only the added unsortable checkbox column, shown first,
  // can be edited.
  g.ReadOnly=false;foreach(DataGridViewColumn c in g.Columns)c.ReadOnly=true;var check=new DataGridViewCheckBoxColumn{Name=Column,HeaderText=Column,ReadOnly=false,SortMode=DataGridViewColumnSortMode.NotSortable};
  g.Columns.Add(check);check.DisplayIndex=0;foreach(DataGridViewRow r in g.Rows)r.Cells[Column].Value=false;
  // Events can still fire while the form is being torn down, so disposed controls are skipped.
  void Count(){if(g.IsDisposed||g.Disposing||count.IsDisposed)return;count.Text=$"Zaškrtnuto: {Rows(g).Length} | zobrazeno: {g.Rows.Cast<DataGridViewRow>().Count(r=>r.Visible&&!r.IsNewRow)}";}
  // Checkbox edits are committed at once, so CellValueChanged and the count update on the click
  // itself rather than when the cell is left.
  g.CurrentCellDirtyStateChanged+=(_,_)=>{if(g.IsCurrentCellDirty&&g.CurrentCell?.ColumnIndex==check.Index)g.CommitEdit(DataGridViewDataErrorContexts.Commit);};
  g.CellValueChanged+=(_,e)=>{if(e.ColumnIndex==check.Index)Count();};g.RowStateChanged+=(_,e)=>{if((e.StateChanged&DataGridViewElementStates.Visible)!=0)Count();};Count();
 }
 /// <summary>
 /// Only visible, non-new rows whose value is exactly true count as selected.
 /// </summary>
 internal static DataGridViewRow[] Rows(DataGridView g)=>g.Rows.Cast<DataGridViewRow>().Where(r=>r.Visible&&!r.IsNewRow&&r.Cells[Column].Value is true).ToArray();
 /// <summary>
 /// EndEdit runs first so a pending edit cannot overwrite the bulk value. Hidden rows always become
 /// false, so selecting all never picks filtered-out rows.
 /// </summary>
 internal static void Bulk(DataGridView g,bool value){g.EndEdit();foreach(DataGridViewRow r in g.Rows)if(!r.IsNewRow)r.Cells[Column].Value=value&&r.Visible;g.ClearSelection();}
}
/// <summary>
/// Target is null without a Parent. Otherwise it is a folder under Parent, named with the fixed
/// prefix followed by Id.
/// </summary>
internal sealed record BackupLocation(string Id,string? Parent){internal string? Target=>Parent==null?null:Path.Combine(Parent,"BRAVIRA-EVIDENCE-BACKUP-"+Id);}
