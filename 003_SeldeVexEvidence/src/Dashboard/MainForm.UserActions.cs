/*
 * Handles the dashboard's user-management actions (activation reset, activation QR, photo,
 * profile, permissions) plus a few inventory and layout helpers. Every local change calls
 * CheckUserWrite before any dialog and again just before writing, because a sync, an update or a
 * workspace switch may start while a modal window is open. The two remote actions set syncing and
 * syncCancel and wrap their PostmanClient calls in BeginSyncUi/FinishSyncUi. Their finally block
 * then either performs a close deferred during the sync or queues discovery. Local edits end with
 * QueueUserSync, which posts SynchronizeAsync so the changed user data is sent on.
 */
using System.Drawing;
using System.IO.Compression;
using System.Text.Json;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Maintenance;
using SeldeVex.Evidence.Users;
namespace SeldeVex.Evidence.Dashboard;
internal sealed partial class MainForm:Form
{
 static readonly Color Navy=UiDesign.Navy,Petrol=UiDesign.Petrol,Pale=UiDesign.Pale;
 static readonly System.Globalization.CultureInfo Inv=System.Globalization.CultureInfo.InvariantCulture;
 /// <summary>
 /// Reads the worker's current device binding before asking for confirmation, so the prompt names
 /// the real device. After the reset it reads the binding again, because the worker may already be
 /// bound to a new device.
 /// </summary>
 async Task ResetUserAsync(string id)
 {
  // Silently ignores the request while another sync, an update or a deferred close is pending, so
  // only one remote operation owns syncCancel at a time.
  if(syncing||installingUpdate||closeAfterSync)return;
  try
  {
   CheckUserWrite(work.PathDb);
   // syncing is set before the first await so that CheckUserWrite and re-entrant handlers refuse
   // meanwhile. The token source is disposed when this block ends, after the inner finally has
   // already cleared syncCancel.
   syncing=true;using var cancellation=new CancellationTokenSource();syncCancel=cancellation;
   try
   {
  BeginSyncUi("RESET AKTIVACE");
  InvalidateDiscovery("Reset aktivace");
  using var client=new PostmanClient(EasyKeys.ReadWin(),null);
  // The client must be bound before any user call. A missing syncState throws here and ends in the
  // outer catch, which shows the not-confirmed warning. The cached registrations are dropped so
  // that no stale list survives a failure.
  await(syncState??throw new InvalidOperationException("SYNC není nastaven.")).BindActiveAsync(work,client,cancellation.Token);
  mobileRegistrations=null;
  var current=await client.ReadUserBinding(id,cancellation.Token);
  if(current==null)
  {
   await RefreshMobileRegistrationsAsync(client,cancellation.Token);
   MessageBox.Show(this,"Pracovník "+id+" nemá přidělené zařízení. Lze vydat nový QR.","RESET AKTIVACE");
   return;
  }
  // closeAfterSync is checked again because a close may have been requested during the awaits.
  // Returning here still runs the finally block, which then closes the form.
  if(closeAfterSync||!Confirm("Resetovat aktivaci pracovníka "+id+" ("+current+")?\n\nPokud je starý telefon dostupný, nejprve dokonči rozpracované úkoly a SYNC až do ACK-W.\nStarý telefon ztratí přístup k SYNC. Lokální neodeslaná data se nepřenesou. Otevřené úkoly budou doručeny znovu bez lokálního rozpracování.\nProfil, oprávnění, fotografie a odeslaná evidence zůstanou zachovány. Pokračovat?"))return;
  await client.ResetUser(id,current,cancellation.Token);
  var replacement=await client.ReadUserBinding(id,cancellation.Token);
  await RefreshMobileRegistrationsAsync(client,cancellation.Token);
  // A null replacement means no device is bound yet, so the admin is told to issue a new QR.
  // Otherwise the new device is named and no further QR should be issued.
  MessageBox.Show(this,replacement==null?"Reset potvrzen. Nyní použij GENEROVAT QR PRACOVNÍKA.":"Původní zařízení bylo odpojeno. Pracovník již má nové zařízení: "+replacement+". Nevydávej další QR.","RESET AKTIVACE – PASS",MessageBoxButtons.OK,MessageBoxIcon.Information);
   }
   finally
   {
    syncCancel=null;FinishSyncUi();
    // The close is posted through BeginInvoke, so Close runs from the message loop after this
    // handler has finished its cleanup.
    if(!IsDisposed&&!Disposing){if(closeAfterSync){closeAfterSync=false;BeginInvoke(new Action(Close));}else{QueueDiscovery(true);}}
   }
  }catch(Exception e){if(!IsDisposed&&!Disposing)MessageBox.Show(this,"Reset nepotvrzen. Ověř aktuální přidělení opětovným otevřením RESET AKTIVACE. Neodstraňuj data.\n"+e.Message,"RESET AKTIVACE – NEPOTVRZENO",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
 async Task ShowUserQrAsync(string id)
 {
  if(syncing||installingUpdate||closeAfterSync)return;
  UserPublication publication;
  // These locals live outside the inner try because they are read after its finally block. closing
  // remembers that this call started the close, since closeAfterSync is cleared at that point.
  long expires=0;
  byte[] bytes=null;
  var closing=false;
  try
  {
   CheckUserWrite(work.PathDb);publication=UserRegistry.ReadPublication(work.PathDb,id);
   // Reads the publication and rejects an inactive profile before the confirmation, so no key is
   // generated for an inactive worker.
   if(!publication.Profile.Fields.Active)throw new InvalidOperationException("Neaktivního pracovníka nelze aktivovat.");
   if(!Confirm("Vydat nový jednorázový aktivační QR pro pracovníka "+id+"? Starší nepoužitý QR přestane platit. Při úspěšné nové aktivaci bude předchozí mobilní registrace nahrazena."))return;
   // Repeats the write check because the confirmation dialog gave other actions a chance to start.
   CheckUserWrite(work.PathDb);syncing=true;using var cancellation=new CancellationTokenSource();syncCancel=cancellation;
   try
   {
  BeginSyncUi("AKTIVACE PRACOVNÍKA");
  InvalidateDiscovery("Aktivace pracovníka");
  using var client=new PostmanClient(EasyKeys.ReadWin(),null);
  // A fresh key is created for each issue. It is embedded in the QR payload together with the
  // profile and permissions, and the same key is sent to the server below. The PNG is built before
  // any network call.
  var key=UserSyncFormat.NewKey();
  var png=UserQr.Png(UserQr.ActivationPayload(publication.Profile,publication.Permissions,key));
  await(syncState??throw new InvalidOperationException("SYNC není nastaven.")).BindActiveAsync(work,client,cancellation.Token);
  mobileRegistrations=null;
  // Expiry is now plus 86 340 s, which is 23 h 59 min. For example, 1 000 000 gives 1 086 340. The
  // same value goes to the server and into the dialog text.
  expires=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+86340;
  await client.IssueMobileRegistrationAsync(publication,key,expires,cancellation.Token);
  // bytes is set only after the server has accepted the registration. If
  // IssueMobileRegistrationAsync throws, bytes stays null and no QR is shown.
  bytes=png;
  await RefreshMobileRegistrationsAsync(client,cancellation.Token);
   }
   finally
   {
    syncCancel=null;FinishSyncUi();
    if(!IsDisposed&&!Disposing)
    {
     if(closeAfterSync){closing=true;closeAfterSync=false;BeginInvoke(new Action(Close));}
     else QueueDiscovery(true);
    }
   }
   // The dialog opens only after the sync UI has been finished and only if no close is pending. A
   // publication is shown only when its key was registered.
   if(bytes!=null&&!IsDisposed&&!Disposing&&!closing&&!closeAfterSync&&publication!=null)ShowUserQr(publication.Profile,publication.Permissions,bytes,expires);
  }catch(Exception e){if(!IsDisposed&&!Disposing)MessageBox.Show(this,e.Message=="POSTMAN_HTTP_409"?"POSTMAN odmítl vydání QR (HTTP 409). U17 nepodporuje nahrazení obsazené registrace nebo existuje konflikt profilu. Žádný nový QR nebyl potvrzen. Původní registrace nebyla z WIN resetována.":e.Message,"QR – aktivace nepotvrzena",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 }
 /// <summary>
 /// Shows the generated PNG in a modal dialog. The save button writes the original PNG bytes
 /// unchanged, not a re-encoding of the displayed image.
 /// </summary>
 void ShowUserQr(UserProfile profile,UserPermissionState permissions,byte[] bytes,long expires)
 {
  using var source=new MemoryStream(bytes,false);
  // The image is decoded with validation, so bytes that are not a valid image throw before any
  // dialog is built.
  using var image=Image.FromStream(source,true,true);
  using var dialog=new Form{Text="QR pracovníka | EVIDENCE",Font=Font,StartPosition=FormStartPosition.CenterParent,Size=new Size(650,690),MinimumSize=new Size(360,420),AutoScaleMode=AutoScaleMode.Dpi,MinimizeBox=false};
  var info=Info($"NUMER ID {profile.Id} | {profile.Fields.FirstName} {profile.Fields.LastName} | {(profile.Fields.Active?"Aktivní":"Neaktivní")} | Oprávnění: {PermissionBits.Summary(permissions.Mask)}");info.Dock=DockStyle.Top;
  var warning=Info("AKTIVAČNÍ QR – obsahuje tajný jednorázový klíč. Předej pouze danému pracovníkovi. Platnost do "+DateTimeOffset.FromUnixTimeSeconds(expires).ToLocalTime().ToString("dd.MM.yyyy HH:mm")+".");warning.Dock=DockStyle.Top;
  var preview=new PictureBox{Dock=DockStyle.Fill,BackColor=Color.White,SizeMode=PictureBoxSizeMode.Zoom,Image=image};
  // The labels wrap to the dialog width (UserQrDialog).
  var wrap=new UserQrDialog{dialog=dialog,info=info,warning=warning,profile=profile,bytes=bytes};dialog.ClientSizeChanged+=wrap.DialogResized;wrap.FitLabels();
  // The suggested file name is the cleaned full name followed by the ID. OverwritePrompt asks
  // before replacing an existing file.
  var bar=Bar();bar.Dock=DockStyle.Bottom;var save=ButtonOf("ULOŽIT PNG",()=>{using var saveDialog=new SaveFileDialog{Filter="PNG|*.png",FileName=$"{(profile.Fields.FirstName+" "+profile.Fields.LastName).Clean()} - {profile.Id}.png",OverwritePrompt=true};if(saveDialog.ShowDialog(dialog)==DialogResult.OK)File.WriteAllBytes(saveDialog.FileName,bytes);});
  // The fill control is added first and the bar last. Later-added controls dock first, so the bar
  // takes the bottom, info docks above warning, and the preview fills the rest. The Image is
  // detached before the using block disposes it.
  var done=ButtonOf("ZAVŘÍT",()=>dialog.DialogResult=DialogResult.Cancel);done.DialogResult=DialogResult.Cancel;bar.Controls.Add(save);bar.Controls.Add(done);dialog.Controls.Add(preview);dialog.Controls.Add(warning);dialog.Controls.Add(info);dialog.Controls.Add(bar);dialog.CancelButton=done;dialog.ShowDialog(this);preview.Image=null;
 }
 /// <summary>
 /// When remove is set, bytes stays null and that null is passed to SetPhoto. Removing when no
 /// photo exists returns without a prompt.
 /// </summary>
 void EditPhoto(UserProfile original,bool remove)
 {
  var path=work.PathDb;CheckUserWrite(path);var current=UserRegistry.ReadPhoto(path,original);byte[] bytes=null;
  if(remove)
  {
   if(current==null||!Confirm("Odstranit fotografii uživatele "+original.Id+"?"))return;
  }
  else
  {
   using(var dialog=new OpenFileDialog{Title="Vybrat profilovou fotografii",Filter="Fotografie (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",CheckFileExists=true,Multiselect=false,RestoreDirectory=true})
   {
    if(dialog.ShowDialog(this)!=DialogResult.OK)return;
    // The preview decodes the same bytes returned by Load, so what the admin approves is exactly
    // what gets stored.
    bytes=UserPhotos.Load(dialog.FileName);
    using(var preview=new Form{Text="Náhled fotografie | EVIDENCE",Font=Font,StartPosition=FormStartPosition.CenterParent,Size=new Size(410,450),MinimumSize=new Size(310,330),AutoScaleMode=AutoScaleMode.Dpi,MinimizeBox=false,MaximizeBox=false})
    {
     using(var decoded=UserPhotos.Decode(bytes))
     {
      var image=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom,Image=decoded,BackColor=Color.White};
      var info=Info($"JPEG 256 × 256 | {bytes.Length:N0} B | automatický ořez");info.Dock=DockStyle.Top;
      var barPanel=Bar();barPanel.Dock=DockStyle.Bottom;
      var confirm=ButtonOf("ULOŽIT FOTO",()=>preview.DialogResult=DialogResult.OK);
      var cancel=ButtonOf("ZRUŠIT",()=>preview.DialogResult=DialogResult.Cancel);
      barPanel.Controls.Add(confirm);barPanel.Controls.Add(cancel);
      preview.Controls.Add(image);preview.Controls.Add(info);preview.Controls.Add(barPanel);
      preview.AcceptButton=confirm;preview.CancelButton=cancel;
      if(preview.ShowDialog(this)!=DialogResult.OK)return;
      // Detaches the bitmap before the using block disposes it, so the PictureBox never holds a
      // disposed image.
      image.Image=null;
     }
    }
   }
  }
  // Checked again after the file and preview dialogs. SetPhoto receives a capacity check that it
  // runs against its db.
  CheckUserWrite(path);
  UserRegistry.SetPhoto(path,work.Backups,original,bytes,db=>WorkspaceBackup.CheckPhotoCapacity(work,db));
  // Reselects the user and keeps the detail panel open for the next refresh.
  userSelected=original.Id;userDetailOpen=true;QueueUserSync();
 }
 void QueueUserSync()
 {
  // Without a sync configuration, the change stays local and only the status text records that
  // users are unconfirmed.
  if(syncState==null){syncStatus="UŽIVATELÉ NEPOTVRZENI – SYNC není nastaven";return;}
  // Posted instead of awaited, so the caller returns first. The disposal check happens when the
  // posted action runs.
  BeginInvoke(new Action(async()=>{if(!IsDisposed&&!Disposing)await SynchronizeAsync();}));
 }
 void CheckUserWrite(string path)
 {
  // Requires that no sync, update or deferred close is active and that the path still equals the
  // current database. Path case is ignored. The workspace is then checked as well.
  Workspace.Need(!syncing&&!installingUpdate&&!closeAfterSync&&string.Equals(path,work.PathDb,StringComparison.OrdinalIgnoreCase),"Probíhá synchronizace, aktualizace nebo se změnil pracovní prostor. Opakuj editaci.");work.Check();
 }
 /// <summary>
 /// Returns null when the admin declines, an empty array when no other profile shares the e-mail,
 /// or else the conflicting IDs. Callers pass these IDs on to the save. The default button is No.
 /// </summary>
 string[] ApproveEmail(string path,UserFields fields,string except,IWin32Window owner=null)
 {
  var duplicates=UserRegistry.DuplicateEmailIds(UserRegistry.ReadProfiles(path),fields.Email,except);
  if(duplicates.Length>0&&MessageBox.Show(owner??this,"Stejný e-mail již mají pracovníci ID: "+string.Join(", ",duplicates)+". Přesto uložit?","EVIDENCE – potvrzení",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return null;
  return duplicates;
 }
 void ToggleUser(UserProfile original)
 {
  var path=work.PathDb;CheckUserWrite(path);
  // Copies the fields with only Active flipped. The e-mail check still runs because UpdateProfile
  // takes the approved duplicate list.
  var fields=original.Fields with{Active=!original.Fields.Active};
  if(!Confirm((fields.Active?"Aktivovat":"Deaktivovat")+" pracovníka "+original.Id+"? Historie zůstane zachována."))return;
  var duplicates=ApproveEmail(path,fields,original.Id);
  if(duplicates==null)return;
  CheckUserWrite(path);
  UserRegistry.UpdateProfile(path,work.Backups,original,fields,duplicates);
  userSelected=original.Id;QueueUserSync();
 }
 void EditUser(UserProfile original)
 {
  var path=work.PathDb;CheckUserWrite(path);
  // A new user starts from blank UserFields, and the checkbox takes its state from that record's
  // Active value.
  var fields=original?.Fields??new UserFields("","",null,null,null,true);
  using(var dialog=new Form{Text=(original==null?"Nový uživatel":"Upravit uživatele")+" | EVIDENCE",Font=Font,StartPosition=FormStartPosition.CenterParent,Size=new Size(600,680),MinimumSize=new Size(380,330),AutoScaleMode=AutoScaleMode.Dpi,MinimizeBox=false,MaximizeBox=false})
  {
   // The fields are validated, the duplicate e-mail is confirmed and the profile is saved by UserEditor.
   var e=new UserEditor{owner=this,path=path,original=original,dialog=dialog,panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(12)}};
   e.panel.Controls.Add(Info("NUMER ID: "+(original?.Id??"Přidělí WIN při uložení")));
   e.first=e.AddField("Jméno *",fields.FirstName);e.last=e.AddField("Příjmení *",fields.LastName);e.mail=e.AddField("E-mail",fields.Email);e.phone=e.AddField("Telefon",fields.Phone);e.note=e.AddField("Poznámka ADMINA",fields.Note,true);
   e.active=new CheckBox{Text="Aktivní uživatel",Checked=fields.Active,AutoSize=true};e.panel.Controls.Add(e.active);if(original==null)e.panel.Controls.Add(Info("Výchozí oprávnění: 0/9"));
   var bar=Bar();bar.Dock=DockStyle.Bottom;
   var save=ButtonOf("ULOŽIT",e.Save);
   var cancel=ButtonOf("ZRUŠIT",e.Cancel);
   bar.Controls.Add(save);bar.Controls.Add(cancel);dialog.Controls.Add(e.panel);dialog.Controls.Add(bar);
   e.panel.ClientSizeChanged+=e.PanelResized;e.FitFields();
   dialog.AcceptButton=save;dialog.CancelButton=cancel;UiDesign.ShowDialog(dialog,this);
  }
 }
 /// <summary>
 /// Reads the stored permissions once and gives that same state both to the editor and to
 /// SetPermissions. The callback does the write; a sync is queued only when the dialog returns OK.
 /// </summary>
 void EditPermissions(UserProfile profile)
 {
  var path=work.PathDb;CheckUserWrite(path);
  var expected=UserRegistry.ReadPermissions(path,profile.Id);
  using(var editor=new UserPermissionsEditor(profile,expected,mask=>{CheckUserWrite(path);UserRegistry.SetPermissions(path,work.Backups,expected,mask);userSelected=profile.Id;userDetailOpen=true;}))
  {
   editor.Font=Font;
   if(UiDesign.ShowDialog(editor,this)==DialogResult.OK)QueueUserSync();
  }
 }
 internal static readonly string[] Routes=new[]{"HOME","MAJETEK","HISTORIE","INVENTURA","BTK / SERVIS","LOKALITY","ČÍSELNÍKY","UŽIVATELÉ","ZÁLOHOVÁNÍ"};
 /// <summary>
 /// Keeps a task view's state: archive tab, selection, scroll position, sort, filter texts and
 /// checked row keys, compared ordinally.
 /// </summary>
 sealed class TaskViewMemory{internal int Archive;internal string Selected,Top;internal int Horizontal;internal string SortColumn;internal SortOrder Sort;internal string Worker="",State="",Date="";internal HashSet<string> Checked=new(StringComparer.Ordinal);}
 /// <summary>
 /// Allowed only when no sync is running, and only for a new plan (old is null) or a plan still in
 /// DRAFT status. Save also receives a capacity check for the plan.
 /// </summary>
 void EditInventoryPlan(InventoryPlan old)
 {
  if(syncing)throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
  if(old!=null&&old.Header.Status!="DRAFT")throw new InvalidOperationException("Pouze rozpracovaný plán lze editovat.");
  using(var editor=new InventoryPlanEditor(InventoryPlanner.Catalog(work.PathDb),old,64L,"INVENTURA"))
  {
   if(editor.ShowDialog(this)!=DialogResult.OK)return;
   InventoryPlanner.Save(work.PathDb,work.Backups,old,editor.PlanTitle,editor.PlanNote,editor.PlanDate,editor.WorkerId,editor.RegistryRevision,editor.Selection,db=>WorkspaceBackup.CheckPlanCapacity(work,db));
  }
 }
 /// <summary>
 /// Builds the plan and rejects it if the constructed header's revision differs from the
 /// publication's header.
 /// </summary>
 internal static InventoryPlan ToInventoryPlan(TaskPublication x){var plan=new InventoryPlan(x.Header,x.Items);if(plan.Header.Revision!=x.Header.Revision)throw new InvalidOperationException("Plán se změnil.");return plan;}
 /// <summary>
 /// RowCount++ yields the old count, so each control lands in a new auto-sized row appended at the
 /// bottom.
 /// </summary>
 static void AddMenuItem(Control c,TableLayoutPanel menu){int r=menu.RowCount++;menu.RowStyles.Add(new RowStyle(SizeType.AutoSize));c.Dock=DockStyle.Fill;menu.Controls.Add(c,0,r);}
async void CheckUpdatesManually()=>await CheckUpdateAsync(true);
 void OpenRuianMaintenance()=>ShowRuianMaintenance();
 void DisposeStatusTips(object sender,EventArgs e)=>statusTips.Dispose();
 void RefreshStatusTip(object sender,EventArgs e)=>statusTips.SetToolTip(status,status.Text);
 internal static Task RunInBackground(Action action)=>Task.Run(action);
 /// <summary>
 /// Runs the local database steps of a sync off the UI thread, one at a time as RunGeneration
 /// awaits them.
 /// </summary>
 static class GenerationRunner{internal static Task Publish(Workspace work,Action publish)=>RunInBackground(publish);}
 static void LayoutAskEditors(FlowLayoutPanel p,List<TextBox> edits)=>new AskLayout{p=p,edits=edits}.FitEditors();
 /// <summary>
 /// Uses the first cell as the row key, and an empty string when its value converts to null.
 /// </summary>
 internal static string RowId(DataGridViewRow row)=>Convert.ToString(row.Cells[0].Value)??"";
}
