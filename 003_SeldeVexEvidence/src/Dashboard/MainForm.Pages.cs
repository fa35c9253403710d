/*
 * Builds the body of each dashboard page in the main window. Render reloads workspace data, tears
 * down the previous page and sends the current page key to a builder that returns a single
 * control. Builders pair grids of assets, candidates, history and maintenance rows with button
 * bars. Their handlers mostly go through Confirm, Ask and Run before calling workspace,
 * manual-event, archive and export operations. The fields page, selected, data and the smart
 * filter state carry context across rebuilds. For example, the assets page stores a GTIN/serial
 * pair and a page key for the history page to use.
 */
using System.Drawing; using System.Text.Json;
using System.Windows.Forms;
using AssetState=SeldeVex.Evidence.History.AssetState;
using HistoryEvent=SeldeVex.Evidence.History.HistoryEvent;
using SeldeVex.Evidence.Registry; using SeldeVex.Evidence.Manual; using SeldeVex.Evidence.Integrity;
namespace SeldeVex.Evidence.Dashboard;
internal sealed partial class MainForm:Form{
 /// <summary>
 /// Does nothing while a sync is running. Otherwise it reads a fresh snapshot at the current time
 /// and highlights only the nav button whose key equals page. Old controls are taken from index 0
 /// until none remain, so removal never skips an item. disposingPage stays true for the whole
 /// teardown, and the finally block resets it even if a Dispose throws.
 /// </summary>
 void Render(){if(syncing)return;data=work.Read(Workspace.Now());foreach(var b in nav)b.Value.BackColor=b.Key==page?Petrol:Navy;disposingPage=true;try{while(body.Controls.Count>0){var c=body.Controls[0];body.Controls.RemoveAt(0);c.Dispose();}}finally{disposingPage=false;}
  // Route keys must match page exactly, diacritics included; any other value throws UNKNOWN_ROUTE.
  // The status line shows schema version, sync status, data revision, the last message and the
  // workspace folder.
  body.Controls.Add(page switch{"HOME"=>Home(),"MAJETEK"=>Assets(),"HISTORIE"=>History(),"INVENTURA"=>Inventories(),"BTK / SERVIS"=>Maintenance(),"LOKALITY"=>Locations(),"ČÍSELNÍKY"=>DictionariesPage(),"UŽIVATELÉ"=>UsersPage(),"ZÁLOHOVÁNÍ"=>BackupPage(),_=>throw new InvalidOperationException("UNKNOWN_ROUTE")});UiDesign.Apply(body);status.Text=$"  SQLite V{CurrentSchema()} | {syncStatus} | REV {data.Revision} | {message} | {work.Folder}";}
 /// <summary>
 /// Walks every descendant recursively and disables each Button at any depth. Non-button controls
 /// keep their state.
 /// </summary>
 static void DisableDataActions(Control parent){foreach(Control c in parent.Controls){if(c is Button)c.Enabled=false;DisableDataActions(c);}}
 /// <summary>
 /// Import runs only if a file was picked and confirmed. The message is set before the PASS check,
 /// so a rejected import still leaves its counts in message and throws reason, or status when
 /// reason is null. QueueDiscovery runs only after a PASS. The fixed alert keys come first and
 /// Distinct keeps them even with a zero count (GetValueOrDefault). Sync is enabled only with a
 /// non-null syncState and no sync running.
 /// </summary>
 Control Home(){var import=ButtonOf("AKTUALIZOVAT DATA",()=>{var p=Pick("Android export (*.zip)|*.zip");if(p!=null&&Confirm("Importovat tento ZIP do databáze EVIDENCE?\n"+Path.GetFileName(p)))Run(()=>{var r=work.Import(p);message=$"{r.status}: vloženo {r.evidence_insert}, shodné {r.evidence_skip}, relace aktualizovány {r.sessions_update}";if(r.status!="PASS")throw new InvalidOperationException(r.reason??r.status);MessageBox.Show(this,message,"Výsledek importu");QueueDiscovery(false);});});var alerts=new[]{"BTK_VALID_PLAN","BTK_WARNING","BTK_DUE_TODAY","BTK_OVERDUE","BTK_UNKNOWN","BTK_RESULT_UNKNOWN","BTK_FAILURE_UNRESOLVED","SERVICE_FAULT_UNRESOLVED","HYGIENE_PENDING_DISINFECTION","HYGIENE_UNKNOWN"}.Concat(data.Alerts.Keys).Distinct();var sync=ButtonOf(syncing?"SYNCHRONIZACE PROBÍHÁ…":"SYNCHRONIZOVAT",async()=>await SynchronizeAsync());sync.Enabled=syncState is not null&&!syncing;return new ResponsiveHome(import,sync,syncStatus,SyncTimeText(),data.Totals.Select(kv=>(DisplayTotal(kv.Key),kv.Value)).ToArray(),alerts.Select(k=>(AlertName(k),data.Alerts.GetValueOrDefault(k),k)).ToArray(),data.Events,data.Sessions);}
 /// <summary>
 /// The last column shows the process summary, or "Neověřeno" when Process is null. MultiSelect
 /// allows the bulk selection actions below.
 /// </summary>
 Control Assets(){var tabs=new UiTabs{Dock=DockStyle.Fill};var production=new TabPage("Schválený majetek");var candidates=new TabPage("Kandidáti");tabs.TabPages.Add(production);tabs.TabPages.Add(candidates);var g=Grid(["GTIN","SN","Datum výroby","Produkt","Životní cyklus","Pohyb","Aktuální lokalita","Důvod vyřazení","BTK termín","Výsledek","SP dle WIN"],data.Assets.Select(x=>new object[]{x.Gtin,x.Serial,x.Date,x.Product,Display(x.Lifecycle),DisplayMovement(x),x.CurrentAddress,x.RetirementReason,DisplayBtkTerm(x.BtkTerm),Display(x.BtkResult),x.Process?.Summary()??"Neověřeno"}));g.MultiSelect=true;
   // Column 10's text is copied into its tooltip. Values starting with "STOP" (ordinal,
   // case-sensitive) are shown in red, and stay red while the row is selected.
   foreach(DataGridViewRow row in g.Rows){var cell=row.Cells[10];cell.ToolTipText=Convert.ToString(cell.Value,Inv)??"";if(cell.ToolTipText.StartsWith("STOP",StringComparison.Ordinal)){cell.Style.ForeColor=Color.Firebrick;cell.Style.SelectionForeColor=Color.Firebrick;}}
   // The same label instance goes to the selection setup and, later, onto the bar, so it shows
   // that grid's selection.
   var assetSelectionLabel=FilterLabel("");AssetSelection.Setup(g,assetSelectionLabel);
   SetupAssetLocationActions(g);SmartAssetDetails(g);
   // Stores GTIN and SN from columns 0 and 1 of the current row, then switches page to HISTORIE so
   // the history page opens on that asset.
   var bar=Bar();bar.Controls.Add(ButtonOf("DETAIL / HISTORIE",()=>Run(()=>{selected=(Cell(g,0),Cell(g,1));page="HISTORIE";},true)));
   bar.Controls.Add(ButtonOf("ZMĚNIT LOKALITU",()=>ChangeAssetLocation(g)));
   bar.Controls.Add(ButtonOf("HISTORIE LOKALITY",()=>ShowAssetLocationHistory(g)));
   // Export errors are caught here and shown as a warning dialog rather than passing through Run.
   // Declining the confirmation returns without exporting.
   bar.Controls.Add(ButtonOf("RUČNĚ ZALOŽIT",()=>Run(NewAsset,true)));bar.Controls.Add(ButtonOf("EXPORT REGISTRU",()=>{try{if(!Confirm("Exportovat celý schválený registr do složky 03_EXPORT?"))return;var receipt=RegistryExport.Publish(work,Workspace.Now());MessageBox.Show(this,$"Exportováno: {receipt.Rows} položek, revize {receipt.Revision}\n{receipt.Path}","EXPORT REGISTRU",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception x){MessageBox.Show(this,x.Message,"EXPORT – FAIL",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}));
   bar.Controls.Add(ButtonOf("VYBRAT VŠE",()=>SelectVisibleAssets(g)));bar.Controls.Add(ButtonOf("ZRUŠIT VÝBĚR",()=>ClearAssetSelection(g)));bar.Controls.Add(assetSelectionLabel);bar.Controls.Add(ButtonOf("VYMAZAT MAJETEK",()=>ArchiveSelectedAssets(g)));bar.Controls.Add(ButtonOf("ARCHIV MAJETKU",()=>ShowAssetArchive()));bar.Controls.Add(ButtonOf("NÁHLED VÝBĚRU",()=>SmartAssetPreview(g)));
   // The callback writes preset and expanded state back into fields, so the filter keeps its state
   // when Render rebuilds this page.
   production.Controls.Add(Section(g,SmartAssetFilter.Create(g,data.Assets,smartAssetPre,smartAssetExpanded,(p,e)=>{smartAssetPre=p;smartAssetExpanded=e;}),bar));
   // Approval needs at least one selected row, and every selected GTIN/serial pair must match a
   // non-archived candidate. A mix with archived rows fails the check. Approve runs only after
   // confirmation, stamped with the current time.
   var cg=Grid(["GTIN","SN","Datum výroby","Události","Stav"],data.Candidates.Select(x=>new object[]{x.Gtin,x.SerialNumber,string.Join(" / ",x.Dates),x.Events,x.Archived?"MAJETEK V ARCHIVU":"Nový kandidát"}));cg.MultiSelect=true;var cb=Bar();var candidateSelectionLabel=FilterLabel("");AssetSelection.Setup(cg,candidateSelectionLabel);cb.Controls.Add(ButtonOf("SCHVÁLIT VYBRANÉ",()=>Run(()=>{var selected=SelectedAssets(cg);Workspace.Need(selected.Length>0,"Vyber kandidáty.");Workspace.Need(selected.All(k=>data.Candidates.Any(x=>x.Gtin==k.Item1&&x.SerialNumber==k.Item2&&!x.Archived)),"Vyber pouze nové kandidáty. Pro archivované použij OBNOVIT Z ARCHIVU.");if(Confirm($"Explicitně schválit {selected.Length} vybraných identit?"))work.Approve(selected,Workspace.Now());},true)));
   // The reverse rule to approval: every selected row must be an archived candidate, and an empty
   // or mixed selection fails the check.
   cb.Controls.Add(ButtonOf("OBNOVIT Z ARCHIVU",()=>Run(()=>{var selected=SelectedAssets(cg);Workspace.Need(selected.Length>0&&selected.All(k=>data.Candidates.Any(x=>x.Gtin==k.Item1&&x.SerialNumber==k.Item2&&x.Archived)),"Vyber pouze majetek v archivu.");if(Confirm($"Obnovit {selected.Length} archivovaných lůžek na základě nového příjmu? Původní identita, historie a nový scan zůstanou zachovány. NE ponechá lůžka v archivu."))AssetArchive.RestoreFromCandidates(work,selected);},true)));
   cb.Controls.Add(ButtonOf("VYBRAT VŠE",()=>SelectVisibleAssets(cg)));cb.Controls.Add(ButtonOf("ZRUŠIT VÝBĚR",()=>ClearAssetSelection(cg)));cb.Controls.Add(candidateSelectionLabel);candidates.Controls.Add(Section(cg,cb));return Section(tabs,Heading("MAJETEK"),Info(UiDesign.Subtitle("MAJETEK")),UiDesign.AssetSummary(data,true));}
 /// <summary>
 /// Ask returns null on cancel, and declining the confirmation also stops. The six answers map in
 /// order to GTIN, SN, date, optional ID, optional name and worker. The same instant n fills both
 /// event timestamps of the ASSET_APPROVAL record.
 /// </summary>
 void NewAsset(){var v=Ask("Ruční založení majetku",["GTIN (14 číslic)","SN","Datum výroby YYYY-MM-DD","ID majetku (nepovinné)","Název produktu (nepovinné)","ID aktivního pracovníka"],["","","","","",""]);if(v==null||!Confirm("Založit a schválit nový majetek?"))return;var n=Workspace.Now();var asset=new RegistryAsset(v[0],v[1],v[2],Null(v[3]),Null(v[4]));ManualEvents.ApproveNew(work.PathDb,work.Backups,work.Post,work.Snapshots,asset,new(Workspace.Id(),v[0],v[1],v[2],"ASSET_APPROVAL",null,n,n,"UTC",v[5],null,null,null,null));}
 /// <summary>
 /// Combo items are added in data.History order, so a combo index is also an index into k.all. It
 /// preselects the shared selection if found, else the first item, else nothing when the list is
 /// empty.
 /// </summary>
 Control SourceHistory(){var k=new SourceHistoryView{owner=this,all=data.History,host=new Panel{Dock=DockStyle.Fill},combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=370}};foreach(var a in k.all)k.combo.Items.Add(a.Gtin+" / "+a.Serial);int at=selected==null?-1:Array.FindIndex(k.all,k.IsSelected);k.combo.SelectedIndex=at>=0?at:k.all.Length>0?0:-1;var bar=Bar();bar.Controls.Add(k.combo);
  // The grid is rebuilt on every change of selection (SourceHistoryView). The shared selection is updated so that
  // other pages open on the same asset.
  k.combo.SelectedIndexChanged+=k.AssetChanged;bar.Controls.Add(ButtonOf("RUČNÍ UDÁLOST",k.ShowManualEvent));bar.Controls.Add(ButtonOf("KOREKCE",k.ShowCorrection));bar.Controls.Add(ButtonOf("ZDROJ ZÁZNAMU",k.ShowSourceRecord));k.Render();return Section(k.host,Heading("HISTORIE A KOREKCE"),Info(UiDesign.Subtitle("HISTORIE")),bar);}
 /// <summary>
 /// Shows text in a read-only, non-wrapping monospace box. The using statement disposes the form
 /// once the dialog closes.
 /// </summary>
 void ShowText(string title,string value){using var f=new Form{Text=title,Size=new(800,540),StartPosition=FormStartPosition.CenterParent};f.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,Text=value,Font=new("Consolas",10)});UiDesign.ShowDialog(f,this);}
 /// <summary>
 /// A null event means adding a new historical event, otherwise a correction of e. Approval events
 /// are refused. Single throws unless exactly one registry row has this GTIN and serial.
 /// </summary>
 void EditEvent(AssetState a,HistoryEvent? e){Workspace.Need(a.Approved,"Majetek není schválen.");Workspace.Need(e?.Origin!="ASSET_APPROVAL","Schválení není pohybová událost.");var r=data.Assets.Single(x=>x.Gtin==a.Gtin&&x.Serial==a.Serial);
  // The default time is now for a new event, or the corrected event's At. Input must match the
  // format exactly, e.g. 2026-11-28T12:00:00Z, which is read as UTC and stored as Unix
  // milliseconds. Corrections record SCAN or MANUAL as the source kind, the corrected event's id
  // and the reason. New events leave these null.
  var v=Ask(e==null?"Historická událost":"Korekce události",["E01–E06, E08, E09","Čas události (ISO 8601 UTC, např. 2026-11-28T12:00:00Z)","ID aktivního pracovníka","Poznámka / přesný RESULT kód","Důvod korekce (povinný pro korekci)"],[e?.Code??"E01",e==null?DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'Z'",Inv):DateTimeOffset.FromUnixTimeMilliseconds(e.At).ToString("yyyy-MM-ddTHH:mm:ss'Z'",Inv),"",e?.Note??"",""]);if(v==null)return;Workspace.Need(DateTimeOffset.TryParseExact(v[1],"yyyy-MM-dd'T'HH:mm:ss'Z'",Inv,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var t),"Zadej platný čas v UTC.");if(!Confirm("Uložit nový neměnný záznam?"))return;ManualEvents.Save(work.PathDb,work.Backups,work.Post,new(Workspace.Id(),a.Gtin,a.Serial,r.Date,e==null?"MANUAL":"CORRECTION",v[0],t.ToUnixTimeMilliseconds(),Workspace.Now(),"UTC",v[2],Null(v[3]),e==null?null:e.Origin=="SCAN"?"SCAN":"MANUAL",e?.Id,e==null?null:v[4]));}
 /// <summary>
 /// now is taken once, so the hygiene check and the history use the same instant. Assets with any
 /// unprotected dispatch get an extra E02 warning appended to their alert names. Unknown BtkBasis
 /// values show as "Neurčeno".
 /// </summary>
 Control MaintenanceOverview(){var now=Workspace.Now();var hygieneWarnings=MaintenanceHistory(now).Where(a=>SeldeVex.Evidence.Maintenance.HygieneGuard.UnprotectedDispatches(a,now).Length>0).Select(a=>(a.Gtin,a.Serial)).ToHashSet();var g=Grid(["GTIN","SN","Pohyb","Důvod vyřazení","Termín BTK","Příští BTK","Zdroj termínu","Výsledek BTK","Servis","Hygiena","Upozornění"],data.Assets.Select(a=>new object[]{a.Gtin,a.Serial,DisplayMovement(a),a.RetirementReason,DisplayBtkTerm(a.BtkTerm),a.Due,a.BtkBasis switch{"FIRST_TERM_FROM_PRODUCTION_DATE"=>"Výroba – plán","CALENDAR_MONTHS_CURRENT_PRODUCT_INTERVAL"=>"Poslední BTK","RETIRED_ASSET"=>"Vyřazeno",_=>"Neurčeno"},Display(a.BtkResult),Display(a.Service),DisplayHygiene(a),string.Join("; ",a.Alerts.Select(AlertName).Concat(hygieneWarnings.Contains((a.Gtin,a.Serial))?new[]{"E02 bez doložené předchozí dezinfekce"}:[]))}));var bar=Bar();AttachMaintenanceDetail(g,bar);return Section(g,Heading("BTK / SERVIS / DEZINFEKCE"),UiDesign.AssetSummary(data,false),Info("První plán BTK: datum výroby + interval. Další: poslední evidovaná BTK + interval. Plán není doklad provedené BTK ani technické způsobilosti."),bar);}
 /// <summary>
 /// The snapshot is closed before the grid is built, and sessions are ordered by start time.
 /// Exactly one row must be selected.
 /// </summary>
 Control ImportedInventories(){string[][] rows;using(var db=SeldeVex.Evidence.Database.Database.OpenReadSnapshot(work.PathDb))rows=db.Query("SELECT inventory_session_id,inventory_status,registry_revision,operator_id,app_instance_id FROM inventory_sessions ORDER BY started_at_ms").ToArray();var g=Grid(["UUID relace","Stav","Revize","Pracovník","Zařízení"],rows.Select(r=>new object[]{r[0],Display(r[1]),r[2],r[3],r[4]}));var bar=Bar();var k=new InventoryReadView{g=g,owner=this};bar.Controls.Add(ButtonOf("POZOROVÁNÍ / NEOVĚŘENÁ",k.ShowUnverified));
 // The unverified read uses imported data only; the evidenced read asks for the binding,
 // the historical registry and the historical scope files (InventoryReadView). Sessions that are neither
 // OPEN nor FINISHED count only in the total.
 bar.Controls.Add(ButtonOf("VYHODNOTIT S DŮKAZY",k.ShowVerified));return Section(g,Heading("INVENTURNÍ RELACE"),new UiSummary(("Inventurní relace",rows.Length,Petrol,""),("Otevřené",rows.Count(x=>x[1]=="OPEN"),UiDesign.Amber,""),("Ukončené",rows.Count(x=>x[1]=="FINISHED"),UiDesign.Green,"")),Info("Bez doložené historické revize a lokality se rozdíly neprohlásí za ověřené."),bar);}
 /// <summary>
 /// Opens for reading while allowing other readers. It rejects files whose length exceeds 16 × 1024
 /// × 1024 = 16,777,216 bytes before copying anything, then returns the whole content as one array.
 /// </summary>
 static byte[] ReadLimited(string p){using var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);Workspace.Need(s.Length<=16*1024*1024L,"Soubor příliš velký.");using var m=new MemoryStream();s.CopyTo(m);return m.ToArray();}
}
