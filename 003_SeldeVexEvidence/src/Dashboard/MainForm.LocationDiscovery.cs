/*
 * Builds the location part of the main dashboard: a read-only view of consolidated address
 * proposals, a manual location-correction dialog, and the background refresh of those proposals.
 * Proposal results are guarded by a generation counter. InvalidateDiscovery raises
 * discoveryGeneration, cancels the running token and clears cached results. QueueDiscovery then
 * captures a fresh database snapshot and starts ComputeDiscoveryAsync with the new generation, so
 * DiscoveryCurrent can reject stale results. A saved correction invalidates and requeues
 * discovery.
 */
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Ruian;
namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form {
	/// <summary>
	/// Opens a modal window for the group selected in the tree, with three tabs: raw scan events,
	/// GPS targets, and ranked address candidates. Any exception, including a failed group lookup,
	/// ends in a warning box instead of propagating.
	/// </summary>
	void ShowConsolidationGroup(TreeView tree) {
		try {
		ConsolidationGroup group=SelectedGroup(tree);
		using Form form=new(){Text="Konsolidace – pouze návrh",Size=new Size(1000,650),MinimumSize=new Size(700,420),StartPosition=FormStartPosition.CenterParent,Font=Font};
		// The session UUID column is filled only for targets of kind "SESSION"; other kinds leave
		// it null. Each member's own raw fix is shown, not the session fix the proposal came from.
		UiTabs tabs=new(){Dock=DockStyle.Fill};var rawRows=group.Rows.SelectMany(r=>r.Input.Members.Select(m=>new object[]{m.Id,m.Gtin,m.Serial,m.Event,When(m.At),m.Fix.Latitude,m.Fix.Longitude,m.Fix.AccuracyM,r.Input.Kind=="SESSION"?r.Input.Id:null,DiscoveryName(r.Status)}));var events=Grid(new[]{"UUID události","GTIN","SN","E","Čas UTC","Lat (RAW)","Lon (RAW)","Přesnost m","UUID relace","Návrh"},rawRows);TabPage eventsPage=new("Události");eventsPage.Controls.Add(Section(events,Info($"{group.Members.Length} událostí, {group.Assets} unikátních zařízení. U inventury je návrh odvozen z GPS relace; zde jsou původní údaje skenu.")));tabs.TabPages.Add(eventsPage);
		// The last column shows the candidates listed against the engine's total, e.g. "5 / 12".
		// The detail button finds the grid's current row by kind and UUID with Single, so zero or
		// several matches throw and end in a warning on this form.
		var targets=Grid(new[]{"Druh","UUID cíle","Stav","Návrh","Lat","Lon","Přesnost m","Kandidáti zobrazení / celkem"},group.Rows.Select(r=>{var shown=LocationConsolidation.Candidates(r).Length;return new object[]{r.Input.Kind,r.Input.Id,DiscoveryName(r.Status),r.Address,r.Input.Fix.Latitude,r.Input.Fix.Longitude,r.Input.Fix.AccuracyM,$"{shown} / {LocationConsolidation.CandidateCount(r,shown)}"};}));FlowLayoutPanel tools=Bar();tools.Controls.Add(ButtonOf("PŮVODNÍ DETAIL NÁVRHU",()=>{try{var row=group.Rows.Single(x=>x.Input.Kind==Cell(targets,0)&&x.Input.Id==Cell(targets,1));ShowText("Původní návrh",JsonSerializer.Serialize(row,new JsonSerializerOptions{WriteIndented=true}));}catch(Exception ex){MessageBox.Show(form,ex.Message,"EVIDENCE",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}));TabPage targetsPage=new("Cíle GPS");targetsPage.Controls.Add(Section(targets,tools));tabs.TabPages.Add(targetsPage);
		// Candidates are numbered from 1 in the order LocationConsolidation.Candidates returns
		// them for each target.
		var cands=Grid(new[]{"Druh","UUID cíle","Pořadí","ADM / ID","Adresa / lokalita","Vzdálenost m","Stav návrhu"},group.Rows.SelectMany(r=>LocationConsolidation.Candidates(r).Select((c,i)=>new object[]{r.Input.Kind,r.Input.Id,i+1,c.Key,c.Label,c.DistanceM,DiscoveryName(r.Status)})));TabPage candidatesPage=new("Kandidáti");candidatesPage.Controls.Add(Section(cands,Info("Kandidáti po jednotlivých cílech; vzdálenosti náleží původní GPS. Zobrazen je omezený počet kandidátů vrácených motorem, nikoli celý vyhledávací okruh.")));tabs.TabPages.Add(candidatesPage);
		form.Controls.Add(Section(tabs,Heading(group.Address),Info(ConsolidationRule(group.Rule)+" | Pouze návrh, bez automatického přiřazení.")));
		UiDesign.ShowDialog(form,this);
		}catch(Exception ex){MessageBox.Show(this,ex.Message,"EVIDENCE – konsolidace",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
	}
	Control ConsolidationPage() {
		consolidationInfo=Info(consolidationStatus!);
		// The tree is stored in consolidationTree before RefreshConsolidationGrid runs, so the
		// refresh can fill this new tree.
		TreeView tree=new(){Dock=DockStyle.Fill,HideSelection=false,ShowLines=true,ShowPlusMinus=true,FullRowSelect=true,Font=Font};consolidationTree=tree;RefreshConsolidationGrid();
		FlowLayoutPanel bar=Bar();bar.Controls.Add(ButtonOf("OBNOVIT SKUPINY",()=>QueueDiscovery()));bar.Controls.Add(ButtonOf("DETAIL SKUPINY",()=>ShowConsolidationGroup(tree)));bar.Controls.Add(ButtonOf("SCHVÁLIT LOKALITU",()=>ApproveGroup(tree)));
		// Only nodes tagged with a ConsolidationGroup open the detail; other nodes are ignored.
		tree.NodeMouseDoubleClick+=(_,e)=>{if(e.Node?.Tag is ConsolidationGroup)ShowConsolidationGroup(tree);};
		return Section(tree,Info("Hlavní skupina podle ID navržené adresy, pod ní původní GPS skupiny. Vyber hlavní skupinu nebo podskupinu. Žádné automatické přiřazení."),consolidationInfo,bar);
	}
	/// <summary>
	/// Column 0 of each selected row is read as GTIN and column 1 as serial, using the invariant
	/// culture. Scan targets are then corrected without asset records.
	/// </summary>
	void CorrectLocations(DataGridView source){EditLocation(source.SelectedRows.Cast<DataGridViewRow>().Select(r=>(Convert.ToString(r.Cells[0].Value,Inv)!,Convert.ToString(r.Cells[1].Value,Inv)!)).ToArray(),null,false);}
	/// <summary>
	/// Shared dialog state lives in d (AddressDialog); its handlers fill selectedAddress, session
	/// and the other selected values. stored lets the catch report whether the change reached the
	/// database before a later refresh failed.
	/// </summary>
	void EditLocation((string Gtin,string Serial)[] keys,AssetLocationTarget[]? assets,bool updateAsset){bool stored=false;var d=new AddressDialog{updateAsset=updateAsset,assets=assets??Array.Empty<AssetLocationTarget>(),now=Workspace.Now(),shownRevision=-1};try{
		// Refuses to open while a sync, update install or close-after-sync is pending, since these
		// all work on the same database.
		if(syncing||installingUpdate||closeAfterSync){throw new InvalidOperationException("Počkej na dokončení aktuální operace.");}
		work.Check();
		// In asset mode no scan targets are captured, and the count comes from the asset array
		// instead.
		var targets=updateAsset?Array.Empty<CorrectionTarget>():LocationCorrection.Capture(work.PathDb,keys);
		d.count=updateAsset?assets!.Length:targets.Length;string objectName=updateAsset?"Aktuální umístění majetku":"Místo skenu";
		// An operator must be chosen before saving, so an empty list of operators stops the dialog
		// before it is built.
		d.operators=LocationApproval.Operators(work.PathDb);if(d.operators.Length==0){throw new InvalidOperationException("Založ aktivního pracovníka v ČÍSELNÍKY → Pracovníci.");}
		d.known=LocationApproval.Known(work.PathDb);d.shared=targets.Sum(t=>t.SessionMembers.Length);
		using Form form=new(){Text="Ruční změna – "+objectName,Size=new Size(1100,740),MinimumSize=new Size(780,580),StartPosition=FormStartPosition.CenterParent,Font=Font};d.form=form;
		string old=string.Join(" | ",(updateAsset?assets!.Select(t=>t.Position.Label):targets.Select(t=>t.Previous?.LocationAddress??"Nepřiřazeno")).Distinct());Label current=Info("Dosavadní: "+old);current.AutoEllipsis=true;current.AutoSize=false;current.Height=44;
		d.grid=Grid(new[]{"ADM","Oficiální adresa RÚIAN","Číselník lokalit"},Array.Empty<object[]>());
		d.city=new(){Width=150,PlaceholderText="např. Chuchelná"};d.street=new(){Width=155,PlaceholderText="např. Kopaniny"};d.house=new(){Width=80};d.adm=new(){Width=100};
		d.info=Info("Zadej obec nebo ADM. Návrhy se načítají automaticky; vybírej výhradně z výsledků.");
		d.name=new(){Width=300};d.tolerance=new(){Width=65,Text="50"};d.op=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=220};
		foreach(var o in d.operators)d.op.Items.Add(o.Id+" — "+o.FirstName+" "+o.LastName);d.op.SelectedIndex=-1;
		d.reason=new(){Width=330,PlaceholderText="Důvod změny / přiřazení"};
		// Each edit restarts the 650 ms timer, so a burst of typing triggers one search after the
		// pause (AddressDialog).
		using System.Windows.Forms.Timer timer=new(){Interval=650};d.timer=timer;timer.Tick+=d.OnTimerTick;
		d.save=ButtonOf("ULOŽIT ZMĚNU LOKALITY",()=>{});d.save.Enabled=false;d.save.Click+=d.OnSave;
		d.grid.SelectionChanged+=d.OnSelectionChanged;d.op.SelectedIndexChanged+=d.OnOperatorChanged;d.reason.TextChanged+=d.OnReasonChanged;foreach(TextBox box in new[]{d.city,d.street,d.house,d.adm})box.TextChanged+=d.OnInputChanged;
		// Only known locations whose ID starts with "ADM:" are offered as saved choices, sorted by
		// name.
		d.saved=d.known.Where(l=>l.Id.StartsWith("ADM:",StringComparison.Ordinal)).OrderBy(l=>l.Name).ToArray();
		d.savedCombo=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=290};
		foreach(var l in d.saved)d.savedCombo.Items.Add(l.Name+" — "+l.Address);d.savedCombo.SelectedIndex=-1;d.savedCombo.SelectedIndexChanged+=d.OnSavedSelected;
		FlowLayoutPanel picker=Bar();picker.Controls.Add(Info("Existující lokality (ověření RÚIAN)"));picker.Controls.Add(d.savedCombo);
		FlowLayoutPanel searchBar=Bar();searchBar.Controls.Add(Info("Obec"));searchBar.Controls.Add(d.city);searchBar.Controls.Add(Info("Ulice / část"));searchBar.Controls.Add(d.street);searchBar.Controls.Add(Info("Č. domu"));searchBar.Controls.Add(d.house);searchBar.Controls.Add(Info("ADM (má přednost)"));searchBar.Controls.Add(d.adm);Button search=ButtonOf("HLEDAT",()=>{});search.Click+=d.OnSearchRequested;searchBar.Controls.Add(search);
		FlowLayoutPanel nameBar=Bar();nameBar.Controls.Add(Info("Vlastní název"));nameBar.Controls.Add(d.name);nameBar.Controls.Add(Info("Tolerance m"));nameBar.Controls.Add(d.tolerance);
		FlowLayoutPanel opBar=Bar();opBar.Controls.Add(Info("Pracovník"));opBar.Controls.Add(d.op);opBar.Controls.Add(Info("Důvod"));opBar.Controls.Add(d.reason);
		form.FormClosing+=d.OnFormClosing;
		FlowLayoutPanel buttons=Bar();buttons.Controls.Add(d.save);buttons.Controls.Add(ButtonOf("ZRUŠIT",d.Cancel));
		form.Controls.Add(Section(d.grid,Heading($"{objectName} – {d.count} vybraných {(updateAsset?"lůžek":"GPS cílů")}"),current,Info($"Navázané inventurní skeny bez individuálního přiřazení: {d.shared}. Obec a ulice: prefix s českou diakritikou; ADM: přesný kód."),picker,searchBar,d.info,nameBar,opBar,buttons));
		d.UpdateSaveButton();
		// Cancelling, or closing without a chosen address or an open session, leaves without
		// writing; the finally block still disposes any session.
		if(UiDesign.ShowDialog(form,this)!=DialogResult.OK||d.selectedAddress==null||d.session==null)return;
		// A sync may have started while the dialog was open, so the busy check is repeated before
		// writing.
		if(syncing||installingUpdate||closeAfterSync)throw new InvalidOperationException("Počkej na dokončení aktuální operace a opakuj výběr.");
		// When scans are corrected together with known assets, the asset targets are validated
		// inside the same correction call.
		work.Check();BackupReceipt receipt=updateAsset?AssetLocations.Update(work.PathDb,work.Backups,assets!,d.session,d.selectedAddress.Key,d.selectedName,d.selectedTolerance,d.selectedOp,d.now,d.selectedReason):LocationCorrection.Correct(work.PathDb,work.Backups,targets,d.session,d.selectedAddress.Key,d.selectedName,d.selectedTolerance,d.selectedOp,d.now,d.selectedReason,assets==null?null:d.ValidateTargets);
		// After a save the old proposals are invalidated, and on the LOKALITY page the tab is
		// reset to the first one. QueueDiscovery sits in a finally block, so it still runs if
		// Render throws.
		stored=true;MessageBox.Show(this,$"ULOŽENO: {d.count} {(updateAsset?"lůžek":"GPS cílů")}.\n{d.selectedAddress.Address}\nOvěřená záloha: {receipt.path}","EVIDENCE – PASS");InvalidateDiscovery("Korekce uložena – obnova návrhů");if(page=="LOKALITY")locationTabIndex=0;try{Render();}finally{QueueDiscovery();}}catch(Exception ex){MessageBox.Show(this,(stored?"Změna byla uložena; chyba obnovy zobrazení: ":"Změna neuložena: ")+ex.Message,"EVIDENCE – kontrola korekce",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{d.session?.Dispose();}}

	void InitDiscovery(){
		Panel bar=new(){Dock=DockStyle.Bottom,Height=26,BackColor=Color.White,Padding=new Padding(6,2,6,2)};
		bar.Controls.Add(discoveryLabel);bar.Controls.Add(discoveryBar);
		Controls.Add(bar);
	}
	/// <summary>
	/// A worker's result counts only when it carries the latest generation and the form is still
	/// alive. Any InvalidateDiscovery call in between makes an older gen fail this check.
	/// </summary>
	bool DiscoveryCurrent(int gen)=>gen==discoveryGeneration&&!IsDisposed&&!Disposing;
	/// <summary>
	/// Progress is shown only when busy. With no percentage the bar runs as a marquee; otherwise
	/// the value is clamped, e.g. 130 becomes 100 and -5 becomes 0.
	/// </summary>
	void DiscoveryState(string text,bool busy=false,int? pct=null){
		discoveryStatus=text;
		discoveryLabel.Text="LOKALITY – "+text;
		discoveryBar.Visible=busy;discoveryBar.Style=pct==null?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
		if(pct!=null)discoveryBar.Value=Math.Clamp(pct.Value,0,100);
		// During a sync the discovery info label is left untouched; only the bottom status bar
		// changes.
		if(!syncing&&discoveryInfo!=null&&!discoveryInfo.IsDisposed)discoveryInfo.Text=text;
	}
	// Každá zapsaná změna DB nebo místa okamžitě zneplatní starý výsledek.
	// Worker závisí na mutable stavu: starý ani bez tokenu nesmí přepsat novější
	// výsledek pozdějším Invoke/BeginInvoke.
	void InvalidateDiscovery(string reason){
		// Raising the generation first makes every worker already running stale, even one that
		// ignores cancellation.
		discoveryGeneration++;
		discoveryCancel?.Cancel();
		discoveryCancel=null;discoveryResult=null;consolidationResult=null;
		consolidationStatus=reason;
		DiscoveryState(reason);RefreshDiscoveryGrid();
	}
	void QueueDiscovery(bool alreadyInvalidated=false){
		// No refresh starts while the form is closing or a sync is running, or once the closing
		// backup is done.
		if(IsDisposed||Disposing||syncing||closeAfterSync||closingBackupDone)return;
		// Nejprve se zneplatní rozdělaný výsledek, teprve potom se čtou čerstvá data.
		if(!alreadyInvalidated)InvalidateDiscovery("Načítání nepřiřazených GPS…");
		DiscoveryState("Načítání nepřiřazených GPS…",true);
		DiscoverySnapshot snapshot;
		// The snapshot is read synchronously on the UI thread. If it fails, the error becomes the
		// consolidation status and no worker is started.
		try{snapshot=LocationDiscovery.Capture(work.PathDb);}catch(Exception ex){consolidationStatus="Kontrola GPS selhala: "+ex.Message;DiscoveryState(consolidationStatus);RefreshConsolidationGrid();return;}
		// gen is read after the invalidation above, so the new worker carries the current
		// generation. The previous worker task is handed over to the new one along with the path
		// of the local RUIAN database.
		var cancel=new CancellationTokenSource();discoveryCancel=cancel;int gen=discoveryGeneration;string priorDb=Path.Combine(Workspace.Root,"RUIAN","RUIAN.sqlite");Task? prior=discoveryWorker;
		discoveryWorker=ComputeDiscoveryAsync(snapshot,priorDb,gen,cancel,prior);
	}
}
