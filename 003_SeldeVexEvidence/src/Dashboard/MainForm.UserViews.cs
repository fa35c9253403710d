/*
 * Nested helpers of the main form that run the user pages and dialogs: the history and audit
 * detail view, the user list with filtering and selection, the QR export, the profile editor, and
 * the address search dialog. In the user list, FillGrid rebuilds the rows from the cached profiles
 * and restores the previously selected user while the filtering flag mutes selection events; one
 * final UpdateSelection call then sets the buttons, the profile card and the visible history or
 * audit tab. User actions go through owner.Run and the owner's edit methods. The address dialog
 * counts input changes in a revision number, so Save stays disabled until the results on screen
 * belong to the latest input.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Ruian;
using SeldeVex.Evidence.Updates;
using SeldeVex.Evidence.Users;

namespace SeldeVex.Evidence.Dashboard;

internal sealed partial class MainForm : Form
{
    private sealed partial class UserHistoryView
    {
        internal void RowDoubleClicked(object? sender, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1, and only rows tagged with a UserHistoryRow
            // have a detail to show.
            if (e.RowIndex < 0 || grid.Rows[e.RowIndex].Tag is not UserHistoryRow row) return;
            // The detail form is disposed by the using declaration once the modal dialog returns,
            // and any failure building or showing it ends in a message box instead of an unhandled
            // exception.
            try { using var form = new Form { Text = "Detail historie | EVIDENCE", StartPosition = FormStartPosition.CenterParent, Size = new Size(780, 600), MinimumSize = new Size(330, 260), AutoScaleMode = AutoScaleMode.Dpi, Font = owner.Font };
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = UserHistory.Detail(row) };
                form.Controls.Add(text); UiDesign.ShowDialog(form, owner); }
            catch (Exception x) { MessageBox.Show(owner, "FAIL – detail: " + x.Message); }
        }
        /// <summary>
        /// Changing the selected ID reloads the data, while the other filter handlers only reapply
        /// the filter to what is already loaded.
        /// </summary>
        internal void IdChanged(object? sender, EventArgs e) { LoadSelected(); }
        internal void FromChanged(object? sender, EventArgs e) { ApplyFilter(); }
        internal void ToChanged(object? sender, EventArgs e) { ApplyFilter(); }
        internal void CodeChanged(object? sender, EventArgs e) { ApplyFilter(); }
        internal void OriginChanged(object? sender, EventArgs e) { ApplyFilter(); }
        internal void SearchChanged(object? sender, EventArgs e) { ApplyFilter(); }
        /// <summary>
        /// The full counts host appears only outside audit mode and only when the section is at
        /// least 680 by 370 pixels after DPI scaling, for example 1360 by 740 at 200 percent;
        /// otherwise the one-line countLine takes its place.
        /// </summary>
        internal void FitCounts() { var room = !audit && section.ClientSize.Width >= UiDesign.Px(680, section) && section.ClientSize.Height >= UiDesign.Px(370, section); host.Visible = room; countLine.Visible = !host.Visible; }

        internal void SectionResized(object? sender, EventArgs e) { FitCounts(); }
    }

    private sealed class UsersPageView
    {
        public DataGridView grid = null!;
        public UserProfileCard detail = null!;
        public MainForm owner = null!;
        public UiTabs tabs = null!;
        public TabPage historyTab = null!;
        /// <summary>
        /// Item2 of each tuple is the loader for that tab, called with the selected user's ID or
        /// with null when no single user is selected.
        /// </summary>
        public (Control, Action<string?>) history = default; public TabPage auditTab = null!; public (Control, Action<string?>) audit = default;
        public TabPage profileTab = null!; public bool filtering; public Button edit = null!; public Button toggle = null!; public Button qr = null!; public Button reset = null!; public UserProfile[] profiles = [];
        public TextBox search = null!; public ComboBox activity = null!; public Panel section = null!; public UiSummary counts = null!; public Label compact = null!;

        /// <summary>
        /// A profile is returned only when exactly one row is selected and it carries a UserProfile
        /// tag, so a multi-row selection counts as no selection.
        /// </summary>
        internal UserProfile? SelectedProfile() => grid.SelectedRows.Count == 1 && grid.SelectedRows[0].Tag is UserProfile p ? p : null;

        internal void ShowSelected()
        {
            var selected = SelectedProfile();
            if (selected is null) { detail.ShowProfile(null, null, false); return; }
            // Photo editing is offered only while no sync, update installation or pending close is
            // under way; if reading the photo fails, the profile still appears read-only with the
            // error text.
            try { detail.ShowProfile(selected, UserRegistry.ReadPhoto(owner.work.PathDb, selected), !owner.syncing && !owner.installingUpdate && !owner.closeAfterSync); }
            catch (Exception x) { detail.ShowProfile(selected, null, false, "Fotografii nelze ověřit: " + x.Message); }
            // Permissions are read in their own try block, so a failure in one read does not hide
            // what the other read returned.
            try { detail.ShowPermissions(UserRegistry.ReadPermissions(owner.work.PathDb, selected.Id), !owner.syncing && !owner.installingUpdate && !owner.closeAfterSync); }
            catch (Exception x) { detail.ShowPermissions(null, false, "Oprávnění nelze ověřit: " + x.Message); }
        }
        /// <summary>
        /// The photo and permission actions do nothing when no single user is selected.
        /// </summary>
        internal void OnSetPhoto() { if (SelectedProfile() is { } p) owner.Run(() => owner.EditPhoto(p, false), true); }
        internal void OnEditPermissions() { if (SelectedProfile() is { } p) owner.Run(() => owner.EditPermissions(p), true); }
        internal void OnRemovePhoto() { if (SelectedProfile() is { } p) owner.Run(() => owner.EditPhoto(p, true), true); }
        internal void NewUser() => owner.Run(CreateUser, true);
        internal void CreateUser() => owner.EditUser(null);
        internal void EditSelected() => owner.Run(EditSelectedUser, true);
        /// <summary>
        /// Unlike the photo actions, edit and toggle throw when nothing is selected instead of
        /// returning quietly.
        /// </summary>
        internal void EditSelectedUser() => owner.EditUser(SelectedProfile() ?? throw new InvalidOperationException("Vyber uživatele."));
        internal void ToggleSelected() => owner.Run(ToggleSelectedUser, true);
        internal void ToggleSelectedUser() => owner.ToggleUser(SelectedProfile() ?? throw new InvalidOperationException("Vyber uživatele."));
        internal async void IssueQr()
        {
            if (SelectedProfile() is { } selected)
                await owner.ShowUserQrAsync(selected.Id);
        }
        internal async void ResetActivation()
        {
            if (SelectedProfile() is { } selected)
                await owner.ResetUserAsync(selected.Id);
        }
        /// <summary>
        /// Only the loader of the visible tab runs; the profile tab is filled by ShowSelected
        /// instead.
        /// </summary>
        internal void RefreshHistoryTab()
        {
            if (tabs.SelectedTab == historyTab) history.Item2(SelectedProfile()?.Id);
            else if (tabs.SelectedTab == auditTab) audit.Item2(SelectedProfile()?.Id);
        }

        /// <summary>
        /// userDetailOpen records whether the profile tab is the visible one.
        /// </summary>
        internal void TabChanged(object? sender, EventArgs e) { owner.userDetailOpen = tabs.SelectedTab == profileTab; RefreshHistoryTab(); }

        internal void UpdateSelection()
        {
            // Returns during a grid refill or while the page is being disposed, so selection
            // events raised then cannot overwrite userSelected or touch disposed controls.
            if (filtering || owner.disposingPage || grid.IsDisposed || grid.Disposing) return;
            var selected = SelectedProfile();
            owner.userSelected = selected?.Id;
            // Edit and toggle are blocked only by a running sync, while QR and activation reset
            // also wait for an update installation or a pending close to finish.
            edit.Enabled = toggle.Enabled = !owner.syncing && selected is not null;
            qr.Enabled = reset.Enabled = !owner.syncing && !owner.installingUpdate && !owner.closeAfterSync && selected is not null;
            ShowSelected();
            RefreshHistoryTab();
        }
        internal void FillGrid()
        {
            // While this flag is set, UpdateSelection returns at once, so the selection events raised by
            // clearing and refilling the grid cannot overwrite userSelected.
            filtering = true;
            try
            {
                // The selected ID is saved before the rows are cleared so the same user can be
                // found again among the new rows.
                var previous = owner.userSelected;
                grid.Rows.Clear();
                foreach (var p in UserRegistry.FilterProfiles(profiles, search.Text, activity.SelectedIndex))
                {
                    var f = p.Fields;
                    var row = grid.Rows.Add(p.Id, f.FirstName, f.LastName, f.Active ? "Aktivní" : "Neaktivní", owner.MobileRegistrationLabel(p.Id), f.Email ?? "", f.Phone ?? "");
                    grid.Rows[row].Tag = p;
                    grid.Rows[row].Height = UiDesign.Px(34, grid);
                }
                // Clearing the current cell and the selection stops the grid from keeping its
                // first row selected; only the previous user is reselected, and only if the filter
                // still lists them, otherwise UpdateSelection sets userSelected to null.
                grid.CurrentCell = null;
                grid.ClearSelection();
                var match = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is UserProfile p && p.Id == previous);
                if (match is not null) { grid.CurrentCell = match.Cells[0]; match.Selected = true; }
            }
            finally { filtering = false; }
            UpdateSelection();      // one selection event can prove the final state as well
        }
        internal void SelectionChanged(object? sender, EventArgs e) { UpdateSelection(); }
        /// <summary>
        /// A double-click on a data row with a single selected user switches to the profile tab.
        /// </summary>
        internal void RowDoubleClicked(object? sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && SelectedProfile() is not null) tabs.SelectedTab = profileTab; }
        /// <summary>
        /// The query and the activity index are stored on the owner, so the filter state outlives
        /// this view.
        /// </summary>
        internal void SearchChanged(object? sender, EventArgs e) { owner.userQuery = search.Text; FillGrid(); }
        internal void ActivityChanged(object? sender, EventArgs e) { owner.userActivity = activity.SelectedIndex; FillGrid(); }

        /// <summary>
        /// The summary block needs at least 490 by 460 scaled pixels; below that the compact label
        /// is shown instead.
        /// </summary>
        internal void FitCounts() { var room = section.ClientSize.Width >= UiDesign.Px(490, section) && section.ClientSize.Height >= UiDesign.Px(460, section); counts.Visible = room; compact.Visible = !room; }
        internal void SectionResized(object? sender, EventArgs e) { FitCounts(); }
        internal void SectionDpiChanged(object? sender, EventArgs e) { FitCounts(); }
    }

    private sealed class UserQrDialog
    {
        public Form dialog = null!; public Label info = null!; public Label warning = null!; public UserProfile profile = null!; public byte[] bytes = null!;

        /// <summary>
        /// The label width is the client width minus 16 with a floor of 100, so a 300-pixel client
        /// gives 284 and an 80-pixel client still gives 100; a height of 0 leaves the height
        /// unlimited so the text wraps.
        /// </summary>
        internal void FitLabels() { var w = Math.Max(100, dialog.ClientSize.Width - 16); warning.MaximumSize = info.MaximumSize = new Size(w, 0); }

        internal void DialogResized(object? sender, EventArgs e) { FitLabels(); }
        internal void SavePng()
        {
            try
            {
                using var save = new SaveFileDialog
                {
                    Title = "Uložit QR pracovníka", Filter = "PNG (*.png)|*.png", DefaultExt = "png",
                    AddExtension = true, OverwritePrompt = true, RestoreDirectory = true,
                    FileName = "EVIDENCE-USER-" + profile.Id + ".png"
                };
                // Cancelling the save dialog returns without writing anything.
                if (save.ShowDialog(dialog) != DialogResult.OK) return;
                // An existing file is replaced only after the overwrite prompt has been accepted,
                // and a write error is reported as a warning.
                File.WriteAllBytes(save.FileName, bytes);
            }
            catch (Exception x) { MessageBox.Show(dialog, x.Message, "QR – soubor nebyl potvrzen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        internal void CloseDialog() { dialog.Close(); }
    }

    private sealed class UserEditor
    {
        public FlowLayoutPanel panel = null!; public TextBox first = null!; public TextBox last = null!; public TextBox mail = null!; public TextBox phone = null!; public TextBox note = null!;
        public CheckBox active = null!; public MainForm owner = null!; public string path = null!; public UserProfile? original; public Form dialog = null!;

        /// <summary>
        /// A caption label is added before each box, and a null value becomes empty text; FitFields
        /// later replaces the fixed width.
        /// </summary>
        internal TextBox AddField(string caption, string value, bool multiline = false)
        {
            panel.Controls.Add(MainForm.Info(caption));
            var box = new TextBox { Width = 480, Text = value ?? "", Multiline = multiline, Height = multiline ? 85 : 27, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
            panel.Controls.Add(box);
            return box;
        }
        internal void Save()
        {
            try
            {
                // Validation comes first, so invalid input fails before any write check or prompt.
                var fields = UserRegistry.ValidateFields(new UserFields(first.Text, last.Text, mail.Text, phone.Text, note.Text, active.Checked));
                // The write check also runs again after the confirmation and email prompts, so the
                // state is rechecked just before the profile is written.
                owner.CheckUserWrite(path);
                // The confirmation appears only when an existing active profile is being
                // deactivated, and No is the default button.
                if (original is not null && original.Fields.Active && !fields.Active && MessageBox.Show(dialog, "Deaktivovat pracovníka? Historie zůstane zachována.", "EVIDENCE – potvrzení", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                var resolvedEmail = owner.ApproveEmail(path, fields, original?.Id, dialog);
                // A null email ends the save quietly and leaves the editor open.
                if (resolvedEmail is null) return;
                owner.CheckUserWrite(path);
                // For a new profile, the query and activity filters are reset so the newly
                // selected user is not filtered out of the list.
                if (original is null) { owner.userSelected = UserRegistry.CreateProfile(path, owner.work.Backups, fields, resolvedEmail); owner.userQuery = ""; owner.userActivity = 0; }
                else { UserRegistry.UpdateProfile(path, owner.work.Backups, original, fields, resolvedEmail); owner.userSelected = original.Id; }
                // The dialog closes and a sync is queued only after the write succeeds; any
                // exception keeps the editor open and shows a warning.
                dialog.DialogResult = DialogResult.OK; dialog.Close(); owner.QueueUserSync();
            }
            catch (Exception x) { MessageBox.Show(dialog, x.Message, "EVIDENCE – profil neuložen", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        internal void Cancel() { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }
        /// <summary>
        /// The field width is the client width minus padding, the scroll bar width and 10, with a
        /// floor of 130; a 520-pixel client with 20 padding and a 17-pixel scroll bar gives 473.
        /// </summary>
        internal void FitFields() { var w = Math.Max(130, panel.ClientSize.Width - panel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10); foreach (var box in panel.Controls.OfType<TextBox>()) box.Width = w; foreach (var warning in panel.Controls.OfType<Label>()) warning.MaximumSize = new Size(w, 0); }

        internal void PanelResized(object? sender, EventArgs e) { FitFields(); }
    }

    private sealed partial class AddressDialog
    {
        public RuianAddressSearch.VerifiedSession session = null!; public bool updateAsset; public AssetLocationTarget[] assets = Array.Empty<AssetLocationTarget>();
        /// <summary>
        /// revision counts input changes, and shownRevision is the revision whose results the grid
        /// is showing.
        /// </summary>
        public DataGridView grid = null!; public Button save = null!; public bool searching; public int shownRevision; public int revision;
        public ComboBox op = null!; public TextBox reason = null!; public Location[] known = Array.Empty<Location>(); public TextBox name = null!; public TextBox tolerance = null!;
        public TextBox adm = null!; public TextBox city = null!; public System.Windows.Forms.Timer timer = null!; public Label info = null!; public bool closed; public TextBox street = null!; public TextBox house = null!;
        public Form form = null!; public ComboBox savedCombo = null!; public Location[] saved = Array.Empty<Location>();
        public int count; public int shared;
        public ApprovalChoice? selectedAddress; public string selectedName = null!; public double selectedTolerance; public string selectedOp = null!;
        public Operator[] operators = Array.Empty<Operator>(); public string selectedReason = null!; public long now;

        internal ApprovalChoice? SelectedChoice() => grid.SelectedRows.Count == 1 ? grid.SelectedRows[0].Tag as ApprovalChoice : null;

        /// <summary>
        /// Save needs a finished search, results from the current revision, one selected choice, an
        /// operator and a non-blank reason.
        /// </summary>
        internal void UpdateSaveButton() { save.Enabled = !searching && shownRevision == revision && SelectedChoice() is not null && op.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(reason.Text); }
        internal void UpdateSelection()
        {
            // A choice whose key matches the ID of a known location reuses that location, so its
            // name and tolerance are shown but locked.
            var selected = SelectedChoice(); var existing = selected is null ? null : known.SingleOrDefault(l => l.Id == selected.Key);
            name.Enabled = tolerance.Enabled = selected is not null && existing is null;
            name.Text = existing?.Name ?? selected?.Address ?? "";
            // A new address starts with a tolerance of 50, and an existing one shows its saved
            // tolerance in the current culture.
            tolerance.Text = existing?.ToleranceM.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "50";
            UpdateSaveButton();
        }

        internal void OnSelectionChanged(object? sender, EventArgs e) { UpdateSelection(); }
        internal void OnOperatorChanged(object? sender, EventArgs e) { UpdateSaveButton(); }
        internal void OnReasonChanged(object? sender, EventArgs e) { UpdateSaveButton(); }

        /// <summary>
        /// A search needs a non-blank ADM or at least two city characters after trimming, so "  P "
        /// is not enough.
        /// </summary>
        internal bool CanSearch() => adm.Text.Trim().Length > 0 || city.Text.Trim().Length >= 2;
        internal void InputChanged()
        {
            // Setting shownRevision to -1 makes the shown results stale, which keeps Save
            // disabled, and restarting the timer on every change means it fires only after the
            // input has stayed unchanged for its interval.
            revision++; shownRevision = -1; timer.Stop(); grid.Rows.Clear(); UpdateSelection();
            if (CanSearch()) { info.Text = "Čekám na dokončení zadání…"; timer.Start(); }
            else info.Text = "Zadej nejméně dva znaky obce nebo ADM.";
        }

        internal void OnInputChanged(object? sender, EventArgs e) { InputChanged(); }
    }
}
