/*
 * Reconciles one imported inventory session against a registry snapshot and the asset history,
 * giving each serial a category and a reason. Read loads the session row and its observation rows,
 * then checks the snapshot against the binding (and an optional transport map) and the scope
 * against its location catalog. If either check fails, every observation is returned unclassified.
 * Otherwise the history is projected at session start and end, and each key from the registry or
 * the observations is placed by its start-state location, later movements and whether it was
 * observed. Locations come from manual assignments first and GPS fixes second.
 */
using System.Security.Cryptography;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Registry;
namespace SeldeVex.Evidence.Inventory;

internal static class Inventory {
  static void Need(bool ok, string code) {
    if (!ok) throw new InvalidOperationException(code);
  }
  static string Lit(object? v) => DataIntegrity.Literal(v);
  static string S(object[] a, int i) => (string)a[i];
  static long L(object[] a, int i) => (long)a[i];
  static (string, string) Key(RegistryAsset a) => (a.Gtin, a.SerialNumber);
  /// <summary>
  /// Returns the parsed snapshot only when every check passes and null otherwise, so callers treat
  /// null as an unverified registry rather than an error. The session row supplies column 0
  /// (session id), 2 (app instance id), 3 (upper bound on import time) and 6 (revision).
  /// </summary>
  static RegistrySnapshot? Verified(object[] s, RegistryBinding binding, byte[] snapshot, Dashboard.RegistryTransportMap? transport = null) {
    // The 16777216-byte cap is 16 MiB, and the hash comparison ties the exact bytes to the binding
    // before anything is parsed.
    if (binding == null || snapshot == null || snapshot.Length==0 || snapshot.Length>16777216 || binding.SessionId != S(s,0) || binding.AppInstanceId != S(s,2) || binding.Revision != L(s,6) || binding.SnapshotSha256 != ZipCsv.ZipCsvReader.Hash(snapshot)) return null;
    // A transport map, when given, must agree with the binding, and it then supplies the revision
    // that the snapshot metadata must carry instead of the session's.
    if (transport != null && (transport.transport_revision != binding.Revision || transport.snapshot_sha256 != binding.SnapshotSha256)) return null;
    // Only JSON, validation, argument and null-reference failures become null; any other exception
    // propagates.
    try {
      var o=System.Text.Json.JsonSerializer.Deserialize<RegistrySnapshot>(snapshot);
      // Duplicate (Gtin, SerialNumber) pairs are rejected here because Read later calls
      // ToDictionary on that key, which would throw.
      if (o == null || o.Metadata == null || o.Assets == null || o.Assets.Length == 0 || o.Metadata.Revision != (transport?.local_revision ?? L(s,6)) || !DataContract.Uuid(o.Metadata.LastImportId) || o.Metadata.ImportedAtMs <=0 || o.Metadata.ImportedAtMs > L(s,3) || o.Assets.Select(Key).Distinct().Count() != o.Assets.Length) return null;
      foreach (var r in o.Assets) MasterRegistry.Validate(r);
      return o;
    } catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or ArgumentException or NullReferenceException) { return null; }
  }
  static Location[] Catalog(InventoryScope? scope) {
    // An unconfirmed scope is not an error: it gives an empty catalog, and Read then reports the
    // location as unverified.
    if (scope == null || !scope.Confirmed) return Array.Empty<Location>();
    var c = scope.HistoricalLocations ?? throw new InvalidOperationException("SCOPE_INVALID");
    // A confirmed scope must list unique ids and include its own location as active, otherwise
    // SCOPE_INVALID is thrown.
    Need(c.Length != 0 && c.Select(x=>x.Id).Distinct(StringComparer.Ordinal).Count()==c.Length && c.Any(x=>x.Id==scope.LocationId && x.Active), "SCOPE_INVALID");
    return c;
  }
  static string? Resolve(Database.Database db, string kind, string id, Location[] catalog, long? cutoff, bool automatic) {
    // The latest manual assignment at or before the cutoff wins over any GPS fix; a null cutoff
    // accepts every assignment.
    var manual = GpsLocations.History(db, kind, id).LastOrDefault(a => cutoff == null || a.CreatedAtMs <= cutoff);
    if (manual != null) return manual.LocationId;
    if (!automatic) return null;
    // GPS is consulted only when automatic is set, and a fix recorded after the cutoff yields no
    // location rather than an earlier one.
    var f = GpsLocations.ReadFix(db, kind, id); if (cutoff != null && f.At > cutoff) return null;
    return GpsLocations.Match(f, catalog).LocationId;
  }
  static string? MovementLocation(Database.Database db, AssetState state, Location[] catalog, long cutoff) {
    // Only assets held in a warehouse or at a customer have a place to resolve.
    if (state.Movement.Status is not ("IN_WAREHOUSE" or "AT_CUSTOMER")) return null;
    var ids=state.Effective.Where(e=>state.Movement.EvidenceIds.Contains(e.Id)).ToArray();
    // Scan evidence may fall back to GPS, while manual evidence needs an explicit assignment. The
    // result counts only if all evidence agrees: two scans in L1 give L1, but L1 plus an
    // unresolved scan gives two distinct values and therefore null.
    var locations=ids.Select(e=>Resolve(db,e.Origin=="SCAN"?"SCAN":"MANUAL",e.Id,catalog,cutoff,e.Origin=="SCAN")).Distinct().ToArray();
    return locations.Length==1?locations[0]:null;
  }
  internal static InventoryResult Read(string path, string id, RegistryBinding binding, byte[] snapshot, InventoryScope scope, Dashboard.RegistryTransportMap? transport = null) {
    // The database handle is disposed when this overload returns.
    using var db=Database.Database.OpenReadSnapshot(path); return Read(db,id,binding,snapshot,scope,transport);
  }
  internal static InventoryResult Read(Database.Database db, string id, RegistryBinding binding, byte[] snapshot, InventoryScope scope, Dashboard.RegistryTransportMap? transport = null) {
    Need(db.Version()>=4 && DataContract.Uuid(id),"INVENTORY_V4_OR_UUID");
    DataIntegrity.ValidateSession(db,id);
    var s=DataIntegrity.Stored(db,true,$"inventory_session_id IS {Lit(id)}").Single().Values;
    // Observation rows are keyed by columns 1 and 2 to match the registry's (Gtin, SerialNumber);
    // column 0 is the row id, reused as evidence id. A repeated pair makes ToDictionary throw.
    var baseline=DataIntegrity.Stored(db,false,$"inventory_session_id IS {Lit(id)}").Select(r=>r.Values).ToDictionary(v=>(S(v,1),S(v,2)));
    var state=Verified(s,binding,snapshot,transport); var registryStatus=state==null?"REGISTRY_UNVERIFIED":"REGISTRY_VERIFIED";
    // The scope counts as verified only when the session's own location, resolved with GPS and no
    // cutoff, equals the scope's location.
    var catalog=Catalog(scope); var observedLocation=scope?.Confirmed==true?Resolve(db,"SESSION",id,catalog,null,true):null; var scopeVerified=scope?.Confirmed==true && observedLocation==scope.LocationId;
    // These fallback rows mark every observation as observed but not expected, with category
    // NEURCENO. They are used only by the early return below.
    var rows=baseline.OrderBy(x=>x.Key.Item1,StringComparer.Ordinal).ThenBy(x=>x.Key.Item2,StringComparer.Ordinal).Select(x=>new InventoryItem(x.Key.Item1,x.Key.Item2,false,true,"NEURCENO",registryStatus=="REGISTRY_UNVERIFIED"?registryStatus:"LOCATION_UNVERIFIED",new[]{S(x.Value,0)})).ToArray();
    var status=S(s,5); var finished=status=="FINISHED";
    // When the registry or the location is unverified, classification is skipped: the expected
    // count is 0, and the snapshot hash is withheld if the registry failed.
    if (state==null || !scopeVerified) return new InventoryResult(id,status,registryStatus,scopeVerified?"LOCATION_VERIFIED":"LOCATION_UNVERIFIED",state==null?registryStatus:"LOCATION_UNVERIFIED",L(s,6),state==null?null:binding!.SnapshotSha256,baseline.Count,0,rows);
    // An open session has no end, so long.MaxValue lets the end projection include all history.
    long start=L(s,3), end=finished?L(s,4):long.MaxValue;
    var history=HistoryState.Read(db).SelectMany(a=>a.History).ToArray();
    // The start state decides what was expected; the end state reveals movements or retirements
    // during the session.
    var startState=HistoryState.Project(state.Assets,history.Where(e=>e.Created<=start)).ToDictionary(a=>(a.Gtin,a.Serial));
    var endState=HistoryState.Project(state.Assets,history.Where(e=>e.Created<=end)).ToDictionary(a=>(a.Gtin,a.Serial));
    var baselineAssets=state.Assets.ToDictionary(Key); var items=new List<InventoryItem>();
    // Keys from both the registry and the observations are walked in ordinal order, so the output
    // order is stable.
    foreach (var k in baselineAssets.Keys.Concat(baseline.Keys).Distinct().OrderBy(k=>k.Item1,StringComparer.Ordinal).ThenBy(k=>k.Item2,StringComparer.Ordinal)) {
      startState.TryGetValue(k,out var before); endState.TryGetValue(k,out var after); bool exists=baseline.TryGetValue(k,out var obs);
      bool baselineRetired=before?.Lifecycle.Status=="RETIRED";
      // A registry asset that is not retired but is absent from the start projection, carries
      // conflicts, or has an unknown or conflicting movement or lifecycle counts as a baseline
      // conflict.
      bool baselineConflict=baselineAssets.ContainsKey(k) && !baselineRetired && (before==null || before.Conflicts.Length>0 || before.Movement.Status is "UNKNOWN" or "CONFLICT" || before.Lifecycle.Status=="CONFLICT");
      string? beforeLocation=before==null?null:MovementLocation(db,before,catalog,start);
      bool beforeData=baselineAssets.ContainsKey(k)&&!baselineRetired&&before?.Movement.Status is "IN_WAREHOUSE" or "AT_CUSTOMER";
      // A held asset whose evidence does not resolve to a single location is also a conflict.
      if(beforeData) baselineConflict|=beforeLocation==null;
      // Expected means the asset is in the registry, not retired, free of conflict and resolved to
      // the scope's location at session start.
      bool expected=baselineAssets.ContainsKey(k)&&!baselineRetired&&!baselineConflict&&beforeLocation==scope!.LocationId;
      // The observed location uses manual assignments only, so a scan without one is treated as in
      // scope.
      var obsLocation=exists?Resolve(db,"SCAN",S(obs!,0),catalog,null,false):null; var movementEvents=exists?new[]{S(obs!,0)}:before?.Movement.EvidenceIds ?? Array.Empty<string>();
      string category, reason;
      // Branch order matters: retirement beats conflict, and a conflict, including a production
      // date differing from observation column 4, beats any location verdict.
      if (exists&&(baselineRetired||after?.Lifecycle.Status=="RETIRED")) { category="VYRAZENE"; reason="RETIREMENT_RECORDED"; }
      else if ((exists||expected||baselineConflict)&&(((after?.Conflicts.Length??0)>0)||baselineConflict||exists&&baselineAssets.ContainsKey(k)&&baselineAssets[k].ProductionDate!=S(obs!,4))) { category="NEURCENO"; reason="BASELINE_OR_HISTORY_CONFLICT"; }
      else if (exists) {
        // An observation explicitly assigned elsewhere wins over being expected.
        if (obsLocation!=null&&obsLocation!=scope.LocationId) { category="JINDE"; reason="EXPLICIT_INDIVIDUAL_LOCATION"; }
        else if (expected) { category="NALEZENO"; reason="SESSION_OBSERVATION"; }
        else { category="NEOCEKAVANE"; reason="NOT_EXPECTED_IN_SCOPE"; }
      }
      else if (expected) {
        var endLocation=after==null?null:MovementLocation(db,after,catalog,end);
        // For an expected asset that was not observed: a movement after start to a known other
        // location gives JINDE, and to an unresolved location gives NEURCENO. Only a finished
        // session reports CHYBI. A null end state makes the At comparisons false.
        if(after?.Lifecycle.Status=="RETIRED") { category="NEURCENO"; reason="RETIRED_DURING_SESSION"; }
        else if(after?.Movement.At>start&&endLocation!=null&&endLocation!=scope.LocationId) { category="JINDE"; reason="LATER_INDEPENDENT_MOVEMENT"; movementEvents=after.Movement.EvidenceIds; }
        else if(after?.Movement.At>start&&endLocation==null) { category="NEURCENO"; reason="LATER_MOVEMENT_LOCATION_UNKNOWN"; movementEvents=after.Movement.EvidenceIds; }
        else if(finished) { category="CHYBI"; reason="NOT_OBSERVED_IN_IMPORTED_FINISHED_SESSION"; }
        else { category="NEURCENO"; reason="SESSION_OPEN"; }
      }
      else if(baselineConflict) { category="NEURCENO"; reason="BASELINE_UNKNOWN"; }
      else{continue;}
      // Registry assets that were neither observed, expected nor in conflict hit the continue
      // above, so they never appear.
      items.Add(new InventoryItem(k.Item1,k.Item2,expected,exists,category,reason,movementEvents));
    }
    // The expected count is taken from the classified items.
    return new InventoryResult(id,status,registryStatus,"LOCATION_VERIFIED",finished?"FINISHED_IMPORTED_DATA":"OPEN_PROVISIONAL",L(s,6),binding.SnapshotSha256,baseline.Count,items.Count(x=>x.Expected),items.ToArray());
  }
}
