/*
 * Holds the nested helper classes behind MainForm's page actions. Each class keeps the form and
 * the controls one page needs, and exposes parameterless methods that are passed to owner.Run or
 * wired to control events. The event-history view, the dictionary editor, the backup actions and
 * the maintenance detail all read the chosen grid row through its first column. They all act on
 * the form's shared state: owner.work (the current workspace), owner.selected, owner.syncState,
 * owner.syncing and owner.message. Inventory reads, dictionary saves and restores change that
 * state or ask for confirmation before writing, and the restore flow replaces owner.work itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SeldeVex.Evidence;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Shows a folder in the desktop's file manager; Mono cannot shell-open a folder, so off
    /// Windows the desktop's xdg-open does.
    /// </summary>
    internal static void OpenFolder(string path) => System.Diagnostics.Process.Start(OperatingSystem.IsWindows()
        ? new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }
        : new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + path + "\""));

    /// <summary>
    /// Holds only static delegate fields, one singleton instance and three small helpers. Since
    /// every field is static, all instances share the same slots, and each slot starts as null.
    /// </summary>
    [System.Serializable]
    private sealed class kj
    {
        /// <summary>
        /// Each field is a static delegate typed for one kind of input, such as dashboard rows,
        /// history events, grid rows, dictionary locations or user profiles.
        /// </summary>
        public static System.Action czs;
        public static System.Func<System.ValueTuple<string, string>, string> czt;
        public static System.Func<DashboardRow, object[]> czu;
        public static System.Func<SeldeVex.Evidence.History.AssetState, object> czv;
        public static System.Func<SeldeVex.Evidence.History.LifecycleEntry, int, object[]> czw;
        public static System.Func<System.Windows.Forms.DataGridViewRow, bool> czx;
        public static System.Func<System.Windows.Forms.DataGridViewRow, System.ValueTuple<string, string>> czy;
        public static System.Func<SeldeVex.Evidence.Ruian.AssetLocationTarget, bool> czz;
        public static System.Func<SeldeVex.Evidence.Ruian.AssetLocationTarget, System.ValueTuple<string, string>> daa;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, bool> dab;
        public static System.Func<DashboardRow, object[]> dac;
        public static System.Func<SeldeVex.Evidence.Ruian.ConsolidationGroup, bool> dad;
        public static System.Func<SeldeVex.Evidence.Ruian.ConsolidationGroup, System.Collections.Generic.IEnumerable<SeldeVex.Evidence.Ruian.DiscoveryMember>> dae;
        public static System.Func<SeldeVex.Evidence.Ruian.DiscoveryRow, System.Collections.Generic.IEnumerable<object[]>> daf;
        public static System.Func<SeldeVex.Evidence.Ruian.DiscoveryRow, object[]> dag;
        public static System.Func<SeldeVex.Evidence.Ruian.DiscoveryRow, System.Collections.Generic.IEnumerable<object[]>> dah;
        public static System.Func<System.Windows.Forms.DataGridViewRow, System.ValueTuple<string, string>> dai;
        public static System.Func<SeldeVex.Evidence.Ruian.CorrectionTarget, int> daj;
        public static System.Func<SeldeVex.Evidence.Ruian.AssetLocationTarget, string> dak;
        public static System.Func<SeldeVex.Evidence.Ruian.CorrectionTarget, string> dal;
        public static System.Action dam;
        public static System.Func<SeldeVex.Evidence.Ruian.RuianAddressSearch.VerifiedSession> dan;
        public static System.Func<SeldeVex.Evidence.Dictionaries.Location, bool> dao;
        public static System.Func<SeldeVex.Evidence.Dictionaries.Location, string> dap;
        public static System.Action daq;
        public static System.Func<GenerationBinding, string> dar;
        public static System.Action das;
        public static System.Func<System.Windows.Forms.TextBox, string> dat;
        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, System.ValueTuple<string, int>> dau;
        public static System.Func<DashboardRow, object[]> dav;
        public static System.Func<SeldeVex.Evidence.Registry.Candidate, object[]> daw;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, string> dax;
        public static System.Func<SeldeVex.Evidence.History.AssetState, System.ValueTuple<string, string>> daz;
        public static System.Func<string[], object[]> dba;
        public static System.Func<string[], bool> dbb;
        public static System.Func<string[], bool> dbc;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, bool> dbd;
        public static System.Windows.Forms.DataGridViewCellFormattingEventHandler dbe;
        public static System.Func<string[], object[]> dbf;
        public static System.Func<System.Windows.Forms.DataGridViewCell, string> dbg;
        public static System.Func<string, object[]> dbh;
        public static System.Action dbi;
        public static System.Func<DashboardRow, SeldeVex.Evidence.Registry.RegistryAsset> dbj;
        public static System.Func<SeldeVex.Evidence.History.AssetState, System.Collections.Generic.IEnumerable<SeldeVex.Evidence.History.HistoryEvent>> dbk;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, string> dbl;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, long> dbm;
        public static System.Func<SeldeVex.Evidence.History.AssetState, System.ValueTuple<string, string>> dbn;
        public static System.Func<SeldeVex.Evidence.History.HistoryEvent, long> dbo;
        public static System.Func<System.Windows.Forms.DataGridViewRow, string> dbp;
        public static System.Func<string, string> dbq;
        public static System.Func<System.Windows.Forms.DataGridViewRow, string> dbr;
        public static System.Func<string, bool> dbs;
        public static System.Func<string, string> dbt;
        public static System.Func<DashboardRow, System.ValueTuple<string, string>> dbu;
        public static System.Func<DashboardRow, System.ValueTuple<string, string>> dbv;
        public static System.Func<DashboardRow, string> dbw;
        public static System.Func<MobileRegistration, string> dbx;
        public static System.Action dby;
        public static System.Action dbz;
        public static System.Action dca;
        public static System.Func<DashboardRow, object[]> dcb;
        public static System.Func<DashboardRow, string> dcc;
        public static System.Func<SeldeVex.Evidence.Inventory.PlanWorker, string> dcd;
        public static System.Func<SeldeVex.Evidence.Inventory.PlanWorker, string> dce;
        public static System.Func<TaskPublication, string> dcf;
        public static System.Func<string, string> dcg;
        public static System.Func<TaskPublication, string> dch;
        public static System.Func<string[], string> dci;
        public static System.Func<SeldeVex.Evidence.Inventory.PlanItem, object[]> dcj;
        public static System.Func<string[], object[]> dck;
        public static System.Func<SeldeVex.Evidence.Inventory.PlanItem, System.ValueTuple<string, string>> dcl;
        public static System.Func<Observation, bool> dcm;
        public static System.Func<Observation, System.ValueTuple<string, string>> dcn;
        public static System.Func<Observation, bool> dco;
        public static System.Func<SeldeVex.Evidence.Inventory.PlanItem, System.ValueTuple<string, string>> dcp;
        public static System.Func<Observation, bool> dcq;
        public static System.Func<Observation, System.ValueTuple<string, string>> dcr;
        public static System.Func<string, bool> dcs;
        public static System.Func<object[], string> dct;
        public static System.Func<SeldeVex.Evidence.Users.UserHistoryRow, string> dcu;
        public static System.Func<string, string> dcv;
        public static System.Func<SeldeVex.Evidence.Users.UserProfile, bool> dcw;
        public static System.Func<SeldeVex.Evidence.Users.UserProfile, bool> dcx;
        public static System.Func<SeldeVex.Evidence.Users.UserProfile, bool> dcy;
        public static System.Func<SeldeVex.Evidence.Users.UserProfile, bool> dcz;
        /// <summary>
        /// Created once when the type initializes, so its instance methods can be used as delegates
        /// without allocating another instance.
        /// </summary>
        public static readonly kj czr = new();

        /// <summary>
        /// Formats the cell value with the Inv provider. A null value, or a null result, becomes
        /// the empty string, so callers always get non-null text to compare.
        /// </summary>
        internal string CellText(System.Windows.Forms.DataGridViewCell c) => System.Convert.ToString(c.Value, Inv) ?? "";

        internal void OpenBackupFolder()
        {
            // Opens the backup test root through the shared OpenFolder helper, which picks the
            // shell on Windows and xdg-open elsewhere.
            OpenFolder(WorkspaceBackup.TestRoot);
        }

        internal long EventTime(SeldeVex.Evidence.History.HistoryEvent e) => e.At;
    }

    /// <summary>
    /// Pairs a route with its form so that Go can be handed out as a parameterless action that
    /// navigates the owner to that route.
    /// </summary>
    private sealed class RouteButton
    {
        public string route;
        public MainForm owner;

        internal void Go() => owner.Go(route);
    }

    /// <summary>
    /// State for a prompt dialog built on a flow panel: the dialog form, the panel, and the text
    /// boxes whose widths follow the panel.
    /// </summary>
    private sealed class AskLayout
    {
        public Form f;
        public System.Windows.Forms.FlowLayoutPanel p;
        public System.Collections.Generic.List<TextBox> edits;

        internal void Accept()
        {
            // DialogResult is set before Close so that the ShowDialog caller sees OK rather than
            // the default Cancel.
            f.DialogResult = DialogResult.OK;
            f.Close();
        }

        internal void Cancel()
        {
            // Sets Cancel explicitly, so closing through this path gives the same result as
            // dismissing the dialog.
            f.DialogResult = DialogResult.Cancel;
            f.Close();
        }

        internal void FitEditors()
        {
            // Subtracts the padding, a vertical scrollbar's width and an 8-pixel margin from the
            // panel width, with a floor of 150. For example, a 500-pixel client with 10+10 padding
            // and a 17-pixel scrollbar gives 500-20-17-8 = 455, and a 100-pixel panel gets 150.
            var width = System.Math.Max(150,
                p.ClientSize.Width - p.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);

            foreach (var i in edits) i.Width = width;
            // A MaximumSize height of 0 leaves the height unbounded, so labels wrap at the editor
            // width and grow downward instead of widening the panel.
            foreach (var l in p.Controls.OfType<Label>()) l.MaximumSize = new(width, 0);
        }

        /// <summary>
        /// Resize handler that recomputes the editor widths each time the panel changes size.
        /// </summary>
        internal void PanelResized(object sender, System.EventArgs e) => FitEditors();
    }

    /// <summary>
    /// Shows the event history of the asset picked in the combo box and drives manual-event,
    /// correction and source-record actions. These actions locate the chosen event by the UUID in
    /// the grid's first column.
    /// </summary>
    private sealed class SourceHistoryView
    {
        public MainForm owner;
        public Panel host;
        public ComboBox combo;
        public SeldeVex.Evidence.History.AssetState[] all;
        public DataGridView g;
        public System.Action manualEventAction;
        public System.Func<SeldeVex.Evidence.History.HistoryEvent, bool> selectedEventFilter;
        public System.Action correctionAction;
        public System.Func<SeldeVex.Evidence.History.HistoryEvent, bool> selectedRecordFilter;
        public System.Action sourceRecordAction;

        /// <summary>
        /// Dereferences owner.selected with Value, so it throws if no asset has been selected yet.
        /// It matches on both the GTIN and the serial.
        /// </summary>
        internal bool IsSelected(SeldeVex.Evidence.History.AssetState state) =>
            state.Gtin == owner.selected!.Value.Item1 && state.Serial == owner.selected.Value.Item2;

        internal void Render()
        {
            // Removes and disposes the old controls one at a time from index 0 until the host is
            // empty, so no stale grid or handle is left behind.
            while (host.Controls.Count > 0)
            {
                var x = host.Controls[0]; host.Controls.RemoveAt(0); x.Dispose();
            }

            // With nothing chosen in the combo box, only an info label is shown, and g keeps
            // whatever grid it last referenced.
            if (combo.SelectedIndex < 0)
            {
                host.Controls.Add(Info("Bez historie."));
                return;
            }

            var asset = all[combo.SelectedIndex];
            // Rendering also records the shown asset as the form-wide selection, so other pages
            // see the same GTIN and serial.
            owner.selected = (asset.Gtin, asset.Serial);
            // Ids of effective events go into a set, so the per-row "Efektivní" column is one
            // lookup per event.
            var effective = asset.Effective.Select(e => e.Id).ToHashSet();

            // An SP rejection takes precedence in the effective column. Otherwise the column shows
            // yes or no according to membership in the effective set.
            g = Grid(["UUID", "Čas události UTC", "Čas zadání UTC", "Původ", "E", "Poznámka", "Efektivní",
                    "Cíl korekce"],
                asset.History.Select(e => new object[]
                {
                    e.Id, When(e.At), When(e.Created), Display(e.Origin), e.Code, e.Note,
                    e.SpRejection != null ? "SP STOP: " + e.SpRejection
                    : effective.Contains(e.Id) ? "Ano" : "Ne",
                    e.TargetId
                }));

            // DisplayIndex changes only the on-screen order: event time, then code, then origin,
            // with the UUID last. The column indices stay as built, so Cell(g, 0) still reads the
            // UUID.
            g.Columns[1].DisplayIndex = 0;
            g.Columns[4].DisplayIndex = 1;
            g.Columns[3].DisplayIndex = 2;
            g.Columns[0].DisplayIndex = g.Columns.Count - 1;
            host.Controls.Add(g);
        }

        internal void AssetChanged(object sender, System.EventArgs e) => Render();

        /// <summary>
        /// Runs the manual-event editor through owner.Run, passing true as its second argument.
        /// </summary>
        internal void ShowManualEvent() => owner.Run(EditManualEvent, true);

        internal void EditManualEvent()
        {
            Workspace.Need(combo.SelectedIndex >= 0, "Vyber majetek.");
            // A null event asks EditEvent for a new event on this asset rather than a correction.
            owner.EditEvent(all[combo.SelectedIndex], null);
        }

        internal void ShowCorrection() => owner.Run(EditCorrection, true);

        internal void EditCorrection()
        {
            // Needs both a chosen asset and a rendered grid, otherwise the Need check rejects the
            // action with its message.
            Workspace.Need(combo.SelectedIndex >= 0 && g != null, "Vyber událost.");
            var asset = all[combo.SelectedIndex];
            // Single throws unless exactly one history event has the UUID of the selected grid
            // row. That event becomes the correction target.
            owner.EditEvent(asset, asset.History.Single(e => e.Id == Cell(g!, 0)));
        }

        internal bool IsSelectedEvent(SeldeVex.Evidence.History.HistoryEvent e) => e.Id == Cell(g!, 0);

        internal void ShowSourceRecord() => owner.Run(ShowSelectedRecord, true);

        internal void ShowSelectedRecord()
        {
            Workspace.Need(combo.SelectedIndex >= 0 && g != null, "Vyber událost.");
            // Finds the selected event the same way as the correction does, then shows the whole
            // event as indented JSON.
            var z = all[combo.SelectedIndex].History.Single(e => e.Id == Cell(g!, 0));
            owner.ShowText("Originální údaje",
                System.Text.Json.JsonSerializer.Serialize(z,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        internal bool IsSelectedRecord(SeldeVex.Evidence.History.HistoryEvent z) => z.Id == Cell(g!, 0);
    }

    private sealed class InventoryReadView
    {
        public DataGridView g;
        public MainForm owner;
        public System.Action unverifiedRead;
        public System.Action verifiedRead;

        /// <summary>
        /// Runs an inventory read for the grid's selected item. The unverified read passes null
        /// binding, snapshot and scope. The verified read loads all three from JSON files first.
        /// </summary>
        internal void Read(bool verified)
        {
            var id = Cell(g, 0);
            SeldeVex.Evidence.Inventory.RegistryBinding? reg = null;
            byte[]? snap = null;
            SeldeVex.Evidence.Inventory.InventoryScope? scope = null;

            if (verified)
            {
                // The binding and the scope are picked from the workspace folder, and the snapshot
                // from the Snapshots folder. Cancelling any picker ends the read before anything
                // is loaded.
                var bindingPath = owner.Pick("Doložená vazba (*.json)|*.json", owner.work.Folder);
                if (bindingPath == null) return;
                var snapPath = owner.Pick("Historický registr (*.json)|*.json", owner.work.Snapshots);
                if (snapPath == null) return;
                var scopePath = owner.Pick("Historický číselník (*.json)|*.json", owner.work.Folder);
                if (scopePath == null) return;

                // Confirmation is asked only after all three paths are chosen. Declining it reads
                // nothing.
                if (!owner.Confirm("Potvrzuješ skutečný původ vazby revize zařízení a historického číselníku? " +
                                   "Samotná shoda revize nestačí."))
                    return;

                // All three files go through ReadLimited. The snapshot stays as raw bytes because
                // it is compared byte for byte below.
                reg = System.Text.Json.JsonSerializer.Deserialize<SeldeVex.Evidence.Inventory.RegistryBinding>(
                    ReadLimited(bindingPath));
                snap = ReadLimited(snapPath);
                scope = System.Text.Json.JsonSerializer.Deserialize<SeldeVex.Evidence.Inventory.InventoryScope>(
                    ReadLimited(scopePath));
            }

            RegistryTransportMap? inventoryMap = null;
            // A generation map is used only when a binding was loaded, a sync state exists and
            // that state has a map for the binding's revision. Otherwise the inventory map stays
            // null.
            if (reg != null && owner.syncState is { } generationSync &&
                generationSync.HasGenerationMap(reg.Revision))
            {
                var map = generationSync.GenerationSnapshot(
                    owner.work, generationSync.GenerationId(owner.work), reg.Revision);
                // The chosen snapshot must equal the generation's stored snapshot byte for byte.
                // If it differs, the read fails with REGISTRY_SNAPSHOT_MISMATCH, before
                // Inventory.Read is called.
                Workspace.Need(snap != null && snap.SequenceEqual(map.Item2),
                    "REGISTRY_SNAPSHOT_MISMATCH");
                inventoryMap = map.Item1;
            }

            var r = SeldeVex.Evidence.Inventory.Inventory.Read(owner.work.PathDb, id, reg, snap, scope, inventoryMap);
            owner.ShowText("Výsledek inventury – pouze importovaná data",
                System.Text.Json.JsonSerializer.Serialize(r,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// The ??= stores the delegate on first use, so later clicks pass the same delegate
        /// instance to owner.Run.
        /// </summary>
        internal void ShowUnverified() => owner.Run(unverifiedRead ??= ReadUnverified, true);

        internal void ReadUnverified() => Read(false);

        internal void ShowVerified() => owner.Run(verifiedRead ??= ReadVerified, true);

        internal void ReadVerified() => Read(true);
    }

    /// <summary>
    /// Adds or edits rows of one dictionary table. The prompt fields follow cols, and the last
    /// field is always the active flag.
    /// </summary>
    private sealed class DictionaryEditor
    {
        public string title;
        public string table;
        public System.Windows.Forms.DataGridView g;
        public string[] cols;
        public MainForm owner;
        public System.Action newAction;
        public System.Action updateAction;

        internal void Save(bool update)
        {
            string[] seed;
            // A new row starts with empty fields and an active flag of "1". With four columns, for
            // example, the seed is "", "", "", "1".
            if (!update)
                seed = cols.Select((_, i) => i == cols.Length - 1 ? "1" : "").ToArray();
            else
            {
                // Editing needs exactly one selected row. Zero rows or several rows throw with the
                // message shown to the user.
                if (g.SelectedRows.Count != 1)
                    throw new System.InvalidOperationException("Vyber řádek.");
                // The seed is built from the row's cell texts in column order, so seed[0] is the
                // key of the row being edited.
                seed = g.SelectedRows[0].Cells.Cast<DataGridViewCell>()
                    .Select(c => System.Convert.ToString(c.Value, Inv) ?? "").ToArray();
            }

            var v = owner.Ask(title, cols, seed);
            // A null result from Ask means the prompt was cancelled, so nothing is validated or
            // saved.
            if (v == null) return;
            // On update the key in the first field must be unchanged. On insert any key passes
            // this check.
            Workspace.Need(!update || v[0] == seed[0], "Klíč nelze změnit.");
            // Only the literal text "0" or "1" is accepted for active. Values like "true" or " 1"
            // are rejected.
            Workspace.Need(v[^1] is "0" or "1", "active musí být 0 nebo 1.");
            if (!owner.Confirm("Uložit do testovacího číselníku?")) return;
            var active = v[^1] == "1";

            if (table == "products")
            {
                // For products, field 3 is parsed as a long with Inv, so a non-numeric value
                // throws before anything is saved.
                SeldeVex.Evidence.Dictionaries.Dictionaries.SaveProduct(owner.work.PathDb, owner.work.Backups, new(
                    v[0], v[1], v[2], long.Parse(v[3], Inv), active), update);
                return;
            }

            // For any table other than "products", fields 3 to 5 are parsed as doubles with Inv
            // and saved as a location.
            SeldeVex.Evidence.Dictionaries.Dictionaries.SaveLocation(owner.work.PathDb, owner.work.Backups, new(
                v[0], v[1], v[2], double.Parse(v[3], Inv), double.Parse(v[4], Inv), double.Parse(v[5], Inv),
                active), update);
            // Only location saves queue a discovery run. Product saves return above without one.
            owner.QueueDiscovery(false);
        }

        /// <summary>
        /// Gives the same seed rule as new rows: "1" for the last column index, empty text for
        /// every other one.
        /// </summary>
        internal string SeedValue(string column, int i) => i == cols.Length - 1 ? "1" : "";

        internal void ShowNew() => owner.Run(newAction ??= SaveNew, true);

        internal void SaveNew() => Save(false);

        internal void ShowUpdate() => owner.Run(updateAction ??= SaveUpdate, true);

        internal void SaveUpdate() => Save(true);
    }

    /// <summary>
    /// Backup page actions: creating, inspecting and restoring backups, showing G001 evidence, and
    /// setting the secondary backup folder. Each one runs through owner.Run with false as its
    /// second argument.
    /// </summary>
    private sealed class BackupActions
    {
        public DataGridView g;
        public string[] paths;
        public MainForm owner;
        public System.Action createAction;
        public System.Action inspectAction;
        public System.Action restoreAction;
        public System.Action g001Action;
        public System.Action chooseSecondaryAction;
        public System.Action disableSecondaryAction;

        internal string SelectedPath()
        {
            // Maps the selected grid name back to a full path. Single throws unless exactly one
            // known path has that file name.
            var name = Cell(g, 0);
            return paths.Single(x => Path.GetFileName(x) == name);
        }

        internal void CreateBackup() => owner.Run(PublishBackup, false);

        internal void PublishBackup()
        {
            // Publishes a "MANUAL" backup stamped with Workspace.Now(). If sync is configured, the
            // receipt is then recorded as the generation's backup binding.
            var receipt = WorkspaceBackup.Publish(owner.work, "MANUAL", Workspace.Now(), null, false);
            owner.syncState?.RecordBackupBinding(owner.work, receipt);
            owner.message = "Záloha ověřena: " + receipt.Path;
            // A clean receipt gets a simple PASS box. Any warnings are shown through
            // BackupWarnings instead.
            if (receipt.Warnings.Length == 0)
                MessageBox.Show(owner, owner.message, "Záloha PASS");
            else owner.BackupWarnings(receipt);
        }

        internal void OpenBackupFolder() => owner.Run(() => OpenFolder(WorkspaceBackup.TestRoot), false);

        internal void Inspect() => owner.Run(ShowInspection, false);

        internal void ShowInspection()
        {
            var path = SelectedPath();
            var receipt = WorkspaceBackup.Inspect(path);
            owner.ShowText("ZIP integrita – kontrola souborů",
                System.Text.Json.JsonSerializer.Serialize(receipt, new System.Text.Json.JsonSerializerOptions
                    { WriteIndented = true }));
        }

        internal void Restore() => owner.Run(RestoreSelected, false);

        internal void RestoreSelected()
        {
            // Restoring is refused while a sync is running.
            if (owner.syncing)
                throw new System.InvalidOperationException("Nejdříve dokonči synchronizaci.");
            var path = SelectedPath();
            // The archive is inspected first, and its SHA-256 is passed to Restore along with the
            // path. With sync configured, the backup must also belong to the same generation.
            var inspected = WorkspaceBackup.Inspect(path);
            owner.syncState?.RequireSameGenerationBackup(owner.work, inspected);
            var manifest = inspected.Manifest;
            // The callback receives the before-restore backup receipt. It shows that receipt's
            // warnings and asks for confirmation. Declining throws OperationCanceledException out
            // of the callback.
            var r = WorkspaceBackup.Restore(owner.work, path, Workspace.Now(), inspected.Sha256, before =>
            {
                owner.BackupWarnings(before);
                if (!owner.Confirm($"Záloha je ověřena, aktuální stav zazálohován.\nObnovit revizi " +
                                   $"{manifest.registry_revision}, majetek {manifest.registry_rows}, události " +
                                   $"{manifest.events}?\nPůvodní pracovní prostor zůstane zachován."))
                    throw new System.OperationCanceledException("Obnova zrušena; původní stav zůstává zachován.");
            });
            // The sync state activates the restored workspace while owner.work still points to the
            // old one. Only then is owner.work switched.
            if (owner.syncState != null) owner.syncState.ActivateSameGenerationRestored(owner.work, r.Restored);
            owner.work = r.Restored;
            // The archive and the SP import guard are ensured on the restored workspace, and
            // discovery is queued for it.
            AssetArchive.Ensure(owner.work);
            SpImportGuard.Ensure(owner.work);
            owner.QueueDiscovery(false);
            // The selection is cleared and the page is reset to HOME, because the old selection
            // may not exist in the restored data.
            owner.selected = null; owner.page = "HOME";
            owner.message = "Obnoveno: " + owner.work.Folder;
            MessageBox.Show(owner,
                owner.message + "\nZáloha před obnovou: " + r.BeforeRestore.Path, "Obnova PASS");
            // Warnings from the backup taken just before the restore are shown after the PASS
            // message.
            owner.BackupWarnings(r.BeforeRestore);
        }

        internal void ShowG001() => owner.Run(ShowG001Evidence, false);

        internal void ShowG001Evidence() =>
            owner.ShowText("Důkazy G001", owner.syncState?.InitialMigrationEvidence(owner.work)
                ?? throw new System.InvalidOperationException("SYNC není nastaven."));

        internal void ChooseSecondary() => owner.Run(chooseSecondaryAction ??= ChooseSecondaryFolder, false);

        internal void ChooseSecondaryFolder()
        {
            var fd = new FolderBrowserDialog
            {
                Description = "Vyber složku pro sekundární zálohy EVIDENCE",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            // The using block disposes the dialog even when it is cancelled. A cancel returns
            // before anything is saved.
            using (fd)
            {
                if (fd.ShowDialog(owner) != DialogResult.OK) return;
                var r = BackupLocations.Save(Workspace.Root, fd.SelectedPath);
                owner.message = "Druhé úložiště nastaveno: " + r.Target;
            }
        }

        internal void DisableSecondary() => owner.Run(DisableSecondaryFolder, false);

        internal void DisableSecondaryFolder()
        {
            if (!owner.Confirm("Vypnout sekundární zálohování? Existující kopie zůstanou zachovány."))
                return;
            // Saving a null target turns secondary backups off. Existing copies are not touched
            // here.
            BackupLocations.Save(Workspace.Root, null);
            owner.message = "Druhé úložiště vypnuto";
        }
    }

    /// <summary>
    /// Carries a manifest and its BackupActions so that Confirm can act as a before-restore
    /// callback. It shows the same warnings and asks the same question as the lambda in
    /// RestoreSelected.
    /// </summary>
    private sealed class RestoreConfirmation
    {
        public BundleManifest manifest;
        public MainForm.BackupActions actions;

        internal void Confirm(BundleReceipt before)
        {
            actions.owner.BackupWarnings(before);
            // Refusing throws OperationCanceledException, which stops the restore that invoked
            // this callback.
            if (!actions.owner.Confirm($"Záloha je ověřena, aktuální stav zazálohován.\nObnovit revizi " +
                                       $"{manifest.registry_revision}, majetek {manifest.registry_rows}, události " +
                                       $"{manifest.events}?\nPůvodní pracovní prostor zůstane zachován."))
                throw new System.OperationCanceledException("Obnova zrušena; původní stav zůstává zachován.");
        }
    }

    /// <summary>
    /// Opens the maintenance detail for the selected grid row and keeps the detail button enabled
    /// only when that is possible.
    /// </summary>
    private sealed class MaintenanceDetail
    {
        public MainForm owner;
        public DataGridView grid;
        public Button detail;

        internal void ShowDetail()
        {
            // Does nothing while syncing. Clicks during a sync are ignored without any message.
            if (owner.syncing) return;
            try
            {
                // The workspace is checked before the detail opens. Any failure, from the check or
                // from the detail itself, is shown as a warning box and not rethrown.
                owner.work.Check();
                // Passes the first two cells of the selected row as the two keys for the detail.
                owner.ShowMaintenanceDetail(Cell(grid, 0), Cell(grid, 1));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "DETAIL LŮŽKA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal void SelectionChanged(object sender, System.EventArgs e)
        {
            // Skips a button that is already disposed, since the grid can still raise selection
            // events during teardown. The button is enabled only when exactly one row is selected
            // and no sync is running.
            if (!detail.IsDisposed)
                detail.Enabled = grid.SelectedRows.Count == 1 && !owner.syncing;
        }

        internal void CellDoubleClicked(object sender, System.Windows.Forms.DataGridViewCellMouseEventArgs e)
        {
            // RowIndex is -1 for header double-clicks, so those are ignored, as are clicks with
            // any button other than the left one.
            if (e.Button == MouseButtons.Left && e.RowIndex >= 0)
            {
                // The clicked row is made the only selection, so ShowDetail reads that row and not
                // an earlier multi-row selection.
                grid.ClearSelection();
                grid.Rows[e.RowIndex].Selected = true;
                ShowDetail();
            }
        }
    }

    private sealed partial class HistoryFilter
    {
        /// <summary>
        /// History state for each asset, keyed by GTIN and serial. RowValues looks every dashboard
        /// row up here and throws if one is missing.
        /// </summary>
        public System.Collections.Generic.Dictionary<System.ValueTuple<string, string>,
            SeldeVex.Evidence.History.AssetState> byKey;
        public long now;
        public DataGridView g;
        public ComboBox state;
        public ComboBox workerFilter;
        public System.Func<SeldeVex.Evidence.History.HistoryEvent, bool> openE09Filter;

        /// <summary>
        /// Builds one history grid row from a dashboard row and its asset state.
        /// </summary>
        internal object[] RowValues(DashboardRow row)
        {
            var latest = new LatestEvent();
            var x = byKey[(row.Gtin, row.Serial)];
            // Keeps the effective events accepted by openE09Filter, which defaults to IsOpenE09 on
            // first use and is then reused.
            var effective = x.Effective.Where(openE09Filter ??= IsOpenE09).ToArray();
            // The last time is the greatest At among the kept events, or null when none are kept.
            // In that case the time and worker cells stay null.
            latest.last = effective.Length == 0 ? null : effective.Max(e => e.At);
            // Workers come from the kept events that latest.IsLatest accepts. Duplicates are
            // removed with an ordinal comparison, and the rest are joined with "; ".
            var worker = latest.last == null ? null : string.Join("; ",
                effective.Where(latest.IsLatest).Select(EventWorker).Distinct(StringComparer.Ordinal));
            // Counts unprotected dispatches for this asset as of now. A count of zero shows a
            // dash, and any other count shows the number.
            var unprotected = SeldeVex.Evidence.Maintenance.HygieneGuard.UnprotectedDispatches(x, now).Length;
            // Cell order: GTIN, serial, product, movement, hygiene, last time, worker, dispatch
            // text, violation count. The grid's columns must follow this same order.
            return new object[]
            {
                row.Gtin, row.Serial, row.Product,
                DisplayMovement(row),
                DisplayHygiene(row),
                latest.last == null ? null : When(latest.last.Value),
                worker,
                HygieneDispatchText(row),
                unprotected == 0 ? "—" : $"Porušení dle evidence: {unprotected}"
            };
        }
    }
}
