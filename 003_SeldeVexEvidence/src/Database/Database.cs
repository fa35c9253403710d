/*
 * Opens, creates and checks an SQLite evidence database by calling the native SQLite library
 * directly. Each factory method opens a connection and then runs Validate. Validate checks the
 * identity stamp, the schema version, the column lists and the integrity checks, then compares the
 * exact schema text against embedded JSON resources and passes later versions to other validators.
 * All SQL goes through Query, which runs sqlite3_exec and collects every row as strings; Execute
 * and Scalar wrap it. If an open or a check fails, the handle is disposed before the exception
 * leaves.
 */
using System.Globalization; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Text.Json;
namespace SeldeVex.Evidence.Database;
/// <summary>
/// The handle is zero once the connection is closed, and Query refuses to run then. ApplicationId
/// is stamped by CreateNew and compared by Validate.
/// </summary>
internal sealed class Database:System.IDisposable{private System.IntPtr handle;internal const int ApplicationId=0x45564944;
 /// <summary>
 /// This is only the user_version that CreateNew writes. Version and Columns accept 1 through 12,
 /// so databases stamped with higher versions still open.
 /// </summary>
 internal const int SchemaVersion=1;
 /// <summary>
 /// The platform check throws unless the process is 64-bit and runs on Windows or Linux. Flag 1
 /// opens read-only and 2 opens read-write, with no create flag, so the file must already exist. A
 /// failed open can still return a handle, so the error text is read before that handle is closed.
 /// Foreign keys are switched on and then read back; the connection is rejected unless the answer
 /// is exactly "1".
 /// </summary>
 private Database(string path,bool readOnly=false){Extended();if(!System.Environment.Is64BitProcess||!System.OperatingSystem.IsWindows()&&!System.OperatingSystem.IsLinux())throw new System.PlatformNotSupportedException("Windows x64 required");int r=Native.sqlite3_open_v2(System.IO.Path.GetFullPath(path),out handle,readOnly?1:2,System.IntPtr.Zero);if(r!=0){string m=ErrorMessage();if(handle!=System.IntPtr.Zero){Native.sqlite3_close(handle);handle=System.IntPtr.Zero;}throw new SqliteFailure(r,m);}try{r=Native.sqlite3_busy_timeout(handle,3000);if(r!=0)throw new SqliteFailure(r,ErrorMessage());Execute("PRAGMA foreign_keys=ON");if(Scalar("PRAGMA foreign_keys")!="1")throw new System.InvalidOperationException("Foreign keys unavailable");}catch{Dispose();throw;}}
 /// <summary>
 /// SQLite turns SQL text into REAL (and REAL into printf text) in long double. Mono leaves the x87
 /// unit at double precision, which puts such values one unit off; the default environment
 /// restores extended precision for the calling thread.
 /// </summary>
 internal static void Extended(){if(System.OperatingSystem.IsLinux())Native.fesetenv(-1);}
 /// <summary>
 /// The library's message is used when there is one, with fixed text when the handle is gone or the
 /// message pointer is null.
 /// </summary>
 private string ErrorMessage()=>handle==System.IntPtr.Zero?"SQLite handle unavailable":Marshal.PtrToStringUTF8(Native.sqlite3_errmsg(handle))??"SQLite error";
 /// <summary>
 /// Reads a whole embedded resource as text and throws if the name isn't in the assembly.
 /// </summary>
 internal static string Resource(string name){using var s=typeof(Database).Assembly.GetManifestResourceStream(name)??throw new System.InvalidOperationException("Missing resource: "+name);using var r=new System.IO.StreamReader(s);return r.ReadToEnd();}
 /// <summary>
 /// Maps a schema version to its resource of table name to ordered column names. For example, 3
 /// reads Evidence.ColumnsV3.json, and 0 or 13 throws SchemaVersionException.
 /// </summary>
 internal static System.Collections.Generic.Dictionary<string,string[]> Columns(int version=1){var name=version switch{1=>"Evidence.Columns.json",2=>"Evidence.ColumnsV2.json",3=>"Evidence.ColumnsV3.json",4=>"Evidence.ColumnsV4.json",5=>"Evidence.ColumnsV5.json",6=>"Evidence.ColumnsV6.json",7=>"Evidence.ColumnsV7.json",8=>"Evidence.ColumnsV8.json",9=>"Evidence.ColumnsV9.json",10=>"Evidence.ColumnsV10.json",11=>"Evidence.ColumnsV11.json",12=>"Evidence.ColumnsV12.json",_=>throw new SchemaVersionException("Unknown version")};return JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string[]>>(Resource(name))??throw new System.InvalidOperationException("Missing columns");}
 /// <summary>
 /// user_version comes back as text, and only "1" to "12" are accepted. An unstamped file reads "0"
 /// and fails here.
 /// </summary>
 internal int Version()=>Scalar("PRAGMA user_version") switch{"1"=>1,"2"=>2,"3"=>3,"4"=>4,"5"=>5,"6"=>6,"7"=>7,"8"=>8,"9"=>9,"10"=>10,"11"=>11,"12"=>12,_=>throw new SchemaVersionException("Unknown schema version")};
 /// <summary>
 /// FileMode.CreateNew throws if the path already exists. The empty file it leaves is what the open
 /// without a create flag then needs.
 /// </summary>
 internal static Database CreateNew(string path){using(new System.IO.FileStream(path,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){}var db=new Database(path);
  // BEGIN IMMEDIATE takes the write lock first, so the schema script, the stamps and Validate all
  // run in one transaction. A validation failure is rolled back. An error from ROLLBACK itself is
  // ignored so that the first exception propagates.
  try{db.Execute("BEGIN IMMEDIATE");try{db.Execute(Resource("Evidence.Schema.sql"));db.Execute($"PRAGMA application_id={ApplicationId}; PRAGMA user_version={SchemaVersion}");db.Validate();db.Execute("COMMIT");}catch{try{db.Execute("ROLLBACK");}catch{}throw;}return db;}catch{db.Dispose();throw;}}
 /// <summary>
 /// The file check comes first because the constructor never creates a file. Validate runs before
 /// the connection is handed out.
 /// </summary>
 internal static Database OpenExisting(string path){if(!System.IO.File.Exists(path))throw new System.IO.FileNotFoundException("Existing database required",path);var db=new Database(path);try{db.Validate();return db;}catch{db.Dispose();throw;}}
 /// <summary>
 /// The connection is read-only and query_only, and the transaction begun here is never committed.
 /// Validate's first read starts the read transaction, so later reads through this instance all see
 /// that one snapshot until Dispose closes the connection and the open transaction is rolled back.
 /// </summary>
 internal static Database OpenReadSnapshot(string path){if(!System.IO.File.Exists(path))throw new System.IO.FileNotFoundException("Existing database required",path);var db=new Database(path,true);try{db.Execute("PRAGMA query_only=ON; BEGIN");db.Validate();return db;}catch{db.Dispose();throw;}}
 internal void Validate(){if(Scalar("PRAGMA application_id")!=ApplicationId.ToString(System.Globalization.CultureInfo.InvariantCulture))throw new SchemaVersionException("Unknown database identity");int v=Version();ValidateColumns();if(Scalar("PRAGMA integrity_check")!="ok"||Query("PRAGMA foreign_key_check").Count!=0)throw new System.InvalidOperationException("Database integrity failure");if(!Query("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name").Select(r=>r[0]).SequenceEqual(Columns(v).Keys.OrderBy(x=>x,System.StringComparer.Ordinal))||Scalar("SELECT count(*) FROM sqlite_master WHERE type='index' AND name IN ('evidence_bed_idx','evidence_time_idx','inventory_session_bed_idx')")!="3"||Scalar("SELECT count(*) FROM sqlite_master WHERE type='trigger' AND name IN ('inventory_e07_link_insert','inventory_e07_link_update')")!="2")throw new System.InvalidOperationException("Schema object mismatch");
  // From version 2 on, the stored CREATE text of every object on these tables must match the
  // resource exactly, character for character. The equal counts together with a per-row lookup
  // mean no object is extra or missing.
  if(v>=2){var expected=JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Resource("Evidence.ObjectsV2.json"))!;var objects=Query("SELECT name,sql FROM sqlite_master WHERE tbl_name IN ('products','operators','locations') AND sql IS NOT NULL");if(objects.Count!=expected.Count||objects.Any(r=>r[0]==null||!expected.TryGetValue(r[0]!,out var objectSql)||r[1]!=objectSql))throw new System.InvalidOperationException("V2 schema object mismatch");}
  // A record_id found in both manual_events and evidence_records counts as a conflict, even when
  // each table is valid on its own.
  if(v>=3){var expected=JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Resource("Evidence.ObjectsV3.json"))!;var objects=Query("SELECT name,sql FROM sqlite_master WHERE tbl_name='manual_events' AND sql IS NOT NULL");if(objects.Count!=expected.Count||objects.Any(r=>r[0]==null||!expected.TryGetValue(r[0]!,out var objectSql)||r[1]!=objectSql))throw new System.InvalidOperationException("V3 schema object mismatch");if(Scalar("SELECT count(*) FROM manual_events m JOIN evidence_records e ON e.record_id=m.record_id")!="0")throw new System.InvalidOperationException("Cross-source UUID conflict");}
  // Each assignment must point at an existing row of the table its target_kind names. A MANUAL
  // target must not be an ASSET_APPROVAL event. Rows with any other target_kind aren't counted by
  // this query.
  if(v>=4){var expected=JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Resource("Evidence.ObjectsV4.json"))!;var objects=Query("SELECT name,sql FROM sqlite_master WHERE tbl_name='location_assignments' AND sql IS NOT NULL");if(objects.Count!=expected.Count||objects.Any(r=>r[0]==null||!expected.TryGetValue(r[0]!,out var objectSql)||r[1]!=objectSql))throw new System.InvalidOperationException("V4 schema object mismatch");if(Scalar(@"SELECT count(*) FROM location_assignments a WHERE (target_kind='SCAN' AND NOT EXISTS(SELECT 1 FROM evidence_records e WHERE e.record_id=a.target_id)) OR (target_kind='MANUAL' AND NOT EXISTS(SELECT 1 FROM manual_events m WHERE m.record_id=a.target_id AND m.origin<>'ASSET_APPROVAL')) OR (target_kind='SESSION' AND NOT EXISTS(SELECT 1 FROM inventory_sessions i WHERE i.inventory_session_id=a.target_id))")!="0")throw new System.InvalidOperationException("Orphan location assignment");}
  if(v>=5){var expected=JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Resource("Evidence.ObjectsV5.json"))!;var objects=Query("SELECT name,sql FROM sqlite_master WHERE tbl_name='asset_location_decisions' AND sql IS NOT NULL");if(objects.Count!=expected.Count||objects.Any(r=>r[0]==null||!expected.TryGetValue(r[0]!,out var objectSql)||r[1]!=objectSql))throw new System.InvalidOperationException("V5 schema object mismatch");}
  // After the exact-text check, the user tables get further checks in UserRegistry.Validate.
  if(v>=6){var expected=JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string,string>>(Resource("Evidence.ObjectsV6.json"))!;var objects=Query("SELECT name,sql FROM sqlite_master WHERE tbl_name IN ('operator_profiles','operator_permissions','operator_id_reservations','operator_audit') AND sql IS NOT NULL");if(objects.Count!=expected.Count||objects.Any(r=>r[0]==null||!expected.TryGetValue(r[0]!,out var objectSql)||r[1]!=objectSql))throw new System.InvalidOperationException("V6 schema object mismatch");Users.UserRegistry.Validate(this);}
  // The checks add up: a version 12 database runs every block above and below. No block in this
  // method is keyed to version 10, which relies on the column and table-name checks.
  if(v>=7)Inventory.InventoryPlanner.Validate(this);
  if(v>=8)Inventory.MaintenancePlanner.Validate(this);
  if(v>=9)Dashboard.TaskResults.Validate(this);
  if(v>=11)Dashboard.AssetArchive.Validate(this);
  if(v>=12)Dashboard.SpImportGuard.Validate(this);}
 /// <summary>
 /// Version is read again so that the column map matches the stamp. Column 1 of table_info is the
 /// column name, and the names must match in order. A table that doesn't exist returns no rows and
 /// fails the check.
 /// </summary>
 internal void ValidateColumns(){foreach(var(table,columns)in Columns(Version()))if(!Query("PRAGMA table_info("+table+")").Select(r=>r[1]).SequenceEqual(columns))throw new System.InvalidOperationException("Column mismatch: "+table);}
 /// <summary>
 /// sqlite3_exec runs every statement in the text, and rows from all of them land in one list, with
 /// SQL NULL as null. A managed exception in the callback is kept and the callback returns 1, which
 /// aborts exec. That exception is reported in place of SQLite's abort code. The error string
 /// belongs to SQLite and is freed here. KeepAlive stops the delegate from being collected while
 /// native code still holds it.
 /// </summary>
 internal System.Collections.Generic.List<string?[]> Query(string sql){if(handle==System.IntPtr.Zero)throw new System.ObjectDisposedException(nameof(Database));var rows=new System.Collections.Generic.List<string?[]>();System.Exception? callbackError=null;RowCallback callback=(_,count,values,_)=>{try{var row=new string?[count];for(int i=0;i<count;i++){var p=Marshal.ReadIntPtr(values,i*System.IntPtr.Size);row[i]=p==System.IntPtr.Zero?null:Marshal.PtrToStringUTF8(p);}rows.Add(row);return 0;}catch(System.Exception e){callbackError=e;return 1;}};int code=Native.sqlite3_exec(handle,sql,callback,System.IntPtr.Zero,out var error);try{if(callbackError!=null)throw new System.InvalidOperationException("SQLite callback failed",callbackError);if(code!=0){var msg=error==System.IntPtr.Zero?ErrorMessage():Marshal.PtrToStringUTF8(error)??ErrorMessage();throw new SqliteFailure(code,msg);}return rows;}finally{if(error!=System.IntPtr.Zero)Native.sqlite3_free(error);System.GC.KeepAlive(callback);}}
 internal void Execute(string sql)=>Query(sql);
 /// <summary>
 /// The one row must hold exactly one column, or the method throws.
 /// </summary>
 internal string Scalar(string sql){var rows=Query(sql);if(rows.Count!=1||rows[0].Length!=1)throw new System.InvalidOperationException("Expected exactly one scalar");return rows[0][0]!;}
 /// <summary>
 /// If the close fails, the handle is kept and the exception is thrown, so a later Dispose tries
 /// again. If the close succeeds, later calls do nothing.
 /// </summary>
 public void Dispose(){if(handle==System.IntPtr.Zero)return;int code=Native.sqlite3_close(handle);if(code!=0)throw new SqliteFailure(code,ErrorMessage());handle=System.IntPtr.Zero;}
 /// <summary>
 /// This matches the sqlite3_exec callback: a context pointer, the column count, an array of UTF-8
 /// value pointers and an array of name pointers.
 /// </summary>
 [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]private delegate int RowCallback(System.IntPtr ctx,int count,System.IntPtr values,System.IntPtr names);
 /// <summary>
 /// The import resolves winsqlite3.dll from System32 only.
 /// </summary>
 private static class Native{private const string Dll="winsqlite3.dll";
  [System.Runtime.InteropServices.DllImport("libm.so.6")]internal static extern int fesetenv(nint env);
  /// <summary>
  /// The filename is passed as UTF-8, which is the encoding sqlite3_open_v2 expects.
  /// </summary>
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern int sqlite3_open_v2([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)]string filename,out System.IntPtr db,int flags,System.IntPtr vfs);
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern int sqlite3_close(System.IntPtr db);
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern int sqlite3_exec(System.IntPtr db,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)]string sql,RowCallback callback,System.IntPtr context,out System.IntPtr error);
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern System.IntPtr sqlite3_errmsg(System.IntPtr db);
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern void sqlite3_free(System.IntPtr ptr);
  [System.Runtime.InteropServices.DllImport(Dll,ExactSpelling=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)][System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]internal static extern int sqlite3_busy_timeout(System.IntPtr db,int milliseconds);}}
