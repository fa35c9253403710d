/*
 * Answers coordinate-to-address lookups against a read-only SQLite address database that is
 * accessed through direct native calls. The constructor opens the file and checks the metadata,
 * the schema and the exact column layout, keeping the coverage, source hash and a distance margin
 * for later queries. Query first narrows candidates with a degree window over per-address bounding
 * boxes and then filters and sorts them by ellipsoidal distance from Distance. It then labels the
 * result with a confidence status. Read owns each prepared statement's lifetime, and Dispose
 * releases the connection handle.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Runtime.InteropServices;
using Evidence.Ruian;
namespace SeldeVex.Evidence.Ruian;
public sealed class RuianEngine:IDisposable{
 /// <summary>
 /// The db handle is zero once closed. Columns lists the address table's columns in the exact order
 /// the constructor requires.
 /// </summary>
 nint db; readonly string coverage,sourceHash; readonly double marginBase;const string Columns="adm,municipality_code,municipality,district,prague_district,part,street,building_type,house,orientation,orientation_suffix,postal,y,x,lat,lon,valid_from";
 public RuianEngine(string path){
  if(!OperatingSystem.IsWindows()&&!OperatingSystem.IsLinux()||!Environment.Is64BitProcess)throw new PlatformNotSupportedException("Windows x64 required");
  if(!File.Exists(path))throw new FileNotFoundException("RUIAN database not found",path);
  // Flag value 1 is SQLite's read-only open mode, and the path is made absolute before opening.
  var open=Native.sqlite3_open_v2(Path.GetFullPath(path),out db,Native.Ro,0);
  // The db_readonly check confirms after opening that the main database really is read-only,
  // rejecting any other result.
  try{Check(open);Check(Native.sqlite3_busy_timeout(db,3000));if(Native.sqlite3_db_readonly(db,"main")!=1)throw new InvalidOperationException("Read-only guard failed");
  var meta=Read("SELECT key,value FROM metadata",s=>(Text(s,0)!,Text(s,1)!)).ToDictionary(x=>x.Item1,x=>x.Item2);
  // Metadata values are stored as JSON, so a missing key yields null and a present value must be a
  // JSON string literal.
  string? Json(string k)=>meta.TryGetValue(k,out var v)?JsonSerializer.Deserialize<string>(v):null;
  if(Json("schema")!="1.0"||Json("distribution_profile")!="COMPACT_V1")throw new InvalidDataException("Unsupported RUIAN schema/profile");
  coverage=Json("coverage")??throw new InvalidDataException("Missing coverage");sourceHash=Json("source_sha256")??throw new InvalidDataException("Missing source hash");
  // Requires exactly 64 hexadecimal characters, the length of a hex SHA-256 digest.
  if(sourceHash.Length!=64||!sourceHash.All(Uri.IsHexDigit))throw new InvalidDataException("Invalid source hash");
  if(!Read("PRAGMA table_info(address)",s=>Text(s,1)).SequenceEqual(Columns.Split(',')))throw new InvalidDataException("Unexpected address columns");
  if(!Read("PRAGMA table_info(spatial)",s=>Text(s,1)).SequenceEqual(new[]{"adm","min_lat","max_lat","min_lon","max_lon"}))throw new InvalidDataException("Unexpected spatial columns");
  // A missing key or a JSON null both give 0, so marginBase is never below 5 metres.
  var accuracy=meta.TryGetValue("operation_accuracy_m",out var acc)?JsonSerializer.Deserialize<double?>(acc)??0:0;
  if(!double.IsFinite(accuracy))throw new InvalidDataException("Invalid operation accuracy");marginBase=Math.Max(5,accuracy);}
  catch{Dispose();throw;}}
 /// <summary>
 /// Fixed latitude/longitude rectangle, applied both to query points and to every stored coordinate
 /// returned.
 /// </summary>
 static bool InCz(double lat,double lon)=>lat>=48.4&&lat<=51.2&&lon>=12&&lon<=19;
 public Dictionary<string,object?> Query(double lat,double lon,double?accuracy=null,double radius=100,int limit=5){
  ObjectDisposedException.ThrowIf(db==IntPtr.Zero,this);
  // Radius is limited to 1–1000 m and limit to 1–50.
  if(!double.IsFinite(lat)||!double.IsFinite(lon)||!double.IsFinite(radius)||lat is<-90 or>90||lon is<-180 or>180||radius is<1 or>1000||limit is<1 or>50)throw new ArgumentException("Invalid query parameters");
  if(accuracy is{}a&&(!double.IsFinite(a)||a<0))throw new ArgumentException("Invalid GPS accuracy");
  // The defaults describe an empty NO_MATCH answer, and later steps overwrite only the fields they
  // decide.
  var result=new Dictionary<string,object?>{["status"]="NO_MATCH",["requires_hi_approval"]=true,["coverage"]=coverage,["source_sha256"]=sourceHash,["radius_m"]=radius,["gps_accuracy_m"]=accuracy,["candidates"]=Array.Empty<object>()};
  if(!InCz(lat,lon)){result["status"]="OUTSIDE_CZ_BOUNDING_BOX";return result;}
  // Uses about 110 km per degree. The longitude span is divided by the cosine at the poleward edge
  // so it is widened. Example: radius 100 at lat 50 gives dLat ≈ 0.000909° and dLon ≈ 0.001414°.
  double dLat=radius/110000,dLon=radius/(110000*Math.Cos(Rad(Math.Abs(lat)+dLat)));
  // Keeps addresses whose bounding box overlaps the query window, with parameters bound in order
  // as max lat, min lat, max lon, min lon.
  var rows=Read("SELECT a.adm,a.municipality,a.part,a.district,a.street,a.building_type,a.house,a.orientation,a.orientation_suffix,a.postal,a.lat,a.lon,a.valid_from FROM spatial s JOIN address a ON a.adm=s.adm WHERE s.min_lat<=?1 AND s.max_lat>=?2 AND s.min_lon<=?3 AND s.max_lon>=?4",s=>{
   // A single row without coordinates aborts the whole query rather than being skipped.
   if(Native.sqlite3_column_type(s,10)==Native.NULL||Native.sqlite3_column_type(s,11)==Native.NULL)throw new InvalidDataException("Spatial entry missing coordinate");
   var adm=Native.sqlite3_column_int64(s,0);
   var rowLat=Native.sqlite3_column_double(s,10);var rowLon=Native.sqlite3_column_double(s,11);
   if(!double.IsFinite(rowLat)||!double.IsFinite(rowLon)||!InCz(rowLat,rowLon))throw new InvalidDataException("Invalid indexed coordinate");
   var municipality=Text(s,1)??throw new InvalidDataException("Missing municipality");
   var house=Text(s,6)??throw new InvalidDataException("Missing house");
   var kind=Text(s,5)??throw new InvalidDataException("Missing building type");
   var part=Text(s,2);var district=Text(s,3);var street=Text(s,4);var orientation=Text(s,7);var orientSuffix=Text(s,8);var postal=Text(s,9);var valid=Text(s,12);
   var d=Distance(lat,lon,rowLat,rowLon);
   // Evidence-type buildings get a "č. ev. " prefix before the house number.
   var hn=(kind=="č.ev." ? "č. ev. " : "")+house;
   // A null suffix concatenates as empty, so house 12, orientation 3 and suffix "a" give "12/3a".
   if(!string.IsNullOrEmpty(orientation)){hn+="/"+orientation+orientSuffix;}
   // The first line falls back from street to part to municipality, followed by the number.
   var lines=new List<string>{((!string.IsNullOrEmpty(street)?street!:(!string.IsNullOrEmpty(part)?part!:municipality))+" "+hn)};
   // Part is listed separately only when a street was used and the part name differs from the
   // municipality.
   if(!string.IsNullOrEmpty(street)&&!string.IsNullOrEmpty(part)&&part!=municipality)lines.Add(part!);
   lines.Add(string.Join(" ",new[]{postal,municipality}.Where(v=>!string.IsNullOrEmpty(v))));
   // Only the output value is rounded, with ties to even. Filtering and sorting use the unrounded
   // distance.
   var row=new Dictionary<string,object?>{["adm"]=adm,["address"]=string.Join(", ",lines),["municipality"]=municipality,["part"]=part,["district"]=district,["street"]=street,["building_type"]=kind,["house"]=house,["orientation"]=orientation,["orientation_suffix"]=orientSuffix,["postal"]=postal,["lat"]=rowLat,["lon"]=rowLon,["distance_m"]=Math.Round(d,2,MidpointRounding.ToEven),["valid_from"]=valid};
   // Exact distance removes window corners beyond the radius. Ties in distance are ordered by adm
   // so output is deterministic.
   return(adm,d,row);},lat+dLat,lat-dLat,lon+dLon,lon-dLon).Where(r=>r.Item2<=radius).OrderBy(r=>r.Item2).ThenBy(r=>r.Item1).ToList();
  // The count covers every match within the radius, not only the ones returned.
  result["candidate_count"]=rows.Count;if(rows.Count==0)return result;
  var margin=marginBase+(accuracy??0);
  // Checked in order: ambiguous if the runner-up is within 2×margin of the nearest, then unknown
  // accuracy, then low confidence. Example: marginBase 5 and accuracy 10 give margin 15. Distances
  // 8 and 35 are AMBIGUOUS (gap 27 ≤ 30). With 8 and 50, the gap is 42 and 15 < radius, while 8 ≤
  // 20 yields PROPOSAL.
  result["status"]=rows.Count>1&&rows[1].Item2-rows[0].Item2<=2*margin?"AMBIGUOUS":accuracy is null?"GPS_ACCURACY_UNKNOWN":accuracy+marginBase>=radius||rows[0].Item2>Math.Max(20,accuracy.Value)?"LOW_CONFIDENCE":"PROPOSAL";
  result["candidates"]=rows.Take(limit).Select(r=>r.Item3).ToArray();return result;}
 static double Rad(double d)=>d*Math.PI/180;
 /// <summary>
 /// Vincenty's inverse formula on the WGS84 ellipsoid, returning metres.
 /// </summary>
 public static double Distance(double lat1,double lon1,double lat2,double lon2){
  var f=(6378137.0-6356752.314245179)/6378137.0;var u1=Math.Atan((1-f)*Math.Tan(Rad(lat1)));var u2=Math.Atan((1-f)*Math.Tan(Rad(lat2)));
  var sinU1=Math.Sin(u1);var cosU1=Math.Cos(u1);var sinU2=Math.Sin(u2);var cosU2=Math.Cos(u2);var l=Rad(lon2-lon1);var lambda=l;
  double sinSigma=0,cosSigma=0,sigma=0,sinAlpha=0,cos2Alpha=0,cos2Sigma=0;bool converged=false;
  for(int i=0;i<100;i++){var sinLambda=Math.Sin(lambda);var cosLambda=Math.Cos(lambda);
   // Coincident points have zero sigma and return 0 immediately.
   var a=cosU2*sinLambda;var b=cosU1*sinU2-sinU1*cosU2*cosLambda;sinSigma=Math.Sqrt(a*a+b*b);if(sinSigma==0)return 0;
   cosSigma=sinU1*sinU2+cosU1*cosU2*cosLambda;sigma=Math.Atan2(sinSigma,cosSigma);sinAlpha=cosU1*cosU2*sinLambda/sinSigma;
   // On an equatorial line cos²α is 0, so cos2σm is forced to 0 to avoid dividing by zero.
   cos2Alpha=Math.Max(0,1-sinAlpha*sinAlpha);cos2Sigma=cos2Alpha==0?0:cosSigma-2*sinU1*sinU2/cos2Alpha;
   var c=f/16*cos2Alpha*(4+f*(4-3*cos2Alpha));var next=l+(1-c)*f*sinAlpha*(sigma+c*sinSigma*(cos2Sigma+c*cosSigma*(-1+2*cos2Sigma*cos2Sigma)));
   // Iterates on longitude until the change drops below 1e-14 rad. Nearly antipodal points can
   // fail to converge within 100 rounds and throw.
   if(Math.Abs(next-lambda)<1e-14){converged=true;break;}lambda=next;}
  if(!converged)throw new ArithmeticException("Geodesic iteration did not converge");
  var usq=cos2Alpha*(6378137.0*6378137.0-6356752.314245179*6356752.314245179)/(6356752.314245179*6356752.314245179);
  var A=1+usq/16384*(4096+usq*(-768+usq*(320-175*usq)));var B=usq/1024*(256+usq*(-128+usq*(74-47*usq)));
  var deltaSigma=B*sinSigma*(cos2Sigma+B/4*(cosSigma*(-1+2*cos2Sigma*cos2Sigma)-B/6*cos2Sigma*(-3+4*sinSigma*sinSigma)*(-3+4*cos2Sigma*cos2Sigma)));
  // Final geodesic length is b·A·(σ − Δσ).
  var meters=6356752.314245179*A*(sigma-deltaSigma);
  if(!double.IsFinite(meters)||meters<0)throw new ArithmeticException("Invalid geodesic result");
  return meters;}
 /// <summary>
 /// Binds each double to parameters 1..n in order and collects one projected value per row. Any
 /// step result other than ROW or DONE throws.
 /// </summary>
 List<T> Read<T>(string sql,Func<nint,T> project, params double[] args){nint st=0;try{Check(Native.sqlite3_prepare_v2(db,sql,-1,out st,0));
   for(int i=0;i<args.Length;i++)Check(Native.sqlite3_bind_double(st,i+1,args[i]));
   // The statement is finalized even when the projection throws.
   var rows=new List<T>();int rc;while((rc=Native.sqlite3_step(st))==Native.ROW)rows.Add(project(st));if(rc!=Native.DONE)Check(rc);return rows;}finally{if(st!=0)Native.sqlite3_finalize(st);}}
 /// <summary>
 /// SQL NULL becomes null, kept distinct from an empty string, and text is decoded as UTF-8.
 /// </summary>
 static string? Text(nint s,int c)=>Native.sqlite3_column_type(s,c)==Native.NULL?null:Marshal.PtrToStringUTF8(Native.sqlite3_column_text(s,c));
 void Check(int rc){if(rc!=Native.OK)throw new InvalidOperationException($"SQLite {rc}: {(db==0?"no handle":Marshal.PtrToStringUTF8(Native.sqlite3_errmsg(db)))}");}
 /// <summary>
 /// If close fails, db stays nonzero, so a later Dispose retries the close.
 /// </summary>
 public void Dispose(){if(db!=0){var rc=Native.sqlite3_close(db);if(rc!=Native.OK)throw new InvalidOperationException("SQLite close failed: "+rc);db=0;}}
 /// <summary>
 /// The constants are SQLite's codes for success, read-only open, NULL column type, row available
 /// and done. The library is loaded only from System32.
 /// </summary>
 static class Native{const string Dll="winsqlite3.dll";internal const int OK=0,Ro=1,NULL=5,ROW=100,DONE=101;
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)]string filename,out nint db,int flags,nint vfs);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_close(nint db);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_busy_timeout(nint db,int ms);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_db_readonly(nint db,[MarshalAs(UnmanagedType.LPUTF8Str)]string name);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern nint sqlite3_errmsg(nint db);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_prepare_v2(nint db,[MarshalAs(UnmanagedType.LPUTF8Str)]string sql,int bytes,out nint stmt,nint tail);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_bind_double(nint stmt,int index,double value);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_step(nint stmt);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_finalize(nint stmt);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern int sqlite3_column_type(nint stmt,int c);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern long sqlite3_column_int64(nint stmt,int c);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern double sqlite3_column_double(nint stmt,int c);
  [DllImport(Dll,ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)] internal static extern nint sqlite3_column_text(nint stmt,int c);
 }
}
