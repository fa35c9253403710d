/*
 * Builds the dashboard views for task results and for users. A result panel sets each planned item
 * beside what the device reported and adds a filterable grid, summary tiles and a notes tab. The
 * task dialog shows every received result and can also take a supervisor's evaluation. Before that
 * evaluation is saved, the dialog checks again that the result it showed is still the one to
 * evaluate. The history and audit panels and the users page keep their state in view objects
 * (UserHistoryView, UsersPageView), and those objects handle all the events wired up here.
 */
using System.IO.Compression; using System.Diagnostics; using System.Drawing.Drawing2D; using System.Runtime.InteropServices; using System.Security.Cryptography.X509Certificates; using System.Text.Json; using System.Text.Json.Nodes; using SeldeVex.Evidence.Database; using SeldeVex.Evidence.Contracts;using SeldeVex.Evidence.Users; 
using SeldeVex.Evidence.Inventory;
namespace SeldeVex.Evidence.Dashboard;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Plan items are keyed by (GTIN, serial), so ToDictionary throws if a plan has the same pair
    /// twice. A result item is linked when it has a record_id. Each planned pair that no linked
    /// item covers gets a row with empty result columns. For example, with 3 planned items and 2
    /// linked matches, one row is added here and its text depends on whether the result is VALID.
    /// </summary>
    private Control ResultPanel(Database.Database db,TaskPublication p,StoredResult r){var c=r.Data;var catalog=p.Items.ToDictionary(i=>(i.Gtin,i.Serial));var linked=c.items.Where(i=>i.record_id!=null).Select(i=>(i.gtin,i.serial_number)).ToHashSet();var t=TaskCounts(p.Items,c.items);bool v=r.Validation=="VALID";var rows=new List<object[]>();foreach(var i in p.Items.Where(i=>!linked.Contains((i.Gtin,i.Serial)))) rows.Add(new object[]{i.Gtin,i.Serial,i.Product,v?"Nenalezeno / neprovedeno":"Neověřeno – chybí vazba",null,null,null,i.LocationLabel,null,null});
            // Status order: no record_id gives "Mimo registr", a record outside the plan gives
            // "Mimo plán", and otherwise VALID decides. The GPS column joins the non-null
            // location_status, latitude and longitude, skipping event_note. When the item is not
            // in the plan, the product falls back to the highest model name for that GTIN.
            // Inventory tasks leave the outcome column empty.
            foreach(var i in c.items){var x=catalog.GetValueOrDefault((i.gtin,i.serial_number));var ev=i.record_id==null?null:db.Query("SELECT event_note,location_status,latitude,longitude FROM evidence_records WHERE record_id="+TaskPlanActions.L(i.record_id)).SingleOrDefault();var stat=i.record_id==null?"Mimo registr":x==null?"Mimo plán":v?"Evidováno":"Hlášeno – neověřeno";var gps=ev==null?null:string.Join(" / ",ev.Skip(1).Where(x=>x!=null));rows.Add(new object[]{i.gtin,i.serial_number,x?.Product??db.Scalar("SELECT max(model) FROM products WHERE gtin="+TaskPlanActions.L(i.gtin)),stat,p.Kind=="INVENTURA"?null:Outcome(ev?[0]),LocalTime(i.scanned_at_ms),gps,x?.LocationLabel,i.observation_note,i.record_id});}
            var grid=Grid(["GTIN","Výrobní číslo","Produkt","Stav","Výsledek úkonu","Čas skenu","GPS / stav","Plánovaná lokalita","Poznámka","ID záznamu"],rows);
            // The filter offers "all" plus each distinct status from column 3. The current cell is
            // cleared first because a DataGridView throws when asked to hide the row that holds
            // it.
            var filter=PlanFilter(new[]{"Všechny položky"}.Concat(rows.Select(x=>(string)x[3]).Distinct()));filter.SelectedIndexChanged+=(_,_)=>{grid.CurrentCell=null;grid.ClearSelection();foreach(DataGridViewRow gr in grid.Rows)gr.Visible=filter.SelectedIndex==0||Equals(gr.Cells[3].Value,filter.SelectedItem);};var bar=Bar();bar.Controls.AddRange(new Control[]{FilterLabel("Stav položky"),filter});var duration=TimeSpan.FromMilliseconds(c.finished_at_ms-c.started_at_ms);
            // Share of planned items that were matched. For example, 2 matched of 3 planned shows
            // "66.7 %". An empty plan shows a dash rather than dividing by zero.
            string matchText=p.Items.Length==0?"—":(100.0*t.Matched/p.Items.Length).ToString("0.#")+" %";
            // The tile labels and colours change with validity, so an unvalidated result is shown
            // as reported rather than done.
            var summary=new UiSummary(("Plánováno",p.Items.Length,Petrol,""),(v?"Hotovo / nalezeno":"Hlášeno",t.Matched,v?UiDesign.Green:UiDesign.Amber,""),(v?"Chybí / neprovedeno":"Chybí vazba",t.Missing,UiDesign.Red,""),("Mimo plán",t.Extra,UiDesign.Amber,""),("Mimo registr",t.Pending,UiDesign.Amber,""));
            var tabs=new UiTabs{Dock=DockStyle.Fill};var itemsTab=new TabPage("POLOŽKY");itemsTab.Controls.Add(Section(grid,bar));tabs.TabPages.Add(itemsTab);
            // Rows hold the worker label, the worker note (50 %), the evaluation label and the
            // supervisor note (50 %).
            var decision=new TabPage("POZNÁMKY / VYHODNOCENÍ");var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(8)};layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            layout.Controls.Add(Info("Poznámka pracovníka"),0,0);var workerNote=TaskNote(c.note,65);workerNote.Dock=DockStyle.Fill;layout.Controls.Add(workerNote,0,1);layout.Controls.Add(Info("Vyhodnocení: "+(r.Evaluated.HasValue?LocalTime(r.Evaluated):"Dosud nevyhodnoceno")),0,2);var supervisorNote=TaskNote(r.EvaluationNote??"",65);supervisorNote.Dock=DockStyle.Fill;layout.Controls.Add(supervisorNote,0,3);decision.Controls.Add(layout);tabs.TabPages.Add(decision);
            return Section(tabs,Info($"Výsledek: {c.result_id} | {c.status} | {r.Validation} {r.Reason}\n"+$"Zařízení: {r.Address.device} | Revize zahájení: {c.plan_revision} | {(v?"Shoda":"Hlášená shoda (neověřeno)")}: {matchText}\n"+$"Začátek: {LocalTime(c.started_at_ms)} | Konec: {LocalTime(c.finished_at_ms)} | Trvání: {duration:c}\n"+(p.Header.Status=="CANCELLED"?"POZOR: plán byl zrušen. ":"")+(v?"VALID znamená ověřené vazby, nikoli automaticky provedenou BTK či servis.":"Výsledek není validován; nehodnotit jako skutečnost.")),summary);}
    /// <summary>
    /// Shows a task's results. When evaluate is true, it also collects a mandatory note and records
    /// the evaluation. Evaluation is refused while a synchronization is running.
    /// </summary>
    private void ShowTaskResult(string id,bool evaluate)
    {if(evaluate&&syncing)throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
        Form f=TaskDialog(evaluate?"VYHODNOTIT ÚKOL":"VÝSLEDEK ÚKOLU");try{
        var note=new TextBox{Multiline=true,Height=75,MaxLength=4000,Dock=DockStyle.Top,PlaceholderText="Poznámka nadřízeného k vyhodnocení (povinná)"};string[] closureBlocks=[];
        bool canEvaluate;string expectedResult=null;
        // Everything shown is read from one read snapshot. Single throws if the plan id is not
        // found.
        using(var db=Database.Database.OpenReadSnapshot(work.PathDb)){var p=TaskPlanActions.Read(db).Single(x=>x.Header.Id==id);var results=TaskResults.Read(db,id);
            // When evaluation is allowed, exactly one result is expected, and Single throws
            // otherwise. Its result_id is kept so the save step can detect a different result.
            // Closure-guard reasons, if any, block the evaluation.
            canEvaluate=TaskPlanActions.CanEvaluate(db,id);if(canEvaluate){expectedResult=results.Single().Data.result_id;closureBlocks=ServiceClosureGuard.Reasons(db,p,results.Single(),Workspace.Now());}
            // No result gives an explanatory message rather than an empty grid. Otherwise each
            // result gets its own tab with its validation state in the title.
            Control content;if(results.Length==0)content=Info("Výsledek zatím nebyl přijat. Nejde o nulový výsledek.");else{var resultTabs=new UiTabs{Dock=DockStyle.Fill};for(int j=0;j<results.Length;j++){var resultTab=new TabPage($"VÝSLEDEK {j+1} – {results[j].Validation}");resultTab.Controls.Add(ResultPanel(db,p,results[j]));resultTabs.TabPages.Add(resultTab);}content=resultTabs;}
            var body=Section(content,Heading(p.Header.Title),Info($"{p.Kind} | Pracovník: {p.Header.OperatorId} – {WorkerName(db,p.Header.OperatorId)} | {TaskResults.Status(db,p.Header)} | Termín: {p.Header.Date}\nID plánu: {id}"),Info(results.Length>1?"KONFLIKT VÝSLEDKŮ – nelze vyhodnotit.":"Přehled přijatých výsledků"));f.Controls.Add(body);
            // Submitting needs a non-blank note and a Yes confirmation, with No as the default
            // button. Only then does the dialog close with OK. The submit button and the note are
            // enabled only when evaluation is allowed and nothing blocks closure.
            if(evaluate){var actions=new Panel{Dock=DockStyle.Bottom,Height=135,Padding=new Padding(8)};var submit=ButtonOf("POTVRDIT VYHODNOCENÍ",()=>{if(string.IsNullOrWhiteSpace(note.Text)){MessageBox.Show(f,"Uveď poznámku k vyhodnocení.");return;}if(MessageBox.Show(f,"Potvrdit vyhodnocení? Skutečná evidence nebude změněna.","EVIDENCE – potvrzení",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)f.DialogResult=DialogResult.OK;});submit.Dock=DockStyle.Bottom;submit.Enabled=canEvaluate&&closureBlocks.Length==0;note.Enabled=submit.Enabled;
                // When closure is blocked, an extra button lists every reason in a read-only
                // window, and the panel grows to fit it.
                if(closureBlocks.Length!=0){var reasons=ButtonOf("SP STOP – DŮVODY BLOKACE",()=>{using var d=new Form{Text="Servis nelze uzavřít",Size=new Size(850,500),StartPosition=FormStartPosition.CenterParent};d.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Text=string.Join(Environment.NewLine,closureBlocks)});UiDesign.ShowDialog(d,f);});reasons.Dock=DockStyle.Bottom;actions.Controls.Add(reasons);actions.Height=180;}
                actions.Controls.Add(note);actions.Controls.Add(submit);f.Controls.Add(actions);actions.BringToFront();}}
            // Nothing is saved unless the dialog closed with OK in evaluation mode and evaluation
            // was allowed when it opened.
            if(UiDesign.ShowDialog(f,this)!=DialogResult.OK||!evaluate||!canEvaluate)return;
            if(syncing)throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
            // A new snapshot must still allow evaluation and hold the same result_id. Otherwise
            // the user has to reopen the dialog rather than evaluate a result they never saw.
            using(var check=Database.Database.OpenReadSnapshot(work.PathDb)){if(!TaskPlanActions.CanEvaluate(check,id)||TaskResults.Read(check,id).Single().Data.result_id!=expectedResult)throw new InvalidOperationException("Výsledek se změnil. Znovu otevři vyhodnocení.");}
            TaskResults.Evaluate(work,id,note.Text);
        }finally{f?.Dispose();}
    }
    /// <summary>
    /// Builds an activity-history or audit panel. It returns the panel together with
    /// UserHistoryView.LoadIds, which the caller uses to feed it the worker ids. Audit mode uses
    /// four columns and no event-code filter.
    /// </summary>
    private (Control,Action<string?>) HistoryForUser(bool audit)
    {
        string[] columns=audit?["Čas UTC","Typ změny","Změna","Původ"]:["Čas UTC","Kategorie","Událost","GTIN","SN","Původ","Poznámka"];
        var v=new UserHistoryView{owner=this,audit=audit,all=[],filtered=[],origins=[]};
        // Header-click sorting is turned off on every column.
        var grid=v.grid=Grid(columns,[]);foreach(DataGridViewColumn col in grid.Columns)col.SortMode=DataGridViewColumnSortMode.NotSortable;
        v.id=new(){Width=215,DropDownStyle=ComboBoxStyle.DropDownList};v.origin=new(){Width=190,DropDownStyle=ComboBoxStyle.DropDownList};
        // Both date bounds start unchecked, so no date range applies until one is ticked.
        v.from=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",ShowCheckBox=true,Checked=false,Width=135};v.to=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",ShowCheckBox=true,Checked=false,Width=135};
        v.search=new(){Width=210,PlaceholderText=audit?"Hledat v auditu…":"GTIN, SN, poznámka…"};
        v.code=new(){Width=225,DropDownStyle=ComboBoxStyle.DropDownList};
        // Index 0 means every event, and each DataContract.Events entry follows as "key –
        // description".
        v.code.Items.Add("Všechny události");foreach(var e in DataContract.Events)v.code.Items.Add(e.Key+" – "+e.Value);v.code.SelectedIndex=0;
        v.status=Info("Vyber pracovníka v Přehledu.");v.countLine=Info("");
        // The event-code filter is placed in the bar only for activity history, not for the audit.
        var controls=Bar();controls.Controls.Add(Info("NUMER ID"));controls.Controls.Add(v.id);controls.Controls.Add(Info("OD (UTC)"));controls.Controls.Add(v.from);controls.Controls.Add(Info("DO (UTC)"));controls.Controls.Add(v.to);if(!audit)controls.Controls.Add(v.code);controls.Controls.Add(v.origin);controls.Controls.Add(v.search);
        var actions=Bar();
        v.host=new Panel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink};
        v.prev=ButtonOf("PŘEDCHOZÍ",v.PreviousPage);v.next=ButtonOf("DALŠÍ",v.NextPage);v.export=ButtonOf("EXPORT CSV",v.Export);
        actions.Controls.Add(ButtonOf("OBNOVIT",v.Reload));actions.Controls.Add(v.prev);actions.Controls.Add(v.next);actions.Controls.Add(v.export);
        grid.CellDoubleClick+=v.RowDoubleClicked;v.id.SelectedIndexChanged+=v.IdChanged;
        v.from.ValueChanged+=v.FromChanged;v.to.ValueChanged+=v.ToChanged;v.code.SelectedIndexChanged+=v.CodeChanged;v.origin.SelectedIndexChanged+=v.OriginChanged;v.search.TextChanged+=v.SearchChanged;
        var section=v.section=Section(grid,controls,actions,v.status,v.countLine,v.host);
        section.ClientSizeChanged+=v.SectionResized;
        // The panel starts empty with a prompt until LoadIds supplies ids.
        v.Clear("Vyber pracovníka v Přehledu.");
        return (section,v.LoadIds);
    }
    /// <summary>
    /// Builds the users page. Profiles are read once into UsersPageView, which then drives the
    /// grid, detail card, history and audit tabs, and action buttons through the handlers wired
    /// below.
    /// </summary>
    private Control UsersPage()
    {
        var m=new UsersPageView{owner=this,profiles=UserRegistry.ReadProfiles(work.PathDb)};var profiles=m.profiles;
        var grid=m.grid=Grid(["NUMER ID","Jméno","Příjmení","Stav","Mobilní registrace","E-mail","Telefon"],[]);grid.MultiSelect=false;
        // The search text and activity filter start from the userQuery and userActivity fields.
        // userActivity must be a valid index 0–2 of the three options.
        var search=m.search=new TextBox{Width=235,PlaceholderText="Hledat ID, jméno, kontakt…",Text=userQuery};
        var activity=m.activity=new ComboBox{Width=135,DropDownStyle=ComboBoxStyle.DropDownList};activity.Items.AddRange(["Všichni","Aktivní","Neaktivní"]);activity.SelectedIndex=userActivity;
        var bar=Bar();bar.Controls.Add(search);bar.Controls.Add(activity);
        var detail=m.detail=new UserProfileCard();
        var tabs=m.tabs=new UiTabs{Dock=DockStyle.Fill};
        var list=new TabPage("Přehled");list.Controls.Add(grid);tabs.TabPages.Add(list);
        var profileTab=m.profileTab=new TabPage("Detail profilu");profileTab.Controls.Add(detail);tabs.TabPages.Add(profileTab);
        // Two independent history panels are built, one for activity and one for audit. Each
        // pair's control goes into its tab, and its loader is kept in the view.
        var history=m.history=HistoryForUser(false);var audit=m.audit=HistoryForUser(true);
        var historyTab=m.historyTab=new TabPage("Historie činnosti");historyTab.Controls.Add(history.Item1);tabs.TabPages.Add(historyTab);
        var auditTab=m.auditTab=new TabPage("Administrativní audit");auditTab.Controls.Add(audit.Item1);tabs.TabPages.Add(auditTab);
        // Reopens on the profile detail tab when userDetailOpen is set.
        if(userDetailOpen)tabs.SelectedTab=profileTab;
        detail.SetRequested+=m.OnSetPhoto;detail.PermissionsRequested+=m.OnEditPermissions;detail.RemoveRequested+=m.OnRemovePhoto;
        var actions=Bar();
        var newer=ButtonOf("NOVÝ UŽIVATEL",m.NewUser);
        var edit=m.edit=ButtonOf("UPRAVIT",m.EditSelected);
        var toggle=m.toggle=ButtonOf("AKTIVOVAT / DEAKTIVOVAT",m.ToggleSelected);
        var qr=m.qr=ButtonOf("GENEROVAT QR PRACOVNÍKA",m.IssueQr);
        var reset=m.reset=ButtonOf("RESET AKTIVACE",m.ResetActivation);
        actions.Controls.Add(newer);actions.Controls.Add(edit);actions.Controls.Add(toggle);actions.Controls.Add(qr);actions.Controls.Add(reset);
        // The activity history and the audit receive the selected profile when their tab is shown.
        tabs.SelectedIndexChanged+=m.TabChanged;grid.SelectionChanged+=m.SelectionChanged;grid.CellDoubleClick+=m.RowDoubleClicked;search.TextChanged+=m.SearchChanged;activity.SelectedIndexChanged+=m.ActivityChanged;
        // The totals come from the profiles read at build time. For example, 10 profiles with 7
        // active show 10, 7 and 3.
        var activeCount=profiles.Count(p=>p.Fields.Active);var counts=m.counts=new UiSummary(("Celkem",profiles.Length,Petrol,""),("Aktivní",activeCount,UiDesign.Green,""),("Neaktivní",profiles.Length-activeCount,UiDesign.Muted,""));
        var compact=m.compact=Info($"Celkem: {profiles.Length}   |   Aktivní: {activeCount}   |   Neaktivní: {profiles.Length-activeCount}");
        var section=m.section=Section(tabs,Heading("UŽIVATELÉ"),counts,compact,bar,actions,Info("Mobilní registrace: poslední stav potvrzený POSTMANEM. NEPOTVRZENO = stav dosud nebyl ověřen."));
        // Below the room the tiles need, the single-line totals replace them. The check runs again
        // after resize and DPI change.
        section.ClientSizeChanged+=m.SectionResized;
        section.DpiChangedAfterParent+=m.SectionDpiChanged;
        // The grid is filled before the tiles are fitted to the current size.
        m.FillGrid();m.FitCounts();
        return section;
    }
}
