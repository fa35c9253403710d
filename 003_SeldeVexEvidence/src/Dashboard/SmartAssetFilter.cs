/*
 * Builds the filter panel for the asset dashboard grid and decides, row by row, which grid rows
 * stay visible. A row passes when it fits the chosen prefilter tab (Pre) and all nine detail
 * values (Match). Those values are held in one shared array: four free-text boxes followed by five
 * drop-downs. Create wires every control to one local Apply routine, which hides or shows grid
 * rows, updates the count, rebuilds the autocomplete lists and redraws the removable chips. A busy
 * flag stops control events raised inside Apply or Reset from re-entering it.
 */
using System.Runtime.InteropServices;
using SeldeVex.Evidence.Maintenance;
namespace SeldeVex.Evidence.Dashboard;

internal static class SmartAssetFilter
{
    /// <summary>
    /// The position of each entry is the prefilter code passed to Pre, so the order must match the
    /// cases there.
    /// </summary>
    internal static readonly string[] Prefilters = ["VŠE", "SKLAD", "PŘEVOZ", "ZÁKAZNÍCI", "BTK", "SERVIS", "DEZINFEKCE", "SP STOP", "VYŘAZENO"];

    private static bool Retired(DashboardRow a)
    {
        return a.Lifecycle == "RETIRED";
    }

    private static bool Block(DashboardRow a, string code)
    {
        // The `is true` test turns a missing Process into false, so rows without process data
        // never count as blocked.
        return a.Process?.ReleaseBlocks.Contains(code, StringComparer.Ordinal) is true;
    }

    internal static bool ServiceBlocked(DashboardRow a)
    {
        return a.Process?.ReleaseBlocks.Any(b => b.StartsWith("SERVICE_", StringComparison.Ordinal)) is true;
    }

    internal static bool Pre(DashboardRow a, int p)
    {
        // Case order matters: 0 accepts everything and 8 accepts only retired rows, and the guard
        // after them drops retired rows from every other tab. For example, a retired row with an
        // overdue BTK term is excluded from tab 4.
        return p switch
        {
            0 => true,
            8 => Retired(a),
            _ when Retired(a) => false,
            1 => a.Movement == "IN_WAREHOUSE",
            2 => a.Movement is "OUTSIDE_WAREHOUSE" or "IN_TRANSIT",
            3 => a.Movement == "AT_CUSTOMER",
            4 => a.BtkTerm != "IN_INTERVAL" || a.BtkResult != "PASS" || Block(a, "BTK_FAILED"),
            5 => ServiceBlocked(a),
            6 => a.Movement == "IN_WAREHOUSE" && a.Process?.HygieneReady != true,
            7 => a.Process is null || !a.Process.Active || a.Process.ReleaseBlocks.Length > 0,
            _ => false
        };
    }

    internal static string Text(DashboardRow a, int field)
    {
        return field switch { 0 => a.Gtin, 1 => a.Serial, 2 => a.Product ?? "", 3 => a.CurrentAddress ?? "", _ => "" };
    }

    internal static bool Match(DashboardRow a, int field, string value)
    {
        // An empty value means the filter is off, so every row passes.
        if (value.Length == 0)
            return true;
        if (field < 4)
            return Text(a, field).Contains(value, StringComparison.CurrentCultureIgnoreCase);
        return field switch
        {
            4 => value == "RETIRED" ? Retired(a) : !Retired(a) && (value == "TRANSIT" ? a.Movement is "OUTSIDE_WAREHOUSE" or "IN_TRANSIT" : a.Movement == value),
            5 => a.BtkTerm == value || value == "UNKNOWN" && a.BtkTerm == "CONFLICT",
            6 => value == "FAIL" ? a.BtkResult == "FAIL" || Block(a, "BTK_FAILED") :
                value == "UNKNOWN" ? a.BtkResult is "UNKNOWN" or "CONFLICT" : a.BtkResult == value,
            7 => value switch { "OPEN" => Block(a, "SERVICE_OPEN"), "FAULT" => Block(a, "SERVICE_FAULT"),
                "CONFLICT" => Block(a, "SERVICE_CONFLICT") || Block(a, "SERVICE_INCOMPLETE"),
                "CLEAR" => a.Process is not null && !ServiceBlocked(a), _ => false },
            8 => !Retired(a) && (value == "CLEAN" ? a.Process?.HygieneReady == true :
                value == "DIRTY" ? a.Process?.HygieneReady == false && a.Hygiene == "PENDING_DISINFECTION" :
                value == "UNKNOWN" && a.Process?.HygieneReady != true && a.Hygiene != "PENDING_DISINFECTION"),
            _ => false
        };
    }

