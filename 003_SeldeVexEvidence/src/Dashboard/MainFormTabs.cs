/*
 * Builds the locations, dictionary, backup and maintenance pages of the main dashboard, and runs
 * the backup that happens when the window closes. Pages read either a read snapshot of the
 * workspace database or the in-memory data, then build grids and button bars through the shared
 * Grid, Bar and Section helpers. Button actions go to small helper objects that keep a reference
 * back to this form. Selected tab indices are stored in fields, so a rebuilt page reopens on the
 * same tab. Closing runs the exit backup once, guarded by closingBackupDone, and postpones the
 * close while a sync is running.
 */
using System.Data;
using System.Diagnostics;
using System.Text;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Maintenance;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    /// <summary>
    /// Builds a four-tab locations page. Each rows entry holds plain values read from a single read
    /// snapshot, so the grid needs nothing from the database once the using block has disposed it.
    /// </summary>
    private Control Locations()
    {
        var rows = new List<object[]>();
        using(var db=Database.Database.OpenReadSnapshot(work.PathDb))
        {
            // Events with origin ASSET_APPROVAL are skipped. A SCAN origin is read as SCAN and
            // every other origin as MANUAL, so an origin of IMPORT would be looked up under
            // MANUAL.
            foreach(var a in data.History)foreach(var h in a.History.Where(x=>x.Origin!="ASSET_APPROVAL"))
            {
                var src=h.Origin=="SCAN"?"SCAN":"MANUAL";
                var o=SeldeVex.Evidence.Gps.GpsLocations.Read(db,src,h.Id);
                rows.Add(new object[]{src,h.Id,a.Serial,Display(o.GpsOrigin),Display(o.Fix.Status),
                    o.Fix.Latitude,o.Fix.Longitude,o.Fix.AccuracyM,Display(o.Status),o.LocationId,o.Manual?.LocationName,o.Manual?.LocationAddress});
            }
            // Inventory sessions have no serial number, so the SN column is null for these rows.
            foreach(var r in db.Query("SELECT inventory_session_id FROM inventory_sessions")){var o=SeldeVex.Evidence.Gps.GpsLocations.Read(db,"SESSION",r[0]);rows.Add(new object[]{"SESSION",r[0],null,Display(o.GpsOrigin),Display(o.Fix.Status),o.Fix.Latitude,o.Fix.Longitude,o.Fix.AccuracyM,Display(o.Status),o.LocationId,o.Manual?.LocationName,o.Manual?.LocationAddress});}
        }
        var g=Grid(["Druh","UUID","SN","Původ GPS","GPS stav","Lat","Lon","Přesnost m","Přiřazení","ID lokality","Schválený název","Schválená adresa"],rows);
        g.MultiSelect=true;
        // CellFormatting changes only the text that is painted, so column 0 still holds the raw
        // kind code that is passed to GpsLocations.Read.
        g.CellFormatting+=(_,e)=>{if(e.ColumnIndex==0&&e.Value is string s){e.Value=Display(s);e.FormattingApplied=true;}};
        var bar=Bar();
        // Reads the GPS record again by database path, not from the disposed snapshot, for the
        // kind and id of the selected row, and shows it as indented JSON.
        bar.Controls.Add(ButtonOf("HISTORIE PŘIŘAZENÍ",()=>Run(()=>ShowText("GPS a rozhodnutí",System.Text.Json.JsonSerializer.Serialize(SeldeVex.Evidence.Gps.GpsLocations.Read(work.PathDb,(Cell(g,0)),Cell(g,1)),new System.Text.Json.JsonSerializerOptions{WriteIndented=true})),true)));
        bar.Controls.Add(ButtonOf("RUČNĚ PŘIŘADIT / ZMĚNIT LOKALITU",()=>CorrectLocations(g)));
        var tabs=new UiTabs{Dock=DockStyle.Fill};
        var records=new TabPage("Záznamy GPS");
        var suggestions=new TabPage("Automatické návrhy");
        records.Controls.Add(Section(g,bar));suggestions.Controls.Add(DiscoveryPage());
        tabs.TabPages.Add(records);tabs.TabPages.Add(suggestions);
        var consolidation=new TabPage("Konsolidace");
        consolidation.Controls.Add(ConsolidationPage());
        tabs.TabPages.Add(consolidation);
        var location=new TabPage("Umístění majetku");
        location.Controls.Add(AssetLocationPage());
        tabs.TabPages.Add(location);
        // Clamping to 0..3 matches the four tabs. The stored index lets a rebuilt page return to
        // the tab the user last had open.
        tabs.SelectedIndex=Math.Clamp(locationTabIndex,0,3);
        tabs.SelectedIndexChanged+=(_,_)=>locationTabIndex=tabs.SelectedIndex;
        return Section(tabs,Heading("LOKALITY A GPS"),Info(UiDesign.Subtitle("LOKALITY")));
    }
    /// <summary>
    /// Builds one tab for each of the products and locations tables. The column list comes from
    /// Database.Columns, and the first column orders the rows.
    /// </summary>
    private Control DictionariesPage()
    {
        var tabs=new UiTabs{Dock=DockStyle.Fill};
        foreach(var(table,title)in new[]{("products","Produkty"),("locations","Lokality")})
        {
            var cols=Database.Database.Columns(4)[table];
            string[][] rows;
            // Each table opens its own snapshot, and ToArray materialises the rows before the
            // snapshot is disposed.
            using(var db=Database.Database.OpenReadSnapshot(work.PathDb))rows=db.Query($"SELECT {string.Join(',',cols)} FROM {table} ORDER BY {cols[0]}").ToArray();
            var g=Grid(cols,rows.Select(x=>x.Cast<object>().ToArray()));
            // The editor receives the grid, the columns and the owner form, so the new and update
            // buttons can act on this table's rows.
            var d=new DictionaryEditor{title=title,table=table,g=g,cols=cols,owner=this};
            var bar=Bar();bar.Controls.Add(ButtonOf("NOVÝ",d.ShowNew));bar.Controls.Add(ButtonOf("UPRAVIT / DEAKTIVOVAT",d.ShowUpdate));
            var page=new TabPage(title);page.Controls.Add(Section(g,bar));tabs.TabPages.Add(page);
        }
        return Section(tabs,Heading("ČÍSELNÍKY"),Info(UiDesign.Subtitle("ČÍSELNÍKY")));
    }
    /// <summary>
    /// Order of checks: the base handler may already cancel the close, then monthly work may block
    /// it, then an update check is stopped, and a running sync postpones the close. Only after
    /// these does the exit backup run.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Once the backup has finished, a later close passes straight through without backing up
        // again.
        if(e.Cancel||closingBackupDone)return;
        if(StopMonthlyForClose()){e.Cancel=true;return;}
        // An update check is cancelled only when no update is pending, so a pending update keeps
        // its token.
        if(PendingUpdate==null)updateCancel?.Cancel();
        if(syncing)
        {
            e.Cancel=true;
            // closeAfterSync records the close request, and the current close is cancelled so the
            // sync can stop first.
            closeAfterSync=true;
            syncCancel?.Cancel();
            return;
        }
        try
        {
            var receipt=WorkspaceBackup.OnExit(work);
            // The generation binding is recorded only when no generation is pending. A null
            // syncState also reaches this branch, but the ?. call then does nothing.
            if(syncState?.GenerationPending!=true)
            {
                // A failure to bind is turned into an extra warning on the receipt, so the
                // verified backup still counts as done.
                try{syncState?.RecordBackupBinding(work,receipt);}
                catch(Exception x){receipt=receipt with{Warnings=[.. receipt.Warnings,"Záloha zachována, generační vazba nepotvrzena: "+x.Message]};}
            }
            // Set only after the backup succeeded. An exception before this point leaves it false,
            // so the next close attempt runs the backup again.
            closingBackupDone=true;
            InvalidateDiscovery("Ukončování");
            BackupWarnings(receipt);
        }
        catch(Exception ex)
        {
            // On a failed backup the pending update is dropped and the window stays open.
            PendingUpdate=null;
            e.Cancel=true;
            MessageBox.Show(this,"Automatická záloha při ukončení selhala. Aplikace zůstává otevřená.\n"+ex.Message,
                "EVIDENCE – BACKUP FAIL",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Shows a dialog only when the receipt carries at least one warning.
    /// </summary>
    private void BackupWarnings(BundleReceipt r)
    {
        if(r.Warnings.Length!=0)
            MessageBox.Show(this,"Lokální záloha ověřena. Upozornění:\n"+string.Join("\n",r.Warnings),"EVIDENCE – zálohování",MessageBoxButtons.OK,MessageBoxIcon.Warning);
    }
    /// <summary>
    /// Lists the backup ZIPs with their last-write UTC time and size in bytes. All buttons share
    /// one BackupActions object that holds the grid and the path array.
    /// </summary>
    private Control BackupPage()
    {
        var paths=WorkspaceBackup.Available();
        var g=Grid(["Záložní ZIP","Čas souboru UTC","Velikost B"],paths.Select(x=>new object[]{Path.GetFileName(x),File.GetLastWriteTimeUtc(x).ToString("yyyy-MM-dd HH:mm:ss",Inv),new FileInfo(x).Length}));
        var bar=Bar();var d=new BackupActions{g=g,paths=paths,owner=this};
        bar.Controls.Add(ButtonOf("VYTVOŘIT ZÁLOHU",d.CreateBackup));
        bar.Controls.Add(ButtonOf("OTEVŘÍT SLOŽKU ZÁLOH",d.OpenBackupFolder));
        bar.Controls.Add(ButtonOf("OVĚŘIT / DETAIL",d.Inspect));
        bar.Controls.Add(ButtonOf("OBNOVIT VYBRANOU ZÁLOHU",d.Restore));
        bar.Controls.Add(ButtonOf("DŮKAZY MIGRACE G001",d.ShowG001));
        bar.Controls.Add(ButtonOf("PŘIŘADIT OVĚŘENOU G001",RegisterInitialGeneration));
        bar.Controls.Add(ButtonOf("OBNOVIT ARCHIVOVANOU GENERACI",RestoreArchivedGeneration));
        bar.Controls.Add(ButtonOf("UVOLNIT MOBILNÍ PROVOZ",ReleaseGenerationMobile));
        var targetBar=Bar();
        string targetText;
        try{
            // A null configuration shows as "Vypnuto". A load exception is shown as text and does
            // not stop the page from building.
            var loaded=BackupLocations.Load(Workspace.Root);
            targetText=loaded?.Target??"Vypnuto";
        }catch(Exception error){targetText="Chyba nastavení: "+error.Message;}
        targetBar.Controls.Add(ButtonOf("VYBRAT DRUHÉ ÚLOŽIŠTĚ",d.ChooseSecondary));
        targetBar.Controls.Add(ButtonOf("VYPNOUT DRUHÉ ÚLOŽIŠTĚ",d.DisableSecondary));
        return Section(g,Heading("ZÁLOHOVÁNÍ A OBNOVA"),Info(
            $"SQLite V{CurrentSchema()} | REV {data.Revision} | aktuální integrita ověřena při načtení.\n"+
            $"Lokální: {WorkspaceBackup.Root}\nDruhé úložiště: {targetText}\nAutomatická záloha při ukončení: ZAPNUTO. Retence: 3 ověřené ZIP na každé úložiště.\nZIP integrita se ověřuje při výběru, SQLite při obnově. Interní bezpečnostní snímky se nemažou."),
            targetBar,bar);
    }
    /// <summary>
    /// The DETAIL button starts enabled only when exactly one row is selected and no sync is
    /// running. MaintenanceDetail is hooked to the grid's selection-change and double-click events.
    /// </summary>
    private void AttachMaintenanceDetail(DataGridView grid,FlowLayoutPanel bar)
    {
        var d=new MaintenanceDetail{owner=this,grid=grid};
        d.detail=ButtonOf("DETAIL",d.ShowDetail);
        bar.Controls.Add(d.detail);
        d.detail.Enabled=grid.SelectedRows.Count==1&&!syncing;
        grid.SelectionChanged+=d.SelectionChanged;
        grid.CellMouseDoubleClick+=d.CellDoubleClicked;
    }
    /// <summary>
    /// Example: first name A, last name B and id 7 give "A B (7)". No names with id 7 gives
    /// "Historický pracovník (7)". A null source gives "Neuveden".
    /// </summary>
    private static string EventWorker(HistoryEvent e)
    {
        var s=e.Source;
        if(s==null)return "Neuveden";
        var name=(s.GetValueOrDefault("operator_first_name")+" "+s.GetValueOrDefault("operator_last_name")).Trim();
        var id=s.GetValueOrDefault("operator_id");
        return (name.Length==0?"Historický pracovník":name)+(string.IsNullOrEmpty(id)?"":" ("+id+")");
    }
    /// <summary>
    /// Projects every asset and replays only events that were both created and dated at or before
    /// now, so events that are future-dated or recorded later are left out.
    /// </summary>
    private AssetState[] MaintenanceHistory(long now)=>SeldeVex.Evidence.History.HistoryState.Project(
        data.Assets.Select(a=>new SeldeVex.Evidence.Registry.RegistryAsset(a.Gtin,a.Serial,a.Date,null,null)),
        data.History.SelectMany(a=>a.History).Where(e=>e.Created<=now&&e.At<=now));
    private void ShowMaintenanceDetail(string gtin,string serial)
    {
        // Single throws when the asset is missing or duplicated, both in the data and in the
        // projection.
        var source=data.Assets.Single(a=>a.Gtin==gtin&&a.Serial==serial);long now=Workspace.Now();
        var state=MaintenanceHistory(now).Single(a=>a.Gtin==gtin&&a.Serial==serial);
        // Health state remains the current aggregate answer. Detail exposes the individual
        // dispatches and their audit status without turning the safety issue into a business event.
        var violations=HygieneGuard.UnprotectedDispatches(state,now).Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);
        // Keeps effective events up to now with codes E02, E04, E05, E06 or E09, newest first. The
        // last column flags the ids that HygieneGuard reports as unprotected dispatches.
        var rows=state.Effective.Where(e=>e.At<=now&&e.Code is "E02" or "E04" or "E05" or "E06" or "E09").OrderByDescending(e=>e.At)
            .Select(e=>new object[]{e.Id,When(e.At),e.Code is{}code?code+" – "+DataContractLabel(code):"",EventWorker(e),Display(e.Origin),e.Note,
                violations.Contains(e.Id)?"Porušení hygienického předpisu dle evidence":null}).ToArray();
        // The using block disposes the form after the modal dialog returns.
        var form=new Form{Text="DETAIL LŮŽKA – "+serial,Size=new(1100,650),MinimumSize=new(760,450),StartPosition=FormStartPosition.CenterParent};
        using(form)
        {
            var grid=Grid(["UUID","Čas UTC","Operace","Pracovník","Původ","Poznámka","Hygienická kontrola"],rows);
            form.Controls.Add(Section(grid,Heading(source.Product??"Lůžko"),Info($"GTIN: {gtin} | SN: {serial} | Výroba: {source.Date}"),
                Info($"Pohyb: {DisplayMovement(source)} | Lokalita: {source.CurrentAddress} | BTK: {DisplayBtkTerm(source.BtkTerm)} | Příští BTK: {source.Due}"),
                Info($"Výsledek BTK: {Display(source.BtkResult)} | Servis: {Display(source.Service)} | Hygiena: {DisplayHygiene(source)}"),
                Info("E02/E04/E05/E06/E09 – účinné záznamy; původní historie zůstává zachována.")));
            UiDesign.ShowDialog(form,this);
        }
    }
    /// <summary>
    /// Unknown codes are returned unchanged as their own label.
    /// </summary>
    private static string DataContractLabel(string code)=>code switch
    {
        "E02"=>"Výdej ze skladu","E04"=>"Převzetí od zákazníka","E05"=>"Servis / oprava","E06"=>"BTK","E09"=>"Dezinfekce",_=>code
    };
    private Control DisinfectionPage()
    {
        // Snapshot rendering avoids replaying the full asset history for every row on
        // each repaint; the latest E09 remains a static text column and can be sorted.
        long now=Workspace.Now();
        // ToDictionary throws on a duplicate GTIN and serial, and the lookup in HistoryFilter throws
        // for an asset absent from the projection.
        var h=new HistoryFilter{now=now,byKey=MaintenanceHistory(now).ToDictionary(a=>(a.Gtin,a.Serial))};
        // h.g is set so the filter handlers can act on this grid. Each row comes from
        // HistoryFilter.RowValues for one asset.
        var g=h.g=Grid(["GTIN","SN","Produkt","Pohyb","Hygiena","Poslední E09 (UTC)","Pracovník","Vyskladnění – hygiena","E02 bez doložené dezinfekce"],data.Assets.Select(h.RowValues));
        var bar=Bar();AttachMaintenanceDetail(g,bar);
        var filters=Bar();
        // Filter options are read from grid cells, so they must be built after the grid is filled.
        // Column 4 (Hygiena) values are made distinct and sorted behind an "all" entry.
        var state=h.state=PlanFilter(new[]{"Všechny stavy"}.Concat(g.Rows.Cast<DataGridViewRow>().Select(r=>Convert.ToString(r.Cells[4].Value)??"").Distinct().OrderBy(x=>x)));
        // Column 6 (Pracovník) is filtered the same way, except that empty worker texts are
        // dropped.
        var workerFilter=h.workerFilter=PlanFilter(new[]{"Všichni pracovníci"}.Concat(g.Rows.Cast<DataGridViewRow>().Select(r=>Convert.ToString(r.Cells[6].Value)??"").Where(x=>x.Length>0).Distinct().OrderBy(x=>x)));
        workerFilter.Width=250;
        filters.Controls.AddRange([FilterLabel("Pracovník"),workerFilter,FilterLabel("Hygiena"),state]);
        state.SelectedIndexChanged+=h.OnStateChanged;
        workerFilter.SelectedIndexChanged+=h.OnWorkerChanged;
        return Section(g,Heading("DEZINFEKCE"),Info("Přehled evidovaných E09 bez plánování. Hygienická podmínka neznamená celkové povolení výdeje. Importované E02 bez doložené předchozí E09 se zachovávají; upozornění je odvozeno z dostupné historie."),filters,bar);
    }
    private Control Maintenance()
    {
        var tabs=new UiTabs{Dock=DockStyle.Fill};
        var overview=new TabPage("PROVOZNÍ PŘEHLED");overview.Controls.Add(MaintenanceOverview());
        var btk=new TabPage("PLÁNY BTK");btk.Controls.Add(MaintenancePlansPage("BTK"));
        var service=new TabPage("PLÁNY SERVISU");service.Controls.Add(MaintenancePlansPage("SERVICE"));
        var clean=new TabPage("DEZINFEKCE");clean.Controls.Add(DisinfectionPage());
        tabs.TabPages.AddRange(new[]{overview,btk,service,clean});
        // The parent refresh reconstructs the complete page after background
        // sync, which would otherwise pull the workbench back to its first tab.
        tabs.SelectedIndex=Math.Clamp(maintenanceTabIndex,0,3);
        tabs.SelectedIndexChanged+=(_,_)=>maintenanceTabIndex=tabs.SelectedIndex;
        return Section(tabs,Heading("BTK / SERVIS / DEZINFEKCE"));
    }
    /// <summary>
    /// Passes the plan kind to the edit callback. Any kind other than BTK gets the label SERVIS.
    /// </summary>
    private Control MaintenancePlansPage(string kind)=>TaskPlansPage(false,
        publication=>EditPlanTask(kind,publication),
        ApprovePlan,
        CancelPlan,
        kind=="BTK"?"BTK":"SERVIS");
    /// <summary>
    /// Returns NEPOTVRZENO when registrations are not loaded or LabelFor gives null.
    /// </summary>
    private string MobileRegistrationLabel(string id)=>mobileRegistrations?.LabelFor(id)??"NEPOTVRZENO";
    /// <summary>
    /// Clearing first means a failed refresh leaves registrations null, so every label reads
    /// NEPOTVRZENO.
    /// </summary>
    private async Task<bool> RefreshMobileRegistrationsAsync(PostmanClient client,CancellationToken ct)
    {
        mobileRegistrations=null;
        // The snapshot is stored only when every user profile in the database has a matching
        // mobile operator id. Any exception gives false unless ct was cancelled, in which case it
        // propagates.
        try{
            var snapshot=await client.ReadMobileRegistrationsAsync(ct);
            var mobileIds=snapshot.Users.Select(x=>x.OperatorId).ToHashSet(StringComparer.Ordinal);
            // A user without confirmed mobile access is unavailable for operations; it is
            // not authorized merely because it exists in the evidence database.
            Workspace.Need(SeldeVex.Evidence.Users.UserRegistry.ReadProfiles(work.PathDb).All(p=>mobileIds.Contains(p.Id)),
                "MOBILE_REGISTRATION_INCOMPLETE");
            mobileRegistrations=snapshot;
            return true;
        }catch(Exception) when(!ct.IsCancellationRequested){return false;}
    }
    /// <summary>
    /// Path of the RÚIAN database under the workspace root.
    /// </summary>
    private static string LegacyRuianPath=>Path.Combine(Workspace.Root,"RUIAN","RUIAN.sqlite");
    private void OfferRuianInstallation()
    {
        // No offer is made while the form is being disposed or closed, or while an update check,
        // an install or a sync is running.
        if(IsDisposed||Disposing||closingBackupDone||closeAfterSync||checkingUpdate||installingUpdate||syncing)return;
        // Opens the installation only when HasAny finds nothing at this path and the user
        // confirms.
        if(!SeldeVex.Evidence.Ruian.RuianDistribution.HasAny(LegacyRuianPath)&&Confirm(
            "Adresní databáze RÚIAN není nainstalována. Chceš otevřít instalaci ověřených dat ČÚZK? "+
            "Evidence funguje i bez ní."))ShowRuianMaintenance();
    }
}
