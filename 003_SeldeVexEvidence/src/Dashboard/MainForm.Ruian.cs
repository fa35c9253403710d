/*
 * Runs the RÚIAN address-database maintenance dialog and a background monthly RÚIAN update, shows
 * asset detail and preview popups from a grid, and covers the dashboard with a greyed overlay
 * while a sync runs. Both the dialog and the monthly run refuse to start while the syncing,
 * checkingUpdate, installingUpdate, closeAfterSync or closingBackupDone flags are set. A non-null
 * monthlyCancel marks a monthly run as active. The run's progress reporter is polled by
 * monthlyTimer, which rewrites the footer label. BeginSyncUi and FinishSyncUi are a pair: the
 * second resets syncing, re-enables input and frees the backdrop bitmap taken by the first.
 */
#pragma warning disable CS0169
namespace SeldeVex.Evidence.Dashboard;

using System.Diagnostics;
using System.Drawing.Imaging;
using SeldeVex.Evidence.Ruian;

partial class MainForm
{
    /// <summary>
    /// Builds and shows the modal RÚIAN maintenance dialog (RuianDialog). It refuses to open while a
    /// sync, app update or close sequence is running, so it never competes with those operations.
    /// </summary>
    void ShowRuianMaintenance()
    {
        if (syncing || checkingUpdate || installingUpdate || closeAfterSync || closingBackupDone)
        {
            MessageBox.Show(this, "Počkej na dokončení aktuální operace.");
            return;
        }
        // The dialog object holds references to every control it drives, so its handlers act on
        // these fields; each field is assigned before the handlers are wired and the dialog is
        // shown.
        var d = new RuianDialog { owner = this, legacy = LegacyRuianPath };
        using Form form = d.f = new()
        {
            Text = "Aktualizace – RÚIAN", StartPosition = FormStartPosition.CenterParent, Font = Font,
            AutoScaleMode = AutoScaleMode.Dpi, Size = new Size(810, 650), MinimumSize = new Size(440, 360)
        };
        d.scroll = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12) };
        d.layout = new()
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = 0
        };
        d.layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        d.info = Info("Zjišťuji stav lokální adresní databáze…");
        d.feed = Info("Kontrola ČÚZK dosud neproběhla.");
        d.activity = Info("Připraveno.");
        d.progress = new() { Height = 22, Minimum = 0, Maximum = 100 };
        // ButtonOf gets a no-op action and the real handler is attached to Click, because these
        // handlers take event-handler arguments; this lets OnCheckClick also serve as the form's
        // Shown handler.
        d.install = ButtonOf("NAINSTALOVAT OVĚŘENÁ DATA C01", () => { }); d.install.Click += d.OnInstallClick;
        d.check = ButtonOf("OVĚŘIT LOKÁLNÍ DATA RÚIAN", () => { }); d.check.Click += d.OnCheckClick;
        var feed = ButtonOf("ZKONTROLOVAT KATALOG ČÚZK", () => { }); feed.Click += d.OnFeedClick;
        d.cancel = ButtonOf("PŘERUŠIT OPERACI", () => { }); d.cancel.Click += d.OnCancelClick;
        d.startMonthly = ButtonOf("AKTUALIZOVAT RÚIAN NA POZADÍ", d.CloseAndStartMonthly);
        d.close = ButtonOf("ZAVŘÍT", d.CloseDialog);
        // Each AddRow appends a row, so the array order is the top-to-bottom order; the two Info
        // labels built from monthlyStartupNotice and monthlyResult hold the text as it was when
        // the dialog opened.
        foreach (var row in new Control[] { Heading("RÚIAN – adresní databáze"),
            Info("První instalace z podepsaného balíku SELDEVEX. Měsíční aktualizace z ČÚZK běží na pozadí, ověřený kandidát se aktivuje při příštím spuštění EVIDENCE."),
            d.info, d.feed, d.activity, d.progress, d.install, d.check, feed, d.cancel, d.startMonthly,
            ButtonOf("PŘERUŠIT AKTUALIZACI NA POZADÍ", d.CancelMonthly), Info(monthlyStartupNotice), Info(monthlyResult), d.close })
            d.AddRow(row);
        d.scroll.Controls.Add(d.layout); form.Controls.Add(d.scroll);
        // Labels wrap to the scroll panel's width; this runs once now because ClientSizeChanged
        // may not fire before the dialog is first shown.
        d.scroll.ClientSizeChanged += d.OnScrollResize; d.FitLabels();
        // The dialog cannot close while a run is busy; the run is cancelled instead. The local
        // data are verified when the dialog is first shown.
        form.FormClosing += d.OnFormClosing;
        form.Shown += d.OnCheckClick;
        d.UpdateButtons();
        UiDesign.ShowDialog(form, this);
        // Discovery is invalidated after the dialog closes, so the dashboard refreshes against
        // the newly activated data.
        if (d.installed) { InvalidateDiscovery("Nová ověřená databáze RÚIAN"); QueueDiscovery(false); }
    }
    /// <summary>
    /// An empty message is ignored so the existing notice is kept; otherwise the message is written
    /// to the footer at once and stored for later refreshes and for the next dialog.
    /// </summary>
    internal void SetMonthlyStartup(string message)
    {
        if (message.Length == 0) return;
        monthlyStartupNotice = message; monthlyResult = message; monthlyStatusLabel.Text = message;
    }
    private void InitMonthly()
    {
        // The footer is docked to the form's bottom edge and holds the monthly status label and
        // progress bar; each timer tick refreshes it, and the timer is disposed together with the
        // form.
        Panel footer = new() { Dock = DockStyle.Bottom, Height = 28, BackColor = Color.White, Padding = new Padding(6, 2, 6, 2) };
        footer.Controls.Add(monthlyStatusLabel); footer.Controls.Add(monthlyProgressBar); Controls.Add(footer);
        monthlyTimer.Tick += (_, _) => RefreshMonthlyStatus();
        Disposed += (_, _) => monthlyTimer.Dispose();
    }
    private void RefreshMonthlyStatus()
    {
        // Progress is read only while a run is active and a reporter exists; TryRead takes the
        // latest report, so intermediate reports between ticks are skipped.
        if (monthlyCancel != null && monthlyReports != null && monthlyReports.TryRead(out DiscoveryProgress progress))
        {
            // With Total 0 only the phase name is shown, which also avoids dividing by zero. For
            // example, Done 1500 of Total 6000 gives "phase: 1 500/6 000 (25,0 %)", with digit
            // grouping and decimal mark following the current culture.
            monthlyPhase = progress.Total > 0 ? $"{progress.Phase}: {progress.Done:N0}/{progress.Total:N0} ({100.0 * progress.Done / progress.Total:F1} %)" : progress.Phase;
            ProgressBarStyle wanted = progress.Total > 0 ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (monthlyProgressBar.Style != wanted) monthlyProgressBar.Style = wanted;
            // The clamp keeps the bar inside 0–100 even if Done exceeds Total.
            if (progress.Total > 0) monthlyProgressBar.Value = Math.Clamp((int)(100.0 * progress.Done / progress.Total), 0, 100);
        }
        // While running, the label shows phase and elapsed time; when idle, it shows the last
        // result with the startup notice in front; with neither, the label keeps its current text.
        if (monthlyCancel != null && monthlyWatch != null)
            monthlyStatusLabel.Text = "RÚIAN – " + monthlyPhase + " | " + monthlyWatch.Elapsed.ToString(@"hh\:mm\:ss");
        else if (monthlyResult.Length > 0)
            monthlyStatusLabel.Text = "RÚIAN – " + (monthlyStartupNotice.Length > 0 ? monthlyStartupNotice + " | " : "") + monthlyResult;
    }
    private async Task RunMonthly(bool force)
    {
        // Returns silently if a run is active, a close is pending, another operation is busy, or
        // the form is going away; no distribution means there is nothing to update.
        if (monthlyCancel != null || monthlyCloseRequested || closingBackupDone || IsDisposed || Disposing || syncing || checkingUpdate || installingUpdate || closeAfterSync) return;
        if (!RuianDistribution.HasAny(LegacyRuianPath)) return;
        using CancellationTokenSource cts = new(); monthlyCancel = cts; monthlyWatch = Stopwatch.StartNew(); monthlyPhase = "Příprava";
        monthlyProgressBar.Visible = true; monthlyProgressBar.Style = ProgressBarStyle.Marquee; monthlyTimer.Start(); RefreshMonthlyStatus();
        // monthlyReports is set so that timer ticks can read this run's reports.
        LatestUiProgress<DiscoveryProgress> progress = new(); monthlyReports = progress;
        try
        {
            // The ids are captured on the UI thread before the background work starts.
            long[] ids = RuianMonthly.Capture(work);
            string runtime = Path.Combine(AppContext.BaseDirectory, "RUIAN-RUNTIME", "PROJ-A01"), builder = Path.Combine(AppContext.BaseDirectory, "RUIAN-BUILDER", "Builder.exe");
            // The token is also passed to Task.Run, so a cancel before the work starts still
            // surfaces as OperationCanceledException at the await.
            string outcome = await Task.Run(() => RuianMonthly.Run(LegacyRuianPath, ids, runtime, builder, force, progress, cts.Token), cts.Token);
            // Known outcome codes are mapped to Czech messages; any other string returned by Run
            // is shown verbatim.
            monthlyResult = outcome switch
            {
                "SAME_CONTENT_NO_UPDATE" => "Data ČÚZK jsou aktuální.",
                "OLDER_DO_NOT_DOWNGRADE" => "Starší data ČÚZK – beze změny.",
                "SAME_DATE_CHANGED_REVIEW" => "Stejné datum, jiný obsah – HI REVIEW.",
                "NEWER_DATE_SAME_CONTENT_REVIEW" => "Nové datum, stejný obsah – HI REVIEW.",
                _ => outcome
            };
        }
        catch (OperationCanceledException) { monthlyResult = "Kontrola přerušena; aktivní data nezměněna."; }
        catch (Exception exception) { monthlyResult = "STOP – " + exception.Message; }
        finally
        {
            // The fields are cleared before the refresh so RefreshMonthlyStatus takes the idle
            // branch and shows monthlyResult.
            monthlyReports = null; monthlyCancel = null; monthlyTimer.Stop(); monthlyProgressBar.Visible = false; RefreshMonthlyStatus();
            // A close deferred by StopMonthlyForClose is issued again through BeginInvoke after
            // the run unwinds; the flag is reset first so that this close is not deferred again.
            if (monthlyCloseRequested && !IsDisposed && !Disposing) { monthlyCloseRequested = false; BeginInvoke(Close); }
        }
    }
    private bool StopMonthlyForClose()
    {
        // Returns true only when a run was active: the run is cancelled and the form is closed
        // again from RunMonthly's finally block.
        if (monthlyCancel == null) return false; monthlyCloseRequested = true; monthlyCancel.Cancel(); return true;
    }
    /// <summary>
    /// Unlike StopMonthlyForClose, this cancels without requesting a close; it does nothing when no
    /// run is active.
    /// </summary>
    private void CancelMonthly() { monthlyCancel?.Cancel(); }

    private void SmartAssetDetails(DataGridView g)
    {
        g.CellClick += (_, e) =>
        {
            // Only clicks on data rows in columns 1 and 10 open the detail, and never during a
            // sync; header clicks have RowIndex -1.
            if (syncing || e.RowIndex < 0 || (e.ColumnIndex != 1 && e.ColumnIndex != 10)) return;
            DataGridViewRow row = g.Rows[e.RowIndex];
            // Rows without a dashboard item give null and are ignored.
            DashboardRow? item = AssetRow(row);
            if (item == null) return;
            ShowText("DETAIL – " + item.Serial, string.Join(Environment.NewLine,
                "GTIN: " + item.Gtin,
                "SN: " + item.Serial,
                "Produkt: " + item.Product,
                "Lokalita: " + Convert.ToString(row.Cells[6].Value),
                "Pohyb: " + DisplayMovement(item),
                "BTK: " + DisplayBtkTerm(item.BtkTerm),
                "Výsledek BTK: " + Display(item.BtkResult),
                "Servis: " + Display(item.Service),
                "Dezinfekce: " + DisplayHygiene(item),
                "",
                "STUPID PROTECTION",
                item.Process?.Summary() ?? "Neověřeno"
            ));
        };
    }
    /// <summary>
    /// Rows whose AssetRow is null are dropped, so the count in the title can be smaller than the
    /// number of checked rows.
    /// </summary>
    private void SmartAssetPreview(DataGridView g)
    {
        DataGridViewRow[] selected = AssetSelection.Rows(g);
        if (selected.Length == 0) { MessageBox.Show(this, "Zaškrtni majetek pro náhled."); return; }
        DashboardRow[] items = selected.Select(AssetRow).OfType<DashboardRow>().ToArray();
        Form form = new() { Text = "NÁHLED VÝBĚRU – " + items.Length, Size = new Size(850, 500), StartPosition = FormStartPosition.CenterParent, Font = Font };
        try
        {
            DataGridView view = Grid(["GTIN", "SN", "Produkt"], items.Select(a => new object[] { a.Gtin, a.Serial, a.Product }));
            FlowLayoutPanel buttons = Bar();
            buttons.Controls.Add(ButtonOf("KOPÍROVAT VÝBĚR", () =>
            {
                // Each item becomes one line "GTIN;SN;Produkt"; a clipboard failure is shown as a
                // message instead of propagating.
                try { Clipboard.SetText(string.Join(Environment.NewLine, items.Select(a => a.Gtin + ";" + a.Serial + ";" + a.Product))); }
                catch (Exception exception) { MessageBox.Show(form, exception.Message, "Kopírování – FAIL"); }
            }));
            buttons.Controls.Add(ButtonOf("ZAVŘÍT", form.Close));
            form.Controls.Add(Section(view, buttons));
            UiDesign.ShowDialog(form, this);
        }
        finally { form.Dispose(); }
    }

    private void InitSyncOverlay(Panel shell, Panel side)
    {
        syncSide = side;
        syncShell = shell;
        // The overlay is anchored on all sides so it keeps filling the shell, and it stays hidden
        // until BeginSyncUi.
        syncOverlay = new Panel
        {
            Bounds = shell.ClientRectangle,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.FromArgb(210, 214, 216), Visible = false, TabStop = false
        };
        Panel card = new() { Size = new Size(340, 126), BackColor = Color.FromArgb(241, 241, 241), Padding = new Padding(16) };
        syncTitle = new Label
        {
            Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 15), ForeColor = Navy
        };
        Label detail = new()
        {
            Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleCenter,
            Text = "Probíhá aktualizace dat…", ForeColor = UiDesign.Muted
        };
        // Marquee speed 0 keeps the bar still until a sync starts.
        syncProgress = new ProgressBar { Dock = DockStyle.Bottom, Height = 12, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0 };
        // Docked controls added later are docked first, so the title ends up topmost, the detail
        // below it, and the progress bar at the bottom.
        card.Controls.Add(syncProgress); card.Controls.Add(detail); card.Controls.Add(syncTitle);
        syncOverlay.Controls.Add(card); syncOverlay.BackgroundImageLayout = ImageLayout.Stretch;
        // The layout helper keeps the card centred whenever the overlay is resized.
        var layout = new SyncOverlayLayout { card = card, owner = this }; syncOverlay.SizeChanged += layout.OverlayResized;
        shell.Controls.Add(syncOverlay); layout.Center();
        Disposed += (_, _) => {
            // The image is detached from the overlay before the bitmap it shows is disposed.
            syncOverlay.BackgroundImage = null;
            syncBackdrop?.Dispose(); syncBackdrop = null;
        };
    }
    private void BeginSyncUi(string title)
    {
        syncPage = page;
        syncUiWarning = "";
        syncSnapshot = null;
        // A failed snapshot does not stop the sync; it only appends a warning to the status text.
        try { syncSnapshot = PageUiSnapshot.Capture(body); }
        catch (Exception) { syncUiWarning = " | kontext přehledu nelze uložit"; }
        try
        {
            // Bitmap needs positive dimensions, so a collapsed shell gets no backdrop.
            if (syncShell.ClientSize.Width > 0 && syncShell.ClientSize.Height > 0)
            {
                using Bitmap bitmap = new(syncShell.ClientSize.Width, syncShell.ClientSize.Height);
                syncShell.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                // dimmed is not in a using block because ownership passes to syncBackdrop; it is
                // disposed here only if drawing fails.
                Bitmap dimmed = new(bitmap.Width, bitmap.Height);
                try
                {
                    using Graphics graphics = Graphics.FromImage(dimmed);
                    using ImageAttributes attributes = new();
                    // Each output R, G and B becomes 0.30·R + 0.59·G + 0.11·B, giving grey; pure
                    // red 255 becomes about 77 in all three channels, and alpha is kept.
                    attributes.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new[] {.30f,.30f,.30f,0,0},
                        new[] {.59f,.59f,.59f,0,0},
                        new[] {.11f,.11f,.11f,0,0},
                        new[] {0f,0f,0f,1f,0},
                        new[] {0f,0f,0f,0,1f}
                    }));
                    graphics.DrawImage(bitmap, new Rectangle(Point.Empty, dimmed.Size), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
                    using SolidBrush veil = new(Color.FromArgb(175, 210, 214, 216));
                    graphics.FillRectangle(veil, new Rectangle(Point.Empty, dimmed.Size));
                    syncBackdrop = dimmed;
                    syncOverlay.BackgroundImage = dimmed;
                }
                catch { dimmed.Dispose(); throw; }
            }
        }
        catch (Exception) { syncOverlay.BackgroundImage = null; syncBackdrop?.Dispose(); syncBackdrop = null; }
        syncTitle.Text = "⟳  " + title;
        syncOverlay.Bounds = syncShell.ClientRectangle;
        syncOverlay.Visible = true; syncOverlay.BringToFront(); syncProgress.MarqueeAnimationSpeed = 30;
        // Disabling body and side blocks input during the sync; Refresh paints the overlay
        // immediately rather than waiting for the message loop.
        body.Enabled = false; syncSide.Enabled = false; status.Text = title + " – probíhá aktualizace"; syncOverlay.Refresh();
    }
    private void FinishSyncUi()
    {
        // syncing is cleared first so the flag is reset even if restoring the view throws.
        syncing = false;
        try
        {
            if (!IsDisposed && !Disposing)
            {
                // When the form is about to close after the sync, re-rendering is skipped.
                if (!closeAfterSync)
                {
                    Render();
                    // The saved scroll and selection context is restored only if the user is still
                    // on the page where the sync started.
                    if (syncPage == page)
                    {
                        try { syncSnapshot?.Restore(body); }
                        catch (Exception)
                        { syncUiWarning = " | kontext přehledu nelze plně obnovit"; }
                    }
                    if (syncUiWarning.Length > 0) status.Text += syncUiWarning;
                }
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed && !Disposing)
            {
                // After a rendering failure, body's controls are removed and disposed one at a
                // time and replaced by a message asking the user to reselect the tab.
                while (body.Controls.Count > 0) { Control c = body.Controls[0]; body.Controls.RemoveAt(0); c.Dispose(); }
                body.Controls.Add(Info("Přehled nelze bezpečně obnovit. Vyber záložku znovu. " + exception.Message));
                status.Text = syncStatus + " | FAIL – obnova přehledu";
            }
        }
        finally
        {
            // Snapshot and page are always cleared; the input and overlay are reset, and the
            // backdrop freed, only while the form is still alive.
            syncSnapshot = null; syncPage = null;
            if (!IsDisposed && !Disposing)
            {
                body.Enabled = true; syncSide.Enabled = true;
                syncProgress.MarqueeAnimationSpeed = 0; syncOverlay.Visible = false;
                syncOverlay.BackgroundImage = null; syncBackdrop?.Dispose(); syncBackdrop = null;
                RequestPageLayout();
            }
        }
    }
}
