/*
 * Adds to the main form the archived-assets dialog, the two-tab asset history, the asset location
 * page with its change and history dialogs, and the location consolidation tree. These methods
 * share form state: the `data` snapshot, the `selected` asset and `page` name, the `work`
 * workspace, the `syncing`/`installingUpdate`/`closeAfterSync` busy flags, and the current
 * `consolidationResult` with its tree and info label. Dialog buttons only record a choice and
 * close the modal form. The chosen change is carried out after the dialog returns, usually through
 * `Run`. Failures in the location actions are thrown as exceptions and shown to the user in a
 * message box.
 */
using System.Text.Json;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Ruian;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm
{
    /// <summary>
    /// Opens nothing while a sync, an update install or a close-after-sync is pending. The buttons
    /// only store a restore list or a detail key and set `DialogResult` to OK. The real action runs
    /// after `ShowDialog` returns, outside the modal form.
    /// </summary>
    private void ShowAssetArchive()
    {
        if (syncing || installingUpdate || closeAfterSync)
        {
            return;
        }

        using var f = new Form
        {
            Text = "ARCHIV MAJETKU", StartPosition = FormStartPosition.CenterParent,
            Size = new Size(850, 520), Font = Font
        };
        // A null archive list is treated as empty, so both the grid and the heading count show
        // zero.
        var archived = data.ArchivedAssets ?? Array.Empty<DashboardRow>();
        var grid = Grid(["GTIN", "SN", "Produkt", "Poslední stav", "Lokalita"],
            [.. archived.Select(a => new object[]
            { a.Gtin, a.Serial, a.Product, DisplayMovement(a), a.CurrentAddress })]);
        // Multi-select lets one restore cover several archived assets at once.
        grid.MultiSelect = true;
        var bar = Bar();
        var filter = FilterLabel("");
        AssetSelection.Setup(grid, filter);
        bar.Controls.Add(ButtonOf("VYBRAT VŠE", delegate { SelectVisibleAssets(grid); }));
        bar.Controls.Add(ButtonOf("ZRUŠIT VÝBĚR", delegate { ClearAssetSelection(grid); }));
        bar.Controls.Add(filter);
        // Both variables are captured by the button delegates. Because each button closes the form
        // as soon as it sets one of them, at most one is filled when the dialog returns.
        ValueTuple<string, string>[] restore = [];
        (string, string)? detail = null;
        bar.Controls.Add(ButtonOf("OBNOVIT MAJETEK", delegate
        {
            var assets = SelectedAssets(grid);
            if (assets.Length == 0)
            {
                return;
            }

            // The default button is Button2 (No), so pressing Enter does not confirm the restore
            // by accident.
            if (MessageBox.Show(f, $"Obnovit {assets.Length} položek do aktivní evidence?", "Obnova",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                restore = assets;
                f.DialogResult = DialogResult.OK;
            }
        }));
        bar.Controls.Add(ButtonOf("DETAIL / HISTORIE", delegate
        {
            var assets = SelectedAssets(grid);
            // Detail needs exactly one selected asset. With zero or several selected, the click
            // does nothing and the dialog stays open.
            if (assets.Length == 1)
            {
                detail = assets[0];
                f.DialogResult = DialogResult.OK;
            }
        }));
        bar.Controls.Add(ButtonOf("ZAVŘÍT", delegate { f.Close(); }));
        f.Controls.Add(Section(grid,
            Heading("Archivovaný majetek – " + archived.Length.ToString()),
            Info("Historie a identita jsou zachovány. Archivace je lokální operace WIN."), bar));
        // Closing by ZAVŘÍT or the window frame does not return OK, so nothing changes.
        if (UiDesign.ShowDialog(f, this) != DialogResult.OK)
        {
            return;
        }

        if (restore.Length != 0)
        {
            // The restore is checked before `detail`. The keys are the (GTIN, serial) pairs
            // collected when the restore was confirmed.
            Run(() => AssetArchive.Change(work, restore, false, null), true);
            return;
        }

        if (detail is { } key)
        {
            // Setting `selected` before switching `page` lets `LifecyclePage` preselect this asset
            // in its combo box.
            Run(() =>
            {
                selected = key;
                page = "HISTORIE";
            }, true);
        }
    }

    /// <summary>
    /// A stored tab index outside 0..1 is clamped; for example, 5 opens the second tab. The change
    /// handler is attached after `SelectedIndex` is set, so that assignment does not call
    /// `LifecycleTabChanged`. `ReloadLifecycleTab` then fills the initial tab.
    /// </summary>
    private Control History()
    {
        var tabs = new UiTabs { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("ŽIVOTNÍ CYKLUS"));
        tabs.TabPages.Add(new TabPage("ZDROJOVÉ ZÁZNAMY A KOREKCE"));
        tabs.SelectedIndex = Math.Clamp(lifecycleTabIndex, 0, 1);
        tabs.SelectedIndexChanged += (_, _) => LifecycleTabChanged(tabs);
        ReloadLifecycleTab(tabs);
        return Section(tabs, Heading("HISTORIE MAJETKU"));
    }

    private Control LifecyclePage()
    {
        // The combo items are built from `view.all` in the same order, so a combo index is also an
        // index into the history array.
        var view = new LifecycleHistoryView { owner = this, all = data.History, host = new Panel { Dock = DockStyle.Fill }, combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 370 } };
        view.combo.Items.AddRange([.. view.all.Select(a => a.Gtin + " / " + a.Serial)]);
        // Preselects the index of the `selected` asset. If it is missing or nothing is selected,
        // the first asset is used; with an empty history the index is -1. For example, with three
        // assets and a selection that is not among them, index 0 is chosen.
        int index = selected is null ? -1 : Array.FindIndex(view.all, view.IsSelected);
        view.combo.SelectedIndex = index >= 0 ? index : view.all.Length > 0 ? 0 : -1;
        // The handler is attached after preselection, so the initial index does not call
        // `AssetChanged`. `Render` draws the first view explicitly instead.
        view.combo.SelectedIndexChanged += view.AssetChanged;
        var bar = Bar();
        bar.Controls.Add(view.combo);
        bar.Controls.Add(ButtonOf("DETAIL OPERACE", view.ShowOperation));
        bar.Controls.Add(ButtonOf("POBYTY A ROZDÍLY", view.ShowIntervals));
        view.Render();
        return Section(view.host, bar);
    }

    /// <summary>
    /// Grids with a "Výběr" column take their rows from `AssetSelection.Rows`. Otherwise the
    /// highlighted rows are used, skipping rows that are hidden. Cells 0 and 1 are read as GTIN and
    /// serial with invariant culture, so any grid passed in must keep those two as its first
    /// columns.
    /// </summary>
    private static ValueTuple<string, string>[] SelectedAssets(DataGridView g) =>
        [.. (g.Columns.Contains("Výběr")
            ? AssetSelection.Rows(g)
            : [.. g.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Visible)])
            .Select(r => (Convert.ToString(r.Cells[0].Value, Inv)!,
                Convert.ToString(r.Cells[1].Value, Inv)!))];

    /// <summary>
    /// The busy check throws instead of returning silently, so the catch block shows the user why
    /// nothing happened.
    /// </summary>
    private void ChangeAssetLocation(DataGridView g)
    {
        try
        {
            if (syncing || installingUpdate || closeAfterSync)
            {
                throw new InvalidOperationException(
                    "Počkej na dokončení aktuální operace.");
            }

            work.Check();
            var assets = SelectedAssets(g);
            // Targets are captured for the selected assets at a single timestamp before the dialog
            // opens, and the heading reports their count.
            var targets = AssetLocations.Capture(work.PathDb, assets, Workspace.Now());
            using var f = new Form
            {
                AutoScaleMode = AutoScaleMode.Dpi, MinimumSize = new Size(380, 300),
                Size = new Size(660, 480), StartPosition = FormStartPosition.CenterParent,
                Text = "Změna lokality majetku", Font = Font
            };
            // Two buttons both return OK; `update` tells them apart. OPRAVIT ADRESU SKENU leaves
            // it false and NOVÉ UMÍSTĚNÍ sets it to true.
            bool update = false;
            var scroll = new Panel { AutoScroll = true, Dock = DockStyle.Fill,
                Padding = new Padding(16) };
            var table = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, ColumnCount = 1, RowCount = 0
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Each appended control gets its own auto-sized row, and `RowCount` is incremented so
            // the next control goes below it.
            void Append(Control c)
            {
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(c, 0, table.RowCount++);
            }

            Append(Heading($"{targets.Length} vybraných lůžek"));
            Append(Info("Opravit adresu skenu: místo bylo chybně přiřazeno. Původní GPS zůstane zachována."));
            Append(ButtonOf("OPRAVIT ADRESU SKENU", delegate { f.DialogResult = DialogResult.OK; }));
            Append(Info("Nové umístění: nové rozhodnutí HI bez přepisu historie a bez vytvoření pohybové události."));
            Append(ButtonOf("NOVÉ UMÍSTĚNÍ", delegate
            {
                update = true;
                f.DialogResult = DialogResult.OK;
            }));
            // ZRUŠIT returns No, and as `CancelButton` it also handles Escape. Either way the
            // result is not OK, so nothing is edited.
            var cancel = ButtonOf("ZRUŠIT", delegate { f.DialogResult = DialogResult.No; });
            Append(cancel);
            f.CancelButton = cancel;
            scroll.Controls.Add(table);
            f.Controls.Add(scroll);
            scroll.ClientSizeChanged += delegate
            {
                // Caps the table width at the scroll panel's client width minus its 32 px
                // horizontal padding, with a floor of 240, so text wraps instead of scrolling
                // sideways. For example, a client width of 644 gives 612, and 200 gives 240. The
                // cap is recomputed on resize and on DPI change.
                table.MaximumSize = new Size(Math.Max(240, scroll.ClientSize.Width - scroll.Padding.Horizontal), 0);
            };
            scroll.DpiChangedAfterParent += delegate
            {
                table.MaximumSize = new Size(Math.Max(240, scroll.ClientSize.Width - scroll.Padding.Horizontal), 0);
            };
            // Applies the same width cap once before the dialog is shown, since neither event has
            // fired yet.
            table.MaximumSize = new Size(Math.Max(240, scroll.ClientSize.Width - scroll.Padding.Horizontal), 0);
            if (UiDesign.ShowDialog(f, this) != DialogResult.OK)
            {
                return;
            }

            // The NOVÉ UMÍSTĚNÍ button path passes no event keys and the flag true. The OPRAVIT
            // path passes one (Kind, TargetId) key per target, in target order.
            if (update)
            {
                EditLocation([], targets, true);
            }
            else
            {
                // If any single target is not a SCAN or MANUAL event with a target id, the whole
                // correction is refused and no target is edited.
                if (targets.Any(t => t.Position.Kind is not ("SCAN" or "MANUAL") ||
                        t.Position.TargetId is null))
                {
                    throw new InvalidOperationException(
                        "Korekce vyžaduje jednoznačnou individuální událost. Sdílenou inventuru oprav v LOKALITY; pro nové umístění zvol NOVÉ UMÍSTĚNÍ.");
                }

                EditLocation([.. targets.Select(t => (t.Position.Kind, t.Position.TargetId))],
                    targets, false);
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "EVIDENCE – kontrola",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ShowAssetLocationHistory(DataGridView g)
    {
        try
        {
            // The asset comes from cells 0 and 1 of the grid. `Single` throws if the asset is
            // absent from the snapshot or appears twice, and the catch block shows that message.
            work.Check();
            string gtin = Cell(g, 0), serial = Cell(g, 1);
            using var db = Database.Database.OpenReadSnapshot(work.PathDb);
            var state = HistoryState.Read(db).Single(x => x.Gtin == gtin && x.Serial == serial);
            long at = Workspace.Now();
            // The projection uses only events that are effective at `at` and excludes those
            // created later than `at`, so future-dated entries do not affect the resolved
            // location.
            var resolved = HistoryState.Project(MasterRegistry.Read(db),
                    state.History.Where(e => e.At <= at && !(e.Created > at)))
                .Single(x => x.Gtin == gtin && x.Serial == serial);
            // Approval-origin events are left out. Only E07 events whose source carries a non-null
            // `inventory_session_id` get session decisions. Decision history is looked up as SCAN
            // for scan events and as MANUAL for every other origin.
            var history = state.History.Where(e => e.Origin != "ASSET_APPROVAL").Select(e =>
            {
                var sessionId = e.Code == "E07" && e.Source != null &&
                    e.Source.TryGetValue("inventory_session_id", out var v) && v != null
                        ? v : null;
                return new
                {
                    EventId = e.Id, e.Code, At = e.At,
                    Decisions = GpsLocations.History(db,
                        e.Origin == "SCAN" ? "SCAN" : "MANUAL", e.Id),
                    InventorySession = sessionId != null
                        ? GpsLocations.History(db, "SESSION", sessionId)
                        : []
                };
            }).ToArray();
            // Shows the resolved location, the manual decisions and the per-event decision history
            // together as indented JSON.
            ShowText("Historie lokality – " + serial, JsonSerializer.Serialize(
                new
                {
                    Resolved = AssetLocations.Resolve(db, resolved, at),
                    ManualDecisions = AssetLocations.Decisions(db, gtin, serial),
                    History = history
                }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, "EVIDENCE – kontrola");
        }
    }

    private Control AssetLocationPage()
    {
        // Lists active assets only; archived assets appear in `ShowAssetArchive` instead.
        var grid = Grid(["GTIN", "SN", "Aktuální lokalita", "Pohyb"],
            [.. data.Assets.Select(a => new object[]
            { a.Gtin, a.Serial, a.CurrentAddress, DisplayMovement(a) })]);
        grid.MultiSelect = true;
        var bar = Bar();
        bar.Controls.Add(ButtonOf("ZMĚNIT LOKALITU", delegate { ChangeAssetLocation(grid); }));
        bar.Controls.Add(ButtonOf("HISTORIE LOKALITY", delegate { ShowAssetLocationHistory(grid); }));
        return Section(grid,
            Info("Umístění majetku je odvozeno z historie a rozhodnutí HI; nejde o nová GPS měření."), bar);
    }

    /// <summary>
    /// Any rule code not listed here, including null, falls back to the generic proposal label.
    /// </summary>
    private static string ConsolidationRule(string rule) => rule switch
    {
        "PARENT" => "Hlavní skupina",
        "SESSION" => "Inventurní relace",
        "KNOWN" => "Shodné ID lokality",
        "EXACT" => "Shodné GPS",
        "ADM" => "Blízké GPS a shodný ADM",
        "AMBIGUOUS" => "Předběžná skupina",
        "UNRESOLVED" => "Ruční kontrola",
        _ => "Samostatný návrh"
    };

    private void RefreshConsolidationGrid()
    {
        // While a sync runs, the label and tree keep their previous contents.
        if (syncing)
        {
            return;
        }

        // With no result, `parents` is empty: the label shows `consolidationStatus` and the tree
        // is cleared.
        var parents = consolidationResult is null ? [] : LocationApproval.Parents(consolidationResult);
        // Controls from a page that has already been disposed are skipped rather than written to.
        if (consolidationInfo is { IsDisposed: false })
        {
            consolidationInfo.Text = consolidationResult is null
                ? consolidationStatus
                : $"Lokality: {parents.Length} | GPS skupiny: {consolidationResult.Groups.Length} | " +
                  $"Návrhy: {consolidationResult.Targets} | Události: {consolidationResult.Events} | " +
                  $"Zařízení: {consolidationResult.UniqueAssets} | Relace: {consolidationResult.Sessions} | " +
                  $"Přiřazené cíle: {consolidationResult.Assigned} | " +
                  $"Sdílené skeny mimo návrhy: {consolidationResult.SharedOutside}";
        }

        if (consolidationTree is null || consolidationTree.IsDisposed)
        {
            return;
        }

        // `EndUpdate` sits in `finally` so the tree resumes redrawing even if building a node
        // throws.
        consolidationTree.BeginUpdate();
        try
        {
            consolidationTree.Nodes.Clear();
            foreach (var parent in parents)
            {
                // A parent is tinted DarkGoldenrod when any of its groups is uncertain. Its `Tag`
                // holds the parent so that `SelectedGroup` can resolve the click.
                var root = new TreeNode(
                    $"{parent.Label} | {parent.Events} událostí / {parent.Assets} zařízení | " +
                    $"{parent.Groups.Length} GPS skupin")
                {
                    Tag = parent,
                    ForeColor = parent.Groups.Any(g => g.Uncertain)
                        ? System.Drawing.Color.DarkGoldenrod
                        : System.Drawing.Color.Black
                };
                foreach (var group in parent.Groups)
                {
                    root.Nodes.Add(new TreeNode(
                        $"{ConsolidationRule(group.Rule)} | {group.Members.Length} událostí / " +
                        $"{group.Assets} zařízení | {group.Rows.Length} cílů | " +
                        $"{(group.Uncertain ? "Nejisté" : "Návrh")}")
                    {
                        Tag = group,
                        ForeColor = group.Uncertain
                            ? System.Drawing.Color.DarkGoldenrod
                            : System.Drawing.Color.Black
                    });
                }

                consolidationTree.Nodes.Add(root);
            }
        }
        finally
        {
            consolidationTree.EndUpdate();
        }
    }

    /// <summary>
    /// A group node is accepted only if that exact object belongs to the current result. This
    /// rejects nodes left over from an older result that replaced `consolidationResult` before the
    /// tree was refreshed. A parent node passes only if all its groups belong to the current
    /// result. It is then merged into one PARENT group with the parent's key and rows and all
    /// member events in group order. Any other selection throws.
    /// </summary>
    private ConsolidationGroup SelectedGroup(TreeView tree)
    {
        if (consolidationResult is null)
        {
            throw new InvalidOperationException("Obnov návrhy.");
        }

        if (tree.SelectedNode?.Tag is ConsolidationGroup group &&
            consolidationResult.Groups.Any(g => ReferenceEquals(g, group)))
        {
            return group;
        }

        if (tree.SelectedNode?.Tag is LocationParent parent &&
            parent.Groups.All(g => consolidationResult.Groups.Any(x => ReferenceEquals(x, g))))
        {
            return new ConsolidationGroup(parent.Key, "PARENT", parent.Rows,
                [.. parent.Groups.SelectMany(g => g.Members)]);
        }

        throw new InvalidOperationException("Vyber lokalitu nebo GPS podskupinu.");
    }
}
