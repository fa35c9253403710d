/*
 * Takes a checked SQLite snapshot of a database, then lets a caller change the database and
 * commits only if the snapshot holds up. Execute takes a write lock with BEGIN IMMEDIATE and
 * hashes the content. CreateVerified copies the file into a fresh directory through the native
 * backup API. It reopens the copy, makes it standalone and requires the same content hash. The
 * copy is flushed, renamed from snapshot.partial to snapshot.db, hashed again and given a JSON
 * receipt. A failure after the transaction starts rolls it back.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using SeldeVex.Evidence.Database;
namespace SeldeVex.Evidence.Backup;
internal sealed record BackupReceipt(string path,string sha256,string logical_sha256,long bytes,string created_utc);
internal static class BackupGuard{const string Dll="winsqlite3.dll";
internal static string Hash(string path){using var f=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();}
/// <summary>
/// Quotes an identifier by doubling inner double quotes, so a"b becomes "a""b".
/// </summary>
static string Q(string name)=>"\""+name.Replace("\"","\"\"")+"\"";
internal static string LogicalHash(Database.Database db){using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);void A(object value){hash.AppendData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)+"\n"));}
A(db.Scalar("PRAGMA application_id"));A(db.Scalar("PRAGMA user_version"));
foreach(var r in db.Query("SELECT type,name,tbl_name,sql FROM sqlite_master ORDER BY type,name"))A(r);
foreach(var (table,columns) in Database.Database.Columns(db.Version()).OrderBy(x=>x.Key,StringComparer.Ordinal)){
A(table);A(columns);
// Each cell becomes its storage type plus an exact encoding. NULL gives "null:", reals get
// round-trip printf digits, and anything else is hex of its blob cast, so integer 5 gives
// "integer:35".
var selected=string.Join(",",columns.Select(c=>{var q=Q(c);return $"typeof({q})||':'||CASE typeof({q}) WHEN 'null' THEN '' WHEN 'real' THEN printf('%!.26g',{q}) ELSE hex(CAST({q} AS BLOB)) END";}));
// Sorting by every column position (1,2,…,n) gives a row order that does not depend on storage
// order.
var order=string.Join(",",Enumerable.Range(1,columns.Length));
foreach(var row in db.Query($"SELECT {selected} FROM {Q(table)} ORDER BY {order}"))A(row);A("END_TABLE");}
return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();}
/// <summary>
/// Flags 1 and 2 open the source read-only and the destination read-write. A step of -1 copies all
/// pages in one call, and 101 means done. Finish sits in finally so the backup object is always
/// released.
/// </summary>
static void CopyNative(string source,string dest){using var src=new Connection(source,1);using var dst=new Connection(dest,2);
var backup=Native.sqlite3_backup_init(dst.Handle,"main",src.Handle,"main");if(backup==IntPtr.Zero)throw new InvalidOperationException("BACKUP_INIT: "+dst.Message);int step,finish;try{step=Native.sqlite3_backup_step(backup,-1);}finally{finish=Native.sqlite3_backup_finish(backup);}if(step!=101||finish!=0)throw new InvalidOperationException($"BACKUP_STEP={step}; FINISH={finish}; {dst.Message}");}
static BackupReceipt CreateVerified(string source,string backupRoot,string expected){
if(!Directory.Exists(backupRoot))throw new DirectoryNotFoundException("Existing backup directory required: "+backupRoot);
var dir=Path.Combine(backupRoot,"BG-"+Guid.NewGuid().ToString("N"));if(Directory.Exists(dir)||File.Exists(dir))throw new IOException("Backup path exists");Directory.CreateDirectory(dir);
var partial=Path.Combine(dir,"snapshot.partial");var final=Path.Combine(dir,"snapshot.db");
// CreateNew makes an empty file and fails if one exists, so no earlier file is overwritten.
using(new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}
CopyNative(source,partial);string digest;BackupReceipt receipt;
// Leaving WAL mode makes the copy a single file. Validation and an equal logical hash prove the
// copy matches the locked source.
using(var walDatabase=Database.Database.OpenExisting(partial)){if(walDatabase.Scalar("PRAGMA journal_mode=DELETE")!="delete")throw new InvalidOperationException("Standalone backup journal mode unavailable");walDatabase.Validate();if(LogicalHash(walDatabase)!=expected)throw new InvalidOperationException("BACKUP_CONTENT_MISMATCH");}
// A leftover sidecar would mean the snapshot still depends on a second file.
foreach(var suffix in new[]{"-wal","-shm","-journal"})if(File.Exists(partial+suffix))throw new IOException("BACKUP_SIDECAR_PRESENT");
// Flush(true) pushes OS buffers to disk before the file is hashed and renamed.
using(var flushed=new FileStream(partial,FileMode.Open,FileAccess.ReadWrite,FileShare.None))flushed.Flush(true);
// With overwrite false the move refuses to replace an existing snapshot.db. Hashing again confirms
// the rename kept the bytes.
digest=Hash(partial);File.Move(partial,final,false);if(Hash(final)!=digest)throw new IOException("BACKUP_HASH_MISMATCH");
receipt=new(final,digest,expected,new FileInfo(final).Length,DateTimeOffset.UtcNow.ToString("O"));
using(var receiptFile=new FileStream(Path.Combine(dir,"receipt.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=JsonSerializer.SerializeToUtf8Bytes(receipt,new JsonSerializerOptions{WriteIndented=true});receiptFile.Write(bytes);receiptFile.Flush(true);}
return receipt;}
/// <summary>
/// Absolute paths make the lock, the native copy and the receipt refer to the same files whatever
/// the working directory.
/// </summary>
internal static BackupReceipt Execute(string source,string backupRoot,Action<Database.Database> mutation){source=Path.GetFullPath(source);backupRoot=Path.GetFullPath(backupRoot);
// The lock is held from hashing through the copy, so no other writer can slip in between. The
// mutation runs in this same transaction only after the snapshot is hashed again, and it commits
// only if the database still validates.
using var db=Database.Database.OpenExisting(source);db.Execute("BEGIN IMMEDIATE");try{db.Validate();var logical=LogicalHash(db);var receipt=CreateVerified(source,backupRoot,logical);using(var source2=File.OpenRead(receipt.path)){if(Convert.ToHexString(SHA256.HashData(source2)).ToLowerInvariant()!=receipt.sha256)throw new IOException("BACKUP_CHANGED");mutation(db);db.Validate();db.Execute("COMMIT");return receipt;}}
catch(Exception failure){try{db.Execute("ROLLBACK");}catch(Exception rollback){throw new AggregateException("GUARD_ROLLBACK_FAILED",failure,rollback);}throw;}}
/// <summary>
/// A failed open still closes any handle SQLite returned. The 3000 ms busy timeout lets the copy
/// wait out locks instead of failing at once.
/// </summary>
sealed class Connection:IDisposable{internal IntPtr Handle;internal Connection(string path,int flags){var code=Native.sqlite3_open_v2(path,out Handle,flags,IntPtr.Zero);if(code!=0){var message=Message;if(Handle!=IntPtr.Zero)Native.sqlite3_close(Handle);Handle=IntPtr.Zero;throw new SqliteFailure(code,message);}code=Native.sqlite3_busy_timeout(Handle,3000);if(code!=0){var message=Message;Dispose();throw new SqliteFailure(code,message);}}
internal string Message=>Handle==IntPtr.Zero?"No handle":Marshal.PtrToStringUTF8(Native.sqlite3_errmsg(Handle))??"SQLite error";
/// <summary>
/// If close fails it throws and keeps the handle.
/// </summary>
public void Dispose(){if(Handle==IntPtr.Zero)return;var code=Native.sqlite3_close(Handle);if(code!=0)throw new SqliteFailure(code,Message);Handle=IntPtr.Zero;}}
/// <summary>
/// Binds cdecl SQLite entry points from winsqlite3.dll, searched only in System32.
/// </summary>
static class Native{[DllImport(Dll,EntryPoint="sqlite3_open_v2",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path,out IntPtr db,int flags,IntPtr vfs);
[DllImport(Dll,EntryPoint="sqlite3_close",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern int sqlite3_close(IntPtr db);
[DllImport(Dll,EntryPoint="sqlite3_busy_timeout",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern int sqlite3_busy_timeout(IntPtr db,int milliseconds);
[DllImport(Dll,EntryPoint="sqlite3_errmsg",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern IntPtr sqlite3_errmsg(IntPtr db);
[DllImport(Dll,EntryPoint="sqlite3_backup_init",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern IntPtr sqlite3_backup_init(IntPtr dest,[MarshalAs(UnmanagedType.LPUTF8Str)] string destName,IntPtr source,[MarshalAs(UnmanagedType.LPUTF8Str)] string sourceName);
[DllImport(Dll,EntryPoint="sqlite3_backup_step",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern int sqlite3_backup_step(IntPtr backup,int pages);
[DllImport(Dll,EntryPoint="sqlite3_backup_finish",ExactSpelling=true,CallingConvention=CallingConvention.Cdecl),DefaultDllImportSearchPaths(DllImportSearchPath.System32)]internal static extern int sqlite3_backup_finish(IntPtr backup);}}