    internal static Control Create(DataGridView grid, DashboardRow[] rows, int initialPre = 0, bool initialExpanded = true, Action<int, bool>? remember = null)
    {
        // Keyed by (Gtin, Serial). ToDictionary throws on duplicate pairs, and Apply expects every
        // grid row's first two cells to form a key found here.
        var lookup = rows.ToDictionary(a => (a.Gtin, a.Serial));
        var root = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 4, Margin = new Padding(0), Padding = new Padding(0) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 4; i++)
            root.RowStyles.Add(new RowStyle());
        var preBar = UiDesign.Bar();
        var mainBar = UiDesign.Bar();
        var detail = UiDesign.Bar();
        var chipsBar = UiDesign.Bar();
        var boxes = new TextBox[4];
        var combos = new ComboBox[5];
        // Slots 0–3 hold the text box contents and slots 4–8 hold the codes of combos 0–4. These
        // slot numbers are the field numbers passed to Match.
        var values = new string[9];
        Array.Fill(values, "");
        var buttons = new Button[Prefilters.Length];
        // Clamped to the nine prefilter indices, so a stale remembered value cannot select a
        // missing tab.
        var active = Math.Clamp(initialPre, 0, 8);
        var busy = false;
        var expanded = initialExpanded;
        var count = new Label { AutoSize = true, ForeColor = UiDesign.Muted, Margin = new Padding(8, 10, 8, 0) };
        var toggle = UiDesign.Button(expanded ? "PODROBNÝ FILTR ▾" : "PODROBNÝ FILTR ▸", () => { });
        toggle.Click += (_, _) =>
        {
            expanded = !expanded;
            detail.Visible = expanded;
            toggle.Text = expanded ? "PODROBNÝ FILTR ▾" : "PODROBNÝ FILTR ▸";
            remember?.Invoke(active, expanded);
        };
        for (var i = 0; i < Prefilters.Length; i++)
        {
            var index = i;
            // The count in each button label is computed once from all rows and does not change
            // when detail filters change.
            preBar.Controls.Add(buttons[i] = UiDesign.Button(Prefilters[i] + " (" + rows.Count(a => Pre(a, index)) + ")", () => { active = index; remember?.Invoke(active, expanded); Apply(); }));
        }
        // The except argument skips one detail field. This lets that field's autocomplete list
        // offer values that are still reachable under all the other filters.
        bool RowOk(DashboardRow a, int except = -1)
        {
            return Pre(a, active) && values.Select((v, i) => (v, i)).All(x => x.i == except || Match(a, x.i, x.v));
        }
        void Apply(int changed = -1)
        {
            // busy is already set when a TextChanged or SelectedIndexChanged event fires during
            // this method or during Reset. Returning here prevents a nested pass.
            if (busy || grid.IsDisposed)
                return;
            busy = true;
            try
            {
                grid.EndEdit();
                // The current cell and the selection are cleared before rows are hidden, so no
                // hidden row keeps the cell or stays selected.
                grid.CurrentCell = null;
                grid.ClearSelection();
                AssetSelection.Bulk(grid, false);
                var visible = 0;
                foreach (DataGridViewRow r in grid.Rows)
                {
                    // Grid rows are matched back to their DashboardRow through the GTIN and serial
                    // cells.
                    r.Visible = RowOk(lookup[(Convert.ToString(r.Cells[0].Value) ?? "", Convert.ToString(r.Cells[1].Value) ?? "")]);
                    if (r.Visible)
                        visible++;
                }

                count.Text = $"Zobrazeno: {visible} z {rows.Length} | filtry: {values.Count(v => v.Length > 0)}";
                // The box whose text just changed keeps its current suggestion source. Every other
                // box gets a list filtered by the remaining filters.
                for (var i = 0; i < boxes.Length; i++)
                    if (i != changed)
                    {
                        var field = i;
                        // Location suggestions come only from rows whose position status is
                        // CONFIRMED or HI.
                        var options = rows.Where(a => RowOk(a, field)).Where(a => field != 3 || a.Position?.Status is "CONFIRMED" or "HI")
                            .Select(a => Text(a, field)).Where(v => v.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(v => v, StringComparer.CurrentCulture).ToArray();
                        var source = new AutoCompleteStringCollection();
                        source.AddRange(options);
                        boxes[i].AutoCompleteCustomSource = source;
                    }

                // Old chips are disposed as they are removed, because they are rebuilt on every
                // pass.
                while (chipsBar.Controls.Count > 0)
                {
                    var control = chipsBar.Controls[0];
                    chipsBar.Controls.RemoveAt(0);
                    control.Dispose();
                }

                for (var i = 0; i < values.Length; i++)
                    if (values[i].Length > 0)
                    {
                        var index = i;
                        // A combo chip shows the combo's display label rather than the stored
                        // code.
                        var text = i < 4 ? values[i] : combos[i - 4].Text;
                        // Clearing the box or resetting the combo raises its change event, which
                        // stores the empty value and runs Apply again.
                        chipsBar.Controls.Add(UiDesign.Button(text + " ×", () => { if (index < 4) boxes[index].Clear(); else combos[index - 4].SelectedIndex = 0; }));
                    }
                chipsBar.Visible = values.Any(v => v.Length > 0);
                for (var i = 0; i < buttons.Length; i++)
                {
                    buttons[i].BackColor = i == active ? UiDesign.Navy : UiDesign.Petrol;
                    buttons[i].Invalidate();
                }
            }
            finally
            {
                busy = false;
            }
        }
        string[] names = ["GTIN", "SN", "Produkt", "Lokalita"];
        for (var i = 0; i < 4; i++)
        {
            var index = i;
            var text = new TextBox { Width = 165, PlaceholderText = names[i] + " – vše", AccessibleName = names[i], AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource };
            boxes[i] = text;
            detail.Controls.Add(text);
            // The typed text is stored before Apply, and the index is passed so this box keeps its
            // suggestion list while the user types.
            text.TextChanged += (_, _) => { if (!busy) { values[index] = text.Text; Apply(index); } };
        }
        ValueTuple<string, string>[][] optionsList =
        [
            [("Vše – pohyb", ""), ("Sklad", "IN_WAREHOUSE"), ("Převoz", "TRANSIT"), ("U zákazníka", "AT_CUSTOMER"), ("Vyřazeno", "RETIRED"), ("Neznámý", "UNKNOWN"), ("Rozpor", "CONFLICT")],
            [("Vše – BTK termín", ""), ("Platná", "IN_INTERVAL"), ("Blíží se", "WARNING"), ("Dnes", "DUE_TODAY"), ("Propadlá", "OVERDUE"), ("Neověřená", "UNKNOWN"), ("Nepodléhá BTK", "RETIRED")],
            [("Vše – výsledek BTK", ""), ("Vyhovující", "PASS"), ("Nevyhovující", "FAIL"), ("Neověřený", "UNKNOWN")],
            [("Vše – servis", ""), ("Zadaný", "OPEN"), ("Neopraveno", "FAULT"), ("Rozpor / nedoloženo", "CONFLICT"), ("Bez blokace", "CLEAR")],
            [("Vše – dezinfekce", ""), ("Provedena", "CLEAN"), ("Neprovedena", "DIRTY"), ("Neověřena", "UNKNOWN")]
        ];
        for (var i = 0; i < combos.Length; i++)
        {
            var index = i;
            var combo = new ComboBox { Width = 185, DropDownStyle = ComboBoxStyle.DropDownList };
            combos[i] = combo;
            foreach (var option in optionsList[i])
                combo.Items.Add(option.Item1);
            combo.SelectedIndex = 0;
            detail.Controls.Add(combo);
            // Math.Max maps a SelectedIndex of -1 to entry 0, the empty code.
            combo.SelectedIndexChanged += (_, _) => { if (!busy) { values[index + 4] = optionsList[index][Math.Max(0, combo.SelectedIndex)].Item2; Apply(); } };
        }
        detail.Controls.Add(UiDesign.Button("ZRUŠIT PODROBNÉ FILTRY", () => Reset()));
        mainBar.Controls.Add(toggle);
        mainBar.Controls.Add(UiDesign.Button("VÝCHOZÍ STAV", () => Reset(true)));
        mainBar.Controls.Add(count);
        // The detail-reset button keeps the active prefilter, while VÝCHOZÍ STAV also returns to
        // tab 0. busy suppresses the many change events while controls are cleared, and a single
        // Apply runs afterwards.
        void Reset(bool all = false)
        {
            busy = true;
            try
            {
                if (all)
                    active = 0;
                remember?.Invoke(active, expanded);
                Array.Fill(values, "");
                foreach (var b in boxes)
                    b.Clear();
                foreach (var c in combos)
                    c.SelectedIndex = 0;
            }
            finally
            {
                busy = false;
            }
            Apply();
        }
        root.Controls.Add(preBar, 0, 0);
        root.Controls.Add(mainBar, 0, 1);
        root.Controls.Add(detail, 0, 2);
        root.Controls.Add(chipsBar, 0, 3);
        detail.Visible = expanded;
        // The initial pass sets row visibility, the count and the button colours before the panel
        // is returned.
        Apply();
        return root;
    }
}
