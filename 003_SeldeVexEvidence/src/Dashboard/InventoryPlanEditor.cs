/*
 * Builds the dialog in code. The header fields and the worker list are filled from the old plan or
 * from defaults. The grid lists every catalog item with a checkbox, pre-ticked for the items of
 * the old plan. The groups and due maps fill two columns that are shown only when the maps are
 * given. After an OK result the caller reads the plan properties and RegistryRevision.
 */
using SeldeVex.Evidence.Inventory;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Edits the header and the bed selection of an inventory or maintenance plan. Only active
/// workers whose permission mask holds the plan's bit can be chosen; the planners check the rest
/// when the plan is saved.
/// </summary>
internal sealed class InventoryPlanEditor : Form
{
    readonly TextBox title = new() { Width = 420 }, note = new() { Width = 420, Height = 60, Multiline = true }, date = new() { Width = 110 };
    readonly ComboBox worker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    readonly PlanItem[] items;
    readonly PlanWorker[] workers;
    internal long RegistryRevision { get; }
    internal string PlanTitle => title.Text;
    internal string PlanNote => note.Text;
    internal string PlanDate => date.Text.Trim();
    /// <summary>
    /// The combo items were added in workers order, so the selected index maps back to a worker; no
    /// selection gives "".
    /// </summary>
    internal string WorkerId => worker.SelectedIndex < 0 ? "" : workers[worker.SelectedIndex].Id;
    /// <summary>
    /// Rows were added in items order and cannot be added or deleted, so r.Index picks the matching
    /// item.
    /// </summary>
    internal PlanItem[] Selection => grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is true).Select(r => items[r.Index]).ToArray();

    internal InventoryPlanEditor(PlanCatalog catalog, InventoryPlan? old, long bit, string kind, Dictionary<(string, string), string>? groups = null, Dictionary<(string, string), string>? due = null)
    {
        Text = (old is null ? "Nový plán – " : "Upravit plán – ") + kind + " | EVIDENCE";
        Size = new Size(1000, 700); MinimumSize = new Size(700, 480); StartPosition = FormStartPosition.CenterParent;
        // The revision is read when the dialog opens and handed back to the caller together with
        // the selection made against that catalog.
        RegistryRevision = catalog.Revision; items = catalog.Items;
        workers = catalog.Workers.Where(w => w.Active && w.Mask is { } m && (m & bit) != 0).ToArray();
        foreach (var w in workers) worker.Items.Add(w.Id + " – " + w.Name);
        // FindIndex gives -1 for a new plan or for an operator who is no longer an active worker
        // with the bit, which leaves the worker unselected.
        worker.SelectedIndex = Array.FindIndex(workers, w => w.Id == old?.Header.OperatorId);
        title.Text = old?.Header.Title ?? kind + " " + DateTime.Today.ToString("yyyy-MM-dd");
        // A new plan defaults to a date seven days after today, written as yyyy-MM-dd to match the
        // label's format.
        note.Text = old?.Header.Note ?? ""; date.Text = old?.Header.Date ?? DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
        grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Výběr", Width = 60 });
        foreach (var c in new[] { "GTIN", "SN", "Produkt", "Lokalita", "Skupina", "Termín BTK" }) grid.Columns.Add(c, c);
        UiDesign.Table(grid); grid.BackgroundColor = UiDesign.White;
        // Column 5 is Skupina and column 6 is Termín BTK; column 0 is the checkbox.
        grid.Columns[5].Visible = groups is not null; grid.Columns[6].Visible = due is not null;
        for (int i = 1; i < grid.Columns.Count; i++) grid.Columns[i].ReadOnly = true;
        // Items of the old plan are matched by their (Gtin, Serial) pair, so an old item missing
        // from the catalog simply drops out.
        var chosen = new HashSet<(string, string)>(old?.Items.Select(x => (x.Gtin, x.Serial)) ?? []);
        foreach (var x in items)
            grid.Rows.Add(chosen.Contains((x.Gtin, x.Serial)), x.Gtin, x.Serial, x.Product, x.LocationLabel, groups?.GetValueOrDefault((x.Gtin, x.Serial)), due?.GetValueOrDefault((x.Gtin, x.Serial)));
        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        head.Controls.AddRange(new Control[] { UiDesign.Info("Název"), title, UiDesign.Info("Termín (RRRR-MM-DD)"), date, UiDesign.Info("Pracovník"), worker, UiDesign.Info("Poznámka"), note });
        var bar = UiDesign.Bar(); bar.Dock = DockStyle.Bottom;
        bar.Controls.Add(UiDesign.Button("VYBRAT VŠE", () => { foreach (DataGridViewRow r in grid.Rows) r.Cells[0].Value = true; }));
        // Without a worker the handler throws before DialogResult is set. EndEdit commits a
        // checkbox still being edited so that Selection sees it.
        bar.Controls.Add(UiDesign.Button("ULOŽIT", () => { if (worker.SelectedIndex < 0) throw new InvalidOperationException("Vyber pracovníka s oprávněním pro tento plán."); grid.EndEdit(); DialogResult = DialogResult.OK; }));
        bar.Controls.Add(UiDesign.Button("ZRUŠIT", () => DialogResult = DialogResult.Cancel));
        // The fill grid is added first, so the top and bottom panels are docked before it and the
        // grid takes the space between them.
        Controls.Add(grid); Controls.Add(head); Controls.Add(bar);
    }
}
