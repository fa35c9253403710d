/*
 * Builds, serializes and checks the asset history payload that is published to the dashboard.
 * Snapshot reads the registry database at one instant and projects the approved assets into a JSON
 * array. Each asset carries its BTK term, its maintenance outcomes and, from schema 12 onward, its
 * process-guard state; Snapshot then hashes the array. ForTransport ties a snapshot to a transport
 * registry revision and hashes again. Create wraps the content in a typed envelope and sends the
 * bytes through Read, so locally built and received payloads pass the same checks before a packet
 * and digest exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Maintenance;
using SeldeVex.Evidence.Registry;
namespace SeldeVex.Evidence.Dashboard;
internal sealed record HistoryPublication(long Revision,TransferPacket Packet,string Digest);
internal static class HistoryPublisher{
 /// <summary>
 /// Only a detail in this fixed set is emitted. Any other value, null included, is written as null.
 /// </summary>
 static object DimensionDto(Dimension d)=>new{status=d.Status,at_ms=d.At,evidence_ids=d.EvidenceIds,detail_code=d.Detail is "PRODEJ" or "ZTRATA" or "LIKVIDACE" or "OSTATNI" or "UNKNOWN" or "RETIREMENT_REASON_CONFLICT" or "MOVEMENT_AT_RETIREMENT" or "MOVEMENT_AFTER_RETIREMENT" or "SIMULTANEOUS_MOVEMENT" or "SIMULTANEOUS_RETURN_DISINFECTION"?d.Detail:null};
 static object OutcomeDto(Outcome o)=>new{status=o.Status,at_ms=o.At,evidence_ids=o.EvidenceIds};
 /// <summary>
 /// Version 1 hashes only registry_revision and assets. Version 2 also hashes version, so identical
 /// assets give different digests under the two versions.
 /// </summary>
 static string Digest(long? revision,JsonElement assets,int version=1)
  =>TransferFormat.Hash(version==1
  ?JsonSerializer.SerializeToUtf8Bytes(new{registry_revision=revision,assets})
  :JsonSerializer.SerializeToUtf8Bytes(new{version,registry_revision=revision,assets}));
 internal static HistoryContent Snapshot(string path,long at){
  using var db=Database.Database.OpenReadSnapshot(path);
  var rows=MasterRegistry.Read(db);var meta=MasterRegistry.Metadata(db);
  // ToDictionary throws if the registry holds the same GTIN and serial twice.
  var dates=rows.ToDictionary(x=>(x.Gtin,x.SerialNumber),x=>x.ProductionDate);
  // Unparsable intervals, or intervals outside 1..1200 months, become null. For example "0" or
  // "abc" gives null and "24" gives 24. A GTIN repeated in products throws.
  var intervals=db.Query("SELECT gtin,btk_interval_months FROM products").ToDictionary(r=>r[0],r=>long.TryParse(r[1],out var i)&&i is>=1 and<=1200?i:(long?)null,StringComparer.Ordinal);
  // The calendar day used for due dates follows Central European time. For example, 23:30 UTC in
  // summer already counts as the next local day.
  var local=TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at),TZConvert.GetTimeZoneInfo("Central Europe Standard Time"));
  var day=DateOnly.FromDateTime(local.DateTime);var archived=AssetArchive.Keys(db);
  var plans=ProcessGuard.ReadServicePlans(db);
  var states=HistoryState.Read(db);
  // Events must be both created and dated no later than `at`, so entries recorded afterwards do
  // not change this snapshot. Only approved assets are kept, sorted ordinally by GTIN and then
  // serial, which keeps the array order and the digest stable.
  var assets=JsonSerializer.SerializeToElement(HistoryState.Project(rows,states.SelectMany(x=>x.History).Where(e=>e.Created<=at&&e.At<=at)).Where(x=>x.Approved).OrderBy(x=>x.Gtin,StringComparer.Ordinal).ThenBy(x=>x.Serial,StringComparer.Ordinal).Select(a=>{
   var state=BtkService.Evaluate(a,intervals.GetValueOrDefault(a.Gtin),at,day,dates[(a.Gtin,a.Serial)]);
   var asset=(a.Gtin,a.Serial);var process=ProcessGuard.Evaluate(a,state,at,archived.Contains(asset),plans.Open.Contains(asset),plans.Closed[asset]);
   // This holds the ids of the effective events, used to set the effective flag on each history
   // entry below.
   var effective=a.Effective.Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);
   return new{
   gtin=a.Gtin,serial_number=a.Serial,approved=true,
   process_guard=new{
    active=process.Active,
    archived=archived.Contains(asset),
    hygiene_ready=process.HygieneReady,
    release_blocks=process.ReleaseBlocks
   },
   lifecycle=DimensionDto(a.Lifecycle),movement=DimensionDto(a.Movement),service=DimensionDto(a.Service),
   btk=DimensionDto(a.Btk),inventory=DimensionDto(a.Inventory),hygiene=DimensionDto(a.Hygiene),
   btk_term=new{status=state.Term.Status,last_date=state.Term.LastDate,due_date=state.Term.DueDate,interval_months=state.Term.IntervalMonths,reason=state.Term.Reason},
   maintenance_outcomes=new{btk_result=OutcomeDto(state.BtkResult),service_result=OutcomeDto(state.Service),prior_btk_failure_unresolved=state.PriorBtkFailureUnresolved,prior_service_fault_unresolved=state.PriorServiceFaultUnresolved},
   conflicts=a.Conflicts,
   history=a.History.Select(e=>new{record_id=e.Id,origin=e.Origin,event_type=e.Code,event_at_ms=e.At,created_at_ms=e.Created,effective=effective.Contains(e.Id),correction_target_id=e.TargetId,correction_target_kind=e.TargetKind}).ToArray()};
  }).ToArray());
  // A missing registry metadata row is allowed. Otherwise the revision must lie in 1..999999999.
  TransferFormat.Need(meta==null||meta.Revision is>0 and<=999999999,"HISTORY_REGISTRY_REVISION");
  // Schemas below 12 yield version 1 payloads. process_guard is removed from every row so the
  // field set matches what ValidateAssets requires for version 1.
  if(db.Version()<12){
    var withoutProcess=System.Text.Json.Nodes.JsonNode.Parse(assets.GetRawText())!.AsArray();
    foreach(var row in withoutProcess)row!.AsObject().Remove("process_guard");
    assets=JsonSerializer.SerializeToElement(withoutProcess);
    return new(meta?.Revision,assets,Digest(meta?.Revision,assets),1);
  }
  return new(meta?.Revision,assets,Digest(meta?.Revision,assets,2),2);
 }
 /// <summary>
 /// A revision must be given exactly when the snapshot has one, and it must be in range. Assets and
 /// version are kept, and only the digest is recomputed.
 /// </summary>
 internal static HistoryContent ForTransport(HistoryContent s,long? revision){
  TransferFormat.Need(s.RegistryRevision.HasValue==revision.HasValue&&(!revision.HasValue||revision.Value is>0 and<=999999999),"HISTORY_TRANSPORT_REGISTRY");
  return new(revision,s.Assets,Digest(revision,s.Assets,s.Version),s.Version);
 }
 /// <summary>
 /// seen and events cover the whole array, so a repeated asset identity or record id anywhere in
 /// the payload fails, even across different assets.
 /// </summary>
 static void ValidateAssets(JsonElement assets,int version){
  var seen=new HashSet<(string,string)>();var events=new HashSet<string>(StringComparer.Ordinal);
  foreach(var item in assets.EnumerateArray()){
   if(version==1)
    TransferFormat.Fields(item,"gtin","serial_number","approved","lifecycle","movement","service","btk","inventory","hygiene","btk_term","maintenance_outcomes","conflicts","history");
   else{
    TransferFormat.Fields(item,"gtin","serial_number","approved","lifecycle","movement","service","btk","inventory","hygiene","btk_term","maintenance_outcomes","conflicts","history","process_guard");
    var process=item.GetProperty("process_guard");TransferFormat.Fields(process,"active","archived","hygiene_ready","release_blocks");
    var active=process.GetProperty("active").GetBoolean();var archivedGuard=process.GetProperty("archived").GetBoolean();
    var ready=process.GetProperty("hygiene_ready").GetBoolean();
    var blocks=process.GetProperty("release_blocks").EnumerateArray().Select(x=>x.GetString()??throw new InvalidDataException("SP_BLOCK")).ToArray();
    // Active and archived cannot both be true. Active must equal "not archived and lifecycle
    // REGISTERED_NO_RETIREMENT". hygiene_ready must hold exactly when no HYGIENE_REQUIRED block
    // exists. Blocks must be unique and come from the fixed list. For example, archived=false with
    // a registered lifecycle requires active=true.
    TransferFormat.Need(
     !(active&&archivedGuard)
     &&active==(!archivedGuard&&TransferFormat.S(item.GetProperty("lifecycle"),"status")=="REGISTERED_NO_RETIREMENT")
     &&ready!=blocks.Contains("HYGIENE_REQUIRED")
     &&blocks.Distinct(StringComparer.Ordinal).Count()==blocks.Length
     &&blocks.All(x=>x is"HYGIENE_REQUIRED"or"SERVICE_CONFLICT"or"BTK_OVERDUE"or"BTK_TERM_UNVERIFIED"
      or"BTK_RESULT_UNVERIFIED"or"BTK_FAILED"or"SERVICE_OPEN"or"SERVICE_INCOMPLETE"
      or"SERVICE_FAULT"or"EVIDENCE_CONFLICT"),"SP_STATE");
   }
   var gtin=TransferFormat.S(item,"gtin");var serial=TransferFormat.S(item,"serial_number");
   // Every published asset must be flagged approved.
   TransferFormat.Need(Gs1Parser.ValidGtin(gtin)&&Gs1Parser.ValidSerial(serial)&&item.GetProperty("approved").GetBoolean()&&seen.Add((gtin,serial)),"HISTORY_ASSET_IDENTITY");
   foreach(var d in new[]{"lifecycle","movement","service","btk","inventory","hygiene"})TransferFormat.Fields(item.GetProperty(d),"status","at_ms","evidence_ids","detail_code");
   TransferFormat.Fields(item.GetProperty("btk_term"),"status","last_date","due_date","interval_months","reason");
   var outcomes=item.GetProperty("maintenance_outcomes");
   TransferFormat.Fields(outcomes,"btk_result","service_result","prior_btk_failure_unresolved","prior_service_fault_unresolved");
   foreach(var k in new[]{"btk_result","service_result"})TransferFormat.Fields(outcomes.GetProperty(k),"status","at_ms","evidence_ids");
   var history=item.GetProperty("history");
   foreach(var e in history.EnumerateArray()){TransferFormat.Fields(e,"record_id","origin","event_type","event_at_ms","created_at_ms","effective","correction_target_id","correction_target_kind");var id=TransferFormat.S(e,"record_id");TransferFormat.Need(DataContract.Uuid(id)&&events.Add(id),"HISTORY_EVENT_IDENTITY");}
  }
 }
 internal static HistoryPublication Read(byte[] payload){
  using var d=TransferFormat.Parse(payload);var root=d.RootElement;
  TransferFormat.Fields(root,"type","version","revision","registry_revision","generated_at_ms","assets");
  // The checked cast throws on a version outside the int range, before the 1-or-2 check runs.
  var revision=TransferFormat.N(root,"revision");var version=checked((int)TransferFormat.N(root,"version"));
  TransferFormat.Need(TransferFormat.S(root,"type")=="BRAVIRA_ASSET_HISTORY"&&version is 1 or 2
   &&TransferFormat.N(root,"generated_at_ms")>0&&root.GetProperty("assets").ValueKind==JsonValueKind.Array,"HISTORY_PAYLOAD");
  // A JSON null registry revision feeds null into the digest, matching a snapshot with no
  // metadata.
  long? meta=root.GetProperty("registry_revision").ValueKind==JsonValueKind.Null?null:TransferFormat.N(root,"registry_revision");
  ValidateAssets(root.GetProperty("assets"),version);
  // The digest is recomputed from the parsed assets, not taken from the sender.
  return new(revision,TransferFormat.HistoryPacket(payload,revision),Digest(meta,root.GetProperty("assets"),version));
 }
 /// <summary>
 /// registry_revision null serializes as JSON null. Routing through Read makes locally created
 /// publications pass the same validation as received ones.
 /// </summary>
 internal static HistoryPublication Create(HistoryContent s,long rev,long at)=>Read(JsonSerializer.SerializeToUtf8Bytes(new{type="BRAVIRA_ASSET_HISTORY",version=s.Version,revision=rev,registry_revision=s.RegistryRevision,generated_at_ms=at,assets=s.Assets}));
}
