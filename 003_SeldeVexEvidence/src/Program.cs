using System.Text.Json;
using System.Security.Cryptography;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Ruian;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Updates;
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Any argument exits with 2. fresh is read before EasyState opens the root, so it tells
        // whether the folder existed before this run. If pending recovery runs past two minutes,
        // the cancellation ends in the fail-stop box. A fresh database must be schema 10 with
        // every table empty.
        if (args.Length != 0) return 2; try { System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2); System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); Workspace.Initialize(); bool fresh = !Directory.Exists(EasyState.DefaultRoot); StagedUpdate? update = null; using(var state=new EasyState(EasyState.DefaultRoot)){var ws=state.Open(); if(state.GenerationPending){using var cancel=new CancellationTokenSource(TimeSpan.FromMinutes(2)); ws=state.RecoverPendingAsync(cancel.Token).GetAwaiter().GetResult();} if(fresh){using var db=Database.OpenReadSnapshot(ws.PathDb); Workspace.Need(db.Version()==10,"SCHEMA_V10_REQUIRED"); foreach(var table in Database.Columns(10).Keys)Workspace.Need(db.Scalar("SELECT count(*) FROM "+table)=="0","FRESH_DATABASE_NOT_EMPTY");}
                // The update launches only after the form and state are disposed. If the launch
                // fails, the exit code is 1.
                AssetArchive.Ensure(ws); SpImportGuard.Ensure(ws); string monthly=RuianMonthly.ActivateAtStartup(Path.Combine(Workspace.Root,"RUIAN","RUIAN.sqlite"),ws); using var form=new MainForm(ws,state,!fresh); form.SetMonthlyStartup(monthly); System.Windows.Forms.Application.Run(form); update=form.PendingUpdate;} if (update is not null) { try { NativeUpdater.Launch(update); } catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Instalátor nebyl spuštěn. Znovu otevři EVIDENCE a opakuj aktualizaci.\n"+ex.Message,"EVIDENCE – aktualizace",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning); return 1; } } return 0; }
        catch(Exception e)
        {
            System.Windows.Forms.MessageBox.Show(e.ToString(), "EVIDENCE – FAIL STOP", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }
}
static class Guard
{
    public static void Need(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    public static string Hash(string p){using var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();}
    public static void FileSafe(string p)=>Need(File.Exists(p)&&!File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint),"Unsafe input: "+p);
    /// <summary>
    /// A -wal, -shm or -journal entry blocks the read, whether it is a file or a folder.
    /// </summary>
    public static void NoSidecars(string p)=>Need(!new[]{"-wal","-shm","-journal"}.Any(s=>File.Exists(p+s)||Directory.Exists(p+s)),"SQLite sidecar present: "+p);
    /// <summary>
    /// Other writers are blocked until the caller disposes the stream.
    /// </summary>
    public static FileStream Hold(string p){ FileSafe(p); NoSidecars(p); return new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read); }
    /// <summary>
    /// CreateNew never overwrites an existing file. Hex accepts only the 64 lowercase characters
    /// that Hash produces.
    /// </summary>
    public static void WriteNew<T>(string path,T value){using var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(f,value,new JsonSerializerOptions{WriteIndented=true});f.Flush(true);}    public static bool Hex(string s)=>System.Text.RegularExpressions.Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z");
}
record Identity(string StateDate,string SourceHash,string DbPath,string DbHash,long DbBytes);
record AdmChange(long Adm,string Status,string[] Before,string[] After);
