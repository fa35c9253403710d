/*
 * Edits, approves and cancels maintenance plans in the workspace database through
 * MaintenancePlanner, and drives the RÚIAN data dialog. Each plan action refuses to run during a
 * sync and checks the plan against the task's revision before changing anything. RuianDialog holds
 * the dialog's controls and state. Its Run method allows one background operation at a time
 * through the `busy` token, polls progress on a UI timer and re-evaluates which buttons are
 * enabled before and after each operation. VerifyLocal and Install set `localValid` and
 * `localDate`, and UpdateButtons reads them.
 */
using System.Diagnostics;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Ruian;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Preconditions: no sync is running, and an existing plan must still be DRAFT and of the same
    /// kind. A cancelled editor returns without saving.
    /// </summary>
    private void EditPlan(string kind, MaintenancePlan? old)
    {
        if (syncing) throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
        if (old != null && old.Header.Status != "DRAFT") throw new InvalidOperationException("Pouze rozpracovaný plán lze editovat.");
        if (old != null && old.Header.Kind != kind) throw new InvalidOperationException("Nesprávný typ plánu.");
        // Groups each asset by (GTIN, serial), and ToDictionary throws on a duplicate key. For a
        // non-BTK kind, an asset with SERVICE_FAULT_UNRESOLVED goes to the unresolved-fault group
        // whatever its service value is.
        var groups = data.Assets.ToDictionary(a => (a.Gtin, a.Serial), a =>
            kind == "BTK" ? DisplayBtkTerm(a.BtkTerm) ?? "Neznámý"
            : a.Alerts.Contains("SERVICE_FAULT_UNRESOLVED") ? "Neodstraněná závada"
            : Display(a.Service) ?? "Neznámý");
        using var editor = new InventoryPlanEditor(
            MaintenancePlanner.Catalog(work.PathDb),
            old == null ? null : new InventoryPlan(old.Header.AsInventory(), old.Items),
            MaintenancePlanner.Bit(kind),
            kind == "BTK" ? "BTK" : "SERVIS",
            groups,
            kind == "BTK" ? data.Assets.ToDictionary(a => (a.Gtin, a.Serial), a => a.Due) : null);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        MaintenancePlanner.Save(work.PathDb, work.Backups, old, kind, editor.PlanTitle, editor.PlanNote, editor.PlanDate, editor.WorkerId, editor.RegistryRevision, editor.Selection, db => WorkspaceBackup.CheckPlanCapacity(work, db));
    }

    private MaintenancePlan PlanOf(TaskPublication task)
    {
        // Single throws if no plan or several plans carry the task's id. A differing revision
        // means the plan changed after the task was loaded, so the action stops.
        var plan = MaintenancePlanner.Read(work.PathDb).Single(p => p.Header.Id == task.Header.Id);
        if (plan.Header.Revision != task.Header.Revision) throw new InvalidOperationException("Plán se změnil.");
        return plan;
    }

    private void EditPlanTask(string kind, TaskPublication? task) => EditPlan(kind, task == null ? null : PlanOf(task));

    private void ApprovePlan(TaskPublication task)
    {
        if (syncing) throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
        var plan = PlanOf(task);
        var review = MaintenancePlanner.Review(work.PathDb, plan);
        // Warnings are shown before the confirmation. Declining the confirmation leaves the plan
        // untouched and queues no sync.
        if (review.Warnings.Length != 0) ShowText("Upozornění – zkontroluj všechna", string.Join("\n", review.Warnings));
        if (!Confirm($"Schválit a uzamknout plán pro {review.Plan.Header.OperatorId}, {review.Plan.Items.Length} lůžek?\nUpozornění: {review.Warnings.Length}. Po schválení proběhne automatický SYNC; doručení vyžaduje ACK-S.")) return;
        MaintenancePlanner.Approve(work.PathDb, work.Backups, review, db => WorkspaceBackup.CheckPlanCapacity(work, db));
        QueueTaskSync();
    }

    private void CancelPlan(TaskPublication task)
    {
        if (syncing) throw new InvalidOperationException("Nejdříve dokonči synchronizaci.");
        // The read snapshot is disposed before the dialog opens. A plan that CanCancel rejects
        // stops with an exception.
        using (var snapshot = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(work.PathDb))
        {
            if (!TaskPlanActions.CanCancel(snapshot, task)) throw new InvalidOperationException("Výsledek již existuje; plán je chráněn.");
        }
        var plan = PlanOf(task);
        using var d = new Form { Text = "Důvod zrušení plánu", StartPosition = FormStartPosition.CenterParent, Size = new Size(500, 250), MinimumSize = new Size(400, 200) };
        var reason = new TextBox { Multiline = true, MaxLength = 1000, Dock = DockStyle.Fill };
        var confirm = ButtonOf("POTVRDIT ZRUŠENÍ", () =>
        {
            // An empty or whitespace-only reason keeps the dialog open.
            if (string.IsNullOrWhiteSpace(reason.Text)) { MessageBox.Show(d, "Zadej důvod."); return; }
            d.DialogResult = DialogResult.OK;
        });
        confirm.Dock = DockStyle.Bottom;
        d.Controls.Add(reason);
        d.Controls.Add(confirm);
        UiDesign.Apply(d);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        MaintenancePlanner.Cancel(work.PathDb, work.Backups, plan, reason.Text, db => WorkspaceBackup.CheckPlanCapacity(work, db));
        // A task sync is queued only when the cancelled plan had been approved.
        if (plan.Header.Approved.HasValue) QueueTaskSync();
    }

    private sealed class RuianDialog
    {
        public MainForm owner = null!;
        public Form f = null!;
        public TableLayoutPanel layout = null!;
        public Panel scroll = null!;
        public Button install = null!;
        public Button check = null!;
        public Button startMonthly = null!;
        public Button cancel = null!;
        public Button close = null!;
        public ProgressBar progress = null!;
        public Label activity = null!;
        public Label info = null!;
        public Label feed = null!;
        /// <summary>
        /// Non-null while an operation runs. Run sets it and clears it, and it gates the buttons,
        /// cancelling and closing.
        /// </summary>
        public CancellationTokenSource? busy;
        public string legacy = "";
        public bool localValid;
        public DateOnly? localDate;
        public bool installed;

        internal void AddRow(Control c)
        {
            // RowCount++ yields the old count, which becomes the new row's index. Each control
            // gets its own auto-sized row.
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            c.Dock = DockStyle.Fill;
            layout.Controls.Add(c, 0, row);
        }

        internal void CloseDialog() => f.Close();

        internal void CloseAndStartMonthly()
        {
            f.Close();
            // BeginInvoke delays the monthly run until the close has been processed.
            owner.BeginInvoke(new Action(StartMonthly));
        }

        internal async void StartMonthly() => await owner.RunMonthly(true);

        internal void CancelMonthly() => owner.CancelMonthly();

        internal void FitLabels()
        {
            // Width has a floor of 180. For example, a client width of 600 with 20 of padding and
            // a 17-pixel scrollbar gives 600 − 20 − 17 − 12 = 551. A maximum height of 0 leaves
            // the height unlimited, so the labels wrap.
            int width = Math.Max(180, scroll.ClientSize.Width - scroll.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 12);
            foreach (var label in layout.Controls.OfType<Label>()) label.MaximumSize = new Size(width, 0);
        }

        internal void OnScrollResize(object? sender, EventArgs e) => FitLabels();

        internal void UpdateButtons()
        {
            // Install is enabled only when idle, with no monthly run and no pointer or pending
            // state. It also needs neither a directory nor a file at the signed path, and either
            // no local data at all or verified local data.
            install.Enabled = busy == null && owner.monthlyCancel == null
                && !RuianMonthly.HasPointer(legacy) && !RuianMonthly.HasPending(legacy)
                && !Directory.Exists(RuianDistribution.SignedDirectory(legacy)) && !File.Exists(RuianDistribution.SignedDirectory(legacy))
                && (!RuianDistribution.HasAny(legacy) || localValid);
            check.Enabled = busy == null;
            startMonthly.Enabled = busy == null && owner.monthlyCancel == null && localValid;
            cancel.Enabled = busy != null;
            close.Enabled = busy == null;
        }

        internal async Task Run(Func<CancellationToken, IProgress<DiscoveryProgress>, Task> action)
        {
            // A second call while an operation runs returns immediately without queuing.
            if (busy != null) return;
            using var cts = new CancellationTokenSource();
            busy = cts;
            UpdateButtons();
            var watch = Stopwatch.StartNew();
            progress.Style = ProgressBarStyle.Marquee;
            var report = new LatestUiProgress<DiscoveryProgress>();
            using var timer = new System.Windows.Forms.Timer { Interval = 200 };
            // Fires every 200 ms on the UI thread. Ticks after the form is disposed, or after this
            // run has been replaced or ended, are ignored.
            timer.Tick += (_, _) =>
            {
                if (f.IsDisposed || busy != cts) return;
                if (report.TryRead(out var p))
                {
                    var style = p.Total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
                    if (progress.Style != style) progress.Style = style;
                    // For example, Done 250 of Total 1000 gives 25. The clamp keeps overshooting
                    // reports within 0–100.
                    if (p.Total > 0) progress.Value = Math.Clamp((int)(100d * p.Done / p.Total), 0, 100);
                    activity.Text = (p.Total > 0 ? $"{p.Phase}: {p.Done:N0}/{p.Total:N0} ({progress.Value} %)" : p.Phase) + " | " + watch.Elapsed.ToString(@"hh\:mm\:ss");
                    return;
                }
                // Reached on any tick where TryRead yields nothing.
                activity.Text = "Příprava | " + watch.Elapsed.ToString(@"hh\:mm\:ss");
            };
            timer.Start();
            try
            {
                await action(cts.Token, report);
                activity.Text = "Dokončeno | " + watch.Elapsed.ToString(@"hh\:mm\:ss");
            }
            catch (OperationCanceledException) { activity.Text = "Operace přerušena. Dosavadní data zachována."; }
            catch (Exception ex) { activity.Text = "STOP – " + ex.Message; }
            finally
            {
                // Always resets the token and progress bar, so the buttons become usable again.
                timer.Stop();
                busy = null;
                progress.Style = ProgressBarStyle.Continuous;
                progress.Value = 0;
                UpdateButtons();
            }
        }

        internal async Task VerifyLocal(CancellationToken ct, IProgress<DiscoveryProgress> p)
        {
            // Reset first, so any early return or failure leaves the local data marked invalid.
            localValid = false;
            localDate = null;
            if (!RuianDistribution.HasAny(legacy))
            {
                info.Text = "RÚIAN není nainstalován. Evidence funguje OFFLINE.";
                return;
            }
            try
            {
                string summary = await Task.Run(() =>
                {
                    // Verification includes opening the stream and constructing a RuianEngine on
                    // the path. Both are disposed before the summary text is returned.
                    var (path, stream, text) = RuianDistribution.OpenVerified(legacy, p, ct);
                    using (stream)
                    using (new RuianEngine(path))
                        return text;
                }, ct);
                localValid = true;
                localDate = UpdateCore.ParseDate(RuianMonthly.StateDate(legacy));
                info.Text = summary;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                info.Text = "Lokální RÚIAN nepoužit: " + ex.Message + ". Automatický přepis zakázán.";
                throw;
            }
        }

        internal async void OnCheckClick(object? sender, EventArgs e) => await Run(VerifyLocal);

        internal async void OnFeedClick(object? sender, EventArgs e) => await Run(async (ct, p) =>
        {
            // Zero totals switch the bar to marquee until real counts arrive.
            p.Report(new DiscoveryProgress("Načítání ATOM katalogu ČÚZK", 0L, 0L));
            var source = await global::Evidence.Ruian.CuzkSourceDiscovery.DiscoverAsync(localDate, ct);
            // Any RelationToLocal value not listed falls to the last, unverified-date text.
            feed.Text = $"ČÚZK: {source.StateDate} | {source.ArchiveBytes:N0} B | " + source.RelationToLocal switch
            {
                "NEWER_AVAILABLE" => "Novější data dostupná – použij aktualizaci na pozadí",
                "OLDER_DO_NOT_DOWNGRADE" => "Starší data – bez downgradu",
                "SAME_DATE_CONTENT_UNVERIFIED" => "Stejné datum; aktuální ZIP nebyl kontrolován",
                _ => "Lokální datum neověřeno"
            };
        });

        internal async void OnInstallClick(object? sender, EventArgs e)
        {
            // Declining skips Run, so the buttons and state stay unchanged.
            if (!owner.Confirm("Stáhnout a ověřit podepsaná data ČÚZK k 31.10.2026? Původní databáze nebude přepsána.")) return;
            await Run(Install);
        }

        internal async Task Install(CancellationToken ct, IProgress<DiscoveryProgress> p)
        {
            // A failing workspace check throws before any download and is reported by Run.
            owner.work.Check();
            string summary = await Task.Run(() => RuianDistribution.Install(legacy, p, ct), ct);
            installed = true;
            localValid = true;
            // Set to a fixed constant instead of being read back from the state, as VerifyLocal
            // does.
            localDate = new DateOnly(2026, 10, 31);
            info.Text = "Instalace C01 PASS – " + summary;
        }

        /// <summary>
        /// Only signals the token. Run's finally block clears `busy` and restores the buttons.
        /// </summary>
        internal void OnCancelClick(object? sender, EventArgs e) => busy?.Cancel();

        internal void OnFormClosing(object? sender, FormClosingEventArgs e)
        {
            // Closing during an operation is refused and the operation is cancelled. The user must
            // close the dialog again afterwards.
            if (busy == null) return;
            e.Cancel = true;
            busy.Cancel();
        }
    }
}
