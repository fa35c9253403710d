/*
 * Manages a fixed folder tree under local application data and per-audit workspaces, each an "HD-"
 * folder directly under DATA holding evidence.db plus backup, import and snapshot folders.
 * Initialize prepares the tree once. The public constructor creates a fresh workspace and runs
 * every schema step in order, while ReopenTest opens an existing one and reapplies only the V5 to
 * V10 steps. Each operation first calls Check, which rejects missing entries, non-directories and
 * reparse points. Read turns one read snapshot into DashboardData as of a given instant.
 */
namespace SeldeVex.Evidence.Dashboard;

using System.Globalization;
using System.IO;
using History;
using Integrity;
using Registry;
using ZipCsv;
using Maintenance;
using Users;
using Inventory;

internal sealed class Workspace {
    /// <summary>
    /// Computed once at type initialization, so every workspace in the process shares this root.
    /// </summary>
    internal static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVIRA-EVIDENCE", "WIN");
    /// <summary>
    /// Builds whatever part of the folder tree is missing. If Root exists as a file, it is
    /// rejected.
    /// </summary>
    internal static void Initialize() {
        // The parent is created and checked before Root, so a link one level up is rejected first.
        var parent = Path.GetDirectoryName(Root)!;
        Directory.CreateDirectory(parent);
        DirectorySafe(parent);
        // When Root is a file, creation is skipped and the next line's check throws
        // UNSAFE_DIRECTORY, because the file lacks the Directory attribute.
        if (!Directory.Exists(Root) && !File.Exists(Root)) Directory.CreateDirectory(Root);
        DirectorySafe(Root);
        foreach (var child in new[] { "DATA","00_INBOX","03_EXPORT","04_BACKUP" }) Directory.CreateDirectory(Path.Combine(Root, child));
        // CreateDirectory also succeeds on an existing link, so the attributes are checked after
        // the children exist.
        Guard();
        var state=EasyState.DefaultRoot;
        // Without any sync-state entry at EasyState.DefaultRoot, DATA must be empty or
        // initialization fails.
        if (!Directory.Exists(state)&&!File.Exists(state)) Need(!Directory.EnumerateFileSystemEntries(Audit).Any(),"EXISTING_DATA_WITHOUT_SYNC_STATE");
    }
    internal static string Audit => Path.Combine(Root, "DATA");
    internal static string Inbox => Path.Combine(Root, "00_INBOX");
    internal string Folder { get; }
    internal string PathDb => Path.Combine(Folder, "evidence.db");
    internal string Backups => Path.Combine(Folder, "BACKUPS");
    internal string Post => Path.Combine(Folder, "POST_BACKUPS");
    internal string Imports => Path.Combine(Folder, "IMPORTS");
    internal string Snapshots => Path.Combine(Folder, "SNAPSHOTS");
    internal static void Need(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// File.GetAttributes throws on a missing path, so this also requires the path to exist.
    /// </summary>
    internal static void DirectorySafe(string p) { var a = File.GetAttributes(p); Need(a.HasFlag(FileAttributes.Directory) && !a.HasFlag(FileAttributes.ReparsePoint), "UNSAFE_DIRECTORY: " + p); }
    internal static void Guard() {
        DirectorySafe(Root); DirectorySafe(Audit); DirectorySafe(Inbox);
        DirectorySafe(Path.Combine(Root, "03_EXPORT")); DirectorySafe(Path.Combine(Root, "04_BACKUP"));
    }
    internal Workspace(string folder) : this(folder, true) { }
    /// <summary>
    /// The folder must sit directly under DATA (case-insensitive) and start with "HD-": DATA\HD-1
    /// passes, DATA\x\HD-1 fails. It must already exist when reopening and must not exist
    /// otherwise.
    /// </summary>
    private Workspace(string folder, bool initialize, bool reopen=false) {
        Guard(); Folder = Path.GetFullPath(folder);
        Need(string.Equals(Path.GetDirectoryName(Folder), Audit, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(Folder).StartsWith("HD-", StringComparison.Ordinal) && (reopen ? Directory.Exists(Folder) : !Directory.Exists(Folder)), "FRESH_AUDIT_WORKSPACE_REQUIRED");
        // Reopening returns before any folder creation and skips the database creation and the
        // three earlier migrations.
        if (reopen) { Check(); Ruian.AssetLocations.EnsureV5(PathDb,Backups); Users.UserRegistry.EnsureV6(PathDb,Backups); InventoryPlanner.EnsureV7(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db)); MaintenancePlanner.EnsureV8(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db)); TaskResults.EnsureV10(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db)); return; }
        Directory.CreateDirectory(Folder); DirectorySafe(Folder);
        foreach (var child in new[]{Backups,Post,Imports,Snapshots}) Directory.CreateDirectory(child);
        if (initialize) {
            using (Database.Database.CreateNew(PathDb)) { }
            // Schema steps run in ascending order. Each gets the Backups folder, and V7, V8 and
            // V10 also get a capacity check bound to this workspace.
            Dictionaries.Dictionaries.Migrate(PathDb,Backups); Manual.ManualEvents.Migrate(PathDb,Backups); Gps.GpsLocations.Migrate(PathDb,Backups); Ruian.AssetLocations.EnsureV5(PathDb,Backups); Users.UserRegistry.EnsureV6(PathDb,Backups); InventoryPlanner.EnsureV7(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db)); MaintenancePlanner.EnsureV8(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db)); TaskResults.EnsureV10(PathDb,Backups,db=>WorkspaceBackup.CheckPlanCapacity(this,db));
        }
    }
    internal static Workspace ReopenTest(string folder) => new(folder, false, true);
    /// <summary>
    /// A random 32-hex-digit suffix gives a new folder with no database. Check needs evidence.db
    /// before it can pass.
    /// </summary>
    internal static Workspace RestoreCandidate() => new(Path.Combine(Audit, "HD-RESTORED-" + Guid.NewGuid().ToString("N")), false);
    internal void Check() {
        Guard(); DirectorySafe(Folder);
        foreach (var c in new[]{Backups,Post,Imports,Snapshots}) DirectorySafe(c);
        Need(!File.GetAttributes(PathDb).HasFlag(FileAttributes.ReparsePoint), "UNSAFE_DATABASE");
    }
    internal static string Id() => Guid.NewGuid().ToString("D");
    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    internal Integrity.ImportResult Import(string file) { Check(); Need(!File.GetAttributes(file).HasFlag(FileAttributes.ReparsePoint), "UNSAFE_INPUT"); var bytes=ZipCsvReader.ReadInput(file); return DataIntegrity.Import(PathDb,Backups,Imports,bytes); }
    internal MergeResult Approve((string Gtin, string Serial)[] keys,long at) {
        // The read snapshot is disposed before Merge, so the merge works on its own connection.
        Check(); RegistryAsset[] candidates; using (var db=Database.Database.OpenReadSnapshot(PathDb)) candidates=MasterRegistry.SelectCandidates(db,keys); return MasterRegistry.Merge(PathDb,Backups,Snapshots,candidates,Id(),at,null,null);
    }
    internal DashboardData Read(long at) {
        Check(); using var db=Database.Database.OpenReadSnapshot(PathDb);
        Need(db.Version()>=8, "SCHEMA_V8_OR_LATER_REQUIRED");
        var registry=MasterRegistry.Read(db); var history=HistoryState.Read(db);
        // Only events created by `at` and not dated after it count. An event created at 100 and
        // dated 150 is excluded when reading at 120.
        var approved=HistoryState.Project(registry,history.SelectMany(a=>a.History).Where(e=>e.Created<=at&&!(e.At>at)));
        // Each row holds gtin, interval months and model, in columns 0 to 2.
        var intervals=db.Query("SELECT gtin,btk_interval_months,model FROM products").ToDictionary(r=>r[0],r=>r,StringComparer.Ordinal);
        var prague=TZConvert.GetTimeZoneInfo("Central Europe Standard Time");
        // The due-date day is the calendar date in Central European time. For example, 23:30 UTC
        // in winter is already the next day there.
        var day=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at),prague).DateTime);
        // ToDictionary throws on a duplicate gtin and serial. The byKey lookup below throws for an
        // approved asset missing from the registry.
        var byKey=registry.ToDictionary(a=>(a.Gtin,a.SerialNumber));
        var archived=AssetArchive.Keys(db);
        var servicePlans=ProcessGuard.ReadServicePlans(db);
        // An unknown product gives a null interval to BtkService.Evaluate. Its model is the
        // fallback product name.
        var assets=approved.Where(a=>a.Approved).Select(a=>{var p=intervals.GetValueOrDefault(a.Gtin);var r=byKey[(a.Gtin,a.Serial)];var t=a;var l=BtkService.Evaluate(t,p is null?null:long.Parse(p[1],CultureInfo.InvariantCulture),at,day,r.ProductionDate);var location=Ruian.AssetLocations.Resolve(db,a,at);return new DashboardRow(a.Gtin,a.Serial,r.ProductionDate,r.ProductName??(p is null?null:p[2]),l.Lifecycle,l.Movement,l.Term.Status,l.Term.DueDate,l.Term.Reason,l.BtkResult.Status,l.Service.Status,l.Hygiene.Status,l.Alerts,DashboardRetirement.Reason(a),location.Label,location,ProcessGuard.Evaluate(a,l,at,archived.Contains((a.Gtin,a.Serial)),servicePlans.Open.Contains((a.Gtin,a.Serial)),servicePlans.Closed[(a.Gtin,a.Serial)]));}).ToArray();
        var allAssets=assets;
        // Archived rows are split off after evaluation, so both sets share one evaluation pass.
        var visibleAssets=allAssets.Where(a=>!archived.Contains((a.Gtin,a.Serial))).ToArray();
        var archivedAssets=allAssets.Where(a=>archived.Contains((a.Gtin,a.Serial))).ToArray();
        var candidates=MasterRegistry.Candidates(db).Concat(AssetArchive.ReturnCandidates(db)).ToArray();
        var alive=visibleAssets.Where(r=>r.Lifecycle!="RETIRED").ToArray();
        // Approved and retired totals cover every visible row. Movement totals count only
        // non-retired rows, and UNKNOWN and CONFLICT share one entry.
        var totals=new Dictionary<string,int>{["Schválený majetek"]=visibleAssets.Length,["Kandidáti"]=candidates.Length,["Ve skladu"]=alive.Count(r=>r.Movement=="IN_WAREHOUSE"),["U zákazníků"]=alive.Count(r=>r.Movement=="AT_CUSTOMER"),["Mimo sklad"]=alive.Count(r=>r.Movement=="OUTSIDE_WAREHOUSE"),["V převozu"]=alive.Count(r=>r.Movement=="IN_TRANSIT"),["Vyřazené"]=visibleAssets.Count(r=>r.Lifecycle=="RETIRED"),["Pohyb UNKNOWN / CONFLICT"]=alive.Count(r=>r.Movement is "UNKNOWN" or "CONFLICT")};
        // Only visible rows feed the alerts, so archived assets never raise home alerts.
        var alerts=DashboardBtk.HomeAlerts(visibleAssets);
        // The revision is 0 when no registry metadata exists. Counts are parsed with the invariant
        // culture.
        return new DashboardData(visibleAssets,candidates,history,MasterRegistry.Metadata(db)?.Revision??0L,int.Parse(db.Scalar("SELECT count(*) FROM evidence_records"),CultureInfo.InvariantCulture),int.Parse(db.Scalar("SELECT count(*) FROM inventory_sessions"),CultureInfo.InvariantCulture),totals,alerts,archivedAssets);
    }
}
