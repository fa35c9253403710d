/*
 * Holds the state objects behind several MainForm views and dialogs, each filled through public
 * fields by the code that creates it. TaskPlansView restores a grid's scroll position once the
 * grid can scroll. Three small predicates decide from TaskPlanActions.Removal whether a task
 * publication may be deleted or archived. LocationApprovalState gathers candidate addresses,
 * searches RÚIAN off the UI thread and records the approver's decision. UserHistoryView loads
 * rows, filters and pages them, and exports CSV, with a busy flag that makes ApplyFilter and
 * LoadSelected return at once while the combo boxes are being refilled.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Ruian;
using SeldeVex.Evidence.Users;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form
{
    sealed partial class TaskPlansView
    {
        /// <summary>
        /// Restores the saved position at most once. It scrolls to the row whose RowId equals
        /// topAtOpen, applies the saved horizontal offset, and then stops listening for grid
        /// events.
        /// </summary>
        internal void Restore()
        {
            // Returns without setting scrollRestored while the grid is hidden or has no handle, so
            // a later VisibleChanged or HandleCreated event retries; once the flag is set, later
            // calls do nothing.
            if (scrollRestored || !g.Visible || !g.IsHandleCreated) return;
            scrollRestored = true;
            try {
                // If no row still has the saved id, the vertical position stays as it is, but the
                // horizontal offset is still applied.
                var top = g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => RowId(r) == topAtOpen);
                if (top != null) g.FirstDisplayedScrollingRowIndex = top.Index;
                g.HorizontalScrollingOffset = horizontalAtOpen;
            } catch (InvalidOperationException) {
            }
            // Runs after the try, including after a caught InvalidOperationException, so one
            // attempt ends the event subscriptions either way.
            Detach();
        }

        /// <summary>
        /// Either event can be the one that makes the grid ready, so both route to Restore, which
        /// checks both conditions itself.
        /// </summary>
        internal void OnVisibleChanged(object? sender, EventArgs e)
        {
            Restore();
        }

        internal void OnHandleCreated(object? sender, EventArgs e)
        {
            Restore();
        }

        void Detach()
        {
            g.VisibleChanged -= OnVisibleChanged;
            g.HandleCreated -= OnHandleCreated;
        }
    }

    /// <summary>
    /// Blocks a deletion unless Removal returns exactly "DELETE"; db must be set before Blocks is
    /// called.
    /// </summary>
    sealed class DeleteBlockedFilter
    {
        public Database.Database db = null!;

        internal bool Blocks(TaskPublication p)
        {
            return TaskPlanActions.Removal(db, p) != "DELETE";
        }
    }

    /// <summary>
    /// Blocks archiving when Removal is not "ARCHIVE" or when the id is already in next. An ARCHIVE
    /// publication that is not in next is therefore allowed.
    /// </summary>
    sealed class ArchiveBlockedFilter
    {
        public Database.Database db = null!;
        public HashSet<string> next = null!;

        internal bool Blocks(TaskPublication p)
        {
            return TaskPlanActions.Removal(db, p) != "ARCHIVE" || next.Contains(p.Header.Id);
        }
    }

    /// <summary>
    /// For an ARCHIVE publication this is the exact opposite of ArchiveBlockedFilter: if the id is
    /// in next it is not skipped but is blocked, and if it is absent it is skipped but not blocked.
    /// Any other Removal result makes both true.
    /// </summary>
    sealed class ArchiveSkipFilter
    {
        public HashSet<string> next = null!;
        public Database.Database db = null!;

        internal bool Skips(TaskPublication p)
        {
            return !next.Contains(p.Header.Id) || TaskPlanActions.Removal(db, p) != "ARCHIVE";
        }
    }

    /// <summary>
    /// Bundles the consolidation group with its asset targets. Validate checks only the targets
    /// against the current workspace time, and any exception from the check reaches the caller.
    /// </summary>
    sealed class AssetScopeCheck
    {
        public ConsolidationGroup group = null!;
        public AssetLocationTarget[] assetScope = null!;

        internal void Validate(Database.Database db)
        {
            AssetLocations.ValidateTargets(db, assetScope, Workspace.Now());
        }
    }

    /// <summary>
    /// Dialog state: the fields up to scope are inputs and controls, and chosen, create, operatorId
    /// and why are outputs that Approve fills only after the user confirms. map keeps one choice
    /// per Key.
    /// </summary>
    sealed class LocationApprovalState
    {
        public Dictionary<string, ApprovalChoice> map = null!;
        public DiscoveryRow[] rows = null!;
        public DataGridView grid = null!;
        public Location[] known = null!;
        public TextBox name = null!;
        public TextBox tolerance = null!;
        public Label info = null!;
        public bool searching;
        public Button searchButton = null!;
        public Form form = null!;
        public TextBox adm = null!;
        public TextBox city = null!;
        public TextBox street = null!;
        public TextBox house = null!;
        public ComboBox op = null!;
        public TextBox reason = null!;
        public Location? chosen;
        public bool create;
        public string? operatorId;
        public Operator[] operators = null!;
        public string? why;
        public AssetScopeCheck scope = null!;

        internal void AddChoice(ApprovalChoice choice)
        {
            // A repeated key is ignored and the first added choice wins, so a search hit that is
            // already listed does not add a second row.
            if (map.ContainsKey(choice.Key)) return;
            map.Add(choice.Key, choice);
            // Only the first two distance values are used, each as its own grid column.
            var distances = LocationApproval.Distances(rows, choice.Key);
            var index = grid.Rows.Add(
                choice.Key,
                choice.Name == null ? choice.Address : choice.Name + " — " + choice.Address,
                $"{LocationApproval.Support(rows, choice.Key)} / {rows.Length}",
                distances[0],
                distances[1]);
            // The Tag carries the choice so that SelectedChoice can recover it from the selected
            // row.
            grid.Rows[index].Tag = choice;
        }

        internal int SupportOf(ApprovalChoice choice)
        {
            return LocationApproval.Support(rows, choice.Key);
        }

        internal ApprovalChoice? SelectedChoice()
        {
            // No selection or a multiple selection both count as nothing chosen.
            if (grid.SelectedRows.Count != 1) return null;
            return grid.SelectedRows[0].Tag as ApprovalChoice;
        }

        internal Location? KnownLocation(ApprovalChoice choice)
        {
            // ADM choices match on the whole key; other keys lose their first four characters, so
            // "LOC:17" from AddKnownLocations matches Id "17". SingleOrDefault throws if two known
            // locations share an Id.
            return known.SingleOrDefault(l => l.Id == (choice.IsAdm ? choice.Key : choice.Key.Substring(4)));
        }

        internal void UpdateSelection()
        {
            var choice = SelectedChoice();
            var existing = choice == null ? null : KnownLocation(choice);
            // Name and tolerance can be edited only for a new ADM address, not for one that is
            // already a known location.
            name.Enabled = tolerance.Enabled = choice != null && existing == null && choice.IsAdm;
            if (existing != null) {
                name.Text = existing.Name;
                tolerance.Text = existing.ToleranceM.ToString(CultureInfo.CurrentCulture);
                info.Text = "Existující lokalita: " + existing.Name + " — " + existing.Address + ". Beze změny číselníku.";
                return;
            }
            // A new choice defaults its name to the address and its tolerance to "50"; with no
            // choice, the text fields keep their current contents.
            if (choice != null) {
                name.Text = choice.Address;
                tolerance.Text = "50";
                info.Text = "Nová lokalita: " + choice.Address + ". Tolerance je návrh pro budoucí porovnávání GPS, nikoli přesnost měření.";
            }
        }

        internal void OnSelectionChanged(object? sender, EventArgs e)
        {
            UpdateSelection();
        }

        internal void AddKnownLocations()
        {
            foreach (var location in known)
                AddChoice(new ApprovalChoice("LOC:" + location.Id, location.Address, null, null, location.Name));
            // Clears selection so that no choice is preselected for approval.
            grid.ClearSelection();
        }

        internal void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            // Keeps the dialog open while a search is running, because the search continuation
            // still writes to the grid and labels.
            if (searching) e.Cancel = true;
        }

        /// <summary>
        /// async void event handler: every exception from the search is caught inside, so none
        /// escapes to the message loop.
        /// </summary>
        internal async void OnSearchClick(object? sender, EventArgs e)
        {
            if (searching) return;
            searching = true;
            searchButton.Enabled = false;
            form.UseWaitCursor = true;
            info.Text = "Ověřuji SHA-256 a hledám adresu v RÚIAN…";
            try {
                try {
                    // Control texts are copied on the UI thread because the Task.Run lambda runs
                    // on a pool thread, where WinForms controls must not be read.
                    var admText = adm.Text;
                    var cityText = city.Text;
                    var streetText = street.Text;
                    var houseText = house.Text;
                    var (found, truncated, withoutGps) = await Task.Run(() =>
                        RuianAddressSearch.Search(Path.Combine(Workspace.Root, "RUIAN", "RUIAN.sqlite"), admText, cityText, streetText, houseText));
                    // After the await, execution is back on the UI thread through the WinForms
                    // synchronization context, so the grid can be updated; duplicates are dropped
                    // by AddChoice.
                    foreach (var choice in found) AddChoice(choice);
                    grid.ClearSelection();
                    info.Text = $"Vyhledáno {found.Length} adres se souřadnicemi; {withoutGps} bez GPS (nelze založit)."
                        + (truncated ? " Výsledky omezeny na 200; zpřesni hledání." : "");
                } catch (Exception ex) {
                    info.Text = "RÚIAN: " + ex.Message;
                }
            } finally {
                // The finally resets the flag, the button and the cursor even when the search
                // throws.
                searching = false;
                searchButton.Enabled = true;
                form.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Each validation failure throws InvalidOperationException, and its message is shown by
        /// the catch; the form closes only after the user confirms with Yes.
        /// </summary>
        internal void Approve()
        {
            try {
                if (searching) throw new InvalidOperationException("Probíhá vyhledávání.");
                var choice = SelectedChoice() ?? throw new InvalidOperationException("Vyber adresu nebo lokalitu.");
                if (op.SelectedIndex < 0) throw new InvalidOperationException("Vyber schvalujícího pracovníka.");
                if (string.IsNullOrWhiteSpace(reason.Text)) throw new InvalidOperationException("Zadej důvod schválení.");
                var existing = KnownLocation(choice);
                // Tolerance is parsed in the current culture, so text that does not parse throws
                // FormatException, which is reported like the validation errors.
                var loc = existing ?? LocationApproval.ToLocation(choice, name.Text.Trim(), double.Parse(tolerance.Text, CultureInfo.CurrentCulture));
                // A new location whose address equals a known one, ignoring case, is rejected.
                if (existing == null && known.Any(l => string.Equals(l.Address, loc.Address, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Adresa již existuje v číselníku. Vyber EXISTUJÍCÍ LOKALITY.");
                var support = LocationApproval.Support(rows, choice.Key);
                // E.g. with 5 GPS targets and support 3, the warning says 2 targets lack this
                // address.
                var warning = support == rows.Length
                    ? ""
                    : "\nPOZOR: " + (rows.Length - support) + " GPS cílů nemá tuto adresu mezi zobrazenými kandidáty. Neznamená to, že je adresa správná. Pokračuj pouze po vlastním ověření.";
                var question = $"Potvrdit MÍSTO SKENU (nikoli aktuální umístění majetku)?\n{loc.Name}\n{loc.Address}\nID: {loc.Id}\nTolerance: {loc.ToleranceM} m\n{scope.group.Members.Length} událostí, {scope.group.Assets} zařízení, {rows.Length} GPS cílů, {scope.group.Sessions} relací.\n"
                    + (existing == null ? "Založí se nová lokalita." : "Použije se existující lokalita.")
                    + warning;
                // The default button is No, so pressing Enter does not approve.
                if (MessageBox.Show(form, question, "HI – potvrzení", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
                chosen = loc;
                create = existing == null;
                operatorId = operators[op.SelectedIndex].Id;
                why = reason.Text.Trim();
                form.DialogResult = DialogResult.OK;
                form.Close();
            } catch (Exception ex) {
                MessageBox.Show(form, ex.Message, "EVIDENCE", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Ignored while a search runs, matching OnFormClosing.
        /// </summary>
        internal void Cancel()
        {
            if (!searching) {
                form.DialogResult = DialogResult.Cancel;
                form.Close();
            }
        }
    }

    sealed partial class UserHistoryView
    {
        public UserHistoryRow[] all = null!;
        public UserHistoryRow[] filtered = null!;
        public bool loaded;
        public int page;
        public DataGridView grid = null!;
        public Panel host = null!;
        public Label countLine = null!;
        public Label status = null!;
        public Button prev = null!;
        public Button next = null!;
        public Button export = null!;
        public bool audit;
        public string? selected;
        public bool busy;
        public DateTimePicker from = null!;
        public DateTimePicker to = null!;
        public ComboBox code = null!;
        public ComboBox origin = null!;
        public string?[] origins = null!;
        public TextBox search = null!;
        public ComboBox id = null!;
        public MainForm owner = null!;
        public string? selectedProfile;
        public Panel section = null!;

        /// <summary>
        /// Resets to an unloaded state and disposes the summary controls in host. The null checks
        /// let this run before the paging buttons exist.
        /// </summary>
        internal void Clear(string message)
        {
            all = Array.Empty<UserHistoryRow>();
            filtered = Array.Empty<UserHistoryRow>();
            loaded = false;
            page = 0;
            grid.Rows.Clear();
            // Copies the controls to an array first, because removing them while enumerating the
            // live collection would change it mid-loop.
            foreach (var control in host.Controls.Cast<Control>().ToArray()) {
                host.Controls.Remove(control);
                control.Dispose();
            }
            countLine.Text = "";
            status.Text = message;
            if (prev != null) prev.Enabled = false;
            if (next != null) next.Enabled = false;
            if (export != null) export.Enabled = false;
        }

        /// <summary>
        /// Fills the grid with one page of filtered rows, using audit columns (of AuditDiff only
        /// Item3 is shown) or activity columns.
        /// </summary>
        internal void Render()
        {
            grid.Rows.Clear();
            foreach (var row in UserHistory.Page(filtered, page)) {
                object[] values;
                if (audit) {
                    var diff = UserHistory.AuditDiff(row, false);
                    values = new object[] { row.Time, row.Label, diff.Item3, row.Get("source") };
                } else {
                    values = new object[] { row.Time, row.Category, row.Label, row.Gtin, row.Sn, row.Origin, row.Note };
                }
                var index = UiDesign.AddNullableRow(grid, values);
                grid.Rows[index].Tag = row;
            }
            grid.ClearSelection();
            prev.Enabled = page > 0;
            next.Enabled = (page + 1) * UserHistory.PageSize < filtered.Length;
            export.Enabled = loaded;
            // Page count uses ceiling division: with page size P, 2P+1 rows gives 3 pages, and
            // zero rows still shows page 1.
            status.Text = $"NUMER ID {selected} | {filtered.Length} z {all.Length} záznamů | Strana {page + 1}/{Math.Max(1, (filtered.Length + UserHistory.PageSize - 1) / UserHistory.PageSize)}"
                + (filtered.Length == 0 ? " | Žádný odpovídající záznam" : "");
        }

        internal void ApplyFilter()
        {
            // Skips the work while lists are being refilled or before any rows are loaded.
            if (busy || !loaded) return;
            try {
                // An unchecked picker leaves that side of the date range open.
                DateOnly? fromDate = from.Checked ? DateOnly.FromDateTime(from.Value) : null;
                DateOnly? toDate = to.Checked ? DateOnly.FromDateTime(to.Value) : null;
                // In activity mode, code index 0 means no code filter; otherwise the first three
                // characters of the item text are used. origins[0] is null, so the first origin
                // item means all origins.
                var filter = new UserHistoryFilter(
                    fromDate,
                    toDate,
                    !audit && code.SelectedIndex > 0 ? code.Text.Substring(0, 3) : null,
                    origin.SelectedIndex >= 0 ? origins[origin.SelectedIndex] : null,
                    search.Text);
                filtered = UserHistory.Filter(all, filter);
                // Each new filter starts again on the first page.
                page = 0;
                foreach (var control in host.Controls.Cast<Control>().ToArray()) {
                    host.Controls.Remove(control);
                    control.Dispose();
                }
                if (!audit) {
                    var counts = UserHistory.Counts(filtered);
                    var summary = new UiSummary(new (string, int, Color, string)[] {
                        ("Evidenční události", counts.Item1, Petrol, ""),
                        ("Unikátní majetek", counts.Item2, Petrol, ""),
                        ("Inventurní relace", counts.Item3, Petrol, ""),
                        ("Evidenční zásahy WIN", counts.Item4, Petrol, "")
                    });
                    summary.Dock = DockStyle.Top;
                    host.Controls.Add(summary);
                    countLine.Text = $"Události: {counts.Item1} | Majetek: {counts.Item2} | Inventury: {counts.Item3} | Zásahy: {counts.Item4}";
                } else {
                    countLine.Text = "Auditní záznamy: " + filtered.Length;
                }
                Render();
            } catch (Exception ex) {
                filtered = Array.Empty<UserHistoryRow>();
                grid.Rows.Clear();
                foreach (var control in host.Controls.Cast<Control>().ToArray()) {
                    host.Controls.Remove(control);
                    control.Dispose();
                }
                countLine.Text = "";
                status.Text = "FAIL – filtr: " + ex.Message;
                prev.Enabled = next.Enabled = export.Enabled = false;
            }
        }

        internal void LoadSelected()
        {
            if (busy) return;
            var item = id.SelectedItem as string;
            // Items read "ID (description)", so the first space-separated token is the ID.
            selected = item != null ? item.Split(' ')[0] : null;
            Clear(selected == null ? "Vyber pracovníka v Přehledu." : "Načítání…");
            if (selected == null) return;
            try {
                // If reading fails, the catch clears the view; busy is set only after a successful
                // read.
                all = UserHistory.Read(owner.work.PathDb, selected, audit);
                busy = true;
                try {
                    // A leading null entry stands for "all", followed by the distinct origins
                    // sorted ordinally, so each index matches the same position in the origin
                    // combo.
                    origins = new string?[1]
                        .Concat(all.Select(r => r.Origin).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal))
                        .ToArray();
                    origin.Items.Clear();
                    foreach (var value in origins)
                        origin.Items.Add(value == null
                            ? (audit ? "Všechny změny" : "Všechny původy")
                            : (audit ? UserHistory.AuditLabel(value) : value));
                    origin.SelectedIndex = 0;
                } finally {
                    busy = false;
                }
                // Must be set before ApplyFilter, which returns at once while loaded is false.
                loaded = true;
                ApplyFilter();
            } catch (Exception ex) {
                Clear("FAIL – historii nelze načíst: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists the given profile first, then historical IDs, and selects the profile or nothing.
        /// </summary>
        internal void LoadIds(string? profile)
        {
            busy = true;
            try {
                selectedProfile = profile;
                id.Items.Clear();
                if (profile != null) id.Items.Add(profile + " (vybraný pracovník)");
                foreach (var historical in UserHistory.HistoricalIds(owner.work.PathDb))
                    id.Items.Add(historical + " (historické ID bez profilu)");
                id.SelectedIndex = profile != null ? 0 : -1;
            } catch (Exception ex) {
                id.Items.Clear();
                selected = null;
                Clear("FAIL – seznam ID: " + ex.Message);
                // On failure the return skips LoadSelected; the finally still clears busy.
                return;
            } finally {
                busy = false;
            }
            // Called only after busy is cleared, because LoadSelected returns at once while busy.
            LoadSelected();
        }

        internal void PreviousPage()
        {
            if (page > 0) {
                page--;
                Render();
            }
        }

        internal void NextPage()
        {
            // Moves forward only while rows remain beyond the current page.
            if ((page + 1) * UserHistory.PageSize < filtered.Length) {
                page++;
                Render();
            }
        }

        internal void Export()
        {
            if (!loaded || selected == null) return;
            try {
                // Takes the current filter result and ID before the dialog opens, so the exported
                // rows are the ones on screen.
                var rows = filtered;
                var userId = selected;
                using var dialog = new SaveFileDialog {
                    Title = "Export historie pracovníka – CSV",
                    Filter = "CSV (*.csv)|*.csv",
                    DefaultExt = "csv",
                    AddExtension = true,
                    OverwritePrompt = false,
                    RestoreDirectory = true,
                    FileName = $"EVIDENCE-USER-{userId}-{(audit ? "AUDIT" : "ACTIVITY")}-{DateTime.UtcNow:yyyyMMdd}.csv"
                };
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                // OverwritePrompt is off; this code asks instead and passes the exists flag on to
                // Export.
                var exists = File.Exists(dialog.FileName);
                if (exists && !owner.Confirm("Přepsat existující CSV?")) return;
                UserHistory.Export(dialog.FileName, rows, audit, exists);
                MessageBox.Show(owner, $"Export dokončen: {rows.Length} záznamů. CSV zachovává identifikátory jako text; při importu do Excelu nastav sloupce ID/GTIN/SN na Text. Potenciální vzorce jsou neutralizovány apostrofem.", "EVIDENCE – CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                MessageBox.Show(owner, "CSV nebylo úspěšně uloženo: " + ex.Message, "EVIDENCE – FAIL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the ID list for the same profile, then selects the earlier ID again by its
        /// first token if it is still listed; otherwise the selection made by LoadIds stays.
        /// </summary>
        internal void Reload()
        {
            var chosen = selected;
            LoadIds(selectedProfile);
            if (chosen != null) {
                var item = id.Items.Cast<string>().FirstOrDefault(x => x.Split(' ')[0] == chosen);
                if (item != null) id.SelectedItem = item;
            }
        }
    }
}
