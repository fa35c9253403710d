/*
 * Lists task plans in a checkbox grid filtered by worker, display state, date prefix and archive
 * mode, and drives the detail, result, edit, approve, cancel, delete, archive and restore actions
 * through owner.Run. Fill reads a database snapshot, rebuilds the rows, and computes a
 * capabilities entry for every shown plan. UpdateState then uses those entries to enable buttons
 * for the current selection. The chosen set of checked ids takes precedence over highlighted rows
 * as the selection. The filling flag silences the grid handlers while rows are rebuilt. Filters,
 * checks, sort, selection and scroll position are copied into memory so a later Fill(true) can
 * restore them. Delete, archive and restore re-read a snapshot and refuse to act if a selected
 * plan has changed since plans was loaded.
 */
using System.ComponentModel;
using SeldeVex.Evidence.Inventory;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    private sealed partial class TaskPlansView
    {
        /// <summary>
        /// When true the view shows only INVENTURA plans; when false it shows every other kind.
        /// </summary>
        public bool inventory;
        public string? kind;
        public Dictionary<string, string> workers = null!;
        public ComboBox archive = null!;
        /// <summary>
        /// Ids of checked rows. When non-empty they replace the highlighted rows as the selection.
        /// </summary>
        public HashSet<string> chosen = null!;
        public DataGridView g = null!;
        public TaskPublication[] plans = null!;
        public MainForm owner = null!;
        public Action<TaskPublication?> edit = null!;
        public Action<TaskPublication> approve = null!;
        public Action<TaskPublication> cancel = null!;
        /// <summary>
        /// Set while rows or checkbox values are changed in bulk, so change handlers do not update
        /// buttons or overwrite memory with a half-built grid.
        /// </summary>
        public bool filling;
        public TaskViewMemory memory;
        public string[] workerIds = null!;
        public ComboBox worker = null!;
        public string[] stateKeys = null!;
        public ComboBox state = null!;
        public TextBox date = null!;
        public Button openArchive = null!;
        public Label count = null!;
        public Button detail = null!;
        public Button result = null!;
        public Button evaluate = null!;
        /// <summary>
        /// Keyed by plan id and filled only for rows that Fill shows. UpdateState indexes it
        /// directly, so selected ids must come from the current rows.
        /// </summary>
        public Dictionary<string, (string Removal, bool CanEvaluate, bool CanCancel, bool HasResults, bool Closed, bool Archived)> capabilities = null!;
        public Button editButton = null!;
        public Button approveButton = null!;
        public Button cancelButton = null!;
        public Button removeButton = null!;
        public Button archiveButton = null!;
        public Button? restoreButton;
        /// <summary>
        /// Ids in the local archive file. Fill treats a plan as archived only when its removal mode
        /// is also ARCHIVE.
        /// </summary>
        public HashSet<string> archived = null!;
        public UiSummary summary = null!;
        public DataGridViewCheckBoxColumn check = null!;
        public bool scrollRestored;
        public string? topAtOpen;
        public int horizontalAtOpen;

        /// <summary>
        /// For example, with inventory false and kind null, every non-INVENTURA plan matches; a
        /// non-null kind narrows this to that single kind.
        /// </summary>
        internal bool Matches(TaskPublication p) => (p.Kind == "INVENTURA") == inventory && (kind == null || p.Kind == kind);

        /// <summary>
        /// An id missing from workers still shows with a fallback name, and the id is always
        /// appended in parentheses.
        /// </summary>
        internal string WorkerName(string id) => workers.GetValueOrDefault(id, "Historický pracovník") + " (" + id + ")";

        internal string OperatorText(string id) => inventory ? id : WorkerName(id);

        /// <summary>
        /// Index 1 switches to 0; any other index, including -1, switches to 1.
        /// </summary>
        internal void ToggleArchive() => archive.SelectedIndex = archive.SelectedIndex == 1 ? 0 : 1;

        internal string[] SelectedTaskIds()
        {
            // No checks means the highlighted grid rows act as the selection.
            if (chosen.Count <= 0)
                return g.SelectedRows.Cast<DataGridViewRow>().Select(RowId).ToArray();
            return chosen.ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one id is selected and exactly one loaded plan has it.
        /// </summary>
        internal TaskPublication SelectedPlan() => plans.Single(p => p.Header.Id == SelectedTaskIds().Single());

        internal void ShowDetail() => owner.Run(() => owner.ShowTaskDetail(SelectedPlan()), false);

        internal void ShowResult() => owner.Run(() => owner.ShowTaskResult(SelectedPlan().Header.Id, false), false);

        /// <summary>
        /// The flag passed to Run is true for every action here that can change plans and false for
        /// the read-only views.
        /// </summary>
        internal void EditResult() => owner.Run(() => owner.ShowTaskResult(SelectedPlan().Header.Id, true), true);

        internal void EditSelected() => owner.Run(() => edit(SelectedPlan()), true);

        internal void ApproveSelected() => owner.Run(() => approve(SelectedPlan()), true);

        internal void CancelSelected() => owner.Run(() => cancel(SelectedPlan()), true);

        /// <summary>
        /// Returns the cached plans for the selected ids after checking each against the snapshot.
        /// The header, kind and item sequence must all still be equal, compared element by element.
        /// A plan deleted or altered by someone else raises an error asking for a refresh.
        /// </summary>
        internal TaskPublication[] SelectedLive(Database.Database db)
        {
            TaskPublication[] selected = SelectedTaskIds().Select(id => plans.Single(p => p.Header.Id == id)).ToArray();
            Dictionary<string, TaskPublication> live = TaskPlanActions.Read(db).ToDictionary(p => p.Header.Id, StringComparer.Ordinal);
            if (selected.Any(p => !live.TryGetValue(p.Header.Id, out TaskPublication? current) || current.Header != p.Header || current.Kind != p.Kind || !new ReadOnlySpan<PlanItem>(current.Items).SequenceEqual(p.Items)))
                throw new InvalidOperationException("Plán se změnil. Obnov přehled.");
            return selected;
        }

        internal void DeleteDrafts() => owner.Run(DeleteSelectedDrafts, true);

        /// <summary>
        /// Validates against a snapshot that is closed before the confirmation dialog opens. Every
        /// plan must have the DELETE removal mode. The deletion then runs against the database path
        /// with the backup folder and a plan-capacity check passed as a callback.
        /// </summary>
        private void DeleteSelectedDrafts()
        {
            TaskPublication[] selected;
            using (Database.Database db = Database.Database.OpenReadSnapshot(owner.work.PathDb))
            {
                TaskPublication[] live = SelectedLive(db);
                if (live.Any(p => TaskPlanActions.Removal(db, p) != "DELETE"))
                    throw new InvalidOperationException("Fyzicky smazat lze pouze neodeslané rozpracované plány. Pro archivaci použij ARCHIVOVAT.");
                selected = live;
            }
            // An empty selection returns without asking.
            if (selected.Length == 0 || !owner.Confirm($"Fyzicky smazat {selected.Length} neodeslaných rozpracovaných plánů? Před zápisem se vytvoří ověřená záloha."))
                return;
            TaskPlanActions.DeleteDrafts(owner.work.PathDb, owner.work.Backups, selected, db => WorkspaceBackup.CheckPlanCapacity(owner.work, db));
        }

        internal void ArchiveSelected() => owner.Run(ArchiveSelectedPlans, true);

        /// <summary>
        /// Asks for confirmation before opening the snapshot. It then rejects plans already in the
        /// archive set or not archivable, and saves the whole set with the new ids added.
        /// </summary>
        private void ArchiveSelectedPlans()
        {
            string[] ids = SelectedTaskIds();
            if (ids.Length == 0 || !owner.Confirm($"Přesunout {ids.Length} plánů do místního archivu? Historie i výsledky zůstávají zachovány."))
                return;
            using Database.Database db = Database.Database.OpenReadSnapshot(owner.work.PathDb);
            TaskPublication[] selected = SelectedLive(db);
            HashSet<string> next = TaskPlanActions.LoadArchive(owner.work);
            if (selected.Any(p => next.Contains(p.Header.Id) || TaskPlanActions.Removal(db, p) != "ARCHIVE"))
                throw new InvalidOperationException("Vyber pouze uzavřené nebo bezpečně zrušené nearchivované plány.");
            foreach (TaskPublication p in selected)
                next.Add(p.Header.Id);
            TaskPlanActions.SaveArchive(owner.work, next);
        }

        internal void RestoreSelected() => owner.Run(RestoreSelectedPlans, true);

        /// <summary>
        /// Mirrors archiving: every selected plan must already be in the archive set and still be
        /// archivable. Its id is then removed and the set is saved.
        /// </summary>
        private void RestoreSelectedPlans()
        {
            string[] ids = SelectedTaskIds();
            if (ids.Length == 0 || !owner.Confirm($"Vrátit {ids.Length} plánů do aktivního přehledu?"))
                return;
            using Database.Database db = Database.Database.OpenReadSnapshot(owner.work.PathDb);
            TaskPublication[] selected = SelectedLive(db);
            HashSet<string> next = TaskPlanActions.LoadArchive(owner.work);
            if (selected.Any(p => !next.Contains(p.Header.Id) || TaskPlanActions.Removal(db, p) != "ARCHIVE"))
                throw new InvalidOperationException("Vyber pouze archivované plány.");
            foreach (TaskPublication p in selected)
                next.Remove(p.Header.Id);
            TaskPlanActions.SaveArchive(owner.work, next);
        }

        internal void SaveMemory()
        {
            // Skipped during bulk fills and page teardown, when control values are transient or
            // the grid is gone.
            if (filling || owner.disposingPage || g.IsDisposed || g.Disposing)
                return;
            // A combo with no selection reports -1, which Math.Max turns into the first key.
            memory.Worker = workerIds[Math.Max(0, worker.SelectedIndex)];
            memory.State = stateKeys[Math.Max(0, state.SelectedIndex)];
            memory.Date = date.Text;
            memory.Archive = archive.SelectedIndex;
            memory.Checked = new(chosen, StringComparer.Ordinal);
            memory.SortColumn = g.SortedColumn?.Name;
            memory.Sort = g.SortOrder;
            // A selection is remembered only when exactly one row is highlighted.
            memory.Selected = g.SelectedRows.Count == 1 ? RowId(g.SelectedRows[0]) : null;
            if (g.Visible)
            {
                int top = g.FirstDisplayedScrollingRowIndex;
                // The top row is stored by id, not index, so it can still be found after a refill
                // or re-sort changes row positions.
                memory.Top = top >= 0 && top < g.Rows.Count ? RowId(g.Rows[top]) : null;
                memory.Horizontal = g.HorizontalScrollingOffset;
            }
        }

        /// <summary>
        /// Recomputes the button states from the current selection and capabilities. Every action
        /// is disabled while the owner is syncing. The method ends by saving memory, so each
        /// selection or check change is persisted.
        /// </summary>
        internal void UpdateState()
        {
            if (filling || owner.disposingPage || g.IsDisposed || g.Disposing)
                return;
            openArchive.Text = archive.SelectedIndex == 1 ? "AKTIVNÍ PŘEHLED" : "ARCHIV";
            string[] ids = SelectedTaskIds();
            TaskPublication? one = ids.Length == 1 ? plans.SingleOrDefault(p => p.Header.Id == ids[0]) : null;
            count.Text = $"Zaškrtnuto: {chosen.Count} | zobrazeno: {g.Rows.Count}";
            detail.Enabled = one is not null && !owner.syncing;
            result.Enabled = one is not null && !owner.syncing;
            evaluate.Enabled = one is not null && !owner.syncing && !capabilities[one.Header.Id].Closed && !capabilities[one.Header.Id].Archived && capabilities[one.Header.Id].CanEvaluate;
            // Edit and approve need exactly one DRAFT plan that is neither closed nor archived.
            editButton.Enabled = approveButton.Enabled = one is not null && one.Header.Status == "DRAFT" && !owner.syncing && !capabilities[one.Header.Id].Closed && !capabilities[one.Header.Id].Archived;
            cancelButton.Enabled = one is not null && !owner.syncing && !capabilities[one.Header.Id].Closed && !capabilities[one.Header.Id].Archived && capabilities[one.Header.Id].CanCancel;
            // Multi-select actions require every selected id to qualify. For example, one DELETE
            // plan plus one ARCHIVE plan disables both remove and archive.
            removeButton.Enabled = !owner.syncing && ids.Length > 0 && ids.All(id => capabilities[id].Removal == "DELETE");
            archiveButton.Enabled = !owner.syncing && ids.Length > 0 && ids.All(id => capabilities[id].Removal == "ARCHIVE" && !capabilities[id].Archived);
            if (restoreButton is not null) restoreButton.Enabled = !owner.syncing && ids.Length > 0 && ids.All(id => capabilities[id].Archived);
            SaveMemory();
        }

        internal void Fill(bool preserve)
        {
            // The finally block resets filling even if the database read throws, so the grid
            // handlers are not left silenced.
            filling = true; try
            {
                using Database.Database db = Database.Database.OpenReadSnapshot(owner.work.PathDb);
                chosen.Clear(); g.Rows.Clear();
                capabilities.Clear();
                Dictionary<string, int> byState = new(StringComparer.Ordinal);
                int shown = 0, archivedShown = 0;
                foreach (TaskPublication publication in plans)
                {
                    PlanHeader p = publication.Header;
                    string removal = TaskPlanActions.Removal(db, publication);
                    bool isArchived = archived.Contains(p.Id) && removal == "ARCHIVE";
                    string displayState = TaskPlanActions.DisplayState(db, publication);
                    // Index 0 of the worker and state combos means no filter; other indexes map to
                    // the parallel id or key arrays.
                    if (worker.SelectedIndex != 0 && p.OperatorId != workerIds[worker.SelectedIndex])
                        continue;
                    if (state.SelectedIndex != 0 && displayState != stateKeys[state.SelectedIndex])
                        continue;
                    // The date filter is an ordinal prefix match on the trimmed text. For example,
                    // " 12 " matches dates starting with "12".
                    if (!string.IsNullOrWhiteSpace(date.Text) && !p.Date.StartsWith(date.Text.Trim(), StringComparison.Ordinal))
                        continue;
                    // Counted before the archive-mode filter, so the summary's last figure
                    // includes archived plans that pass the other filters even in the active view.
                    if (isArchived)
                        archivedShown++;
                    if (archive.SelectedIndex == 0 && isArchived)
                        continue;
                    if (archive.SelectedIndex == 1 && !isArchived)
                        continue;
                    shown++;
                    byState[displayState] = byState.GetValueOrDefault(displayState) + 1;
                    capabilities[p.Id] = (removal, TaskPlanActions.CanEvaluate(db, p.Id), TaskPlanActions.CanCancel(db, publication), TaskResults.Read(db, p.Id).Length > 0, displayState == "CLOSED", isArchived);
                    // Checks come back from memory only when preserve is true.
                    bool checkedRow = preserve && memory.Checked.Contains(p.Id); if (checkedRow) chosen.Add(p.Id);
                    UiDesign.AddNullableRow(g, new object[] { p.Id, publication.Kind, p.Title, inventory ? p.OperatorId + " – " + workers.GetValueOrDefault(p.OperatorId, "Historický pracovník") : WorkerName(p.OperatorId), publication.Items.Length, p.Date, PlanStatus(displayState), p.Revision, TaskResults.Status(db, p), isArchived ? "ANO" : "—", checkedRow });
                }
                summary.SetValues(new[] { shown, byState.GetValueOrDefault("DRAFT"), byState.GetValueOrDefault("APPROVED"), byState.GetValueOrDefault("REVIEW"), byState.GetValueOrDefault("CLOSED"), byState.GetValueOrDefault("CANCELLED"), archivedShown });
                // The remembered sort is applied only if that column still exists and is sortable.
                if (preserve && memory.SortColumn is { } sortColumn && memory.Sort != SortOrder.None && g.Columns.Contains(sortColumn) && g.Columns[sortColumn] is { SortMode: not DataGridViewColumnSortMode.NotSortable } column)
                    g.Sort(column, memory.Sort == SortOrder.Ascending ? ListSortDirection.Ascending : ListSortDirection.Descending);
                g.CurrentCell = null; g.ClearSelection();
                // The remembered row is found by id. The current cell is set to its checkbox cell
                // so the grid shows it as the focused row.
                if (preserve && g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => RowId(r) == memory.Selected) is { } restored)
                {
                    g.CurrentCell = restored.Cells[check.Index];
                    restored.Selected = true;
                }
            }
            finally
            {
                filling = false;
            }
            UpdateState();
        }

        internal void CurrentCellDirtyChanged(object? sender, EventArgs e)
        {
            // Commits a pending checkbox edit at once, so the cell's Value already holds the new
            // state when the content-click handler reads it.
            if (g.IsCurrentCellDirty)
                g.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        internal void CellContentClicked(object? sender, DataGridViewCellEventArgs e)
        {
            // Ignores header clicks, clicks outside the checkbox column and clicks raised while
            // filling.
            if (filling || e.RowIndex < 0 || e.ColumnIndex != check.Index)
                return;
            DataGridViewRow row = g.Rows[e.RowIndex];
            if (row.Cells[check.Index].Value is true)
                chosen.Add(RowId(row));
            else
                chosen.Remove(RowId(row));
            UpdateState();
        }

        internal void SelectionChanged(object? sender, EventArgs e) => UpdateState();

        internal void GridScrolled(object? sender, ScrollEventArgs e) => SaveMemory();

        internal void LayoutChanged(object? sender, EventArgs e) => SaveMemory();

        /// <summary>
        /// Affects only rows currently in the filtered grid. It also clears the highlight, so after
        /// unchecking all the selection is empty.
        /// </summary>
        internal void SetAllChecked(bool value)
        {
            filling = true; try
            {
                chosen.Clear();
                foreach (DataGridViewRow row in g.Rows)
                {
                    row.Cells[check.Index].Value = value;
                    if (value) chosen.Add(RowId(row));
                }
                g.CurrentCell = null; g.ClearSelection();
            }
            finally { filling = false; }
            UpdateState();
        }

        /// <summary>
        /// Forgets checks, the selected row and scroll position, then refills without restoring
        /// them. A filter change therefore starts from a clean selection.
        /// </summary>
        internal void ResetMemory()
        {
            memory.Checked.Clear();
            memory.Selected = null;
            memory.Top = null;
            memory.Horizontal = 0;
            Fill(false);
        }

        internal void CheckAll() => SetAllChecked(true);

        internal void UncheckAll() => SetAllChecked(false);

        /// <summary>
        /// Passing null to edit is how a new plan is requested rather than an existing one being
        /// edited.
        /// </summary>
        internal void NewPlan() => owner.Run(() => edit(null), true);

        internal void WorkerChanged(object? sender, EventArgs e) => ResetMemory();

        internal void StateChanged(object? sender, EventArgs e) => ResetMemory();

        internal void DateChanged(object? sender, EventArgs e) => ResetMemory();

        internal void ArchiveChanged(object? sender, EventArgs e) => ResetMemory();
    }
}
