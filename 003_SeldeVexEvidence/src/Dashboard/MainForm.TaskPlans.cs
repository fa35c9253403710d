/*
 * Builds the task-plan list page and its detail dialog for both inventory and maintenance plans.
 * TaskPlansPage loads plans from a read snapshot into a TaskPlansView that holds the grid,
 * filters, buttons and handlers. It reuses a per-folder, per-view TaskViewMemory so filter choices
 * and scroll position survive when the page is rebuilt. ShowTaskDetail reloads one plan by id and
 * shows its beds, audit trail and technical JSON. TaskCounts compares planned beds with
 * observations.
 */
namespace SeldeVex.Evidence.Dashboard;
sealed internal partial class MainForm
{
    Control TaskPlansPage(bool inventory, Action<TaskPublication?> open, Action<TaskPublication> approve, Action<TaskPublication> cancel,
        string? kind = null)
    {
        var v = new TaskPlansView { owner = this, inventory = inventory, kind = kind, edit = open, approve = approve, cancel = cancel, chosen = new(StringComparer.Ordinal), capabilities = new(StringComparer.Ordinal) };
        using (var db = Database.Database.OpenReadSnapshot(work.PathDb))
            v.plans = TaskPlanActions.Read(db).Where(v.Matches).ToArray();
        // A null kind and an empty kind share one memory entry, because null becomes "" in the
        // key.
        var viewKey = (work.Folder, inventory, kind ?? "");
        // The first visit to a view creates and stores an empty memory; later visits get the same
        // instance back, so changes made through v.memory persist.
        if (!taskViewMemory.TryGetValue(viewKey, out v.memory)) {
            v.memory = new TaskViewMemory();
            taskViewMemory.Add(viewKey, v.memory);
        }
        v.workers = Inventory.InventoryPlanner.Catalog(work.PathDb).Workers.ToDictionary(w => w.Id, w => w.Name, StringComparer.Ordinal);
        v.archived = TaskPlanActions.LoadArchive(work);
        var g = v.g = Grid(["ID plánu","Typ","Název","Pracovník","Lůžka","Termín","Stav","Revize","Realizace","Archiv"], []);
        // The grid is made editable only so the check box can be toggled; every data column added
        // so far is then set read-only.
        g.ReadOnly = false;
        foreach (DataGridViewColumn column in g.Columns) column.ReadOnly = true;
        var check = v.check = new DataGridViewCheckBoxColumn { Name = "Výběr", HeaderText = "Výběr", ReadOnly = false, SortMode = DataGridViewColumnSortMode.NotSortable };
        // DisplayIndex only moves the check box to the left edge. Its column index stays after the
        // data columns, so Cells[0] is still the plan id.
        g.Columns.Add(check); check.DisplayIndex = 0;
        var a = Bar(); var f = Bar(); var b = Bar();
        // The leading "" stands for "all workers", so index i in workerIds matches item i in the
        // worker combo box. Operator ids are deduplicated and sorted ordinally.
        v.workerIds = new[] { "" }.Concat(v.plans.Select(p => p.Header.OperatorId).Distinct().OrderBy(x => x, StringComparer.Ordinal)).ToArray();
        v.worker = PlanFilter(new[] { "Všichni pracovníci" }.Concat(v.workerIds.Skip(1).Select(v.WorkerName)));
        if (!inventory) v.worker.Width = 250;
        v.stateKeys = ["", "DRAFT", "APPROVED", "REVIEW", "CLOSED", "CANCELLED"];
        v.state = PlanFilter(new[] { "Všechny stavy" }.Concat(v.stateKeys.Skip(1).Select(PlanStatus)));
        v.date = new TextBox { Width = 115, PlaceholderText = "RRRR-MM-DD", Text = v.memory.Date };
        v.archive = PlanFilter(["Aktivní přehled","Archiv","Vše včetně archivu"]);
        // A remembered worker or state that is no longer listed gives IndexOf = -1, which Math.Max
        // turns into 0, the "all" entry.
        v.worker.SelectedIndex = Math.Max(0, Array.IndexOf(v.workerIds, v.memory.Worker));
        v.state.SelectedIndex = Math.Max(0, Array.IndexOf(v.stateKeys, v.memory.State));
        // The clamp keeps a stored archive choice within the three entries of the combo box.
        v.archive.SelectedIndex = Math.Clamp(v.memory.Archive, 0, 2);
        v.count = FilterLabel(""); v.openArchive = ButtonOf("ARCHIV", v.ToggleArchive);
        f.Controls.AddRange(new Control[] { FilterLabel("Pracovník"), v.worker, FilterLabel("Stav"), v.state, FilterLabel("Termín"), v.date, v.archive, v.openArchive });
        v.summary = new UiSummary([("Celkem",0,Petrol,""),("Rozpracované",0,UiDesign.Amber,""),("Schválené",0,UiDesign.Green,""),
            ("K vyhodnocení",0,UiDesign.Amber,""),("Uzavřené",0,UiDesign.Green,""),("Zrušené",0,Navy,""),("Archivované",0,UiDesign.Muted,"")]);
        v.detail = ButtonOf("DETAIL", v.ShowDetail); v.result = ButtonOf("VÝSLEDEK", v.ShowResult); v.evaluate = ButtonOf("VYHODNOTIT", v.EditResult);
        v.editButton = ButtonOf("EDITOVAT", v.EditSelected); v.approveButton = ButtonOf("SCHVÁLIT", v.ApproveSelected); v.cancelButton = ButtonOf("ZRUŠIT", v.CancelSelected);
        v.removeButton = ButtonOf("SMAZAT", v.DeleteDrafts); v.archiveButton = ButtonOf("ARCHIVOVAT", v.ArchiveSelected);
        // Only the inventory view gets a restore-from-archive button; the null is checked before
        // it is added to the bar.
        v.restoreButton = inventory ? ButtonOf("Z ARCHIVU", v.RestoreSelected) : null;
        // The remembered scroll offsets are kept aside here so they can be applied later, when the
        // grid handle exists.
        v.topAtOpen = v.memory.Top; v.horizontalAtOpen = v.memory.Horizontal;
        // Commits the check box as soon as it is clicked.
        g.CurrentCellDirtyStateChanged += v.CurrentCellDirtyChanged; g.CellContentClick += v.CellContentClicked;
        g.SelectionChanged += v.SelectionChanged; g.Scroll += v.GridScrolled; g.Sorted += v.LayoutChanged;
        b.Controls.AddRange(new Control[] { ButtonOf("VYBRAT VŠE", v.CheckAll), ButtonOf("ZRUŠIT VÝBĚR", v.UncheckAll), v.count });
        a.Controls.AddRange(new Control[] { ButtonOf("NOVÝ PLÁN", v.NewPlan), v.detail, v.result, v.evaluate, v.editButton, v.approveButton, v.cancelButton, v.removeButton, v.archiveButton });
        if (v.restoreButton is not null) a.Controls.Add(v.restoreButton);
        v.worker.SelectedIndexChanged += v.WorkerChanged; v.state.SelectedIndexChanged += v.StateChanged;
        v.date.TextChanged += v.DateChanged; v.archive.SelectedIndexChanged += v.ArchiveChanged;
        v.Fill(true);
        // Restore is hooked to both handle creation and visibility, so the position is applied
        // once the grid can actually scroll.
        g.HandleCreated += v.OnHandleCreated;
        g.VisibleChanged += v.OnVisibleChanged;
        return Section(g, [v.summary, Info("KPI podle zvoleného přehledu a filtru; Archivované = počet archivovaných odpovídajících filtru. Uzavřený plán je jen ke čtení; archivace je místní a vratná. ACK-S ≠ doručení do telefonu."),
            f,b,a]);
    }
    /// <summary>
    /// Font and DPI scaling are set on the dialog itself; the minimum size keeps the tabbed layout
    /// usable when the dialog is shrunk.
    /// </summary>
    static Form TaskDialog(string title) => new() { Text = title, Size = new(1100, 740), MinimumSize = new(760, 580),
        StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), AutoScaleMode = AutoScaleMode.Dpi };
    static TextBox TaskNote(string value, int height = 65) => new() { Text = value, Multiline = true, ReadOnly = true,
        ScrollBars = ScrollBars.Vertical, Height = height, Dock = DockStyle.Top };
    /// <summary>
    /// Unix milliseconds are shown in the local zone with the offset, e.g. 0 in a UTC zone gives
    /// "01.01.1970 00:00:00 +00:00". A null value shows as an em dash.
    /// </summary>
    static string LocalTime(long? value) => value is null ? "—" : DateTimeOffset.FromUnixTimeMilliseconds(value.Value).ToLocalTime()
        .ToString("dd.MM.yyyy HH:mm:ss zzz", Inv);
    /// <summary>
    /// The state shown comes from the effectiveState argument and not from the header, so the
    /// caller decides which state is displayed.
    /// </summary>
    static Control TaskHeader(TaskPublication p, string realization, string worker, string effectiveState)
    {
        var h = p.Header;
        return Info($"Typ: {p.Kind}  |  Pracovník: {h.OperatorId} – {worker}  |  Termín: {h.Date}  |  Revize: {h.Revision}\n" +
            $"Stav: {PlanStatus(effectiveState)}  |  Realizace: {realization}  |  Registr: {h.RegistryRevision}\nID plánu: {h.Id}\n" +
            $"Vytvořeno: {LocalTime(h.Created)}  |  Aktualizováno: {LocalTime(h.Updated)}  |  Schváleno: {LocalTime(h.Approved)}");
    }
    /// <summary>
    /// First and last name are joined with a space. No matching row gives the fallback text, and
    /// more than one row makes SingleOrDefault throw. The id passes through TaskPlanActions.L
    /// before it is concatenated into the query.
    /// </summary>
    static string WorkerName(Database.Database db, string id) => db.Query("SELECT first_name,last_name FROM operators WHERE operator_id=" + TaskPlanActions.L(id)).Select(r => string.Join(" ", r)).SingleOrDefault() ?? "Historický pracovník";
    void ShowTaskDetail(TaskPublication selected)
    {
        using var f = TaskDialog("DETAIL PLÁNU");
        using (var db = Database.Database.OpenReadSnapshot(work.PathDb))
        {
            // The plan is read again by id from a fresh snapshot, not taken from the grid's copy.
            // Single throws if the plan no longer exists.
            var p = TaskPlanActions.Read(db).Single(x => x.Header.Id == selected.Header.Id);
            var h = p.Header; var tabs = new UiTabs { Dock = DockStyle.Fill };
            var beds = new TabPage("PLÁNOVANÁ LŮŽKA");
            beds.Controls.Add(Grid(["GTIN","Výrobní číslo","Produkt","Datum výroby","Pohyb","Lokalita","Stav lokality"], p.Items.Select(i => new object[] { i.Gtin,
                i.Serial, i.Product, i.Date, Display(i.Movement), i.LocationLabel, Display(i.LocationStatus) })));
            tabs.TabPages.Add(beds);
            var audit = new TabPage("AUDIT");
            // Each plan kind has its own audit table, whose name is built from the kind's prefix.
            var auditTable = TaskPlanActions.Prefix(p.Kind) + "_plan_audit";
            var events = db.Query("SELECT action_type,created_at_ms,before_revision,after_revision,reason FROM " + auditTable + " WHERE plan_id=" +
                TaskPlanActions.L(h.Id) + " ORDER BY after_revision");
            audit.Controls.Add(Grid(["Akce","Čas","Původní revize","Nová revize","Důvod"], events.Select(r => new object[] { r[0],
                LocalTime(long.Parse(r[1], Inv)), r[2], r[3], r[4] })));
            tabs.TabPages.Add(audit);
            var technical = new TabPage("TECHNICKÝ JSON");
            // INVENTURA plans are wrapped from their header and items. Other kinds are looked up
            // again through MaintenancePlanner.Read, which must find exactly one plan with this
            // id.
            var json = p.Kind == "INVENTURA" ? Inventory.InventoryPlanner.Detail(work.PathDb, new Inventory.InventoryPlan(h, p.Items))
                : Inventory.MaintenancePlanner.Detail(work.PathDb, Inventory.MaintenancePlanner.Read(db).Single(x => x.Header.Id == h.Id));
            technical.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = json });
            tabs.TabPages.Add(technical);
            // A cancel reason, if present, is appended to the note on a new line.
            f.Controls.Add(Section(tabs, [Heading(h.Title), TaskHeader(p, TaskResults.Status(db, h), WorkerName(db, h.OperatorId), TaskPlanActions.DisplayState(db, p)), Info("Pokyny k úkolu"), TaskNote(h.Note +
                (h.CancelReason is null ? "" : "\r\nDůvod zrušení: " + h.CancelReason)), Info($"Plánováno: {p.Items.Length} lůžek")]));
        }
        // All data is already loaded into controls, so the dialog is shown after the snapshot has
        // been disposed.
        UiDesign.ShowDialog(f, this);
    }
    /// <summary>
    /// Only these exact note strings are recognised; anything else, including a differently cased
    /// string, shows as an unknown result.
    /// </summary>
    static string Outcome(string note) => note switch { "RESULT=PASS" => "Vyhovující", "RESULT=FAIL" => "Nevyhovující",
        "RESULT=REPAIRED" => "Opraveno", "RESULT=UNRESOLVED" => "Nevyřešeno", _ => "Neznámý výsledek" };
    /// <summary>
    /// Beds are compared as (GTIN, serial) pairs. Only observations with a record id count as seen.
    /// Extra and Pending count observations one by one, so duplicates are counted each time.
    /// Example: plan {A,B}, observed A with a record, C with a record, B without one. Seen is
    /// {A,C}, so Matched 1, Missing 1 (B), Extra 1 (C), Pending 1 (B).
    /// </summary>
    internal static (int Matched, int Missing, int Extra, int Pending) TaskCounts(Inventory.PlanItem[] plan, Observation[] observed)
    {
        var expected = plan.Select(i => (i.Gtin, i.Serial)).ToHashSet();
        var seen = observed.Where(i => i.record_id is not null).Select(i => (i.gtin, i.serial_number)).ToHashSet();
        return (expected.Intersect(seen).Count(), expected.Except(seen).Count(), observed.Count(i => !expected.Contains((i.gtin, i.serial_number))),
            observed.Count(i => i.record_id is null));
    }
}
