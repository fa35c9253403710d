/*
 * Nested helpers for the main window. AddressDialog searches the local RÚIAN database off the UI
 * thread and lets the user confirm one address before the dialog closes. DiscoveryDetails shows
 * the current discovery proposal as indented JSON. ProposalMenu opens a context menu over proposed
 * asset positions after a hover delay or a click. LabelWrapper keeps labels wrapped to the panel
 * width. Search results count only while `revision` still equals the value taken when the query
 * started, and saving requires `shownRevision` to equal `revision`, so the grid must reflect the
 * current inputs.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using SeldeVex.Evidence.Ruian;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form
{
    private sealed partial class AddressDialog
    {
        internal async Task Search()
        {
            // Stopping the timer keeps a pending debounce tick from starting another query, and
            // the `searching` flag rejects re-entry while one is already running.
            timer.Stop();
            if (closed || searching || !CanSearch()) return;
            // The revision and all four field texts are captured before any await, so the
            // background query uses the inputs as they were at the start, and the result can later
            // be checked for staleness.
            int request = revision;
            string localAdm = adm.Text, localCity = city.Text, localStreet = street.Text, localHouse = house.Text;
            searching = true;
            UpdateSaveButton();
            form.UseWaitCursor = true;
            info.Text = (session == null ? "Ověřuji SHA-256 lokálního RÚIAN a hledám…" : "Hledám v ověřeném RÚIAN…");
            try
            {
                if (session == null)
                {
                    // The session is created once, on the first search, off the UI thread; later
                    // searches reuse it.
                    session = await Task.Run(() => new RuianAddressSearch.VerifiedSession(
                        Path.Combine(Workspace.Root, "RUIAN", "RUIAN.sqlite")));
                }
                // Copying the field into a local makes the lambda use the session that existed at
                // this point.
                var current = session;
                var (rows, limited, skipped) = await Task.Run(() =>
                    current.Suggestions(localAdm, localCity, localStreet, localHouse));
                // If the inputs changed while the query ran, these rows are discarded, and the
                // finally block schedules a new search.
                if (request != revision) return;
                grid.Rows.Clear();
                foreach (var item in rows)
                {
                    // SingleOrDefault throws if `known` holds two entries with the same Id, and
                    // that exception ends in the catch as a STOP message.
                    var match = known.SingleOrDefault(l => l.Id == item.Key);
                    int row = grid.Rows.Add(item.Key, item.Address, match == null ? "Nová lokalita" : match.Name);
                    // The row Tag keeps the whole suggestion object, not just the displayed texts.
                    grid.Rows[row].Tag = item;
                }
                grid.ClearSelection();
                // This marks the grid as matching this revision, which OnSave checks before
                // accepting a choice.
                shownRevision = request;
                info.Text = $"Nalezeno {rows.Length} adres se souřadnicemi; {skipped} bez souřadnic v zobrazeném rozsahu." + (limited ? " Výpis omezen na 200; zpřesni obec, ulici nebo číslo." : "");
            }
            catch (Exception exception)
            {
                // A failure from a query that is already stale is ignored, so it cannot wipe newer
                // results.
                if (request == revision)
                {
                    // Setting `shownRevision` to -1 makes OnSave refuse until a search succeeds.
                    grid.Rows.Clear(); shownRevision = -1;
                    info.Text = "RÚIAN – STOP: " + exception.Message;
                }
            }
            finally
            {
                searching = false; form.UseWaitCursor = false;
                UpdateSaveButton();
                // Inputs edited during the query trigger a fresh search through the timer instead
                // of a direct recursive call.
                if (request != revision && CanSearch() && !closed) timer.Start();
            }
        }

        internal async void OnTimerTick(object? sender, EventArgs e)
        {
            await Search();
        }

        internal void OnSavedSelected(object? sender, EventArgs e)
        {
            // Copies the saved Id without its first four characters into `adm`. An Id shorter than
            // four characters throws.
            if (savedCombo.SelectedIndex >= 0) adm.Text = saved[savedCombo.SelectedIndex].Id[4..];
        }

        internal async void OnSearchRequested(object? sender, EventArgs e)
        {
            await Search();
        }

        internal void OnSave(object? sender, EventArgs e)
        {
            try
            {
                if (searching || shownRevision != revision || session == null) throw new InvalidOperationException("Počkej na aktuální návrhy RÚIAN.");
                var choice = SelectedChoice() ?? throw new InvalidOperationException("Vyber skutečnou adresu z RÚIAN.");
                if (op.SelectedIndex < 0 || string.IsNullOrWhiteSpace(reason.Text)) throw new InvalidOperationException("Vyber pracovníka a zadej důvod.");
                // Tolerance is parsed with the current culture, so the decimal separator follows
                // the user's settings. Unparseable text throws FormatException, which the catch
                // below shows.
                var loc = LocationApproval.ToLocation(choice, name.Text.Trim(), double.Parse(tolerance.Text, System.Globalization.CultureInfo.CurrentCulture));
                var existing = known.SingleOrDefault(l => l.Id == loc.Id);
                // An existing location with the same Id must match the RÚIAN address and both
                // coordinates exactly, or the save stops.
                if (existing != null && (existing.Address != loc.Address || existing.Latitude != loc.Latitude || existing.Longitude != loc.Longitude))
                    throw new InvalidOperationException("Číselník neodpovídá RÚIAN. Změna zastavena.");
                // Button2 makes "No" the default, so pressing Enter does not confirm the change.
                if (MessageBox.Show(form, (updateAsset ? "Zaznamenat nové aktuální umístění bez změny historických skenů?" : "Opravit historické místo skenu?") + "\n"
                        + count + " vybraných " + (updateAsset ? "lůžek" : "GPS cílů") + "; "
                        + shared + " navázaných inventurních skenů.\n"
                        + "Nová adresa: " + loc.Address + "\nID: " + loc.Id + "\nPůvodní GPS i historie zůstanou zachovány.",
                    "HI – potvrzení", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // Results are stored in fields before closing so the caller can read them after
                // DialogResult.OK.
                selectedAddress = choice; selectedName = loc.Name; selectedTolerance = loc.ToleranceM;
                selectedOp = operators[op.SelectedIndex].Id; selectedReason = reason.Text.Trim();
                form.DialogResult = DialogResult.OK; form.Close();
            }
            catch (Exception exception) { MessageBox.Show(form, exception.Message, "EVIDENCE – kontrola", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        internal void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            // Closing is refused while a query runs, so its continuation never touches a closed
            // dialog. Setting `closed` also prevents the finally block from restarting the timer.
            if (searching) e.Cancel = true; else { closed = true; timer.Stop(); }
        }

        internal void Cancel()
        {
            // During a search, Cancel does nothing, in line with OnFormClosing.
            if (!searching)
            {
                form.DialogResult = DialogResult.Cancel;
                form.Close();
            }
        }

        internal void ValidateTargets(Database.Database db)
        {
            Ruian.AssetLocations.ValidateTargets(db, assets, now);
        }
    }

    private sealed class DiscoveryDetails
    {
        public MainForm owner = null!;
        public DataGridView grid = null!;

        internal void Refresh()
        {
            owner.QueueDiscovery(false);
        }

        internal void ShowSelected()
        {
            try
            {
                string kind = Cell(grid, 0);
                string id = Cell(grid, 1);
                // The row is looked up again by kind and id from the selected cells. A missing
                // result, no match or several matches all raise an exception shown below.
                var row = owner.discoveryResult?.Rows.SingleOrDefault(x => x.Input.Kind == kind && x.Input.Id == id)
                    ?? throw new InvalidOperationException("Návrh již není aktuální.");
                owner.ShowText("GPS – pouze návrh, nikoli schválená lokalita",
                    JsonSerializer.Serialize(row, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception exception)
            {
                MessageBox.Show(owner, exception.Message, "EVIDENCE – návrh", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private sealed class ProposalMenu
    {
        /// <summary>
        /// Set when the menu closes, and cleared only by a new cell enter or click, so a pending
        /// timer tick cannot reopen the menu straight away.
        /// </summary>
        public bool suppress;
        public MainForm owner = null!;
        public DataGridView grid = null!;
        public ContextMenuStrip menu = null!;
        /// <summary>
        /// Gtin and serial are captured when the menu opens, so Approve and Correct act on that
        /// asset even if the grid changes afterwards.
        /// </summary>
        public (string, string)? target;
        public System.Windows.Forms.Timer timer = null!;
        public (int Row, int Column) hovered;

        internal void ShowMenu(int row, int column)
        {
            // The menu opens only for column 6, a valid row, while no sync, update install or
            // close-after-sync is pending, and when it is not already shown.
            if (suppress || owner.syncing || owner.installingUpdate || owner.closeAfterSync || grid.IsDisposed
                || row < 0 || row >= grid.Rows.Count || column != 6 || menu.Visible) return;
            var asset = owner.AssetRow(grid.Rows[row]);
            if (asset is null || asset.Position?.Status != "PROPOSED") return;
            target = (asset.Gtin, asset.Serial);
            // The menu is anchored at the bottom-left corner of the cell.
            var cell = grid.GetCellDisplayRectangle(column, row, true);
            menu.Show(grid, new Point(cell.Left, cell.Bottom));
        }

        internal void OnCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
        {
            timer.Stop();
            // Only proposed positions arm the hover timer, and the hovered cell is remembered for
            // the tick.
            if (e.RowIndex >= 0 && e.ColumnIndex == 6
                && owner.AssetRow(grid.Rows[e.RowIndex])?.Position?.Status == "PROPOSED")
            {
                suppress = false;
                hovered = (e.RowIndex, e.ColumnIndex);
                timer.Start();
            }
        }

        internal void OnCellMouseLeave(object? sender, DataGridViewCellEventArgs e)
        {
            timer.Stop();
        }

        internal void OnTimerTick(object? sender, EventArgs e)
        {
            timer.Stop();
            ShowMenu(hovered.Row, hovered.Column);
        }

        internal void OnCellMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 6)
            {
                suppress = false;
                timer.Stop();
                ShowMenu(e.RowIndex, e.ColumnIndex);
            }
        }

        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            suppress = true;
        }

        internal void OnApprove(object? sender, EventArgs e)
        {
            if (target.HasValue) owner.ApproveAssetProposal(target.Value);
        }

        internal void OnCorrect(object? sender, EventArgs e)
        {
            if (target.HasValue) owner.CorrectAssetProposal(target.Value);
        }

        internal void OnDisposed(object? sender, EventArgs e)
        {
            // The timer and menu are owned here and released together with the grid.
            timer.Dispose();
            menu.Dispose();
        }
    }

    private sealed class LabelWrapper
    {
        public Panel panel = null!;
        public Control[] top = null!;

        internal void Wrap()
        {
            // Inner width with a minimum of 1. For example, a panel 10 px wide with 12 px of
            // horizontal padding gives 1, not a negative size.
            int width = Math.Max(1, panel.ClientSize.Width - panel.Padding.Horizontal);
            foreach (var label in top.OfType<Label>())
            {
                var size = new Size(width, 0);
                // A MaximumSize of (width, 0) limits width only, so auto-sized labels wrap. The
                // value is assigned only when it differs, which avoids needless relayout.
                if (label.MaximumSize != size) label.MaximumSize = size;
            }
        }

        internal void OnResize(object? sender, EventArgs e)
        {
            Wrap();
        }

        internal void OnVisibleChanged(object? sender, EventArgs e)
        {
            Wrap();
        }
    }
}
