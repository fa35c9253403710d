namespace SeldeVex.Evidence.Dashboard;
sealed internal partial class MainForm
{
    Control TaskPlansPage(bool inventory, Action<TaskPublication> edit, Action<TaskPublication> approve, Action<TaskPublication> cancel,
        string? kind = null)
    {
        TaskPublication[] plans;
        using (var db = Database.OpenReadSnapshot(work.PathDb))
            plans = TaskPlanActions.Read(db).Where(p => kind is null ? p.Kind == (inventory ? "INVENTURA" : "PREVENCE") : p.Kind == kind).ToArray();
        // Filters and scroll position are remembered separately for each work folder, page and
        // kind.
        var viewKey = (work.Folder, inventory, kind);
        if (!taskViewMemory.TryGetValue(viewKey, out var memory)) {
            memory = new TaskViewMemory();
            taskViewMemory.Add(viewKey, memory);
        }
        var workers = Inventory.InventoryPlanner.Catalog(work.PathDb).Workers.ToDictionary(w => w.Id, w => w.Name, StringComparer.Ordinal);
        var archived = TaskPlanActions.LoadArchive(work);
        var chosen = new HashSet<string>(StringComparer.Ordinal);
        // Resolves the current selection against the plans loaded when the page was built. It
        // returns null when nothing is selected or the plan is not in that set.
        TaskPublication? Current() => selected is { } key ? plans.FirstOrDefault(p => p.Kind == key.Item1 && p.Header.Id == key.Item2) : null;
        var g = Grid(["ID plánu","Typ","Název","Pracovník","Lůžka","Termín","Stav","Revize","Realizace","Archiv"]);
        // The grid stays editable only so the check box column can be ticked. Every other column
        // is made read-only below.
        g.Columns[0].Visible = false; g.ReadOnly = false;
        foreach (DataGridViewColumn column in g.Columns) column.ReadOnly = true;
        var check = new DataGridViewCheckBoxColumn { Name = "Výběr", HeaderText = "Výběr", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable };
        // DisplayIndex only moves the check box to the left edge. Its column index stays after the
        // data columns, so Cells[0] is still the hidden plan key.
        g.Columns.Add(check); check.DisplayIndex = 0;
        var a = Bar(); var f = Bar(); var b = Bar();
        // Index 0 is the empty key for "all workers", so each combo index maps directly into
        // workerIds.
        var workerIds = new[] { "" }.Concat(plans.Select(p => p.Header.OperatorId).Distinct().OrderBy(x => x, StringComparer.Ordinal)).ToArray();
        var worker = PlanFilter(new[] { "Všichni pracovníci" }.Concat(workerIds.Skip(1).Select(id =>
            $"{id} – {workers.GetValueOrDefault(id) ?? "Historický pracovník"}")));
        if (!inventory) worker.Width = 250;
        string[] stateKeys = ["", "DRAFT", "APPROVED", "REVIEW", "CLOSED", "CANCELLED"];
        var state = PlanFilter(new[] { "Všechny stavy" }.Concat(stateKeys.Skip(1).Select(PlanStatus)));
        var date = new TextBox { Width = 115, PlaceholderText = "RRRR-MM-DD", Text = memory.Date };
        var archive = PlanFilter(["Aktivní přehled","Archiv","Vše včetně archivu"]);
        // IndexOf returns -1 when the remembered worker no longer has plans, and Math.Max falls
        // back to all workers.
        worker.SelectedIndex = Math.Max(0, Array.IndexOf(workerIds, memory.Worker));
        state.SelectedIndex = Math.Max(0, Array.IndexOf(stateKeys, memory.State));
        // Keeps the remembered index within the three archive views.
        archive.SelectedIndex = Math.Clamp(memory.Archive, 0, 2);
        var count = FilterLabel(""); var openArchive = ButtonOf("ARCHIV", () => { memory.Archive = 1; archive.SelectedIndex = 1; });
        f.Controls.AddRange(new Control[] { FilterLabel("Pracovník"), worker, FilterLabel("Stav"), state, FilterLabel("Termín"), date,
            archive, openArchive });
        var summary = new UiSummary([("Celkem",0,Petrol,""),("Rozpracované",0,UiDesign.Amber,""),("Schválené",0,UiDesign.Green,""),
            ("K vyhodnocení",0,UiDesign.Amber,""),("Uzavřené",0,UiDesign.Green,""),("Zrušené",0,Navy,""),("Archivované",0,UiDesign.Muted,"")]);
        var capabilities = new Dictionary<string, (string Realization, bool Edit, bool Approve, bool Cancel, bool Delete, bool Archive)>(StringComparer.Ordinal);
        var filling = false;
        var detail = ButtonOf("DETAIL", () => { if (Current() is var s && s is not null) ShowTaskDetail(s); else Toast("Vyberte plán", true); });
        var result = ButtonOf("VÝSLEDEK", () => {
            if (Current() is not { } s) return;
            TaskPublication p;
            // Re-reads the plan from a fresh snapshot so the result dialog uses its current state.
            // Single throws if the plan is gone.
            using (var db = Database.OpenReadSnapshot(work.PathDb)) p = TaskPlanActions.Read(db).Single(x => x.Header.Id == s.Header.Id);
            ShowApproved(p, p.Kind == "INVENTURA" ? run => TaskPlanActions.InventoryObservations(work, p, run) : run => TaskPlanActions.MaintenanceResult(work, p, run));
        });
        var evaluate = ButtonOf("VYHODNOTIT", () => { if (Current() is var s && s is not null) Navigate(s.Kind == "INVENTURA" ? PageId.Inventory : PageId.Maintenance); });
        var editButton = ButtonOf("EDITOVAT", () => { if (Current() is var s && s is not null) edit(s); });
        var approveButton = ButtonOf("SCHVÁLIT", () => { if (Current() is var s && s is not null) approve(s); });
        var cancelButton = ButtonOf("ZRUŠIT", () => { if (Current() is var s && s is not null) cancel(s); });
        var remove = ButtonOf("SMAZAT", () => {
            if (Current() is not { } p || !capabilities[p.Header.Id].Delete) return;
            if (MessageBox.Show(this, "Smazat vytvořený plán? Realizace se nemění a akce zůstane v auditu.", "Smazat plán",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try { if (p.Kind == "INVENTURA") Inventory.InventoryPlanner.Delete(work, p.Header); else Inventory.MaintenancePlanner.Delete(work, p.Header); Navigate(PageId.Tasks); }
            catch (Exception ex) { Toast(ex.Message, true); }
        });
        var archiveButton = ButtonOf("ARCHIVOVAT", () => {
            if (Current() is not { } p) return;
            // The same now is passed to Archive, so the check and the archive record share one
            // timestamp.
            var now = Cas.Nyni(); if (Cas.Hotovo(now).HasValue) return;
            // An empty reason cancels without changes.
            string reason = Prompt(this, "Archivovat dokončený plán", "Důvod archivace"); if (reason.Length == 0) return;
            try { TaskPlanActions.Archive(work, p, reason, now); Load(); Toast("Plán je archivován"); }
            catch (Exception ex) { Toast(ex.Message, true); }
        });
        var restore = inventory ? ButtonOf("Z ARCHIVU", () => {
            if (Current() is not { } p) return;
            // In the combined view, the restore target is checked before the user is asked for a
            // reason.
            if (memory.Archive == 2) { try { TaskPlanActions.RequireActiveTarget(work, p); } catch (Exception ex) { Toast(ex.Message, true); return; } }
            var now = Cas.Nyni(); string reason = Prompt(this, "Vrátit plán z archivu", "Důvod vrácení"); if (reason.Length == 0) return;
            long? planId = TaskPlanActions.PlanId(work, p);
            if (planId is null) return;
            try { TaskPlanActions.Restore(work, p, planId.Value, reason, now); Load(); Toast("Plán je vrácen z archivu"); }
            catch (Exception ex) { Toast(ex.Message, true); }
        }) : null;
        // Captured before the grid is filled, since the Scroll handler overwrites memory.Top and
        // memory.Horizontal whenever the grid scrolls.
        var topAtOpen = memory.Top; var horizontalAtOpen = memory.Horizontal;
        // Commits the check box as soon as it is clicked, so CellValueChanged fires right away
        // instead of when the cell loses focus.
        g.CurrentCellDirtyStateChanged += (_, _) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        g.CellValueChanged += (_, cell) => { if (filling || cell.ColumnIndex != check.Index || cell.RowIndex < 0) return;
            var selectionKey = g.Rows[cell.RowIndex].Cells[0].Value?.ToString();
            // A row whose key starts with "CANCELLED:" is unticked at once and never enters
            // chosen.
            if (g[check.Index,cell.RowIndex].Value is true) { if (selectionKey?.StartsWith("CANCELLED:", StringComparison.Ordinal) == true) { g[check.Index,cell.RowIndex].Value=false; return; } if (selectionKey is not null) chosen.Add(selectionKey); }
            else if (selectionKey is not null) chosen.Remove(selectionKey); Refresh(); };
        g.SelectionChanged += (_, _) => { selected = PlanByKey(plans, g.CurrentRow?.Cells[0].Value?.ToString()) is { } p ? (p.Kind, p.Header.Id) : null; Capability(inventory); };
        // FirstDisplayedScrollingRowIndex is -1 when no row is shown.
        g.Scroll += (_, _) => { memory.Top = Math.Max(0, g.FirstDisplayedScrollingRowIndex); memory.Horizontal = g.HorizontalScrollingOffset; };
        // Sorting moves rows, so the remembered (Kind, Id) is selected again.
        g.Sorted += (_, _) => { if (selected is { } current) Select(current); };
        // Replacing chosen is seen by every handler, because the lambdas capture the variable
        // rather than the set.
        b.Controls.AddRange(new Control[] { ButtonOf("VYBRAT VŠE", () => { chosen = new HashSet<string>(CurrentRows().Where(p => p.Header.State != "CANCELLED" && capabilities[p.Header.Id].Delete &&
            p.Items.Length == 0).Select(p => p.Kind + ":" + p.Header.Id), StringComparer.Ordinal);
            foreach (DataGridViewRow row in g.Rows) if (TaskActionModel.CanSelectForDelete(PlanByKey(plans, row.Cells[0].Value?.ToString()), capabilities)) row.Cells[check.Index].Value = true; Refresh(); }),
            ButtonOf("ZRUŠIT VÝBĚR", () => { chosen.Clear(); foreach (DataGridViewRow row in g.Rows) row.Cells[check.Index].Value = false; Refresh(); }), count });
        a.Controls.AddRange(new Control[] { ButtonOf("NOVÝ PLÁN", () => { if (inventory) Navigate(PageId.Inventory); else Navigate(PageId.Senior); }),
            detail, result, evaluate, editButton, approveButton, cancelButton, remove, archiveButton });
        if (restore is not null) a.Controls.Add(restore);
        // SelectedIndex -1 maps to the empty key, meaning no filter. memory is updated before
        // Load.
        worker.SelectedIndexChanged += (_, _) => { memory.Worker = worker.SelectedIndex < 0 ? "" : workerIds[worker.SelectedIndex]; Load(); g.ClearSelection(); Refresh(); };
        state.SelectedIndexChanged += (_, _) => { memory.State = state.SelectedIndex < 0 ? "" : stateKeys[state.SelectedIndex]; Load(); g.ClearSelection(); Refresh(); };
        // Skips the reload when the text already matches the remembered date.
        date.TextChanged += (_, _) => { if (memory.Date == date.Text) return; memory.Date = date.Text; Load(); g.ClearSelection(); Refresh(); };
        // -1 falls back to the active overview.
        archive.SelectedIndexChanged += (_, _) => { memory.Archive = Math.Max(0, archive.SelectedIndex); Load(); g.ClearSelection(); Refresh(); };
        Load(true);
        // RestoreScroll is hooked to both handle creation and visibility, so the position is
        // applied once the grid can actually scroll.
        var scrollRestored = false;
        g.HandleCreated += (_, _) => RestoreScroll();
        g.VisibleChanged += (_, _) => RestoreScroll();
        return Section(g, [summary, Info("KPI podle zvoleného přehledu a filtru; Archivované = počet archivovaných odpovídajících filtru. Uzavřený plán je jen ke čtení; archivace je místní a vratná. ACK-S ≠ doručení do telefonu."),
            f,b,a]);
    }
    static Form TaskDialog(string title) => new() { Text = title, Size = new(1100, 740), MinimumSize = new(760, 580),
        StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Dpi };
    static TextBox TaskNote(string value, int height = 65) => new() { Text = value, Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, Height = height, Dock = DockStyle.Top };
    /// <summary>
    /// Input is Unix milliseconds, shown in local time with its offset. Null gives a dash.
    /// </summary>
    static string LocalTime(long? value) => value is null ? "—" : DateTimeOffset.FromUnixTimeMilliseconds(value.Value).ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm:ss zzz", Inv);
    static Control TaskHeader(TaskPublication p, string realization, string worker, string effectiveState)
    {
        var h = p.Header;
        return Info($"Typ: {p.Kind}  |  Pracovník: {h.OperatorId} – {worker}  |  Termín: {h.Date}  |  Revize: {h.Revision}\n" +
            $"Stav: {PlanStatus(effectiveState)}  |  Realizace: {realization}  |  Registr: {h.RegistryRevision}\nID plánu: {h.Id}\n" +
            $"Vytvořeno: {LocalTime(h.Created)}  |  Aktualizováno: {LocalTime(h.Updated)}  |  Schváleno: {LocalTime(h.Approved)}");
    }
    /// <summary>
    /// Joins first and last name. A missing operator is shown as a historical worker.
    /// </summary>
    static string WorkerName(Database.Database db, string id) => db.Query("SELECT first_name,last_name FROM operators WHERE operator_id=" + TaskPlanActions.L(id)).Select(r => string.Join(" ", r)).SingleOrDefault() ?? "Historický pracovník";
    void ShowTaskDetail(TaskPublication selected)
    {
        using var f = TaskDialog("DETAIL PLÁNU");
        using (var db = Database.OpenReadSnapshot(work.PathDb))
        {
            // Detail is read from its own snapshot, not from the copy taken when the page was
            // built.
            var p = TaskPlanActions.Read(db).Single(x => x.Header.Id == selected.Header.Id);
            var h = p.Header; var tabs = new UiTabs { Dock = DockStyle.Fill };
            var beds = new TabPage("PLÁNOVANÁ LŮŽKA");
            beds.Controls.Add(Grid(["GTIN","Výrobní číslo","Produkt","Datum výroby","Pohyb","Lokalita","Stav lokality"], p.Items.Select(i => new object[] { i.Gtin,
                i.Serial, i.Product, i.Date, Display(i.Movement), i.LocationLabel, Display(i.LocationStatus) })));
            tabs.TabPages.Add(beds);
            var audit = new TabPage("AUDIT");
            // Each plan kind keeps its audit in its own table, named from the kind prefix.
            var auditTable = TaskPlanActions.Prefix(p.Kind) + "_plan_audit";
            var events = db.Query("SELECT action_type,created_at_ms,before_revision,after_revision,reason FROM " + auditTable + " WHERE plan_id=" +
                TaskPlanActions.L(h.Id) + " ORDER BY after_revision");
            audit.Controls.Add(Grid(["Akce","Čas","Původní revize","Nová revize","Důvod"], events.Select(r => new object[] { r[0],
                LocalTime(long.Parse(r[1], Inv)), r[2], r[3], r[4] })));
            tabs.TabPages.Add(audit);
            var technical = new TabPage("TECHNICKÝ JSON");
            var json = p.Kind == "INVENTURA" ? Inventory.InventoryPlanner.Detail(work.PathDb, new Inventory.InventoryPlan(h, p.Items))
                : Inventory.MaintenancePlanner.Detail(work.PathDb, Inventory.MaintenancePlanner.Read(db).Single(x => x.Header.Id == h.Id));
            technical.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = json });
            tabs.TabPages.Add(technical);
            f.Controls.Add(Section(tabs, [Heading(h.Title), TaskHeader(p, TaskResults.Status(db, h), WorkerName(db, h.OperatorId), TaskPlanActions.DisplayState(db, p)), Info("Pokyny k úkolu"), TaskNote(h.Note +
                (h.CancelReason is null ? "" : "\r\nDůvod zrušení: " + h.CancelReason)), Info($"Plánováno: {p.Items.Length} lůžek")]));
        }
        // Shown after the snapshot is disposed, so the database is not held open while the dialog
        // is up.
        UiDesign.ShowDialog(f, this);
    }
    /// <summary>
    /// Any other note, including null, maps to the unknown result.
    /// </summary>
    static string Outcome(string note) => note switch { "RESULT=PASS" => "Vyhovující", "RESULT=FAIL" => "Nevyhovující",
        "RESULT=REPAIRED" => "Opraveno", "RESULT=UNRESOLVED" => "Nevyřešeno", _ => "Neznámý výsledek" };
    /// <summary>
    /// Sets compare (GTIN, serial) pairs, so duplicate planned items collapse. Only observations
    /// with a record_id count as seen. Extra and Pending count observations, duplicates included.
    /// Example: plan A, B, C; observed A with record, B without, D twice with record. Seen is {A,
    /// D}, giving Matched 1, Missing 2 (B and C), Extra 2 and Pending 1.
    /// </summary>
    internal static (int Matched, int Missing, int Extra, int Pending) TaskCounts(Inventory.PlanItem[] plan, Observation[] observed)
    {
        var expected = plan.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        var seen = observed.Where(i => i.record_id is not null).Select(i => (i.gtin, i.serial_number)).ToHashSet();
        return (expected.Intersect(seen).Count(), expected.Except(seen).Count(), observed.Count(i => !expected.Contains((i.gtin, i.serial_number))),
            observed.Count(i => i.record_id is null));
    }
}
