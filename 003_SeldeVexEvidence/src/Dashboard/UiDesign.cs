/*
 * Holds the dashboard's colour palette and the helpers that build and restyle its WinForms
 * controls. Sizes given in 96-DPI units go through Px, which scales them by the control's DPI.
 * Action buttons catch exceptions from their handlers. ShowDialog runs Apply over a dialog's
 * control tree first, so the dialog's own buttons get the same flat petrol look as those made by
 * Button. AssetSummary turns DashboardData into either registry counts or alert counts for a
 * UiSummary.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// The window's look: a navy side bar, petrol actions on pale pages, and the shared builders of
/// buttons, labels, bars and tables.
/// </summary>
internal static class UiDesign
{
    internal static readonly Color Navy = Color.FromArgb(18, 43, 66), Petrol = Color.FromArgb(0, 106, 119), Pale = Color.FromArgb(242, 245, 247),
        Muted = Color.FromArgb(96, 108, 118), Amber = Color.FromArgb(196, 122, 0), Green = Color.FromArgb(33, 133, 80), Red = Color.FromArgb(178, 34, 34),
        White = Color.White, Ink = Color.FromArgb(30, 40, 50), Line = Color.FromArgb(212, 220, 226);
    internal const string FontName = "Segoe UI";
    /// <summary>
    /// Multiplies before dividing so integer truncation happens only once: 34 at 144 DPI gives
    /// 34*144/96 = 51, and 28 at 120 DPI gives 3360/96 = 35.
    /// </summary>
    internal static int Px(int value, Control control) => value * control.DeviceDpi / 96;
    /// <summary>
    /// A failed action is shown to the user and the window stays open.
    /// </summary>
    internal static Button Button(string text, Action action)
    {
        var b = new Button { Text = text, AutoSize = true, Margin = new Padding(0, 4, 8, 4), Padding = new Padding(8, 3, 8, 3) };
        Style(b);
        // The exception is caught inside the click handler, so it never leaves the event. Its
        // message appears in a warning box owned by the button's form.
        b.Click += (_, _) => { try { action(); } catch (Exception e) { MessageBox.Show(b.FindForm(), e.Message, "EVIDENCE – kontrola", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        return b;
    }
    /// <summary>
    /// UseVisualStyleBackColor must be false, or the Petrol BackColor would not be drawn. Setting
    /// FlatStyle.Flat also marks the button as already styled, which Apply relies on.
    /// </summary>
    static void Style(Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = Petrol; b.ForeColor = White; b.Font = new Font(FontName, 9, FontStyle.Bold); b.UseVisualStyleBackColor = false; }
    /// <summary>
    /// Stores the route in AccessibleName and only changes font, alignment, docking and height. The
    /// colours come from whatever styled the button before.
    /// </summary>
    internal static void Nav(Button b, string route) { b.Font = new Font(FontName, 10, FontStyle.Bold); b.TextAlign = ContentAlignment.MiddleLeft; b.Dock = DockStyle.Fill; b.MinimumSize = new Size(0, 46); b.AccessibleName = route; }
    internal static Label Info(string text) => new() { Text = text, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 8, 8, 4) };
    internal static Label Heading(string text) => new() { Text = text, AutoSize = true, ForeColor = Navy, Font = new Font(FontName, 17, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4) };
    internal static FlowLayoutPanel Bar() => new() { AutoSize = true, WrapContents = true, BackColor = Pale, Padding = new Padding(0, 2, 0, 2) };
    /// <summary>
    /// An unknown route falls back to the route text itself, so a subtitle is never empty for a
    /// non-empty route.
    /// </summary>
    internal static string Subtitle(string route) => route switch
    {
        "MAJETEK" => "Schválený registr lůžek, kandidáti z importu a jejich lokality.",
        "HISTORIE" => "Neměnná historie událostí; opravy se zapisují jako nové záznamy.",
        "LOKALITY" => "Místa skenů, návrhy RÚIAN a schválené lokality.",
        "ČÍSELNÍKY" => "Produkty, pracovníci a plány publikované při SYNC.",
        _ => route
    };
    internal static void Table(DataGridView g)
    {
        g.GridColor = Line; g.ColumnHeadersDefaultCellStyle.Font = new Font(FontName, 9, FontStyle.Bold);
        // Turns off header auto-sizing so the scaled height of 34 is kept as set. Row height is
        // scaled the same way through Px.
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; g.ColumnHeadersHeight = Px(34, g); g.RowTemplate.Height = Px(28, g);
    }
    /// <summary>
    /// Null cells become empty strings before the row is added. Returns the index that Rows.Add
    /// gives the new row.
    /// </summary>
    internal static int AddNullableRow(DataGridView g, object?[] values) => g.Rows.Add(values.Select(v => v ?? "").ToArray());
    /// <summary>
    /// Plain buttons that a dialog made itself get the same look as the window's.
    /// </summary>
    internal static void Apply(Control root) { foreach (Control c in root.Controls) { if (c is Button b && b.FlatStyle != FlatStyle.Flat) Style(b); Apply(c); } }
    /// <summary>
    /// Text fit for a file name: characters that a file name may not hold are left out.
    /// </summary>
    internal static string Clean(this string text) => string.Concat(text.Split(Path.GetInvalidFileNameChars())).Trim();
    /// <summary>
    /// Only buttons that are not yet flat are restyled, so buttons styled earlier keep their
    /// settings.
    /// </summary>
    internal static DialogResult ShowDialog(Form form, IWin32Window owner) { Apply(form); return form.ShowDialog(owner); }
    /// <summary>
    /// With registry set, shows three counts, and a null ArchivedAssets counts as 0. Otherwise
    /// shows alert counts, where a missing code gives 0, and the 30-day tile adds two codes: 2
    /// warnings plus 1 due today shows 3.
    /// </summary>
    internal static UiSummary AssetSummary(DashboardData data, bool registry)
    {
        int Alert(string code) => data.Alerts.GetValueOrDefault(code);
        return registry
            ? new UiSummary(("Schválený majetek", data.Assets.Length, Petrol, ""), ("Kandidáti", data.Candidates.Length, Amber, ""), ("Archiv", data.ArchivedAssets?.Length ?? 0, Muted, ""))
            : new UiSummary(("BTK po termínu", Alert("BTK_OVERDUE"), Red, ""), ("BTK do 30 dní", Alert("BTK_WARNING") + Alert("BTK_DUE_TODAY"), Amber, ""), ("Neodstraněné závady", Alert("SERVICE_FAULT_UNRESOLVED"), Red, ""), ("Čeká na dezinfekci", Alert("HYGIENE_PENDING_DISINFECTION"), Amber, ""));
    }
}
