/*
 * Approves proposed scan locations and archives assets from the dashboard's asset grids. In asset
 * grids, column 6 of each PROPOSED row shows the latest RÚIAN address, and a hover or click menu
 * there routes to approval or correction. An approval opens a modal dialog: either the full
 * address picker in ApproveLocationGroup or the short confirmation in ApproveKnownAsset. Both
 * write through LocationApproval.Approve and then invalidate discovery, re-render and queue
 * discovery again. Every entry point first checks the syncing, installingUpdate and closeAfterSync
 * flags, and ApproveLocationGroup also compares discoveryGeneration before and after its dialog so
 * that it rejects proposals that went stale while it was open.
 */
using System.Diagnostics; using SeldeVex.Evidence.Dictionaries; using SeldeVex.Evidence.Ruian;
namespace SeldeVex.Evidence.Dashboard;
sealed partial class MainForm:Form{System.Windows.Forms.DataGridView? assetProposalGrid;int lifecycleTabIndex;ConsolidationResult? consolidationResult;string? consolidationStatus;TreeView? consolidationTree;Label? consolidationInfo;readonly Label discoveryLabel=new(){TextAlign=System.Drawing.ContentAlignment.MiddleLeft,Width=430};readonly ProgressBar discoveryBar=new(){Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=25,Width=105};CancellationTokenSource? discoveryCancel;Task? discoveryWorker;int discoveryGeneration;DiscoveryResult? discoveryResult;DataGridView? discoveryGrid;Label? discoveryInfo;string? discoveryStatus;int inventoryTabIndex;
/// <summary>
/// The syncing, installingUpdate and closeAfterSync flags act as a shared busy guard. The approval,
/// correction and archive entry points check them before they start, and the approval paths check
/// them again after their dialog closes, because a sync or update could begin while the dialog was
/// open.
/// </summary>
bool resettingLab;Workspace work;readonly Panel body=new(){Dock=DockStyle.Fill,Padding=new(16,12,16,8),BackColor=UiDesign.Pale};readonly Label status=new(){Dock=DockStyle.Bottom,Height=24,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,BackColor=Color.White,ForeColor=UiDesign.Muted};readonly ToolTip statusTips=new();readonly Dictionary<string,Button> nav=new();string? page="HOME";(string,string)? selected;DashboardData data;string? message;readonly EasyState syncState;readonly bool autoSync;CancellationTokenSource? syncCancel;bool syncing;bool closeAfterSync;string? syncStatus="SYNC – čeká";DateTimeOffset? lastSync;string? syncTimeWarning;Button? updateButton;bool checkingUpdate;bool installingUpdate;CancellationTokenSource? updateCancel;bool disposingPage;int locationTabIndex;bool closingBackupDone;int maintenanceTabIndex;MobileRegistrationSnapshot? mobileRegistrations;readonly Label monthlyStatusLabel=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};readonly ProgressBar monthlyProgressBar=new(){Dock=DockStyle.Right,Width=160,Visible=false};readonly System.Windows.Forms.Timer monthlyTimer=new(){Interval=500};LatestUiProgress<DiscoveryProgress>? monthlyReports;CancellationTokenSource? monthlyCancel;string? monthlyPhase;string? monthlyResult="";string? monthlyStartupNotice="";Stopwatch? monthlyWatch;bool monthlyCloseRequested;int smartAssetPre;bool smartAssetExpanded;Panel? syncOverlay;Panel? syncSide;Panel? syncShell;Bitmap? syncBackdrop;Label? syncTitle;ProgressBar? syncProgress;PageUiSnapshot? syncSnapshot;string? syncPage;string? syncUiWarning;readonly Dictionary<(string,bool,string),TaskViewMemory> taskViewMemory=new();string? userQuery;int userActivity;string? userSelected;bool userDetailOpen;
/// <summary>
/// SelectedGroup can throw, for example when nothing usable is selected, so the call runs inside
/// the same warning dialog that ApproveLocationGroup uses for its own errors.
/// </summary>
void ApproveGroup(TreeView tree){try{ApproveLocationGroup(SelectedGroup(tree));}catch(Exception e){MessageBox.Show(this,e.Message,"EVIDENCE – kontrola schválení",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// The generation is read before the dialog opens and checked again with DiscoveryCurrent after it
/// closes. If a rediscovery ran in between, the stale choice is rejected instead of being saved.
/// Choices are ordered by descending GPS-target support. When assetScope is given and only one row
/// exists, that row is preselected. Only an asset-scoped call passes s.scope.Validate as the extra
/// check inside Approve. QueueDiscovery sits in a finally block so that discovery restarts even if
/// Render throws.
/// </summary>
void ApproveLocationGroup(ConsolidationGroup group,AssetLocationTarget[]? assetScope=null){try{if(syncing||installingUpdate||closeAfterSync)throw new InvalidOperationException("Počkej na dokončení aktuální operace.");work.Check();var generation=discoveryGeneration;var s=new LocationApprovalState{rows=group.Rows,operators=LocationApproval.Operators(work.PathDb),known=LocationApproval.Known(work.PathDb),map=new(StringComparer.Ordinal),scope=new AssetScopeCheck{group=group,assetScope=assetScope}};if(s.operators.Length==0)throw new InvalidOperationException("Nejprve založ aktivního pracovníka v ČÍSELNÍKY → Pracovníci. Schválení bez identifikace pracovníka není dovoleno.");using var form=new Form{Text="Schválení místa skenu – HI",Size=new(1000,700),MinimumSize=new(740,490),StartPosition=FormStartPosition.CenterParent,Font=Font};s.form=form;s.grid=Grid(new[]{"Klíč","Adresa / lokalita","Podpora GPS cílů","Min. m","Max. m"},Array.Empty<object[]>());foreach(var c in LocationApproval.Choices(s.rows).OrderByDescending(s.SupportOf))s.AddChoice(c);s.info=Info("Vyber adresu. Podpora = počet GPS cílů, u kterých je adresa mezi zobrazenými kandidáty; ne potvrzení skutečnosti.");s.name=new TextBox{Width=220};s.tolerance=new TextBox{Width=75,Text="50"};s.op=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=240};foreach(var o in s.operators)s.op.Items.Add(o.Id+" — "+o.FirstName+" "+o.LastName);s.op.SelectedIndex=-1;s.reason=new TextBox{Width=280,Text="HI ověření místa skenu"};s.grid.SelectionChanged+=s.OnSelectionChanged;s.grid.ClearSelection();if(assetScope is not null&&s.grid.Rows.Count==1){s.grid.Rows[0].Selected=true;s.info.Text+=" 1 adresa, "+s.rows.Length+" SN.";}var selectRow=Bar();selectRow.Controls.Add(ButtonOf("EXISTUJÍCÍ LOKALITY",s.AddKnownLocations));s.adm=new TextBox{Width=95};s.city=new TextBox{Width=135};s.street=new TextBox{Width=135};s.house=new TextBox{Width=70};var searchRow=Bar();searchRow.Controls.Add(Info("ADM"));searchRow.Controls.Add(s.adm);searchRow.Controls.Add(Info("Obec"));searchRow.Controls.Add(s.city);searchRow.Controls.Add(Info("Ulice / část"));searchRow.Controls.Add(s.street);searchRow.Controls.Add(Info("Č. domu"));searchRow.Controls.Add(s.house);form.FormClosing+=s.OnFormClosing;s.searchButton=ButtonOf("HLEDAT V CELÉM RÚIAN",()=>{});s.searchButton.Click+=s.OnSearchClick;selectRow.Controls.Add(s.searchButton);var nameRow=Bar();nameRow.Controls.Add(Info("Název lokality"));nameRow.Controls.Add(s.name);nameRow.Controls.Add(Info("Tolerance m"));nameRow.Controls.Add(s.tolerance);var approver=Bar();approver.Controls.Add(Info("Schvalující pracovník"));approver.Controls.Add(s.op);approver.Controls.Add(Info("Důvod"));approver.Controls.Add(s.reason);var buttons=Bar();buttons.Controls.Add(ButtonOf("POTVRDIT VYBRANÝ ROZSAH",s.Approve));buttons.Controls.Add(ButtonOf("ZRUŠIT",s.Cancel));form.Controls.Add(Section(s.grid,Heading($"{group.Members.Length} událostí | {group.Assets} zařízení | {s.rows.Length} GPS cílů"),Info("Vyhledávání: ADM nebo přesný název obce + č. domu, volitelně ulice. Zadej českou diakritiku. Schválení je vždy výslovné."),searchRow,selectRow,s.info,nameRow,approver,buttons));if(UiDesign.ShowDialog(form,this)!=DialogResult.OK||s.chosen is null)return;if(!DiscoveryCurrent(generation)||syncing||installingUpdate||closeAfterSync)throw new InvalidOperationException("Návrhy již nejsou aktuální. Obnov skupiny.");work.Check();var rows=s.rows;var chosen=s.chosen;var receipt=LocationApproval.Approve(work.PathDb,work.Backups,rows,chosen,s.create,s.operatorId!,Workspace.Now(),s.why,assetScope is null?null:s.scope.Validate);MessageBox.Show(this,$"ULOŽENO: {rows.Length} GPS cílů.\n{chosen.Name} — {chosen.Address}\nOvěřená záloha: {receipt.path}","EVIDENCE – PASS");InvalidateDiscovery("Schválení uloženo – obnova návrhů");locationTabIndex=2;try{Render();}finally{QueueDiscovery(false);}}catch(Exception e){MessageBox.Show(this,e.Message,"EVIDENCE – kontrola schválení",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// Grids that have a "Výběr" checkbox column are toggled in bulk through AssetSelection. Other
/// grids get row selection limited to visible rows, so rows hidden by a filter are never selected.
/// </summary>
static void SelectVisibleAssets(DataGridView g){if(g.Columns.Contains("Výběr")){AssetSelection.Bulk(g,true);return;}g.ClearSelection();foreach(DataGridViewRow r in g.Rows)if(r.Visible)r.Selected=true;}
/// <summary>
/// Mirrors SelectVisibleAssets: the checkbox column is cleared in bulk when present, and otherwise
/// the grid's row selection is cleared.
/// </summary>
static void ClearAssetSelection(DataGridView g){if(g.Columns.Contains("Výběr")){AssetSelection.Bulk(g,false);return;}g.ClearSelection();}
/// <summary>
/// Matches a grid row to an asset by GTIN in cell 0 and serial in cell 1, both read with the Inv
/// culture. The result is null when no asset matches, and SingleOrDefault throws if two assets
/// share both values.
/// </summary>
DashboardRow? AssetRow(DataGridViewRow r)=>data.Assets.SingleOrDefault(a=>a.Gtin==Convert.ToString(r.Cells[0].Value,Inv)&&a.Serial==Convert.ToString(r.Cells[1].Value,Inv));
/// <summary>
/// Reads discoveryResult once into a local. The result is null before any discovery has finished,
/// or when no discovery row has the position's Kind and TargetId.
/// </summary>
DiscoveryRow? Proposal(AssetPosition p){var d=discoveryResult;return d is null?null:d.Rows.SingleOrDefault(r=>r.Input.Kind==p.Kind&&r.Input.Id==p.TargetId);}
/// <summary>
/// Returns early during a sync or when the grid is gone. Only PROPOSED rows change. The stored
/// label is replaced by the discovery address only when the position has no LocationId and the
/// discovery status starts with "RUIAN_". For example, a proposal without a LocationId whose row
/// has a RUIAN_ status and address "A" shows "A". Every PROPOSED cell is colored Firebrick and
/// given the approve/correct tooltip.
/// </summary>
void RefreshAssetProposalLabels(){var g=assetProposalGrid;if(g is null||g.IsDisposed||syncing)return;foreach(DataGridViewRow r in g.Rows){var p=AssetRow(r)?.Position;if(p is null||p.Status!="PROPOSED")continue;var d=Proposal(p);var text=p.Label;if(p.LocationId is null&&d is not null){var a=d.Address;if(a is not null&&d.Status.StartsWith("RUIAN_",StringComparison.Ordinal))text=a;}var c=r.Cells[6];c.Value=text;c.Style.ForeColor=System.Drawing.Color.Firebrick;c.Style.SelectionForeColor=System.Drawing.Color.Firebrick;c.ToolTipText="Neschválená lokalita – SCHVÁLIT / OPRAVIT";}}
/// <summary>
/// The menu opens only on column 6 of a PROPOSED row, after a 550 ms hover or on a click, and the
/// target is fixed when it opens (ProposalMenu). The menu and timer are disposed with the grid.
/// </summary>
void SetupAssetLocationActions(DataGridView g){assetProposalGrid=g;RefreshAssetProposalLabels();var m=new ProposalMenu{owner=this,grid=g,menu=new(),timer=new System.Windows.Forms.Timer{Interval=550}};var approve=new ToolStripMenuItem("SCHVÁLIT");var correct=new ToolStripMenuItem("OPRAVIT");m.menu.Items.AddRange(new ToolStripItem[]{approve,correct});approve.Click+=m.OnApprove;correct.Click+=m.OnCorrect;m.menu.Closed+=m.OnMenuClosed;m.timer.Tick+=m.OnTimerTick;g.CellMouseEnter+=m.OnCellMouseEnter;g.CellMouseLeave+=m.OnCellMouseLeave;g.CellMouseClick+=m.OnCellMouseClick;g.Disposed+=m.OnDisposed;g.Disposed+=delegate{assetProposalGrid=null;};}
/// <summary>
/// Captures the asset's position fresh from the database instead of trusting the grid, then
/// resolves its discovery input again. If RÚIAN is unavailable now but the last discovery row has
/// the same Fix, that persisted row is reused, so an outage does not block an approval that was
/// already computed. A SCAN with a KNOWN_MATCH and an existing LocationId goes to the short dialog.
/// Every other case becomes a one-row "ASSET" group scoped to these targets.
/// </summary>
void ApproveAssetProposal((string Kind,string Id) key){try{if(syncing||installingUpdate||closeAfterSync)return;var targets=AssetLocations.Capture(work.PathDb,new[]{key},Workspace.Now());var current=targets.Single().Position;Workspace.Need(current.Status=="PROPOSED"&&current.Kind is not null&&current.TargetId is not null,"Návrh již není aktuální.");var snapshot=LocationDiscovery.Capture(work.PathDb);var input=snapshot.Inputs.SingleOrDefault(x=>x.Kind==current.Kind&&x.Id==current.TargetId)??throw new InvalidOperationException("Návrh již není aktuální.");var row=LocationDiscovery.Resolve(input,snapshot.Locations,null,"RÚIAN návrh ještě nebyl vypočten.");if(row.Status=="RUIAN_UNAVAILABLE"&&Proposal(current)is {} persisted&&persisted.Input.Fix==input.Fix)row=persisted;Workspace.Need(LocationApproval.Choices(new[]{row}).Length>0,"Adresa zatím není určena. Použij OPRAVIT nebo počkej na návrhy RÚIAN.");if(input.Kind=="SCAN"&&row.Status=="KNOWN_MATCH"&&current.LocationId is not null){var location=snapshot.Locations.Single(l=>l.Id==current.LocationId);ApproveKnownAsset(targets,row,location);return;}ApproveLocationGroup(new ConsolidationGroup("ASSET","ASSET",new[]{row},row.Input.Members??Array.Empty<DiscoveryMember>()),targets);}catch(Exception e){MessageBox.Show(this,e.Message,"EVIDENCE – schválení lokality",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// The worker is preselected only when exactly one active worker exists. Confirm stays disabled
/// until a worker is picked. The approval reuses the existing location with create set to false and
/// validates the targets at the same timestamp it records. The receipt path goes to the status
/// message rather than to a message box.
/// </summary>
void ApproveKnownAsset(AssetLocationTarget[] targets,DiscoveryRow row,Location location){var operators=LocationApproval.Operators(work.PathDb);Workspace.Need(operators.Length>0,"Vyžadován aktivní pracovník.");using var form=new Form{Text="SCHVÁLIT LOKALITU",StartPosition=FormStartPosition.CenterParent,Size=new(650,300),MinimumSize=new(500,260),Font=Font};var combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320};foreach(var value in operators)combo.Items.Add(value.Id+" — "+value.FirstName+" "+value.LastName);combo.SelectedIndex=operators.Length==1?0:-1;var confirm=ButtonOf("SCHVÁLIT",()=>{if(combo.SelectedIndex>=0)form.DialogResult=DialogResult.OK;});confirm.Enabled=combo.SelectedIndex>=0;combo.SelectedIndexChanged+=delegate{confirm.Enabled=combo.SelectedIndex>=0;};var cancel=ButtonOf("STORNO",()=>form.DialogResult=DialogResult.Cancel);form.CancelButton=cancel;form.AcceptButton=confirm;var buttons=Bar();buttons.Controls.AddRange(new System.Windows.Forms.Control[]{confirm,cancel});var who=Bar();who.Controls.Add(Info("Schvalující pracovník"));who.Controls.Add(combo);form.Controls.Add(Section(new Panel{Dock=DockStyle.Fill},Heading(location.Address),Info("SN: "+targets[0].Serial+" – potvrdit navrženou lokalitu"),who,buttons));if(UiDesign.ShowDialog(form,this)!=DialogResult.OK)return;if(syncing||installingUpdate||closeAfterSync)return;var now=Workspace.Now();var receipt=LocationApproval.Approve(work.PathDb,work.Backups,new[]{row},location,false,operators[combo.SelectedIndex].Id,now,"HI – schválení z MAJETKU",db=>AssetLocations.ValidateTargets(db,targets,now));message="Lokalita schválena | "+receipt.path;InvalidateDiscovery("Schválení uloženo – obnova návrhů");try{Render();}finally{QueueDiscovery(false);}}
/// <summary>
/// SCAN and MANUAL proposals with a target id open the editor on that single target. Every other
/// proposal opens it with no target keys and the final flag set to true.
/// </summary>
void CorrectAssetProposal((string Kind,string Id) key){try{if(syncing||installingUpdate||closeAfterSync)return;var targets=AssetLocations.Capture(work.PathDb,new[]{key},Workspace.Now());var current=targets.Single().Position;Workspace.Need(current.Status=="PROPOSED","Návrh již není aktuální.");if((current.Kind is "SCAN" or "MANUAL")&&current.TargetId is not null)EditLocation(new[]{(current.Kind,current.TargetId)!},targets,false);else EditLocation(Array.Empty<(string,string)>(),targets,true);}catch(Exception e){MessageBox.Show(this,e.Message,"EVIDENCE – oprava lokality",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// Does nothing while busy or when no asset is selected.
/// </summary>
void ArchiveSelectedAssets(DataGridView g){if(syncing||installingUpdate||closeAfterSync)return;var keys=SelectedAssets(g); if(keys.Length==0)return;
 // The first confirmation lists the second value of each selected key, one per line, so the user
 // sees exactly which items will be moved.
 if(!Confirm($"Opravdu chcete vymazat {keys.Length} položek majetku?\n{string.Join("\n",keys.Select(k=>k.Item2))}\nMajetek a historie zůstanou v archivu.")) return;
 // A second step requires the typed phrase, which AssetArchive.Confirmation accepts or rejects.
 // Cancelling returns null and stops the archive.
 var answer=Ask("OPRAVDU VYMAZAT?",new[]{"Pro potvrzení napište přesně OPRAVDU VYMAZAT"},new[]{""}); if(answer==null||!AssetArchive.Confirmation(answer[0])) return;
 // The typed answer is passed on to AssetArchive.Change together with the keys. The status message
 // is set only after that call returns inside Run.
 Run(()=>{AssetArchive.Change(work,keys,true,answer[0]);message="Majetek přesunut do archivu: "+keys.Length;},false);}}
