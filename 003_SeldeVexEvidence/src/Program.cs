/*
 * Starts the desktop app, opens or recovers the workspace state, runs the main form and then
 * launches any staged update. Non-empty arguments exit with code 2, a failed installer launch or
 * any exception exits with 1, and a normal run exits with 0. A first run also checks that the
 * database is schema 10 and holds no rows.
 */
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
        // Fresh is read before EasyState is built, so it reflects whether the root existed at
        // launch. Pending-generation recovery is cancelled after two minutes.
        if (args.Length != 0) return 2; try { System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2); System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); Workspace.Initialize(); bool fresh = !Directory.Exists(EasyState.DefaultRoot); StagedUpdate? update = null; using(var state=new EasyState(EasyState.DefaultRoot)){var ws=state.Open(); if(state.GenerationPending){using var cancel=new CancellationTokenSource(TimeSpan.FromMinutes(2)); ws=state.RecoverPendingAsync(cancel.Token).GetAwaiter().GetResult();} if(fresh){using var db=Database.OpenReadSnapshot(ws.PathDb); Workspace.Need(db.Version()==10,"SCHEMA_V10_REQUIRED"); foreach(var table in Database.Columns(10).Keys)Workspace.Need(db.Scalar("SELECT count(*) FROM "+table)=="0","FRESH_DATABASE_NOT_EMPTY");}
                // The staged update is launched only after the using block ends, so the form and
                // state are already disposed when the installer starts.
                AssetArchive.Ensure(ws); SpImportGuard.Ensure(ws); string monthly=RuianMonthly.ActivateAtStartup(Path.Combine(Workspace.Root,"RUIAN","RUIAN.sqlite"),ws); using var form=new MainForm(ws,state,!fresh); form.SetMonthlyStartup(monthly); System.Windows.Forms.Application.Run(form); update=form.PendingUpdate;} if (update is not null) { try { NativeUpdater.Launch(update); } catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Instalátor nebyl spuštěn. Znovu otevři EVIDENCE a opakuj aktualizaci.\n"+ex.Message,"EVIDENCE – aktualizace",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning); return 1; } } return 0; }
        catch(Exception e)
        {
            // Any startup or runtime exception is shown in full, including its stack trace, before
            // the app exits.
            System.Windows.Forms.MessageBox.Show(e.ToString(), "EVIDENCE – FAIL STOP", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return 1;
        }
    }
}
