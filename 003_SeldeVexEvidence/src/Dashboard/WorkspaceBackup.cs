/*
 * Builds, checks, lists and restores zip backups of an evidence workspace, each holding the
 * database file, registry snapshot JSON files, import folders and a manifest. Publish takes a
 * database copy through BackupGuard, gathers the audit files, checks them against the registry in
 * that copy, builds a manifest with per-file hashes and a logical hash, and writes the zip under a
 * temporary name before moving it into place. Verify is the gate every bundle passes before use:
 * it bounds sizes and entry counts, checks CRCs and names, and compares the manifest with the
 * actual file set. Restore unpacks a verified bundle into a fresh candidate workspace, rechecks
 * it, backs up the current workspace as PRE_RESTORE, upgrades and protects the candidate, then
 * writes a restore receipt.
 */
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Registry;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeldeVex.Evidence.Dashboard;

internal static class WorkspaceBackup
{
    /// <summary>
    /// Limits are 128 MiB for a whole bundle, 32 MiB for one file and 4 MiB for the manifest.
    /// </summary>
    const long MaxTotal = 134217728; const int MaxFile = 33554432, MaxManifest = 4194304;
    /// <summary>
    /// Revision names carry 19 digits to match the D19 format checked in AuditIntegrity; \z anchors
    /// at the true end of the string, so a trailing newline is not accepted.
    /// </summary>
    const int MaxEntries = 10_000; static readonly Regex SnapshotName = new(@"^SNAPSHOTS/(revision-[0-9]{19}|pending-[0-9a-f]{32})\.json\z",RegexOptions.CultureInvariant),ImportName = new(@"^IMPORTS/IMPORT-[0-9a-f]{32}/(original\.zip|prepared\.json|result\.json|conflict\.json|quarantine\.json)\z",RegexOptions.CultureInvariant);
    internal static string Root => Path.Combine(Workspace.Root, "04_BACKUP");
    /// <summary>
    /// Same folder as Root.
    /// </summary>
    internal static string TestRoot => Root;
    static void Need(bool ok, string code) => Workspace.Need(ok, code);
    /// <summary>
    /// The only accepted reasons; the reason also becomes part of the bundle file name.
    /// </summary>
    static bool IsReason(string s) => s is "MANUAL" or "ON_EXIT" or "PRE_RESTORE";
    /// <summary>
    /// Names are relative paths with forward slashes; besides these, a bundle may hold only
    /// manifest.json and the two directory entries.
    /// </summary>
    static bool Allowed(string n) => n == "evidence.db" || SnapshotName.IsMatch(n) || ImportName.IsMatch(n);
    static string Hash(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    /// <summary>
    /// Converting to forward slashes lets names built on Windows match the regexes and the zip
    /// entry names.
    /// </summary>
    static string Rel(string root, string file) => Path.GetRelativePath(root, file).Replace('\\','/');
    /// <summary>
    /// Rejects directories and reparse points such as symlinks and junctions, so no read follows a
    /// link.
    /// </summary>
    static void FileSafe(string p) { var at = File.GetAttributes(p); Need((at & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "UNSAFE_FILE: " + p); }
    static byte[] ReadFile(string p, int max)
    {
        // FileShare.Read blocks writers while the file is open.
        FileSafe(p); using var s = new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Empty and oversized files are rejected; after reading exactly Length bytes the stream
        // must be at its end, so a file that grew in the meantime fails with FILE_CHANGED.
        Need(s.Length > 0 && s.Length <= max, "BACKUP_FILE_LIMIT: " + p); var b = new byte[checked((int)s.Length)]; s.ReadExactly(b); Need(s.ReadByte() == -1, "FILE_CHANGED"); return b;
    }
    /// <summary>
    /// CreateNew throws if the path exists, so nothing is ever overwritten; Flush(true) pushes the
    /// bytes to disk before returning.
    /// </summary>
    static void WriteNew(string p, byte[] b) { using var s=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None); s.Write(b); s.Flush(true); }
    static void EnsureRoot() { Workspace.Guard(); Workspace.DirectorySafe(Root); Directory.CreateDirectory(TestRoot); Workspace.DirectorySafe(TestRoot); }
    /// <summary>
    /// A selected backup must sit directly in the backup folder (directory compared
    /// case-insensitively), start with EVIDENCE_BACKUP_ and end in .zip.
    /// </summary>
    static void CheckSelected(string p) { EnsureRoot(); Need(Path.GetDirectoryName(Path.GetFullPath(p)).Equals(TestRoot,StringComparison.OrdinalIgnoreCase) && Path.GetFileName(p).StartsWith("EVIDENCE_BACKUP_",StringComparison.Ordinal) && Path.GetExtension(p)==".zip","BACKUP_TEST_PATH_REQUIRED"); FileSafe(p); }
    /// <summary>
    /// Collects snapshot files and import folder files, keyed by workspace-relative name;
    /// evidence.db is left out because callers add it from a separate copy.
    /// </summary>
    static Dictionary<string,byte[]> AuditFiles(Workspace w)
    {
        var data=new Dictionary<string,byte[]>(StringComparer.Ordinal); long total=0;
        // The 9_996 cap plus evidence.db, manifest.json and the two directory entries gives
        // exactly MaxEntries, 10_000 entries; the running total is checked after every file.
        void Add(string p){ FileSafe(p); var n=Rel(w.Folder,p); Need(Allowed(n) && n!="evidence.db" && data.Count<9_996,"UNEXPECTED_AUDIT_FILE: "+n); var b=ReadFile(p,MaxFile); total+=b.Length; Need(total<=MaxTotal,"BACKUP_TOTAL_LIMIT"); data.Add(n,b); }
        foreach(var e in Directory.EnumerateFileSystemEntries(w.Snapshots)) Add(e);
        // Each import entry must be a real folder named IMPORT-<32 hex> and hold at least one
        // entry, because an empty folder would leave nothing in the bundle.
        foreach(var folder in Directory.EnumerateFileSystemEntries(w.Imports)) { Workspace.DirectorySafe(folder); Need(Regex.IsMatch(Path.GetFileName(folder),@"^IMPORT-[0-9a-f]{32}\z"),"UNEXPECTED_IMPORT_FOLDER"); var entries=Directory.GetFileSystemEntries(folder); Need(entries.Length>0,"EMPTY_IMPORT_FOLDER"); foreach(var e in entries) Add(e); }
        return data;
    }
    /// <summary>
    /// Database size must be in (0, 32 MiB]; audit bytes must fit in 120 MiB minus the database,
    /// leaving 8 MiB below MaxTotal for manifest and zip overhead, e.g. a 20 MiB database allows
    /// 100 MiB of audit files.
    /// </summary>
    internal static void CheckPhotoBudget(long dbBytes, long auditBytes, int auditCount)
    {
        Need(dbBytes>0 && dbBytes<=MaxFile,"Fotografie by překročila limit databáze v záloze (32 MiB).");
        Need(auditBytes>=0 && auditCount>=0 && auditCount<9_996 && auditBytes<=120L*1024*1024-dbBytes,"Fotografie by překročila bezpečný limit balíku zálohy.");
    }
    /// <summary>
    /// Database size is page_count times page_size, computed with checked arithmetic; audit
    /// integrity must already hold before the budget is tested.
    /// </summary>
    internal static void CheckPhotoCapacity(Workspace w, Database.Database db)
    {
        w.Check(); var files=AuditFiles(w); AuditIntegrity(files,db);
        long count=long.Parse(db.Scalar("PRAGMA page_count"),CultureInfo.InvariantCulture),size=long.Parse(db.Scalar("PRAGMA page_size"),CultureInfo.InvariantCulture);
        CheckPhotoBudget(checked(count*size),files.Values.Sum(b=>(long)b.Length),files.Count);
    }
    internal static void CheckPlanCapacity(Workspace w, Database.Database db)
    {
        // Any failure is rethrown with a Czech prefix, keeping the original exception as inner.
        try{CheckPhotoCapacity(w,db);}catch(Exception e){throw new InvalidOperationException("Plán nelze bezpečně zahrnout do zálohy: "+e.Message,e);}
    }
    /// <summary>
    /// Ordinal sorting makes entry lists comparable with SequenceEqual whatever order the
    /// dictionary holds.
    /// </summary>
    static BackupEntry[] Entries(Dictionary<string,byte[]> data) => data.OrderBy(x=>x.Key,StringComparer.Ordinal).Select(x=>new BackupEntry(x.Key,x.Value.Length,Hash(x.Value))).ToArray();
    static void AuditIntegrity(Dictionary<string,byte[]> files,Database.Database db)
    {
        var meta=MasterRegistry.Metadata(db); var master=MasterRegistry.Read(db);
        // Registry metadata must exist exactly when the master registry has rows.
        Need((meta is null)==(master.Length==0),"REGISTRY_META_MISMATCH");
        var snapshots=files.Where(x=>x.Key.StartsWith("SNAPSHOTS/revision-",StringComparison.Ordinal)).OrderBy(x=>x.Key,StringComparer.Ordinal).ToArray();
        // One revision snapshot per revision, e.g. revision 3 needs exactly revision-…1, …2 and
        // …3; pending snapshots are not counted.
        Need(snapshots.Length==(meta?.Revision??0),"REGISTRY_SNAPSHOT_HISTORY_INCOMPLETE");
        for(int i=0;i<snapshots.Length;i++){var kv=snapshots[i];var snap=JsonSerializer.Deserialize<RegistrySnapshot>(kv.Value)??throw new InvalidDataException("SNAPSHOT_JSON");
          // The i-th snapshot must be revision i+1 under its own formatted name, with at least one
          // asset and no repeated (Gtin, SerialNumber) pair.
          Need(snap.Metadata.Revision==i+1 && kv.Key=="SNAPSHOTS/revision-"+snap.Metadata.Revision.ToString("D19")+".json" && snap.Assets.Length>0 && snap.Assets.Select(a=>(a.Gtin,a.SerialNumber)).Distinct().Count()==snap.Assets.Length,"SNAPSHOT_HISTORY_MISMATCH");
          foreach(var a in snap.Assets) MasterRegistry.Validate(a);
          // The newest snapshot must equal the live metadata and master rows, in the same order.
          if(i==snapshots.Length-1) Need(snap.Metadata==meta && snap.Assets.SequenceEqual(master),"CURRENT_SNAPSHOT_MISMATCH");}
        // Files are grouped by import folder; each folder needs original.zip, and every JSON file
        // in it must name that zip's SHA-256 under either property name.
        foreach(var import in files.Where(x=>x.Key.StartsWith("IMPORTS/",StringComparison.Ordinal)).GroupBy(x=>x.Key[..x.Key.LastIndexOf('/')]))
        { var original=import.SingleOrDefault(x=>x.Key.EndsWith("/original.zip",StringComparison.Ordinal)); Need(original.Value is not null,"IMPORT_ORIGINAL_MISSING"); string oh=Hash(original.Value); foreach(var j in import.Where(x=>x.Key.EndsWith(".json",StringComparison.Ordinal))){using var d=JsonDocument.Parse(j.Value); Need((d.RootElement.TryGetProperty("source_sha256",out var h)||d.RootElement.TryGetProperty("SourceZipSha",out h))&&h.GetString()==oh,"IMPORT_SOURCE_HASH_MISMATCH");}}
    }
    static BundleManifest Describe(string path,Dictionary<string,byte[]> files,string reason,long at)
    {
        // Opens a read snapshot of the given database, requires schema 4 to 12 and reruns the
        // audit check against that same database before counting rows.
        using var db=Database.Database.OpenReadSnapshot(path); Need(db.Version() is >=4 and <=12,"BACKUP_SCHEMA_V4_OR_LATER_REQUIRED"); AuditIntegrity(files,db);
        return new("1.0",false,db.Version(),reason,at,MasterRegistry.Metadata(db)?.Revision??0,MasterRegistry.Read(db).Length,int.Parse(db.Scalar("SELECT count(*) FROM evidence_records"),CultureInfo.InvariantCulture),int.Parse(db.Scalar("SELECT count(*) FROM inventory_sessions"),CultureInfo.InvariantCulture),BackupGuard.LogicalHash(db),Entries(files));
    }
    static byte[] Encode(BundleManifest m,Dictionary<string,byte[]> files)
    {
        // The archive leaves the stream open so its bytes can still be read after the archive is
        // disposed and has written its central directory.
        using var ms=new MemoryStream();
        using(var z=new ZipArchive(ms,ZipArchiveMode.Create,true))
        { z.CreateEntry("SNAPSHOTS/"); z.CreateEntry("IMPORTS/");
          foreach(var kv in files.OrderBy(x=>x.Key,StringComparer.Ordinal)) using(var s=z.CreateEntry(kv.Key,CompressionLevel.Optimal).Open()) s.Write(kv.Value);
          // The manifest is written last, under the same 4 MiB limit Verify applies.
          var json=JsonSerializer.SerializeToUtf8Bytes(m,new JsonSerializerOptions{WriteIndented=true}); Need(json.Length<=MaxManifest,"MANIFEST_LIMIT");
          using var ms2=z.CreateEntry("manifest.json").Open(); ms2.Write(json); }
        Need(ms.Length<=MaxTotal,"ZIP_LIMIT");
        return ms.ToArray();
    }
    internal static (BundleManifest Manifest,Dictionary<string,byte[]> Files) Verify(byte[] bytes)
    {
        // The archive is opened read-only over a non-writable stream of the given bytes.
        Need(bytes.Length>0 && bytes.Length<=MaxTotal,"ZIP_LIMIT"); using var ms=new MemoryStream(bytes,false); using var z=new ZipArchive(ms,ZipArchiveMode.Read);
        // At least four entries: two directories, manifest.json and evidence.db.
        Need(z.Entries.Count>=4 && z.Entries.Count<=MaxEntries,"ZIP_ENTRY_COUNT");
        // The seen set ignores case, so names that differ only in case count as duplicates.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var files=new Dictionary<string,byte[]>(StringComparer.Ordinal); BundleManifest manifest=null; long total=0;
        foreach(var e in z.Entries){ var n=e.FullName; Need(seen.Add(n) && !e.IsEncrypted,"ZIP_DUPLICATE_OR_ENCRYPTED"); if(n=="SNAPSHOTS/" || n=="IMPORTS/"){ Need(e.Length==0,"ZIP_DIRECTORY_DATA"); continue; }
          // Declared lengths are bounded before any buffer is allocated, and the running total
          // stops oversized bundles early.
          Need(n=="manifest.json" || Allowed(n),"UNSAFE_ZIP_ENTRY: "+n); Need(e.Length>0 && e.Length<=(n=="manifest.json"?MaxManifest:MaxFile),"ZIP_ENTRY_LIMIT"); total+=e.Length; Need(total<=MaxTotal,"ZIP_TOTAL_LIMIT");
          // The stream must end after the declared length, and the computed CRC must match the
          // stored one.
          using var s=e.Open(); var b=new byte[checked((int)e.Length)]; s.ReadExactly(b); Need(s.ReadByte()==-1 && ZipCsv.ZipCsvReader.Crc32(b)==e.Crc32,"ZIP_CRC"); if(n=="manifest.json") manifest=JsonSerializer.Deserialize<BundleManifest>(b); else files.Add(n,b); }
        Need(manifest is not null && manifest.contract_version=="1.0" && !manifest.test_only && manifest.schema_version is >=4 and <=12 && IsReason(manifest.reason) && manifest.created_at_ms>0 && manifest.registry_revision>=0 && manifest.registry_rows>=0 && manifest.events>=0 && manifest.sessions>=0 && Regex.IsMatch(manifest.logical_sha256??"","^[0-9a-f]{64}\\z") && manifest.files is not null,"BACKUP_MANIFEST_INVALID");
        // Entry lists rebuilt from the extracted bytes must equal the manifest list exactly, in
        // names, lengths, hashes and order.
        Need(seen.Contains("SNAPSHOTS/") && seen.Contains("IMPORTS/") && files.ContainsKey("evidence.db") && Entries(files).SequenceEqual(manifest.files),"BACKUP_FILESET_OR_HASH_MISMATCH");
        return (manifest,files);
    }
    /// <summary>
    /// Inspect confines the file to the backup root; InspectAt accepts another folder, but only
    /// with a name BackupLocations.OwnedName accepts.
    /// </summary>
    internal static BundleReceipt Inspect(string file){CheckSelected(file);return InspectAt(file,TestRoot);}    internal static BundleReceipt InspectAt(string file,string folder)
    {
        Workspace.DirectorySafe(folder); Need(string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)),Path.GetFullPath(folder),StringComparison.OrdinalIgnoreCase) && BackupLocations.OwnedName(Path.GetFileName(file)),"BACKUP_PATH_REQUIRED");
        // The name must carry the manifest's reason, e.g. a MANUAL bundle must be named
        // EVIDENCE_BACKUP_MANUAL_….
        var bytes=ReadFile(file,(int)MaxTotal); var v=Verify(bytes); Need(Path.GetFileName(file).StartsWith("EVIDENCE_BACKUP_"+v.Manifest.reason+"_",StringComparison.Ordinal),"BACKUP_REASON_NAME_MISMATCH"); return new BundleReceipt(file,Hash(bytes),bytes.LongLength,v.Manifest);
    }
    internal static BundleReceipt Publish(Workspace w,string reason,long at,string preserve=null,bool localReset=false)
    {
        Need(IsReason(reason) && at>0,"BACKUP_REASON_OR_TIME"); w.Check(); EnsureRoot(); Dictionary<string,byte[]> files=null; BackupReceipt raw=null;
        // Audit files are gathered and checked inside the BackupGuard callback, against the
        // database handed to it.
        raw=BackupGuard.Execute(w.PathDb,w.Backups,db=>{ Need(db.Version() is >=4 and <=12,"BACKUP_SCHEMA_V4_OR_LATER_REQUIRED"); files=AuditFiles(w); AuditIntegrity(files,db); });
        Need(files is not null,"BACKUP_CAPTURE_MISSING");
        // The entry list is recorded before evidence.db is added so it can be compared with a
        // later scan; the copy must match the receipt's size and hash, and 4 MiB is left free for
        // the manifest.
        var before=Entries(files); files.Add("evidence.db",ReadFile(raw.path,MaxFile)); Need(files["evidence.db"].Length==raw.bytes && Hash(files["evidence.db"])==raw.sha256,"BACKUP_RECEIPT_HASH"); Need(files.Values.Sum(b=>(long)b.Length)<=MaxTotal-4L*1024*1024,"BACKUP_TOTAL_LIMIT");
        var manifest=Describe(raw.path,files,reason,at); Need(manifest.logical_sha256==raw.logical_sha256,"BACKUP_LOGICAL_HASH");
        // The live database must still have the logical hash of the copy, and the audit files must
        // not have changed.
        using(var current=Database.Database.OpenReadSnapshot(w.PathDb)) Need(BackupGuard.LogicalHash(current)==manifest.logical_sha256,"SOURCE_CHANGED_DURING_BACKUP");
        Need(Entries(AuditFiles(w)).SequenceEqual(before),"AUDIT_CHANGED_DURING_BACKUP");
        // The encoded bundle is read back through Verify before it is written to disk.
        var bytes=Encode(manifest,files); Need(Verify(bytes).Manifest.logical_sha256==manifest.logical_sha256,"BUNDLE_VERIFY");
        var id=Guid.NewGuid().ToString("N"); var folder=TestRoot; var path=Path.Combine(folder,$"EVIDENCE_BACKUP_{reason}_{id}.zip"); var pending=Path.Combine(TestRoot,"pending-"+id+".tmp");
        // The .tmp name does not match EVIDENCE_BACKUP_*.zip, so Available never lists a
        // half-written file; Move refuses to overwrite and Inspect rereads the result. localReset
        // skips the AfterPublish warnings.
        WriteNew(pending,bytes); Need(BackupGuard.Hash(pending)==Hash(bytes),"BACKUP_DISK_HASH"); File.Move(pending,path,false); var r=Inspect(path); Need(r.Sha256==Hash(bytes),"BACKUP_PUBLISH_HASH"); return localReset?r:r with{Warnings=BackupLocations.AfterPublish(r,preserve)};
    }
    internal static BundleReceipt OnExit(Workspace w)=> Publish(w,"ON_EXIT",Workspace.Now());
    internal static RestoreResult Restore(Workspace current,string file,long at,string expectedHash=null,Action<BundleReceipt> beforeActivation=null)
    {
        // expectedHash, when given, pins the bytes the caller saw when the file was selected.
        current.Check(); CheckSelected(file); var bytes=ReadFile(file,(int)MaxTotal); var h=Hash(bytes); Need(expectedHash is null || expectedHash==h,"BACKUP_CHANGED_SINCE_SELECTION");
        var v=Verify(bytes); var target=Workspace.RestoreCandidate();
        // Every verified file goes into the candidate workspace; parent folders are checked after
        // creation and WriteNew refuses existing files.
        foreach(var kv in v.Files){var p=Path.Combine(target.Folder,kv.Key.Replace('/',Path.DirectorySeparatorChar)); var parent=Path.GetDirectoryName(p); Directory.CreateDirectory(parent); Workspace.DirectorySafe(parent); WriteNew(p,kv.Value);}        target.Check();
        var files=AuditFiles(target); files.Add("evidence.db",ReadFile(target.PathDb,MaxFile));
        var actual=Describe(target.PathDb,files,v.Manifest.reason,v.Manifest.created_at_ms);
        // The unpacked candidate is described again from disk and must match the manifest in
        // counts, hashes and file list, plus the raw database hash.
        Need(actual.schema_version==v.Manifest.schema_version && actual.logical_sha256==v.Manifest.logical_sha256 && actual.registry_revision==v.Manifest.registry_revision && actual.registry_rows==v.Manifest.registry_rows && actual.events==v.Manifest.events && actual.sessions==v.Manifest.sessions && actual.files.SequenceEqual(v.Manifest.files),"RESTORE_CONTENT_MISMATCH"); Need(BackupGuard.Hash(target.PathDb)==v.Manifest.files.Single(x=>x.name=="evidence.db").sha256,"RESTORE_PHYSICAL_HASH");
        // The current workspace is backed up before anything is activated, passing the source file
        // to AfterPublish as preserve.
        var pre=Publish(current,"PRE_RESTORE",at,file);
        // The callback receives the PRE_RESTORE receipt before the candidate is upgraded.
        beforeActivation?.Invoke(pre);
        Need(BackupGuard.Hash(file)==h,"RESTORE_SOURCE_CHANGED");
        target.Check(); Users.IdReservation[] reservations;
        // The current database must still equal the PRE_RESTORE backup; its user ID reservations
        // are read for the candidate.
        using(var db=Database.Database.OpenReadSnapshot(current.PathDb)){Need(BackupGuard.LogicalHash(db)==pre.Manifest.logical_sha256,"RESTORE_CURRENT_CHANGED");reservations=Users.UserRegistry.Reservations(db);}
        // The candidate is upgraded step by step to v10, with capacity checked at the plan steps;
        // ProtectRestore then compares the current and upgraded candidate databases, and
        // reservations are carried over last.
        Ruian.AssetLocations.EnsureV5(target.PathDb,target.Backups);Users.UserRegistry.EnsureV6(target.PathDb,target.Backups);Inventory.InventoryPlanner.EnsureV7(target.PathDb,target.Backups,db=>CheckPlanCapacity(target,db));Inventory.MaintenancePlanner.EnsureV8(target.PathDb,target.Backups,db=>CheckPlanCapacity(target,db));TaskResults.EnsureV10(target.PathDb,target.Backups,db=>CheckPlanCapacity(target,db));using(var c=Database.Database.OpenReadSnapshot(current.PathDb))using(var t=Database.Database.OpenReadSnapshot(target.PathDb)){Need(BackupGuard.LogicalHash(c)==pre.Manifest.logical_sha256,"RESTORE_CURRENT_CHANGED");Inventory.InventoryPlanner.ProtectRestore(c,t);Inventory.MaintenancePlanner.ProtectRestore(c,t);TaskResults.ProtectRestore(c,t);AssetArchive.ProtectRestore(c,t);SpImportGuard.ProtectRestore(c,t);}Users.UserRegistry.PreserveReservations(target.PathDb,target.Backups,reservations);
        // Archive and SP import state are ensured only when the current database is already at
        // schema 11 or 12.
        bool preservesArchive;using(var c=Database.Database.OpenReadSnapshot(current.PathDb)){preservesArchive=c.Version()>=11;}if(preservesArchive)AssetArchive.Ensure(target);
        bool preservesSp;using(var c=Database.Database.OpenReadSnapshot(current.PathDb)){preservesSp=c.Version()>=12;}if(preservesSp)SpImportGuard.Ensure(target);
        // The schema version after the upgrades is the one recorded in the receipt.
        int version; using(var db=Database.Database.OpenReadSnapshot(target.PathDb))version=db.Version();target.Read(at);
        WriteNew(Path.Combine(target.Folder,"restore-receipt.json"),JsonSerializer.SerializeToUtf8Bytes(new{source_backup=file,source_sha256=h,current_before=current.Folder,pre_restore_backup=pre.Path,pre_restore_backup_sha256=pre.Sha256,logical_sha256=actual.logical_sha256,schema_version=version,restored_at_ms=at}));
        // A pruning failure becomes a warning instead of failing the finished restore.
        try{pre=pre with{Warnings=pre.Warnings.Concat(BackupLocations.Prune(Root,pre.Path)).Distinct().ToArray()};}catch(Exception e){pre=pre with{Warnings=pre.Warnings.Append("Lokální retence po obnově: "+e.Message).ToArray()};}
        return new RestoreResult(target,pre,h);
    }
    /// <summary>
    /// Restores from a generation archive receipt; the bundle must match the archive's hash and
    /// logical hash, and no schema upgrades run.
    /// </summary>
    internal static RestoreResult RestoreArchived(Workspace current,GenerationArchiveReceipt archive)
    {
        current.Check();DatabaseGenerations.ValidateArchive(archive);
        var file=archive.backup_path;var bytes=ReadFile(file,(int)MaxTotal);var h=Hash(bytes);Need(h==archive.backup_sha256,"GENERATION_ARCHIVE_HASH");
        var v=Verify(bytes);Need(v.Manifest.schema_version is >=10 and <=12 && v.Manifest.logical_sha256==archive.logical_sha256,"GENERATION_ARCHIVE_CONTENT");
        var target=Workspace.RestoreCandidate();
        foreach(var kv in v.Files){var p=Path.Combine(target.Folder,kv.Key.Replace('/',Path.DirectorySeparatorChar));var parent=Path.GetDirectoryName(p);Directory.CreateDirectory(parent);Workspace.DirectorySafe(parent);WriteNew(p,kv.Value);}
        target.Check();var files=AuditFiles(target);files.Add("evidence.db",ReadFile(target.PathDb,MaxFile));
        var actual=Describe(target.PathDb,files,v.Manifest.reason,v.Manifest.created_at_ms);Need(actual.logical_sha256==v.Manifest.logical_sha256 && actual.files.SequenceEqual(v.Manifest.files) && actual.schema_version==v.Manifest.schema_version,"RESTORE_CONTENT_MISMATCH");
        // The PRE_RESTORE backup runs with localReset, so it carries no AfterPublish warnings.
        var pre=Publish(current,"PRE_RESTORE",Workspace.Now(),null,true);Need(EasyState.Logical(current)==pre.Manifest.logical_sha256 && BackupGuard.Hash(file)==h,"RESTORE_SOURCE_CHANGED");target.Read(Workspace.Now());WriteNew(Path.Combine(target.Folder,"restore-receipt.json"),JsonSerializer.SerializeToUtf8Bytes(new{source_archive=file,source_sha256=h,current_before=current.Folder,pre_restore_backup=pre.Path,pre_restore_backup_sha256=pre.Sha256,logical_sha256=actual.logical_sha256,schema_version=actual.schema_version,restored_at_ms=Workspace.Now(),database_id=archive.database_id}));return new RestoreResult(target,pre,h);
    }
    /// <summary>
    /// Newest backups by last-write time come first; ties are ordered by path.
    /// </summary>
    internal static string[] Available(){EnsureRoot();return Directory.GetFiles(TestRoot,"EVIDENCE_BACKUP_*.zip").OrderByDescending(File.GetLastWriteTimeUtc).ThenBy(x=>x,StringComparer.Ordinal).ToArray();}
}
