/*
 * Part of the main dashboard form. It computes GPS location proposals in the background and shows
 * them in a grid, builds the inventory tab with plan approval and cancellation, and runs
 * generation changes: RESET, RESTORE, mobile release and initial G001 registration. It also maps
 * internal status codes to Czech labels and wraps small control factories. The async operations
 * share form fields: the syncing, resettingLab and closeAfterSync flags, syncCancel, syncState and
 * work. Each operation checks these flags before starting and clears its own in a finally block,
 * so only one generation or sync operation runs at a time. Discovery work is tied to a generation
 * number and a CancellationTokenSource, so results from a superseded run are dropped.
 */
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Ruian;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    /// <summary>
    /// Runs discovery, then consolidation, for one generation gen. Results are published only if
    /// gen is still current and cts has not been cancelled; this is checked again after each
    /// background step, because a newer run or invalidation can start while this one is awaiting.
    /// The previous task is awaited first so runs never overlap.
    /// </summary>
    private async Task ComputeDiscoveryAsync(DiscoverySnapshot snapshot, string path, int gen, CancellationTokenSource cts, Task? previous)
    {
        try {
            if (previous is not null)
                await previous;
            // A run queued behind a previous one may be cancelled while waiting; this stops it
            // before any work starts.
            cts.Token.ThrowIfCancellationRequested();
            Stopwatch watch = Stopwatch.StartNew();
            // Progress<T> posts reports to the synchronization context present when it is built.
            // Reports are shown only while this run still owns discoveryCancel, so a stale run
            // cannot overwrite the status bar of a newer one.
            var progress = new Progress<DiscoveryProgress>(p =>
            {
                if (DiscoveryCurrent(gen) && ReferenceEquals(discoveryCancel, cts) && !cts.IsCancellationRequested) {
                    // A Total of zero would divide by zero, so it shows 100 %; otherwise, for
                    // example, Done 250 of Total 1000 gives 25.
                    int percent = p.Total == 0 ? 100 : (int)(100.0 * p.Done / p.Total);
                    DiscoveryState($"{p.Phase}: {p.Done:N0}/{p.Total:N0} | {percent} % | {watch.Elapsed:mm\\:ss}", true, percent);
                }
            });
            // Discovery runs on the thread pool with the same token, so cancellation ends it and
            // surfaces as OperationCanceledException in the outer catch.
            DiscoveryResult result = await Task.Run(() => LocationDiscovery.Run(snapshot, path, progress, cts.Token), cts.Token);
            if (!DiscoveryCurrent(gen) || cts.IsCancellationRequested)
                return;
            // A consolidation failure is not fatal: the discovery result is still published, and
            // consolidationStatus carries the error text.
            ConsolidationResult? grouped = null;
            string groupError = "";
            try {
                DiscoveryState("Konsolidace návrhů…", true);
                grouped = await Task.Run(() => LocationConsolidation.Build(result, cts.Token, progress), cts.Token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { groupError = "Konsolidace selhala: " + ex.Message; }
            // Consolidation can take long enough for the run to be superseded, so currency is
            // checked again before any field is written.
            if (!DiscoveryCurrent(gen) || cts.IsCancellationRequested)
                return;
            // These three fields are set together so the consolidation and discovery views
            // refreshed below come from the same run.
            consolidationResult = grouped;
            consolidationStatus = grouped is null ? groupError : "Připraveno";
            discoveryResult = result;
            DiscoveryState($"Zpracováno {result.Rows.Length} | již ručně přiřazeno {result.Assigned} | sdílené skeny inventury {result.SharedScans} | {result.RuianState}");
            RefreshDiscoveryGrid();
        } catch (OperationCanceledException)
        {
            // A cancelled run leaves the existing results in place and only updates the status,
            // and only if no newer generation has started.
            if (DiscoveryCurrent(gen))
                DiscoveryState("Zpracování přerušeno – lze opakovat.");
        } catch (Exception ex)
        {
            // On any other failure, all proposal state is cleared so grids do not keep showing
            // results from an earlier run next to the error.
            if (DiscoveryCurrent(gen)) { discoveryResult = null; consolidationResult = null; consolidationStatus = "Zpracování GPS selhalo: " + ex.Message; DiscoveryState("Zpracování GPS selhalo: " + ex.Message); RefreshDiscoveryGrid(); }
        }
        finally { if (ReferenceEquals(discoveryCancel, cts)) discoveryCancel = null; cts.Dispose(); }
    }
    /// <summary>
    /// Unknown status codes fall through and are shown unchanged.
    /// </summary>
    private static string DiscoveryName(string state) => state switch { "KNOWN_MATCH" => "Známá lokalita – návrh", "KNOWN_AMBIGUOUS" => "Více známých lokalit", "KNOWN_UNCERTAIN" => "Nejistá známá lokalita", "RUIAN_PROPOSAL" => "Návrh adresy", "RUIAN_AMBIGUOUS" => "Více adres", "RUIAN_GPS_ACCURACY_UNKNOWN" => "Neznámá přesnost GPS", "RUIAN_LOW_CONFIDENCE" => "Nízká jistota", "RUIAN_NO_MATCH" => "Adresa nenalezena", "RUIAN_OUTSIDE_CZ_BOUNDING_BOX" => "Mimo rozsah ČR", "RUIAN_UNAVAILABLE" => "RÚIAN nedostupný", "GPS_MISSING" => "Bez GPS", "SESSION_MISSING" => "Chybí vazba inventury", _ => state };
    /// <summary>
    /// The cell order must match the eleven column headers created in DiscoveryPage.
    /// </summary>
    private static object?[] DiscoveryCells(DiscoveryRow r) => new object?[] { r.Input.Kind, r.Input.Id, r.Input.Serial, r.Input.Event, r.Input.Fix.Latitude, r.Input.Fix.Longitude, r.Input.Fix.AccuracyM, DiscoveryName(r.Status), r.Source, r.Address, r.Detail };
    /// <summary>
    /// While syncing, nothing is refreshed, not even the consolidation grid or asset labels. The
    /// consolidation grid and labels are refreshed before the discovery grid is checked, so they
    /// still update when the discovery page is not built or is disposed.
    /// </summary>
    private void RefreshDiscoveryGrid() { if (syncing) return; RefreshConsolidationGrid(); RefreshAssetProposalLabels(); if (discoveryGrid is null || discoveryGrid.IsDisposed) return; discoveryGrid.Rows.Clear(); if (discoveryResult is not null) foreach (DiscoveryRow row in discoveryResult.Rows) UiDesign.AddNullableRow(discoveryGrid, DiscoveryCells(row)); discoveryGrid.ClearSelection(); }
    /// <summary>
    /// The detail button looks up the selected grid row's kind and UUID in discoveryResult.Rows.
    /// RefreshDiscoveryGrid adds one grid row per result row, in the same order.
    /// </summary>
    private Control DiscoveryPage() { discoveryInfo = Info(discoveryStatus); var g = Grid(["Druh", "UUID", "SN", "E", "Lat", "Lon", "Přesnost m", "Stav návrhu", "Zdroj", "Návrh", "Detail"], []); discoveryGrid = g; RefreshDiscoveryGrid(); FlowLayoutPanel bar = Bar(); var details = new DiscoveryDetails { owner = this, grid = g }; bar.Controls.Add(ButtonOf("OBNOVIT NÁVRHY", details.Refresh)); bar.Controls.Add(ButtonOf("DETAIL NÁVRHU", details.ShowSelected)); return Section(g, [Info("Automatické návrhy místa skenu. Nejde o potvrzené umístění lůžka. Žádné automatické přiřazení; schvalování je v záložce Konsolidace. Inventurní GPS se zpracuje za relaci, nikoliv nezávisle za každé lůžko."), discoveryInfo, bar]); }
    /// <summary>
    /// Unlisted plan states are shown as their raw code.
    /// </summary>
    private static string PlanStatus(string s) => s switch { "DRAFT" => "Rozpracovaný", "APPROVED" => "Schválený", "CANCELLED" => "Zrušený", "CLOSED" => "Uzavřený", "REVIEW" => "K vyhodnocení", _ => s };
    /// <summary>
    /// The selected sub-tab is stored in inventoryTabIndex and restored, clamped to 0 or 1,
    /// whenever the tab is rebuilt.
    /// </summary>
    private Control Inventories()
    {
        UiTabs tabs = new() { Dock = DockStyle.Fill }; TabPage plans = new("PLÁNY INVENTUR"), sessions = new("INVENTURNÍ RELACE");
        plans.Controls.Add(InventoryPlansPage()); sessions.Controls.Add(ImportedInventories());
        tabs.TabPages.Add(plans); tabs.TabPages.Add(sessions); tabs.SelectedIndex = Math.Clamp(inventoryTabIndex, 0, 1);
        tabs.SelectedIndexChanged += delegate { inventoryTabIndex = tabs.SelectedIndex; };
        return Section(tabs, [Heading("INVENTURA")]);
    }
    /// <summary>
    /// Setting SelectedIndex to 0 throws when values is empty, so callers must supply at least one
    /// value, and the first value becomes the default filter.
    /// </summary>
    private static ComboBox PlanFilter(IEnumerable<string> values) { var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 }; combo.Items.AddRange(values.Cast<object>().ToArray()); combo.SelectedIndex = 0; return combo; }
    private static Label FilterLabel(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 8, 2, 0) };
    /// <summary>
    /// open receives null for a new plan; the cancel and approve handlers throw
    /// InvalidOperationException to refuse an action.
    /// </summary>
    private Control InventoryPlansPage() => TaskPlansPage(
        inventory: true,
        open: x => EditInventoryPlan(x is null ? null : ToInventoryPlan(x)),
        approve: x =>
        {
            // Plans cannot be approved while synchronisation runs, since approval changes the
            // database and queues its own sync.
            if (syncing) throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
            InventoryPlan plan = ToInventoryPlan(x);
            // The review is shown and confirmed before Approve, which receives the reviewed plan
            // and a workspace capacity check to run against the database.
            PlanReview review = InventoryPlanner.Review(work.PathDb, plan);
            if (review.Warnings.Length > 0) ShowText("Upozornění – zkontroluj všechna", string.Join("\n", review.Warnings));
            // Declining here leaves the plan unchanged, even if warnings were shown.
            if (!Confirm($"Schválit a uzamknout plán pro {review.Plan.Header.OperatorId}, {review.Plan.Items.Length} lůžek?\nUpozornění: {review.Warnings.Length}. Po schválení proběhne automatický SYNC; doručení vyžaduje ACK-S.")) return;
            InventoryPlanner.Approve(work.PathDb, work.Backups, review, db => WorkspaceBackup.CheckPlanCapacity(work, db));
            QueueTaskSync();
        },
        cancel: x =>
        {
            if (syncing) throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
            // A read snapshot is used only to decide whether cancellation is allowed, and is
            // disposed before the dialog opens, so no database handle stays open while the user
            // types.
            using (Database.Database db = Database.Database.OpenReadSnapshot(work.PathDb))
                if (!TaskPlanActions.CanCancel(db, x))
                    throw new InvalidOperationException("Výsledek již existuje; plán je chráněn.");
            InventoryPlan plan = ToInventoryPlan(x);
            using Form dialog = new() { Text = "Důvod zrušení inventury", StartPosition = FormStartPosition.CenterParent, Size = new Size(500, 250), MinimumSize = new Size(400, 200) };
            // The dialog closes with OK only for a reason that is not empty or whitespace, up to
            // 1000 characters; closing the window any other way aborts the cancellation.
            TextBox reason = new() { Multiline = true, MaxLength = 1000, Dock = DockStyle.Fill }; Button ok = ButtonOf("POTVRDIT ZRUŠENÍ", () => { if (string.IsNullOrWhiteSpace(reason.Text)) MessageBox.Show(dialog, "Zadej důvod."); else dialog.DialogResult = DialogResult.OK; }); ok.Dock = DockStyle.Bottom;
            dialog.Controls.Add(reason); dialog.Controls.Add(ok); UiDesign.Apply(dialog); if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A sync is queued only when the cancelled plan had been approved; a never-approved
            // draft is cancelled locally only.
            InventoryPlanner.Cancel(work.PathDb, work.Backups, plan, reason.Text, db => WorkspaceBackup.CheckPlanCapacity(work, db)); if (plan.Header.Approved.HasValue) QueueTaskSync();
        });
    /// <summary>
    /// The guard rejects a reset while any sync, update, monthly job or closing step is active, or
    /// when no sync state exists, and tells the user why.
    /// </summary>
    private async void ResetLocalLab()
    {
        if (resettingLab || syncing || checkingUpdate || installingUpdate || monthlyCancel != null || closingBackupDone || closeAfterSync || syncState == null) { MessageBox.Show(this, "RESET není dostupný během jiné operace nebo bez lokálního pracovního prostoru.", "EVIDENCE – RESET"); return; }
        EasyState state = syncState;
        // The typed confirmation must equal "RESET" exactly, with the same case and no spaces;
        // anything else, or a dismissed dialog, aborts.
        string[]? confirmation = Ask("RESET – nová generace", ["Původní databáze WIN i SYNC kontext budou archivovány. RESET je pokyn ke zneplatnění původních mobilních registrací. Stav potvrdí POSTMAN. Při generační deaktivaci Android vymaže stará lokální data včetně neodeslaných záznamů a rozpracovaných úkolů. Pro potvrzení napiš přesně RESET."], [""]);
        if (confirmation == null || confirmation[0] != "RESET") return;
        await GenerationChangeAsync("RESET", async (client, ct) => await state.ResetGenerationAsync(work, client, ct));
    }
    /// <summary>
    /// Shared runner for RESET and RESTORE. It sets resettingLab and syncing, awaits change, adopts
    /// the returned workspace and reports the archive receipt. committed records that the
    /// generation switch succeeded, so later errors are reported as display problems and not as a
    /// stopped transition.
    /// </summary>
    private async Task GenerationChangeAsync(string title, Func<PostmanClient, CancellationToken, Task<(Workspace Workspace,string ReceiptPath)>> change)
    {
        // Repeats the caller's guard silently, because awaits in the caller could let another
        // operation start in between.
        if (resettingLab || syncing || checkingUpdate || installingUpdate || monthlyCancel != null || closingBackupDone || closeAfterSync || syncState == null) return;
        EasyState state = syncState; bool committed = false, runSync = false; resettingLab = true; syncing = true; using CancellationTokenSource ct = new(); syncCancel = ct;
        try
        {
            // Proposals are invalidated before the switch so nothing computed on the old database
            // is shown against the new one.
            BeginSyncUi(title); InvalidateDiscovery("Přechod generace");
            using PostmanClient client = new(EasyKeys.ReadWin());
            (Workspace nextWork, string receipt) = await change(client, ct.Token); work = nextWork; committed = true; AssetArchive.Ensure(work); SpImportGuard.Ensure(work);
            // The view state below belongs to the old generation, so it is reset and the page
            // returns to HOME.
            mobileRegistrations = null; selected = null; page = "HOME"; lastSync = null; syncTimeWarning = "";
            syncStatus = title == "RESET" ? "RESET – následuje automatický WIN SYNC" : "MOBILE HOLD – nejprve ověř WIN SYNC";
            message = $"{title} – generace potvrzena";
            // The receipt is read with a 65,536 limit; a JSON null throws InvalidDataException,
            // which, because committed is already true, is reported as GENERACE POTVRZENA.
            var proof = JsonSerializer.Deserialize<GenerationArchiveReceipt>(DatabaseGenerations.ReadBounded(receipt, 65_536)) ?? throw new InvalidDataException("GENERATION_ARCHIVE_JSON");
            MessageBox.Show(this, $"{message}\nPůvodní databáze: {proof.workspace_path}\nPůvodní SYNC kontext: {proof.sync_context_path}\nOvěřená záloha: {proof.backup_path}\nNová aktivní databáze: {work.Folder}", $"EVIDENCE – {title}", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { syncStatus = (committed ? "GENERACE POTVRZENA – chyba zobrazení: " : "GENERATION STOP – ") + ex.Message; MessageBox.Show(this, syncStatus + "\nPůvodní data nebyla odstraněna. Je-li přechod rozpracován, restart je nutný.", "EVIDENCE – GENERATION STOP", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { syncCancel = null; resettingLab = false; FinishSyncUi(); if (!IsDisposed && !Disposing) { if (state.GenerationPending || closeAfterSync) { body.Enabled = false; syncSide.Enabled = false; closeAfterSync = false; BeginInvoke(Close); } else if (committed && title == "RESET") runSync = true; else QueueDiscovery(true); } }
        // The follow-up WIN SYNC runs only after the finally block has released resettingLab and
        // syncCancel. It happens only for a committed RESET that did not lead to closing the form.
        if (runSync) await SynchronizeAsync();
    }
    /// <summary>
    /// Restore needs both an ID that exactly matches one of the listed archived bindings and the
    /// word RESTORE typed in the second field.
    /// </summary>
    private async void RestoreArchivedGeneration()
    {
        if (syncState == null || syncing || resettingLab) return; EasyState state = syncState;
        try { var bindings = state.ArchivedGenerations(work); if (bindings.Length == 0) { MessageBox.Show(this, "Žádná archivovaná generace."); return; } string[]? answer = Ask("RESTORE – archivovaná generace", ["Zastav Androidy, ověř prázdné fronty. Zadej celé ID generace:\n" + string.Join("\n", bindings.Select(x => $"{x.database_id} | {x.workspace_path}")), "Napiš RESTORE pro potvrzení"], ["", ""]); if (answer == null || answer[1] != "RESTORE" || !bindings.Any(x => x.database_id == answer[0])) return;
            // Errors thrown before the transition starts, such as listing archives, are shown
            // here; errors during the transition are handled inside GenerationChangeAsync.
            await GenerationChangeAsync("RESTORE", async (client, ct) => await state.RestoreGenerationAsync(work, answer[0], client, ct)); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "EVIDENCE – RESTORE STOP"); }
    }
    /// <summary>
    /// Reopens mobile traffic after the operator confirms a successful WIN SYNC. The status shows
    /// the active database ID taken from the release receipt.
    /// </summary>
    private async void ReleaseGenerationMobile()
    {
        if (syncState == null || syncing || resettingLab || checkingUpdate || installingUpdate || monthlyCancel != null) return; EasyState state = syncState;
        if (!Confirm("Potvrzuješ úspěšný WIN SYNC, aktuální registr a klidový stav všech Androidů? Uvolnit mobilní provoz?")) return;
        // syncing is set before the first await so other operations see this one as running;
        // syncCancel exposes its token source while it runs.
        syncing = true; using CancellationTokenSource ct = new(); syncCancel = ct;
        try
        {
            BeginSyncUi("MOBILE RELEASE"); using PostmanClient client = new(EasyKeys.ReadWin()); var receipt = await state.ReleaseMobileAsync(work, client, ct.Token); syncStatus = "MOBILE OPEN | " + receipt.State.active_database_id;
            MessageBox.Show(this, syncStatus, "EVIDENCE – MOBILE RELEASE");
        }
        catch (Exception ex) { syncStatus = "MOBILE RELEASE STOP – " + ex.Message; MessageBox.Show(this, syncStatus, "EVIDENCE – STOP"); }
        finally { syncCancel = null; FinishSyncUi(); if (closeAfterSync && !IsDisposed && !Disposing) { closeAfterSync = false; BeginInvoke(Close); } }
    }
    /// <summary>
    /// Registers the first generation G001 from a picked manifest file. It does not reset anything;
    /// it only binds the existing data and SYNC context.
    /// </summary>
    private async void RegisterInitialGeneration()
    {
        if (syncState == null || syncing || resettingLab || checkingUpdate || installingUpdate || monthlyCancel != null) return;
        EasyState state = syncState; string? path = Pick("HI schválený migrační manifest G001 (*.json)|*.json", work.Folder); if (path is null || !Confirm("Potvrzuješ doložené přiřazení skutečné G001 a odpovídajícího SYNC kontextu? Nejde o RESET.")) return;
        syncing = true; using CancellationTokenSource ct = new(); syncCancel = ct;
        // Manifests over 65,536 bytes are rejected with GENERATION_MIGRATION_SIZE before anything
        // is sent.
        try { BeginSyncUi("MIGRACE G001"); byte[] manifestBytes = ReadLimited(path); Workspace.Need(manifestBytes.Length <= 65_536, "GENERATION_MIGRATION_SIZE");
            using PostmanClient client = new(EasyKeys.ReadWin()); await state.RegisterInitialManifestAsync(work, client, manifestBytes, ct.Token); syncStatus = "G001 PŘIŘAZENA – ověř WIN SYNC"; MessageBox.Show(this, syncStatus, "EVIDENCE – G001"); }
        catch (Exception ex) { syncStatus = "G001 STOP – " + ex.Message; MessageBox.Show(this, syncStatus, "EVIDENCE – STOP"); }
        finally { syncCancel = null; FinishSyncUi(); if (closeAfterSync && !IsDisposed && !Disposing) { closeAfterSync = false; BeginInvoke(Close); } }
    }
    /// <summary>
    /// Unix milliseconds are formatted in UTC with the invariant culture, e.g. 0 gives "1970-01-01
    /// 00:00:00 UTC".
    /// </summary>
    private static string When(long at) => DateTimeOffset.FromUnixTimeMilliseconds(at).ToString("yyyy-MM-dd HH:mm:ss 'UTC'", Inv);
    /// <summary>
    /// Only the empty string becomes null; whitespace is kept as is.
    /// </summary>
    private static string? Null(string s) => s.Length == 0 ? null : s;
    /// <summary>
    /// Unknown codes are returned unchanged. CANCELLED here reads "Zrušeno", while PlanStatus maps
    /// the same code to "Zrušený".
    /// </summary>
    internal static string Display(string code) => code switch { "IN_WAREHOUSE" => "Ve skladu", "OUTSIDE_WAREHOUSE" => "V převozu k zákazníkovi", "AT_CUSTOMER" => "U zákazníka", "IN_TRANSIT" => "V převozu zpět", "RETIRED" => "Vyřazeno", "REGISTERED_NO_RETIREMENT" => "Evidováno, bez vyřazení", "UNKNOWN" => "Neznámý", "CONFLICT" => "Rozpor", "PENDING_DISINFECTION" => "Čeká na dezinfekci", "DISINFECTION_RECORDED" => "Dezinfekce evidována", "OVERDUE" => "Po termínu", "IN_INTERVAL" => "V termínu", "WARNING" => "Do 30 dní", "DUE_TODAY" => "Dnes", "PASS" => "Vyhovující", "FAIL" => "Nevyhovující", "REPAIRED" => "Opraveno", "UNRESOLVED" => "Nevyřešeno", "OPEN" => "Otevřená", "FINISHED" => "Ukončená", "SCAN" => "Skenování", "MANUAL" => "Ručně", "CORRECTION" => "Korekce", "ASSET_APPROVAL" => "Schválení majetku", "SESSION" => "Inventurní relace", "SESSION_SHARED" => "Sdílená poloha inventury", "NOT_ACQUIRED" => "Nezískána", "INDEPENDENT" => "Samostatné měření", "ACQUIRED" => "Získána", "NO_PERMISSION" => "Bez oprávnění", "PROVIDER_DISABLED" => "Zdroj polohy vypnut", "TIMEOUT" => "Vypršel časový limit", "CANCELLED" => "Zrušeno", "ERROR" => "Chyba", "NO_MATCH" => "Bez shody", "AMBIGUOUS" => "Více možných shod", "MATCH" => "Shoda", "UNCERTAIN" => "Nejistá shoda", "NO_RECORD" => "Bez záznamu", "RECORDED" => "Evidováno", "RETURN_RECORDED" => "Převzetí evidováno", _ => code };
    /// <summary>
    /// A retired asset is shown as exempt from the technical inspection term, whatever the term
    /// code.
    /// </summary>
    internal static string DisplayBtkTerm(string code) => code == "RETIRED" ? "Nepodléhá BTK" : Display(code);
    internal static string DisplayHygiene(DashboardRow row) => row.Lifecycle == "RETIRED" ? "Nepodléhá dezinfekci" : Display(row.Hygiene);
    /// <summary>
    /// For assets that are not retired, only DISINFECTION_RECORDED passes the hygiene condition;
    /// every other hygiene code reads as blocked.
    /// </summary>
    internal static string HygieneDispatchText(DashboardRow row) => row.Lifecycle == "RETIRED" ? "Nepoužije se – vyřazeno" : row.Hygiene == "DISINFECTION_RECORDED" ? "Hygienická podmínka splněna" : "Blokováno";
    /// <summary>
    /// Retired assets keep a movement conflict visible; any other movement code is hidden behind
    /// "Vyřazeno".
    /// </summary>
    internal static string DisplayMovement(DashboardRow row) => row.Lifecycle == "RETIRED" ? (row.Movement == "CONFLICT" ? "Vyřazeno – rozpor pohybu" : "Vyřazeno") : Display(row.Movement);
    /// <summary>
    /// Maps summary labels, not codes; labels not listed pass through.
    /// </summary>
    internal static string DisplayTotal(string label) => label switch { "Pohyb UNKNOWN / CONFLICT" => "Pohyb neznámý / rozpor", "Mimo sklad" => "V převozu k zákazníkovi", "V převozu" => "V převozu zpět", _ => label };
    private static System.Windows.Forms.Button ButtonOf(string label, Action action) => UiDesign.Button(label, action);
    private static Label Heading(string t) => UiDesign.Heading(t);
    private static Label Info(string t) => UiDesign.Info(t);
    private static FlowLayoutPanel Bar() => UiDesign.Bar();
    /// <summary>
    /// Builds a read-only, single-selection, full-row grid with sortable text columns, adds the
    /// initial rows, and clears the selection so no row appears chosen at start.
    /// </summary>
    private static DataGridView Grid(string[] cols, IEnumerable<object?[]> rows) { var g = new ResponsiveTable { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false }; g.ColumnHeadersDefaultCellStyle.BackColor = Navy; g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; g.AlternatingRowsDefaultCellStyle.BackColor = Pale; g.DefaultCellStyle.SelectionBackColor = Petrol; g.DefaultCellStyle.SelectionForeColor = Color.White; foreach (var c in cols) g.Columns.Add(new DataGridViewTextBoxColumn { Name = c, HeaderText = c, SortMode = DataGridViewColumnSortMode.Automatic }); foreach (var r in rows) UiDesign.AddNullableRow(g, r); UiDesign.Table(g); g.ClearSelection(); g.ActivateSizing(); return g; }
}
