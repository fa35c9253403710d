/*
 * Records the state of a WinForms control tree in a dictionary keyed by each control's position
 * path, and later writes that state back onto a tree of the same shape. Capture walks the tree
 * once through Save. Restore walks it twice through Apply: the first pass sets text boxes, combo
 * boxes, tabs and date pickers, and the second sets grids. Grid rows are matched by a key built
 * from their content rather than by index, so a selection can be found again after rows are
 * reloaded or reordered. A stored entry is applied only when the control at that path has the same
 * type name.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows.Forms;

namespace SeldeVex.Evidence.Dashboard;

internal sealed class PageUiSnapshot
{
    /// <summary>
    /// Top holds the key of the first displayed grid row, not a date. Horizontal is the grid's
    /// pixel scroll offset.
    /// </summary>
    private sealed record Entry(string Type, string? Text, int? Tab, string? Combo, DateTime? Date, bool DateChecked, string[]? Selected, string? Top, int Horizontal, string? SortColumn, SortOrder Sort);

    /// <summary>
    /// Paths are compared ordinally. Save writes one entry per path at most.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Zachytí aktuální vstupy, výběry a pozice tabulek pod zadaným prvkem.
    /// </summary>
    internal static PageUiSnapshot Capture(Control root)
    {
        var snap = new PageUiSnapshot();
        // The root gets the empty path, and each child appends a segment built by PathOf.
        snap.Save(root, "");
        return snap;
    }

    /// <summary>
    /// Obnoví nejprve vstupy, potom výběry a pozice tabulek.
    /// </summary>
    internal void Restore(Control root)
    {
        Apply(root, "", false);
        // Grids get a separate full pass, so every input in the whole tree is set before any grid
        // is touched.
        Apply(root, "", true);
    }

    /// <summary>
    /// Rekurzivně uloží stav ovládacích prvků podle jejich cesty ve stromu.
    /// </summary>
    void Save(Control c, string path)
    {
        string? text = null, combo = null, date = null;
        int? tab = null;
        DateTime? dateValue = null;
        var dateChecked = false;
        string[]? sel = null;
        var horizontal = 0;
        string? sort = null;
        var sortOrder = SortOrder.None;

        switch (c)
        {
            // Read-only and multiline text boxes are skipped here, and Apply checks the same
            // conditions.
            case TextBox tb when !tb.ReadOnly && !tb.Multiline:
                text = tb.Text;
                break;
            // The selection is stored as its displayed text, not its index. A combo with nothing
            // selected stores nothing.
            case ComboBox cb when cb.SelectedIndex >= 0:
                combo = cb.GetItemText(cb.SelectedItem);
                break;
            case TabControl tc:
                tab = tc.SelectedIndex;
                break;
            case DateTimePicker dtp:
                dateValue = dtp.Value;
                dateChecked = dtp.Checked;
                break;
            // Grids that have an "ID plánu" column are neither saved nor restored.
            case DataGridView g when !IsTaskGrid(g):
                sel = g.SelectedRows.Cast<DataGridViewRow>().Where(static r => !r.IsNewRow).Select(Key).ToArray();
                var firstDisplayed = g.FirstDisplayedScrollingRowIndex;
                // The index is -1 when no row is displayed, and then no top key is stored.
                if (firstDisplayed is >= 0 && firstDisplayed < g.Rows.Count)
                    date = Key(g.Rows[firstDisplayed]);
                horizontal = g.HorizontalScrollingOffset;
                sort = g.SortedColumn?.Name;
                sortOrder = g.SortOrder;
                break;
        }

        // A grid always yields a non-null selection array, even an empty one, so every non-task
        // grid gets an entry. Scroll and sort values alone never create one.
        if (text != null || combo != null || tab != null || dateValue != null || sel != null)
            entries[path] = new(c.GetType().Name, text, tab, combo, dateValue, dateChecked, sel, date, horizontal, sort, sortOrder);

        // Do potomků tabulky, comboboxu a kalendáře se nesestupuje.
        if (c is DataGridView or ComboBox or DateTimePicker) return;
        for (var i = 0; i < c.Controls.Count; i++) Save(c.Controls[i], PathOf(path, c.Controls[i], i));
    }

    /// <summary>
    /// Obnoví text, výběr řádků a zobrazenou oblast tabulky; zmizelý řádek se přeskočí.
    /// </summary>
    void Apply(Control c, string path, bool grids)
    {
        if (entries.TryGetValue(path, out var e) && e.Type == c.GetType().Name)
        {
            if (!grids)
                switch (c)
                {
                    case TextBox tb when e.Text != null && !tb.ReadOnly && !tb.Multiline && tb.Text != e.Text: tb.Text = e.Text; break;
                    case ComboBox cb when e.Combo != null:
                        // The first item whose text matches is selected. If no item matches, the
                        // current selection is left unchanged.
                        for (var i = 0; i < cb.Items.Count; i++) if (cb.GetItemText(cb.Items[i]) == e.Combo) { if (cb.SelectedIndex != i) cb.SelectedIndex = i; break; }
                        break;
                    case TabControl tc when e.Tab is { } t && t >= 0 && t < tc.TabPages.Count && tc.SelectedIndex != t: tc.SelectedIndex = t; break;
                    case DateTimePicker dtp when e.Date is { } d:
                        // A saved date outside MinDate..MaxDate is ignored, but the checkbox state
                        // is still restored.
                        if (d >= dtp.MinDate && d <= dtp.MaxDate && dtp.Value != d) dtp.Value = d;
                        if (dtp.ShowCheckBox) dtp.Checked = e.DateChecked;
                        break;
                }
            else if (c is DataGridView g && !IsTaskGrid(g) && e.Selected is { } sel && g.Rows.Count > 0)
            {
                // Klíče se mapují na aktuální objekty řádků.
                if (e.SortColumn is { } name && e.Sort != SortOrder.None && g.Columns.Contains(name) &&
                    g.Columns[name] is { SortMode: not DataGridViewColumnSortMode.NotSortable } column)
                    g.Sort(column, e.Sort == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);

                // Only keys held by exactly one visible, non-new row go into the lookup. For
                // example, two rows whose cells serialize identically are both dropped, so they
                // are never reselected or used as the scroll target.
                var unique = g.Rows.Cast<DataGridViewRow>().Where(static r => !r.IsNewRow && r.Visible)
                    .GroupBy(Key, StringComparer.Ordinal)
                    .Where(static x => x.Count() == 1)
                    .ToDictionary(static x => x.Key, static x => x.Single(), StringComparer.Ordinal);
                var restored = sel.Where(unique.ContainsKey).Select(k => unique[k]).ToArray();
                // When the current selection already has the same keys, the grid is left alone.
                if (!g.SelectedRows.Cast<DataGridViewRow>().Select(Key).ToHashSet(StringComparer.Ordinal).SetEquals(restored.Select(Key)))
                {
                    // The current cell is reset before clearing, then placed on the first restored
                    // row in the first visible column.
                    g.CurrentCell = null;
                    g.ClearSelection();
                    if (restored.Length > 0)
                    {
                        var active = g.Columns.Cast<DataGridViewColumn>().FirstOrDefault(static x => x.Visible);
                        if (active != null) g.CurrentCell = restored[0].Cells[active.Index];
                        foreach (var row in restored) row.Selected = true;
                    }
                }

                // Pozice se obnovuje jen u viditelné tabulky.
                if (g.Visible)
                {
                    try
                    {
                        if (e.Top != null && unique.TryGetValue(e.Top, out var top)) g.FirstDisplayedScrollingRowIndex = top.Index;
                        g.HorizontalScrollingOffset = e.Horizontal;
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }
        if (c is DataGridView or ComboBox or DateTimePicker) return;
        for (var i = 0; i < c.Controls.Count; i++) Apply(c.Controls[i], PathOf(path, c.Controls[i], i), grids);
    }

    /// <summary>
    /// Klíč řádku: UUID, číslo uživatele nebo GTIN/SN; jinak serializované hodnoty buněk mimo zaškrtávací sloupce.
    /// </summary>
    static string Key(DataGridViewRow row)
    {
        // Checkbox columns are excluded both from named lookups and from the fallback
        // serialization.
        var cells = row.Cells.Cast<DataGridViewCell>().Where(static c => c.OwningColumn is not DataGridViewCheckBoxColumn).ToArray();
        string? V(string name) => cells.FirstOrDefault(c => c.OwningColumn?.Name == name)?.Value?.ToString();

        var uuid = V("UUID");
        if (!string.IsNullOrEmpty(uuid)) return "UUID:" + uuid;
        var number = V("NUMER ID");
        if (!string.IsNullOrEmpty(number)) return "USER:" + number;
        var gtin = V("GTIN");
        // "Výrobní číslo" is used only when "SN" yields null, meaning the column is missing or its
        // value is null. An empty SN does not fall back.
        var serial = V("SN") ?? V("Výrobní číslo");
        if (!string.IsNullOrEmpty(gtin) && !string.IsNullOrEmpty(serial)) return "ASSET:" + gtin + "/" + serial;

        // For example, cells holding 5 and "abc" give ["5","abc"], because values are converted
        // with the invariant culture.
        return JsonSerializer.Serialize(cells.Select(c => Convert.ToString(c.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
    }

    /// <summary>
    /// For example, child 2 of the root, a TabPage titled "Data", gets the path "/2:TabPage:Data".
    /// </summary>
    static string PathOf(string parent, Control c, int index) =>
        parent + "/" + index + ":" + c.GetType().Name + (c is TabPage tp ? ":" + tp.Text : "");

    static bool IsTaskGrid(DataGridView g) => g.Columns.Contains("ID plánu");
}
