using System.IO.Compression; using System.Diagnostics; using System.Drawing.Drawing2D; using System.Runtime.InteropServices; using System.Security.Cryptography.X509Certificates; using System.Text.Json; using System.Text.Json.Nodes; using SeldeVex.Evidence.Database; using SeldeVex.Evidence.Contracts;using SeldeVex.Evidence.Users; 
using SeldeVex.Evidence.Inventory;
namespace SeldeVex.Evidence.Dashboard;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds one result tab. Keys are (GTIN, serial), and ToDictionary throws if the plan lists
    /// the same pair twice. Plan items that no result item links to a record get rows first. Their
    /// status depends on whether the result was validated.
    /// </summary>
    private Control ResultPanel(Database.Database db,TaskPublication p,StoredResult r){var c=r.Data;var catalog=p.Items.ToDictionary(i=>(i.Gtin,i.Serial));var linked=c.items.Where(i=>i.record_id!=null).Select(i=>(i.gtin,i.serial_number)).ToHashSet();var t=TaskCounts(p.Items,c.items);bool v=r.Validation=="VALID";var rows=new List<object[]>();foreach(var i in p.Items.Where(i=>!linked.Contains((i.Gtin,i.Serial)))) rows.Add(new object[]{i.Gtin,i.Serial,i.Product,v?"Nenalezeno / neprovedeno":"Neověřeno – chybí vazba",null,null,null,i.LocationLabel,null,null});
            // Status order: an item without a record is "Mimo registr", then one missing from the
            // plan is "Mimo plán", and only then does validation decide. GPS joins location
            // status, latitude and longitude and skips nulls. Inventory plans show no outcome.
            foreach(var i in c.items){var x=catalog.GetValueOrDefault((i.gtin,i.serial_number));var ev=i.record_id==null?null:db.Query("SELECT event_note,location_status,latitude,longitude FROM evidence_records WHERE record_id="+TaskPlanActions.L(i.record_id)).SingleOrDefault();var stat=i.record_id==null?"Mimo registr":x==null?"Mimo plán":v?"Evidováno":"Hlášeno – neověřeno";var gps=ev==null?null:string.Join(" / ",ev.Skip(1).Where(x=>x!=null));rows.Add(new object[]{i.gtin,i.serial_number,x?.Product??db.Scalar("SELECT max(model) FROM products WHERE gtin="+TaskPlanActions.L(i.gtin)),stat,p.Kind=="INVENTURA"?null:Outcome(ev?[0]),LocalTime(i.scanned_at_ms),gps,x?.LocationLabel,i.observation_note,i.record_id});}
            var grid=Grid(["GTIN","Výrobní číslo","Produkt","Stav","Výsledek úkonu","Čas skenu","GPS / stav","Plánovaná lokalita","Poznámka","ID záznamu"],rows);
            // The current cell is cleared before rows are hidden so the row holding it can be made
            // invisible. The filter matches column 3 (Stav), and index 0 shows every row.
            var filter=PlanFilter(new[]{"Všechny položky"}.Concat(rows.Select(x=>(string)x[3]).Distinct()));filter.SelectedIndexChanged+=(_,_)=>{grid.CurrentCell=null;grid.ClearSelection();foreach(DataGridViewRow gr in grid.Rows)gr.Visible=filter.SelectedIndex==0||Equals(gr.Cells[3].Value,filter.SelectedItem);};var bar=Bar();bar.Controls.AddRange(new Control[]{FilterLabel("Stav položky"),filter});var duration=TimeSpan.FromMilliseconds(c.finished_at_ms-c.started_at_ms);
            // Share of planned items confirmed. For example, 7 of 8 gives "87.5 %" and 2 of 3
            // gives "66.7 %". An empty plan shows "—" instead of dividing by zero.
            string matchText=p.Items.Length==0?"—":(100.0*t.Confirmed/p.Items.Length).ToString("0.#")+" %";
            var summary=new UiSummary(("Plánováno",p.Items.Length,Petrol,""),(v?"Hotovo / nalezeno":"Hlášeno",t.Confirmed,v?UiDesign.Green:UiDesign.Amber,""),(v?"Chybí / neprovedeno":"Chybí vazba",t.Missing,UiDesign.Red,""),("Mimo plán",t.Outside,UiDesign.Amber,""),("Mimo registr",t.OutOfRegister,UiDesign.Amber,""));
            var tabs=new UiTabs{Dock=DockStyle.Fill};var itemsTab=new TabPage("POLOŽKY");itemsTab.Controls.Add(Section(grid,bar));tabs.TabPages.Add(itemsTab);
            var decision=new TabPage("POZNÁMKY / VYHODNOCENÍ");var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(8)};layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));layout.RowStyles.Add(new RowStyle(SizeType.Percent,50));
            layout.Controls.Add(Info("Poznámka pracovníka"),0,0);var workerNote=TaskNote(c.note,65);workerNote.Dock=DockStyle.Fill;layout.Controls.Add(workerNote,0,1);layout.Controls.Add(Info("Vyhodnocení: "+(r.Evaluated.HasValue?LocalTime(r.Evaluated):"Dosud nevyhodnoceno")),0,2);var supervisorNote=TaskNote(r.EvaluationNote??"",65);supervisorNote.Dock=DockStyle.Fill;layout.Controls.Add(supervisorNote,0,3);decision.Controls.Add(layout);tabs.TabPages.Add(decision);
            // A cancelled plan gets a warning prefix. VALID is worded so it is not read as proof
            // that the service was actually performed.
            return Section(tabs,Info($"Výsledek: {c.result_id} | {c.status} | {r.Validation} {r.Reason}\n"+$"Zařízení: {r.Address.device} | Revize zahájení: {c.plan_revision} | {(v?"Shoda":"Hlášená shoda (neověřeno)")}: {matchText}\n"+$"Začátek: {LocalTime(c.started_at_ms)} | Konec: {LocalTime(c.finished_at_ms)} | Trvání: {duration:c}\n"+(p.Header.Status=="CANCELLED"?"POZOR: plán byl zrušen. ":"")+(v?"VALID znamená ověřené vazby, nikoli automaticky provedenou BTK či servis.":"Výsledek není validován; nehodnotit jako skutečnost.")),summary);}
    /// <summary>
    /// Evaluation is refused while a sync runs. Viewing alone is allowed.
    /// </summary>
    private void ShowTaskResult(string id,bool evaluate)
    {if(evaluate&&syncing)throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
        Form f=TaskDialog(evaluate?"VYHODNOTIT ÚKOL":"VÝSLEDEK ÚKOLU");try{
        var note=new TextBox{Multiline=true,Height=75,MaxLength=4000,Dock=DockStyle.Top,PlaceholderText="Poznámka nadřízeného k vyhodnocení (povinná)"};string[] closureBlocks=[];
        bool canEvaluate;string expectedResult=null;
        // Single throws if the plan id is not present in the snapshot.
        using(var db=Database.Database.OpenReadSnapshot(work.PathDb)){var p=TaskPlanActions.Read(db).Single(x=>x.Header.Id==id);var results=TaskResults.Read(db,id);
            canEvaluate=TaskPlanActions.CanEvaluate(db,id);if(canEvaluate){expectedResult=results.Single().Data.result_id;closureBlocks=ServiceClosureGuard.Reasons(db,p,results.Single(),Workspace.Now());}
            // No results is reported as "not yet received", never as a zero result.
            Control content;if(results.Length==0)content=Info("Výsledek zatím nebyl přijat. Nejde o nulový výsledek.");else{var resultTabs=new UiTabs{Dock=DockStyle.Fill};for(int j=0;j<results.Length;j++){var resultTab=new TabPage($"VÝSLEDEK {j+1} – {results[j].Validation}");resultTab.Controls.Add(ResultPanel(db,p,results[j]));resultTabs.TabPages.Add(resultTab);}content=resultTabs;}
            var body=Section(content,Heading(p.Header.Title),Info($"{p.Kind} | Pracovník: {p.Header.OperatorId} – {WorkerName(db,p.Header.OperatorId)} | {TaskResults.Status(db,p.Header)} | Termín: {p.Header.Date}\nID plánu: {id}"),Info(results.Length>1?"KONFLIKT VÝSLEDKŮ – nelze vyhodnotit.":"Přehled přijatých výsledků"));f.Controls.Add(body);
            // Submitting needs a non-blank note and an explicit Yes, and No is the default button.
            // Submit and the note are disabled together when evaluation is not possible or a
            // closure block exists.
            if(evaluate){var actions=new Panel{Dock=DockStyle.Bottom,Height=135,Padding=new Padding(8)};var submit=ButtonOf("POTVRDIT VYHODNOCENÍ",()=>{if(string.IsNullOrWhiteSpace(note.Text)){MessageBox.Show(f,"Uveď poznámku k vyhodnocení.");return;}if(MessageBox.Show(f,"Potvrdit vyhodnocení? Skutečná evidence nebude změněna.","EVIDENCE – potvrzení",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes)f.DialogResult=DialogResult.OK;});submit.Dock=DockStyle.Bottom;submit.Enabled=canEvaluate&&closureBlocks.Length==0;note.Enabled=submit.Enabled;
                // The blocking-reasons button needs the taller 180 px panel.
                if(closureBlocks.Length!=0){var reasons=ButtonOf("SP STOP – DŮVODY BLOKACE",()=>{using var d=new Form{Text="Servis nelze uzavřít",Size=new Size(850,500),StartPosition=FormStartPosition.CenterParent};d.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,Text=string.Join(Environment.NewLine,closureBlocks)});UiDesign.ShowDialog(d,f);});reasons.Dock=DockStyle.Bottom;actions.Controls.Add(reasons);actions.Height=180;}
                actions.Controls.Add(note);actions.Controls.Add(submit);f.Controls.Add(actions);actions.BringToFront();}}
            // Only an OK in evaluate mode on an evaluable task goes on to write.
            if(UiDesign.ShowDialog(f,this)!=DialogResult.OK||!evaluate||!canEvaluate)return;
            // A sync may have started while the dialog was open, so the check is repeated.
            if(syncing)throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
            // A fresh snapshot must still allow evaluation and still hold the same single result
            // id. Otherwise the note would be stored against different data.
            using(var check=Database.Database.OpenReadSnapshot(work.PathDb)){if(!TaskPlanActions.CanEvaluate(check,id)||TaskResults.Read(check,id).Single().Data.result_id!=expectedResult)throw new InvalidOperationException("Výsledek se změnil. Znovu otevři vyhodnocení.");}
            TaskResults.Evaluate(work,id,note.Text);
        }finally{f?.Dispose();}
    }
    /// <summary>
    /// Returns the history panel and a callback that resets it for a new query. The same builder
    /// serves the activity view and the audit view.
    /// </summary>
    private (Control,Action<string>) HistoryForUser(bool audit)
    {
        string[] columns=audit?["Čas UTC","Typ změny","Změna","Původ"]:["Čas UTC","Kategorie","Událost","GTIN","SN","Původ","Poznámka"];
        var grid=Grid(columns,[]);foreach(DataGridViewColumn col in grid.Columns)col.SortMode=DataGridViewColumnSortMode.NotSortable;
        ComboBox id=new(){Width=215,DropDownStyle=ComboBoxStyle.DropDownList},origin=new(){Width=190,DropDownStyle=ComboBoxStyle.DropDownList};
        DateTimePicker from=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",ShowCheckBox=true,Checked=false,Width=135},to=new(){Format=DateTimePickerFormat.Custom,CustomFormat="dd.MM.yyyy",ShowCheckBox=true,Checked=false,Width=135};
        TextBox search=new(){Width=210,PlaceholderText=audit?"Hledat v auditu…":"GTIN, SN, poznámka…"};
        ComboBox code=new(){Width=225,DropDownStyle=ComboBoxStyle.DropDownList};
        code.Items.Add("Všechny události");foreach(var e in DataContract.Events)code.Items.Add(e.Key+" – "+e.Value);code.SelectedIndex=0;
        var status=Info("Vyber pracovníka v Přehledu.");var countLine=Info("");
        var controls=Bar();controls.Controls.Add(Info("NUMER ID"));controls.Controls.Add(id);controls.Controls.Add(Info("OD (UTC)"));controls.Controls.Add(from);controls.Controls.Add(Info("DO (UTC)"));controls.Controls.Add(to);if(!audit)controls.Controls.Add(code);controls.Controls.Add(origin);controls.Controls.Add(search);
        var actions=Bar();
        var host=new Panel{Dock=DockStyle.Top,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink};
        var rows=Array.Empty<UserHistoryRow>();var filtered=Array.Empty<UserHistoryRow>();Numer selected=null;UserProfile selectedProfile=null;bool busy=false,loaded=false;int page=0;var origins=Array.Empty<string>();
        Button prev=null,next=null,export=null;prev=ButtonOf("PŘEDCHOZÍ",()=>{page--;Fill();});next=ButtonOf("DALŠÍ",()=>{page++;Fill();});export=ButtonOf("EXPORT CSV",ExportHistory);
        // Refresh does nothing without a profile or while a load is running. Export stays disabled
        // until loading finishes.
        actions.Controls.Add(ButtonOf("OBNOVIT",()=>{if(selectedProfile==null||busy)return;loaded=false;busy=true;export.Enabled=false;SetStatus($"Načítám historii profilu {selectedProfile.Numer.Number}…");_=LoadAsync();}));actions.Controls.Add(prev);actions.Controls.Add(next);actions.Controls.Add(export);
        grid.CellDoubleClick+=(s,x)=>{if(x.RowIndex>=0&&host.Parent is TabPage tab&&tab.Parent is TabControl t)t.SelectedTab=tab.TabIndex==0?t.TabPages[Math.Min(1,t.TabPages.Count-1)]:t.TabPages[0];};
        // Choosing a profile only marks it. History loads after an explicit refresh.
        id.SelectedIndexChanged+=(_,_)=>{var value=id.SelectedItem as UserProfile;if(ReferenceEquals(selectedProfile,value))return;selectedProfile=value;status.Text="Profil byl změněn. Potvrď vlastní Obnovit.";};
        // Any filter change goes back to the first page.
        from.ValueChanged+=(_,_)=>{page=0;Fill();};to.ValueChanged+=(_,_)=>{page=0;Fill();};code.SelectedIndexChanged+=(_,_)=>{page=0;Fill();};origin.SelectedIndexChanged+=(_,_)=>{page=0;Fill();};search.TextChanged+=(_,_)=>{page=0;Fill();};
        var section=Section(grid,controls,actions,status,countLine,host);
        // Row height follows how many 220 px columns fit, at least 2. For example, 860 px fits 3,
        // so 7 columns need 3 lines of 28 px, which is 84, raised to the 120 minimum.
        void Adapt(){var perRow=Math.Max(2,(grid.Width-grid.RowHeadersWidth)/220);grid.RowTemplate.Height=Math.Max(120,(int)Math.Ceiling(columns.Length/(double)perRow)*28);}
        section.ClientSizeChanged+=(_,_)=>Adapt();
        // Resets every filter, the page and the rows. It also stores the query and clears the
        // detail-open flag, so the next rebuild opens on the overview.
        Action<string> select=value=>{userQuery=value;userDetailOpen=false;selectedProfile=null;id.Items.Clear();code.SelectedIndex=0;origins=[];origin.Items.Clear();origin.Items.Add("Všechny hlášené úkony");origin.Items.Add("Výsledek pracovníka");origin.Items.Add("Výsledek synchronizace");origin.Items.Add("Pracovník");origin.Items.Add("Dashboard administrátora");origin.SelectedIndex=0;from.Checked=false;to.Checked=false;search.Text="";countLine.Text="";grid.Rows.Clear();rows=[];filtered=[];page=0;prev.Enabled=next.Enabled=false;SetStatus("Vyber pracovníka v Přehledu.");};
        Adapt();
        SetStatus("Vyber pracovníka v Přehledu.");
        return (section,select);
    }
    private Control UsersPage()
    {
        var profiles=UserRegistry.ReadProfiles(work.PathDb);
        var grid=Grid(["NUMER ID","Jméno","Příjmení","Stav","Mobilní registrace","E-mail","Telefon"],[]);
        // Search text and the activity filter are restored from fields so they survive page
        // rebuilds.
        var search=new TextBox{Width=235,PlaceholderText="Hledat ID, jméno, kontakt…",Text=userQuery};
        var activity=new ComboBox{Width=135,DropDownStyle=ComboBoxStyle.DropDownList};activity.Items.AddRange(["Všichni","Aktivní","Neaktivní"]);activity.SelectedIndex=userActivity;
        var bar=Bar();bar.Controls.Add(search);bar.Controls.Add(activity);
        var detail=new UserProfileCard();
        var tabs=new UiTabs{Dock=DockStyle.Fill};
        var list=new TabPage("Přehled");list.Controls.Add(grid);tabs.TabPages.Add(list);
        var profileTab=new TabPage("Detail profilu");profileTab.Controls.Add(detail);tabs.TabPages.Add(profileTab);
        var history=HistoryForUser(false);var audit=HistoryForUser(true);
        var historyTab=new TabPage("Historie činnosti");historyTab.Controls.Add(history.Item1);tabs.TabPages.Add(historyTab);
        var auditTab=new TabPage("Administrativní audit");auditTab.Controls.Add(audit.Item1);tabs.TabPages.Add(auditTab);
        if(userDetailOpen)tabs.SelectedTab=profileTab;
        bool filtering=false;
        // A profile is returned only when exactly one row is selected and its Tag holds the
        // profile.
        UserProfile Selected()=>grid.SelectedRows.Count==1&&grid.SelectedRows[0].Tag is UserProfile p?p:null;
        // The actions below assume a selection. The buttons are enabled only when Selected()
        // returns a profile.
        detail.SetRequested+=()=>UserDialogs.SetPassword(this,work,Selected()!.Numer.Number);
        detail.PermissionsRequested+=()=>UserDialogs.Permissions(this,work,Selected()!.Numer.Number);
        detail.RemoveRequested+=()=>UserDialogs.Remove(this,work,Selected()!.Numer.Number);
        var actions=Bar();
        var newer=ButtonOf("NOVÝ UŽIVATEL",()=>UserDialogs.NewUser(this,work));
        var edit=ButtonOf("UPRAVIT",()=>UserDialogs.Edit(this,work,Selected()!.Numer.Number));
        var toggle=ButtonOf("AKTIVOVAT / DEAKTIVOVAT",()=>UserDialogs.Toggle(this,work,Selected()!.Numer.Number));
        var qr=ButtonOf("GENEROVAT QR PRACOVNÍKA",()=>UserDialogs.Qr(this,work,Selected()!.Numer.Number));
        var reset=ButtonOf("RESET AKTIVACE",()=>UserDialogs.ResetActivation(this,work,Selected()!.Numer.Number));
        actions.Controls.Add(newer);actions.Controls.Add(edit);actions.Controls.Add(toggle);actions.Controls.Add(qr);actions.Controls.Add(reset);
        void Fill()
        {
            string[] headers=["NUMER ID","Jméno","Příjmení","Stav","Mobilní registrace","E-mail","Telefon"];
            // Activity index 0 means all, 1 active and 2 inactive. Search is a case-insensitive
            // substring match over the id, names and contacts joined by spaces.
            RebuildGrid(grid,headers,profiles.Where(p=>(activity.SelectedIndex==0||p.Fields.Active==(activity.SelectedIndex==1))&&(search.Text.Length==0||(p.Numer.Number+" "+p.Fields.Name+" "+p.Fields.Surname+" "+p.Fields.Email+" "+p.Fields.Telephone).Contains(search.Text,StringComparison.CurrentCultureIgnoreCase))).Select(p=>(object[])[p.Numer.Number,p.Fields.Name,p.Fields.Surname,p.Fields.Active?"Aktivní":"Neaktivní",p.Fields.RegistrationStatus,p.Fields.Email,p.Fields.Telephone,p]).ToArray());
            // The first row is selected so the detail card and buttons follow the filtered list.
            if(grid.Rows.Count>0)grid.Rows[0].Selected=true;
        }
        // The activity history receives the selected profile as its query. The audit always starts
        // with an empty one.
        tabs.SelectedIndexChanged+=(_,_)=>{var t=tabs.SelectedTab;var profile=Selected();if(t==historyTab)history.Item2(profile==null?"":profile.Numer.Number+" "+profile.Fields.Name+" "+profile.Fields.Surname);else if(t==auditTab)audit.Item2("");};
        grid.SelectionChanged+=(_,_)=>{if(filtering)return;var profile=Selected();var has=profile!=null;foreach(var b in new Control[]{edit,toggle,qr,reset})b.Enabled=has;detail.Show(profile);};
        grid.CellDoubleClick+=(_,_)=>{if(Selected()!=null){userDetailOpen=true;tabs.SelectedTab=profileTab;}};
        search.TextChanged+=(_,_)=>{userQuery=search.Text;if(!filtering)Fill();};activity.SelectedIndexChanged+=(_,_)=>{userActivity=activity.SelectedIndex;if(!filtering)Fill();};
        Fill();
        var activeCount=profiles.Count(p=>p.Fields.Active);var counts=new UiSummary(("Celkem",profiles.Length,Petrol,""),("Aktivní",activeCount,UiDesign.Green,""),("Neaktivní",profiles.Length-activeCount,UiDesign.Muted,""));
        var compact=Info($"Celkem: {profiles.Length}   |   Aktivní: {activeCount}   |   Neaktivní: {profiles.Length-activeCount}");
        var section=Section(tabs,Heading("UŽIVATELÉ"),counts,compact,bar,actions,Info("Mobilní registrace: poslední stav potvrzený POSTMANEM. NEPOTVRZENO = stav dosud nebyl ověřen."));
        // Below 820 px the single-line totals replace the summary tiles. The check runs again
        // after resize and DPI change.
        void Adapt(){compact.Visible=section.ClientSize.Width<820;counts.Visible=!compact.Visible;}
        section.ClientSizeChanged+=(_,_)=>Adapt();
        section.DpiChangedAfterParent+=(_,_)=>Adapt();
        Adapt();
        return section;
    }
}
