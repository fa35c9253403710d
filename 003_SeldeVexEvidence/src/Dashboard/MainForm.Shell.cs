/*
 * Builds the dashboard window: a navy side menu with one button per route plus update, RÚIAN data
 * and reset actions, placed beside the body, with a status bar under both. Once the form is shown,
 * it loads the last sync time and renders. It then either synchronizes or queues discovery, checks
 * for a signed update, offers RÚIAN installation and runs the monthly task, skipping the later
 * steps once the form is closing. Sync, update, reset and monthly work block each other through
 * shared flags (syncing, checkingUpdate, installingUpdate, resettingLab, monthlyCancel,
 * closeAfterSync). Page changes go through Go and Run, which do nothing while a sync or generation
 * is pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeldeVex.Evidence.Dashboard {
sealed partial class MainForm : Form
{
    /// <summary>
    /// Ticked rows in a "Výběr" column take priority. If at least one is ticked, exactly one must
    /// be, and otherwise the grid's highlighted selection must hold exactly one row. So two ticked
    /// rows throw even when one row is highlighted. Values are converted with the invariant
    /// culture, and null becomes "".
    /// </summary>
    static string Cell(DataGridView g,int i){ if(g.Columns.Contains("Výběr")){var selected=AssetSelection.Rows(g);if(selected.Length!=0){if(selected.Length!=1)throw new InvalidOperationException("Vyber jeden řádek.");return Convert.ToString(selected[0].Cells[i].Value,Inv)??"";}} if(g.SelectedRows.Count!=1)throw new InvalidOperationException("Vyber jeden řádek.");return Convert.ToString(g.SelectedRows[0].Cells[i].Value,Inv)??"";}
    /// <summary>
    /// The top controls are added in reverse after the content. WinForms docks the last-added
    /// control first, so top[0] ends up uppermost and the content fills what remains. Auto-sized
    /// toolbars shrink to their content height. Only direct ResponsiveHome children are asked to
    /// reflow.
    /// </summary>
    static Panel Section(Control content,params Control[] top){var p=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,0,0,4)};p.Controls.Add(content);for(int i=top.Length-1;i>=0;i--){top[i].Dock=DockStyle.Top;if(top[i] is FlowLayoutPanel f)f.AutoSizeMode=AutoSizeMode.GrowAndShrink;p.Controls.Add(top[i]);}var wrap=new LabelWrapper{panel=p,top=top};p.Resize+=wrap.OnResize;p.VisibleChanged+=wrap.OnVisibleChanged;p.ClientSizeChanged += (_,_) =>
    {
        foreach (var control in p.Controls.OfType<ResponsiveHome>())
            control.RequestReflow();
    };
    p.DpiChangedAfterParent += (_,_) =>
    {
        foreach (var control in p.Controls.OfType<ResponsiveHome>())
            control.RequestReflow();
    };
	 // The handlers above fire only on later size or DPI changes, so the first reflow is requested
	 // here while the panel is built.
	 foreach (var control in p.Controls.OfType<ResponsiveHome>())
	     control.RequestReflow();
	 return p;
    }
    /// <summary>
    /// Maps alert codes to Czech labels; any code without a label is returned unchanged, so it
    /// still shows up, just untranslated.
    /// </summary>
    internal static string AlertName(string c)=>c switch{"BTK_VALID_PLAN"=>"BTK platná","BTK_UNKNOWN"=>"BTK – neznámý termín","BTK_WARNING"=>"BTK do 30 dní","BTK_DUE_TODAY"=>"BTK dnes","BTK_OVERDUE"=>"BTK po termínu","BTK_RESULT_UNKNOWN"=>"BTK – neznámý výsledek","BTK_FAILURE_UNRESOLVED"=>"Nevyhovující BTK nevyřešena","SERVICE_FAULT_UNRESOLVED"=>"Neodstraněná závada","HYGIENE_PENDING_DISINFECTION"=>"Čeká na dezinfekci","HYGIENE_UNKNOWN"=>"Hygiena – neznámý stav","BTK_CONFLICT"=>"BTK – rozpor termínu","BTK_RESULT_FAIL"=>"BTK – nevyhovující výsledek","BTK_RESULT_CONFLICT"=>"BTK – rozpor výsledků","SERVICE_CONFLICT"=>"Servis – rozpor výsledků","HYGIENE_CONFLICT"=>"Hygiena – rozpor","BTK_RETIRED"=>"BTK – nepodléhá BTK",_=>c};
    internal MainForm(Workspace w,EasyState? state=null,bool autoSync=true){
        work=w;syncState=state;this.autoSync=autoSync;
        // With autoSync off, OnShown never synchronizes, so the status says from the start that
        // SYNC must be run by hand.
        if(!autoSync) syncStatus="OFFLINE – první spuštění, SYNC ručně";
        Text="LUMEN EVIDENCE "+Updates.NativeUpdater.Current;Font=new Font("Segoe UI",10);
        AutoScaleDimensions=new SizeF(96F,96F);AutoScaleMode=AutoScaleMode.Dpi;MinimumSize=new Size(760,500);Size=new Size(1180,760);StartPosition=FormStartPosition.CenterScreen;BackColor=Pale;Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        var shell=new Panel{Dock=DockStyle.Fill};var side=new Panel{Dock=DockStyle.Left,Width=214,AutoScroll=true,BackColor=Navy,Padding=new Padding(12)};var menu=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=0,Margin=Padding.Empty,BackColor=Navy};
        menu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        void Add(Control c){menu.Controls.Add(c);}
        // load logo from embedded resource (no runtime file dependency)
        var logoAsm = System.Reflection.Assembly.GetExecutingAssembly();
        // Image.FromStream needs its stream open for the image's whole life. The bitmap is copied
        // into a new Bitmap so the stream and the source image can both be disposed here.
        using (var logoStream = logoAsm.GetManifestResourceStream("Evidence.Brand.png")!)
        using (var logoSrc = Image.FromStream(logoStream))
        {
            Add(new PictureBox { Image = new Bitmap(logoSrc), SizeMode = PictureBoxSizeMode.Zoom, Height = 82, MinimumSize = new Size(0, 82), Margin = new Padding(0, 0, 0, 10) });
        }
        Add(new Label{Text="EVIDENCE",ForeColor=Color.White,Font=new Font("Segoe UI",15,FontStyle.Bold),AutoSize=true,TextAlign=ContentAlignment.MiddleCenter,Margin=new Padding(0,0,0,16)});
        // The lambda captures the per-iteration route, so each button opens its own page. nav maps
        // route to button so updates can disable every route, and a duplicate route would make Add
        // throw.
        foreach(string route in Routes){var btn=ButtonOf(route,()=>Go(route));btn.AutoSize=true;btn.AutoSizeMode=AutoSizeMode.GrowAndShrink;btn.MinimumSize=new Size(0,46);btn.Margin=new Padding(0,0,0,8);btn.Padding=new Padding(12,6,8,6);UiDesign.Nav(btn,route);btn.BackColor=Navy;nav.Add(route,btn);Add(btn);}
        updateButton=ButtonOf("AKTUALIZACE",async()=>await CheckUpdateAsync(true));UiDesign.Nav(updateButton,"AKTUALIZACE");Add(updateButton);
        var mapButton=ButtonOf("RÚIAN – DATA",()=>ShowRuianMaintenance());UiDesign.Nav(mapButton,"RÚIAN – DATA");Add(mapButton);
        var resetButton=ButtonOf("RESET",ResetLocalLab);UiDesign.Nav(resetButton,"RESET");resetButton.BackColor=Color.FromArgb(110,117,125);Add(resetButton);
        Add(new Label{Text="LUMEN LABS\nWIN "+Updates.NativeUpdater.Current,ForeColor=Color.FromArgb(176,200,211),AutoSize=true,TextAlign=ContentAlignment.MiddleCenter,Margin=new Padding(0,12,0,0)});
        side.Controls.Add(menu);
        // body is added before side, so side docks first and takes the left edge. The tooltip
        // mirrors the status text so long sync summaries stay readable.
        shell.Controls.Add(body);shell.Controls.Add(side);InitSyncOverlay(shell,side);Controls.Add(shell);Controls.Add(status);InitDiscovery();InitMonthly();Disposed+=(_,_)=>statusTips.Dispose();status.TextChanged+=(_,_)=>statusTips.SetToolTip(status,status.Text);
    }
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (syncState is not null)
        {
            // A failed read of the stored sync time is not fatal; the warning is appended to the
            // text built by SyncTimeText.
            try { lastSync = syncState.LastSuccessfulSync(); }
            catch (Exception) { syncTimeWarning = " | čas nelze načíst"; }
        }
        Render();
        RequestPageLayout();
        if (autoSync && syncState is not null) await SynchronizeAsync();
        else QueueDiscovery(false);
        // When a close was requested after sync, the update check is skipped because the form is
        // about to go away.
        if(!IsDisposed&&!Disposing&&!closeAfterSync)await CheckUpdateAsync(false);
        if(!IsDisposed&&!Disposing)
        {
            OfferRuianInstallation();
            if(!IsDisposed&&!Disposing)await RunMonthly(false);
        }
    }
    internal Updates.StagedUpdate? PendingUpdate{get;private set;}
    async System.Threading.Tasks.Task CheckUpdateAsync(bool manual)
    {
        // Any running check, install, reset or dispose makes a second call a no-op, so a double
        // click cannot start two checks.
        if(checkingUpdate||installingUpdate||resettingLab||IsDisposed||Disposing)return;
        if(monthlyCancel is not null)
        {
            if(manual)MessageBox.Show(this,"Nejdříve přeruš nebo dokonči aktualizaci RÚIAN.");
            return;
        }
        if(syncing){if(manual)MessageBox.Show(this,"Nejdříve dokonči synchronizaci.");return;}
        checkingUpdate=true;updateButton.Enabled=false;updateButton.Text="KONTROLA VERZE…";
        try
        {
            Updates.ReleaseManifest? m;
            using(var check=new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                // updateCancel holds the token source while the check runs. A cancelled or closed
                // form returns silently, before updateCancel is cleared here; the finally clears
                // it in every case.
                updateCancel=check;m=await Updates.NativeUpdater.Check(check.Token);
                if(IsDisposed || Disposing || check.IsCancellationRequested)return;updateCancel=null;
            }
            if(m is null)
            {
                updateButton.Text="AKTUALIZACE – OK";if(manual)MessageBox.Show(this,"Novější podepsaná verze není k dispozici.","EVIDENCE – aktualizace");return;
            }
            updateButton.Text="NOVÁ VERZE "+m.Version;
            // syncing is checked again because a sync may have started during the await. Confirm
            // defaults to No.
            if(syncing||!Confirm("Je k dispozici ověřená verze "+m.Version+". Stáhnout a nainstalovat? Před ukončením se vytvoří záloha dat."))return;
            // The whole UI is frozen during the download so no data change happens between staging
            // and closing.
            installingUpdate=true;body.Enabled=false;foreach(var b in nav.Values)b.Enabled=false;updateButton.Text="STAHOVÁNÍ…";
            Updates.StagedUpdate st;
            using(var download=new CancellationTokenSource(TimeSpan.FromMinutes(60)))
            {
                updateCancel=download;st=await Updates.NativeUpdater.Download(m,download.Token);
                if(IsDisposed||Disposing||download.IsCancellationRequested)return; // nesmí instalovat po manuálním zavření
                PendingUpdate=st; // Program.cs spustí instalaci a vytvoří backup až po řádném ukončení Main okna
                Close();
                // If Close was cancelled and the form is still alive, the staged update is dropped
                // so nothing installs later.
                if(!IsDisposed){PendingUpdate=null;updateButton.Text="AKTUALIZACE – STOP";}
                return;
            }
        }
        catch(Exception ex)
        {
            // Update je volitelný – síť/download nesmí ohrozit běžný provoz
            if(!IsDisposed && !Disposing)
            {
                updateButton.Text="AKTUALIZACE – NEDOSTUPNÁ";
                // Automatic checks fail quietly with only the button text. A message box appears
                // for manual checks or once a download has started.
                if(manual || installingUpdate)
                    MessageBox.Show(this,
                        "Aktualizace nebyla spuštěna. Lokální data zůstávají zachována." +
                        "\n" + ex.Message,
                        "EVIDENCE – aktualizace",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
            }
        }
        finally
        {
            updateCancel=null;
            // Both flags are reset together so any exit path, including the early returns, lets
            // the next check run.
            checkingUpdate=installingUpdate=false;
            if(!IsDisposed && !Disposing)
            {
                updateButton.Enabled=true;
                // Nesmí přebít stav sync overlay během SYNC
                if(!syncing)
                {
                    body.Enabled=true;
                    foreach(var b in nav.Values)
                        b.Enabled=true;
                }
            }
        }
    }
    /// <summary>
    /// Shows local time as day.month.year with the invariant culture, or "dosud neproběhla" when no
    /// sync has been recorded.
    /// </summary>
    string SyncTimeText()=>"Poslední úspěšná synchronizace evidence: "+(lastSync?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss",Inv)??"dosud neproběhla")+syncTimeWarning;
    async Task SynchronizeAsync()
    {
        // The finally always clears syncCancel and ends the sync UI. Unless the form is disposing,
        // it then closes the form later via BeginInvoke if closeAfterSync was set, or else queues
        // discovery.
        if(syncState is null||syncing||closeAfterSync||installingUpdate||resettingLab)return;
        // Mobile registrations are cleared so stale ones are not used while a new list is fetched.
        syncing=true;mobileRegistrations=null;syncStatus="SYNC – připojování";
        using var cancellation=new CancellationTokenSource();syncCancel=cancellation;
        try
        {
            // Order matters: discovery is invalidated first, then the generation runs with a
            // publish callback, and only then are mobile registrations refreshed with the same
            // client and token.
            BeginSyncUi("SYNCHRONIZACE");InvalidateDiscovery("Čeká na dokončení synchronizace");using var client=new PostmanClient(EasyKeys.ReadWin());var r=await syncState.RunGeneration(work,client,async publish=>await GenerationRunner.Publish(work,publish),cancellation.Token);var mobileReady=await RefreshMobileRegistrationsAsync(client,cancellation.Token);
            // "SYNC OK" needs mobile registrations, no task, result or user errors, zero pending
            // results and zero photo conflicts. For example, Results.Pending=3 yields "SYNC
            // EVIDENCE OK" while the counts still follow.
            syncStatus=(mobileReady&&r.Tasks.Error is null&&r.Results.Error is null&&r.Results.Pending==0&&r.Users.Error is null&&r.Users.Conflicts==0?"SYNC OK":"SYNC EVIDENCE OK")+$" | ACK {r.Acknowledged} | nové ZIP {r.Imported} | publikovaná revize {r.Published} | ÚKOLY ACK-S {r.Tasks.Stored}/{r.Tasks.Total}"+(r.Tasks.Error is null?"":" | ÚKOLY NEPOTVRZENY: "+r.Tasks.Error);
            syncStatus += $" | ACK-A {r.Results.Delivered} | VÝSLEDKY ACK-W {r.Results.Acknowledged} | ČEKÁ {r.Results.Pending} | HISTORIE REV {r.Results.HistoryRevision}"+(r.Results.Error is null?"":" | VÝSLEDKY/HISTORIE NEPOTVRZENY: "+r.Results.Error);
            syncStatus += $" | PROFILY {r.Users.Profiles} | FOTO {r.Users.Photos} | FOTO KONFLIKTY {r.Users.Conflicts}"+(r.Users.Error is null?"":" | UŽIVATELÉ NEPOTVRZENI: "+r.Users.Error);
            syncStatus += (mobileReady?" | REGISTRACE OK":" | REGISTRACE NEPOTVRZENY") + " | DB " + syncState.GenerationId(work);
            // The sync time is kept in memory even if storing it fails; the failure only shows as
            // a warning suffix.
            lastSync=DateTimeOffset.UtcNow;
            try{syncState.RecordSuccessfulSync(lastSync.Value);syncTimeWarning="";}
            catch(Exception){syncTimeWarning=" | čas se nepodařilo uložit";}
        }catch(OperationCanceledException){syncStatus="SYNC přerušen / nedostupný – lokální data zachována";}
        catch(HttpRequestException){syncStatus="SYNC nedostupný / HTTPS chyba – lokální režim";}
        catch(Exception exception){
            // The message is shown only when it is an uppercase code of 1–100 characters from A–Z,
            // 0–9 and _. "DATABASE_MISMATCH" appears as is, while free text is replaced by the
            // exception type name.
            var safeProtocol=System.Text.RegularExpressions.Regex.IsMatch(exception.Message,"\\A[A-Z0-9_]{1,100}\\z")?exception.Message:exception.GetType().Name;
            syncStatus="SYNC STOP – "+safeProtocol+" – lokální režim";
            // Only these keys from exception.Data are appended, and only when present, converted
            // with the invariant culture.
            foreach(string key in new[]{"operation","http_status","server_error","database_id","server_database_id","activation_sequence","server_activation_sequence","transport_revision","packet_sha256","utc"})
            {var data=exception.Data[key];if(data is not null)syncStatus+=" | "+key+"="+Convert.ToString(data,Inv);}
        }
        finally{syncCancel=null;FinishSyncUi();if(!IsDisposed && !Disposing){if(closeAfterSync){BeginInvoke(new Action(()=>{closeAfterSync=false;Close();}));}else QueueDiscovery(true);}}
    }
    void QueueTaskSync()
    {
        // Without sync configuration, the task change is only reported as unconfirmed in the
        // status.
        if(syncState is null)
        { syncStatus = "ÚKOLY NEPOTVRZENY – SYNC není nastaven"; return; }
        // BeginInvoke defers the sync until the current UI event has finished; the dispose check
        // runs again at that later time.
        BeginInvoke(new Action(async () =>
        {
            if(!IsDisposed && !Disposing)
                await SynchronizeAsync();
        }));
    }
    protected override void OnResizeEnd(EventArgs e)
    {
    base.OnResizeEnd(e);
    RequestPageLayout();
    }
    protected override void OnSizeChanged(EventArgs e)
    {
    base.OnSizeChanged(e);
    RequestPageLayout();
    }
    void RequestPageLayout()
    {
    // Reflow is suppressed during sync, when the body is disabled and replaced by the overlay.
    if(body is null||IsDisposed||Disposing||syncing)return;
    foreach(var control in body.Controls.OfType<ResponsiveHome>())control.RequestReflow();
    }
    /// <summary>
    /// refresh=false keeps the current message instead of showing "Přehled obnoven".
    /// </summary>
    void Go(string route){if(syncing)return;page=route;Run(()=>{},false);}
    /// <summary>
    /// work.Check runs before every action. If a generation is pending after a failure, the UI is
    /// locked and the form closes. If re-rendering fails, the body is replaced by a single FAIL
    /// STOP label.
    /// </summary>
    void Run(Action action,bool refresh=true){if(syncing||(syncState?.GenerationPending??false))return;try{work.Check();action();message=refresh?"Přehled obnoven":message;Render();}catch(Exception ex){message="FAIL / ověř stav: "+ex.Message;MessageBox.Show(this,ex.Message,"EVIDENCE – kontrola",MessageBoxButtons.OK,MessageBoxIcon.Warning);if(syncState?.GenerationPending??false){body.Enabled=false;syncSide!.Enabled=false;BeginInvoke(Close);return;}try{Render();}catch(Exception inner){body.Controls.Clear();body.Controls.Add(Info("FAIL STOP: "+inner.Message));status.Text=message;}}}
    bool Confirm(string t)=>MessageBox.Show(this,t,"EVIDENCE – potvrzení",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
    /// <summary>
    /// The height grows 60 per field from 180 up to 740; three fields give 360. values must have at
    /// least as many entries as names.
    /// </summary>
    string[]?Ask(string title,string[]names,string[]values){using var f=new Form{Text=title+" | EVIDENCE",Font=Font,StartPosition=FormStartPosition.CenterParent,Size=new Size(660,Math.Min(740,180+names.Length*60)),MinimumSize=new Size(420,350),AutoScaleMode=AutoScaleMode.Dpi,MinimizeBox=false,MaximizeBox=false};var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12)};
        var edits=new List<TextBox>();for(int i=0;i<names.Length;i++){p.Controls.Add(Info(names[i]));var edit=new TextBox{Width=540,Text=values[i]};edits.Add(edit);p.Controls.Add(edit);}
        // bar is added after the fill panel so it docks at the bottom first and the fields scroll
        // above it.
        var ok=ButtonOf("POTVRDIT",()=>{f.DialogResult=DialogResult.OK;f.Close();});var no=ButtonOf("ZRUŠIT",()=>{f.DialogResult=DialogResult.Cancel;f.Close();});var bar=Bar();bar.Dock=DockStyle.Bottom;bar.Controls.Add(ok);bar.Controls.Add(no);f.Controls.Add(p);f.Controls.Add(bar);p.ClientSizeChanged+=(_,_)=>LayoutAskEditors(p,edits);
        // Returns the edited texts in the same order as names, or null on cancel or close.
        LayoutAskEditors(p,edits);f.AcceptButton=ok;f.CancelButton=no;return UiDesign.ShowDialog(f,this)==DialogResult.OK?edits.Select(x=>x.Text).ToArray():null;}
    /// <summary>
    /// Only a single, existing file can be chosen; the dialog starts in the workspace inbox unless
    /// a directory is given.
    /// </summary>
    string? Pick(string filter,string? directory=null){using var d=new OpenFileDialog{Filter=filter,CheckFileExists=true,Multiselect=false,InitialDirectory=directory ?? Workspace.Inbox};return d.ShowDialog(this)==DialogResult.OK?d.FileName:null;}
    /// <summary>
    /// Opens a read snapshot only to read the schema version, and disposes it straight away.
    /// </summary>
    int CurrentSchema(){using var d=Database.Database.OpenReadSnapshot(work.PathDb);return d.Version();}
}
}
