/*
 * Keeps a secondary backup folder chosen outside the workspace and applies retention to backup
 * archives. The chosen folder is stored as JSON under the workspace root. That file is written to
 * a temporary file and then moved over the old one. After a backup is published, AfterPublish
 * first prunes the local backup folder. A background task then copies the archive to the
 * configured target, checks its hash and size, and prunes that folder too, but the caller waits at
 * most 5 seconds for it. Retention keeps the newest Limit archives and deletes older owned
 * archives only if their hash still matches the one recorded during listing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace SeldeVex.Evidence.Dashboard;
/// Externí složka je konfigurace zvoleného cíle; všechny zálohy jsou pod ní.
internal static class BackupLocations
{
 /// <summary>
 /// Number of verified archives kept; the archive just published is sorted first, so it is always
 /// one of them.
 /// </summary>
 internal const int Limit=3;
 /// <summary>
 /// Only names accepted here are pruned or copied; \z anchors at the true end, so a trailing
 /// newline does not match.
 /// </summary>
 private static readonly Regex NamePattern=new(
  @"^EVIDENCE_BACKUP_(MANUAL|ON_EXIT|PRE_RESTORE)_[0-9a-f]{32}\.zip\z",RegexOptions.CultureInvariant);
 internal static bool OwnedName(string name)=>NamePattern.IsMatch(name);
 private static string Config(string root)=>Path.Combine(root,"backup-location.json");
 /// <summary>
 /// A missing file throws FileNotFoundException, which Load takes to mean that no configuration
 /// exists.
 /// </summary>
 private static void SafeFile(string p)
 {Workspace.Need((File.GetAttributes(p)&(FileAttributes.Directory|FileAttributes.ReparsePoint))==0,"Neplatný záložní soubor: "+p);}
 private static void SafeTree(string path)
 {for(var d=new DirectoryInfo(Path.GetFullPath(path));d!=null;d=d.Parent){
  Workspace.DirectorySafe(d.FullName);}}
 private static string Normalize(string p)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
 private static bool Inside(string p,string root)
 {p=Normalize(p);root=Normalize(root);var prefix=Path.EndsInDirectorySeparator(root)?root:root+Path.DirectorySeparatorChar;
  return p.Equals(root,StringComparison.OrdinalIgnoreCase)||
  p.StartsWith(prefix,StringComparison.OrdinalIgnoreCase);}
 private static void Validate(BackupLocation c,string root)
 {Guid id; Workspace.Need(Guid.TryParseExact(c.Id,"N",out id)&&id.ToString("N")==c.Id,"Neplatné ID zálohování."); if(c.Parent!=null){
   Workspace.Need(Path.IsPathFullyQualified(c.Parent)&&!Inside(c.Parent,root)&&!Inside(c.Target,root),
    "Vyber složku mimo datový prostor EVIDENCE.");}}
 internal static BackupLocation? Load(string root)
 {var p=Config(root);try{SafeFile(p);}catch(FileNotFoundException){return null;}
  using var s=File.OpenRead(p); Workspace.Need(s.Length>0&&s.Length<=65536,"Neplatná konfigurace zálohování.");
  var c=JsonSerializer.Deserialize<BackupLocation>(s)??throw new InvalidDataException("Neplatná konfigurace zálohování.");
  Validate(c,root); return c;}
 internal static BackupLocation Save(string root,string? parent)
 {Workspace.DirectorySafe(root);
  // Keeps the existing Id across saves; an invalid existing configuration makes Save throw here.
  var id=Load(root)?.Id??Guid.NewGuid().ToString("N");
  var c=new BackupLocation(id,parent==null?null:Normalize(parent)); Validate(c,root);
  if(c.Parent!=null)SafeTree(c.Parent);
  // The random temporary name with CreateNew, a flush to disk and then a move means readers see
  // either the old file or the new one; finally removes a temporary file that was left over.
  var p=Config(root); var tmp=p+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
   {JsonSerializer.Serialize(s,c); s.Flush(true);}File.Move(tmp,p,true);}
  finally{if(File.Exists(tmp))File.Delete(tmp);} return c;}
 internal static string[] Prune(string folder,string newest,string? preserve=null,
  CancellationToken token=default)
 {Workspace.DirectorySafe(folder); var skipped=new List<string>(); var items=new List<BundleReceipt>();
  foreach(var p in Directory.EnumerateFiles(folder,"EVIDENCE_BACKUP_*.zip"))
  {
   token.ThrowIfCancellationRequested();
   if(!OwnedName(Path.GetFileName(p)))continue;
   // Archives that fail inspection are only reported and are never deleted.
   try{items.Add(WorkspaceBackup.InspectAt(p,folder));}catch(Exception ex)
   {skipped.Add("Neověřená záloha ponechána: "+Path.GetFileName(p)+" – "+ex.Message);}}
  Workspace.Need(items.Any(x=>Same(x.Path,newest)),"Nová záloha není ověřena; retence zastavena.");
  // Example with five verified archives: the newest one plus the next two by created_at_ms are
  // kept and two are deleted; the path comparison makes ties deterministic.
  var ordered=items.OrderByDescending(x=>Same(x.Path,newest)).ThenByDescending(x=>x.Manifest.created_at_ms)
   .ThenByDescending(x=>File.GetLastWriteTimeUtc(x.Path)).ThenBy(x=>x.Path,StringComparer.Ordinal).ToArray();
  // Any kept archive that changed since listing stops retention before anything is deleted.
  foreach(var keep in ordered.Take(Limit)){token.ThrowIfCancellationRequested();
   Workspace.Need(WorkspaceBackup.InspectAt(keep.Path,folder).Sha256==keep.Sha256,
    "Zachovávaná záloha se změnila; retence zastavena.");}
  foreach(var old in ordered.Skip(Limit))
  {token.ThrowIfCancellationRequested();
   if(Same(old.Path,preserve))continue;
   try{
   // Each deletion re-hashes the file first; failures are recorded per file so the rest continue,
   // but cancellation still propagates.
   Workspace.Need(WorkspaceBackup.InspectAt(old.Path,folder).Sha256==old.Sha256,"Záloha se změnila.");
   token.ThrowIfCancellationRequested();
   File.Delete(old.Path);}
  catch(OperationCanceledException){throw;}
  catch(Exception ex){skipped.Add("Retence neprovedena: "+Path.GetFileName(old.Path)+" – "+ex.Message);}}
  return skipped.ToArray();}
 internal static BundleReceipt CopyVerified(BundleReceipt source,string folder,
  CancellationToken token=default)
 {token.ThrowIfCancellationRequested(); SafeTree(folder);
  var name=Path.GetFileName(source.Path); Workspace.Need(OwnedName(name),"Neplatný název zálohy.");
  // The "pending-" name fails OwnedName, so a concurrent Prune ignores the partial copy.
  var target=Path.Combine(folder,name); var tmp=Path.Combine(folder,"pending-"+Guid.NewGuid().ToString("N")+".tmp");
  try{using(var input=File.OpenRead(source.Path))using(var output=new FileStream(tmp,FileMode.CreateNew,
   FileAccess.Write,FileShare.None)){var b=new byte[65536];int r;
    while((r=input.Read(b,0,b.Length))>0){token.ThrowIfCancellationRequested();output.Write(b,0,r);}output.Flush(true);}
   token.ThrowIfCancellationRequested();
   Workspace.Need(new FileInfo(tmp).Length==source.Bytes&&
    SeldeVex.Evidence.Backup.BackupGuard.Hash(tmp)==source.Sha256,"Neshoda sekundární kopie.");
   token.ThrowIfCancellationRequested();
   // Move without overwrite fails if the target exists; the moved file is inspected again.
   File.Move(tmp,target);var r2=WorkspaceBackup.InspectAt(target,folder);
   Workspace.Need(r2.Sha256==source.Sha256&&r2.Bytes==source.Bytes,"Neshoda sekundární zálohy.");return r2;}
  finally{if(File.Exists(tmp))File.Delete(tmp);}}
 /// <summary>
 /// Allows one secondary copy at a time; only the background task releases it, so a copy that timed
 /// out keeps blocking.
 /// </summary>
 private static readonly SemaphoreSlim RemoteGate=new(1,1);
 internal static string[] AfterPublish(BundleReceipt source,string? preserve=null)
 {var messages=new List<string>(); try{messages.AddRange(Prune(WorkspaceBackup.Root,source.Path,preserve));}
  catch(Exception ex){messages.Add("Lokální retence: "+ex.Message);}
  try{var config=Load(Workspace.Root); var target=config?.Target;
  if(target==null)return messages.ToArray();
  // Wait(0) does not block: a busy gate skips the copy instead of queuing it.
  if(!RemoteGate.Wait(0)){
   messages.Add("Sekundární záloha: předchozí operace stále čeká na úložiště.");return messages.ToArray();}
  var cts=new CancellationTokenSource(); var token=cts.Token;
  var work=Task.Run(()=>{try{
   SafeTree(config!.Parent!); token.ThrowIfCancellationRequested();
   Directory.CreateDirectory(target); SafeTree(target);
   var copied=CopyVerified(source,target,token);
   token.ThrowIfCancellationRequested();return Prune(target,copied.Path,null,token);}catch(Exception ex)
   {return new[]{"Sekundární záloha / retence: "+ex.Message};}finally{RemoteGate.Release();}});
  // On timeout the token is cancelled, and the token source is disposed only once the task
  // finishes, because the task still reads the token.
  if(work.Wait(TimeSpan.FromSeconds(5))){
   messages.AddRange(work.Result);
   cts.Dispose();}
  else{cts.Cancel();work.ContinueWith(_=>cts.Dispose(),TaskScheduler.Default);
   messages.Add("Sekundární záloha: úložiště neodpovědělo do 5 s. Uložení nepotvrzeno; lokální záloha zachována.");}}
  catch(Exception ex){messages.Add("Sekundární záloha: "+ex.Message);}
  return messages.ToArray();}
 /// <summary>
 /// Case-insensitive path equality; null matches only null.
 /// </summary>
 internal static bool Same(string? a,string? b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
}
