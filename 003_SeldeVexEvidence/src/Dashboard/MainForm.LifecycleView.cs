/*
 * Shows the stored lifecycle history of one selected asset as a grid with summary counts, and
 * offers two JSON detail views: one for a chosen operation and one for the interval statistics.
 * Render rebuilds the host panel and caches the report and grid that OperationDetail and Intervals
 * read, so those two only work after a successful Render. Two small layout helpers follow. One
 * keeps the sync overlay card centred and releases its backdrop. The other builds a scrolling
 * dialog whose Keep, Apply and Cancel actions set the form result and the update flag.
 */
using System.Globalization;
using System.Text.Json;
using SeldeVex.Evidence.History;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    private sealed partial class LifecycleHistoryView
    {
        /// <summary>
        /// Rebuilds the view from the database each call. It disposes the old child controls and
        /// re-reads the report for the asset at the combo's index in the all list, using the
        /// current workspace time.
        /// </summary>
        internal void Render()
        {
            // Cleared first so that, if the read below throws, OperationDetail and Intervals
            // refuse to run instead of showing a stale asset.
            report = null;
            grid = null;
            // Each old child is removed before being disposed, so the loop always takes index 0
            // until the panel is empty.
            while (host.Controls.Count > 0)
            {
                Control old = host.Controls[0];
                host.Controls.RemoveAt(0);
                old.Dispose();
            }
            if (combo.SelectedIndex < 0)
            {
                host.Controls.Add(Info("Bez historie."));
                return;
            }
            AssetState asset = all[combo.SelectedIndex];
            owner.selected = (asset.Gtin, asset.Serial);
            LifecycleReport lifecycle = AssetLifecycle.Read(owner.work.PathDb, asset.Gtin, asset.Serial, Workspace.Now());
            report = lifecycle;
            LifecycleStats stats = lifecycle.Stats;
            // Column 0 holds the entry's position in Entries, so sorting the grid still maps a row
            // back to its entry. Operation text joins code and label, for example code "A1" and
            // label "Výdej" become "A1 – Výdej", and a null code leaves only the label.
            grid = Grid(new[] { "Index", "UUID", "Čas UTC", "Operace", "Původ", "Stav záznamu", "Pracovník", "Doložená lokalita", "Poznámka" },
                lifecycle.Entries.Select((e, i) => new object[] { i, e.Id, When(e.At), (e.Code == null ? "" : e.Code + " – ") + e.Label, Display(e.Origin), e.State, e.Operator, e.Location ?? "Nepotvrzena", e.Note }));
            grid.Columns[0].Visible = false;
            // Moves the UUID column to the last display position while keeping its data index of
            // 1.
            grid.Columns[1].DisplayIndex = grid.Columns.Count - 1;
            UiSummary summary = new(new (string, int, Color, string)[]
            {
                ("Předání zákazníkovi", stats.Loans, Petrol, ""),
                ("Servisní záznamy", stats.Service, Navy, ""),
                ("Záznamy BTK", stats.Btk, Navy, ""),
                ("Dezinfekce", stats.Disinfection, Petrol, ""),
                ("Inventurní skeny", stats.Inventory, Petrol, ""),
                ("Neúplné pobyty", stats.Gaps.Length, UiDesign.Amber, "")
            });
            // A retired asset shows its lifecycle value; otherwise its movement value is shown.
            // Days use "0.##" with the invariant culture, so 2.5 prints "2.5" and 3.0 prints "3".
            host.Controls.Add(Section(grid, new Control[]
            {
                Info("Aktuální stav: " + Display(lifecycle.Lifecycle == "RETIRED" ? lifecycle.Lifecycle : lifecycle.Movement) + " | " + lifecycle.CurrentLocation),
                summary,
                Info($"Doložené uzavřené pobyty: zákazníci {stats.CustomerDays.ToString("0.##", CultureInfo.InvariantCulture)} dne | sklad {stats.WarehouseDays.ToString("0.##", CultureInfo.InvariantCulture)} dne. Otevřené a nejednoznačné intervaly nejsou započteny. Počty jsou evidenční záznamy, nikoli potvrzení úspěšnosti.")
            }));
        }

        /// <summary>
        /// Event handlers cannot let exceptions escape to the message loop, so a failed render is
        /// reported in a warning box instead.
        /// </summary>
        internal void AssetChanged(object? sender, EventArgs e)
        {
            try
            {
                Render();
            }
            catch (Exception error)
            {
                MessageBox.Show(owner, error.Message, "Historie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        internal void ShowOperation() => owner.Run(OperationDetail, false);

        internal void OperationDetail()
        {
            LifecycleReport? current = report;
            if (current is null)
                throw new InvalidOperationException("Vyber majetek.");
            DataGridView view = grid ?? throw new InvalidOperationException("Vyber operaci.");
            // The hidden index is read from column 0 of the grid's row and parsed invariantly; an
            // empty grid or a non-numeric cell makes this throw.
            LifecycleEntry entry = current.Entries[int.Parse(Cell(view, 0), CultureInfo.InvariantCulture)];
            owner.ShowText("Detail operace / zdroj", JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true }));
        }

        internal void ShowIntervals() => owner.Run(Intervals, false);

        internal void Intervals()
        {
            LifecycleReport current = report ?? throw new InvalidOperationException("Vyber majetek.");
            owner.ShowText("Doložené intervaly a mezery", JsonSerializer.Serialize(current.Stats, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private sealed class SyncOverlayLayout
    {
        public Panel card = null!;
        public MainForm owner = null!;

        internal void Center()
        {
            // Centres the card on the overlay and clamps it at zero. With an overlay 800 wide and
            // a card 300 wide, x is 250; with an overlay 200 wide, x would be -50 and becomes 0.
            card.Location = new Point(Math.Max(0, (owner.syncOverlay.ClientSize.Width - card.Width) / 2), Math.Max(0, (owner.syncOverlay.ClientSize.Height - card.Height) / 2));
        }

        internal void OverlayResized(object? sender, EventArgs e) => Center();

        internal void ReleaseBackdrop(object? sender, EventArgs e)
        {
            // Nulled after disposal so a second call, or any later check of the field, does not
            // touch a disposed backdrop.
            owner.syncBackdrop?.Dispose();
            owner.syncBackdrop = null;
        }
    }

    private sealed class UpdateChoiceLayout
    {
        public TableLayoutPanel table = null!;
        public bool update;
        public Form f = null!;
        public Panel scroll = null!;

        internal void AddRow(Control c)
        {
            // The old row count becomes the new row's index, then the count grows by one.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Dock = DockStyle.Fill;
            table.Controls.Add(c, 0, row);
        }

        internal void Keep()
        {
            update = false;
            // Keep and Apply both close with OK; callers tell them apart only through update.
            // Cancel leaves update unchanged.
            f.DialogResult = DialogResult.OK;
            f.Close();
        }

        internal void Apply()
        {
            update = true;
            f.DialogResult = DialogResult.OK;
            f.Close();
        }

        internal void Cancel()
        {
            f.DialogResult = DialogResult.Cancel;
            f.Close();
        }

        internal void FitLabels()
        {
            // Width is the scroll panel's client width minus padding, scrollbar width and 12, but
            // at least 160. For example, 500 − 20 − 17 − 12 gives 451. A maximum height of 0 means
            // no height limit, so labels wrap to that width.
            int width = Math.Max(160, scroll.ClientSize.Width - scroll.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 12);
            foreach (Label label in table.Controls.OfType<Label>())
                label.MaximumSize = new Size(width, 0);
        }

        internal void ScrollResized(object? sender, EventArgs e) => FitLabels();

        /// <summary>
        /// Refitted once the form is shown, because client sizes before that may not be final.
        /// </summary>
        internal void FormShown(object? sender, EventArgs e) => FitLabels();
    }
}
