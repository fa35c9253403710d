/*
 * Holds the parts of the dashboard that show and edit one user. LatestUiProgress keeps only the
 * newest progress value for the UI to read. UserPermissionsEditor is a dialog whose nine check
 * boxes build a nullable permission mask, which it passes to a save callback; it stays open if
 * that callback throws. UserProfileCard shows a profile with its photo and permissions. It raises
 * events from its buttons instead of acting itself and lays out its two columns by hand on every
 * resize.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SeldeVex.Evidence.Users;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Report replaces any earlier item under a lock instead of queuing it. TryRead gives the newest
/// item and returns true once any report has arrived; present is never cleared, so later reads
/// return that item again until a new one replaces it.
/// </summary>
internal sealed class LatestUiProgress<T> : IProgress<T>
{
    private readonly object gate = new();
    private T value;
    private bool present;
    public void Report(T item) { lock (gate) { value = item; present = true; } }
    internal bool TryRead(out T item) { lock (gate) { item = value; return present; } }
}

internal sealed class UserPermissionsEditor : Form
{
    /// <summary>
    /// null means permissions were never configured, which differs from 0, where every permission
    /// is removed. Value starts as the original mask and is what the save callback receives.
    /// </summary>
    internal long? Value { get; private set; }
    private readonly CheckBox[] checks = new CheckBox[9];
    private readonly Label count = UiDesign.Info("");
    private readonly FlowLayoutPanel content;
    private readonly FlowLayoutPanel bulk;
    /// <summary>
    /// Set while SetMask writes the check boxes, so their handlers neither rebuild Value from a
    /// half-updated set of boxes nor turn a null mask into 0.
    /// </summary>
    private bool loading;
    internal UserPermissionsEditor(UserProfile profile, UserPermissionState original, Action<long?> save)
    {
        Text = "OPRÁVNĚNÍ | EVIDENCE"; StartPosition = FormStartPosition.CenterParent; Size = new Size(500, 570);
        MinimumSize = new Size(370, 320); AutoScaleMode = AutoScaleMode.Dpi; MinimizeBox = false; MaximizeBox = false;
        Value = original.Mask;
        content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        content.Controls.Add(UiDesign.Info($"NUMER ID: {profile.Id} | {profile.Fields.FirstName} {profile.Fields.LastName}"));
        content.Controls.Add(UiDesign.Info("Nastavení WIN MASTER. Změny se publikují při SYNC; telefon je převezme při příští úspěšné synchronizaci (Android 0.17.0+)."));
        content.Controls.Add(count);
        // PermissionBits.All has the nine lowest bits set, one for each check box.
        var allow = UiDesign.Button("Povolit vše", () => SetMask(PermissionBits.All));
        var none = UiDesign.Button("Odebrat vše", () => SetMask(0));
        bulk = new FlowLayoutPanel { AutoSize = true, WrapContents = true, AutoSizeMode = AutoSizeMode.GrowOnly }; bulk.Controls.AddRange([allow, none]);
        content.Controls.Add(bulk);
        for (var i = 0; i < checks.Length; i++)
        {
            var check = new CheckBox { AutoSize = true, Text = PermissionBits.Code(i) + "  " + PermissionBits.Label(i),
                Margin = new Padding(2, 4, 2, 4) };
            checks[i] = check;
            check.CheckedChanged += (_, _) =>
            {
                if (loading) return;
                // Each click rebuilds the whole mask from all nine boxes: checking boxes 0 and 2
                // gives Bit(0) | Bit(2). After the first click Value is no longer null.
                long mask = 0; for (var item = 0; item < checks.Length; item++) if (checks[item].Checked) mask |= PermissionBits.Bit(item);
                Value = mask; UpdateCount();
            };
            content.Controls.Add(check);
        }
        var bar = UiDesign.Bar(); bar.Dock = DockStyle.Bottom;
        var apply = UiDesign.Button("ULOŽIT", () => {
            // Close runs only if save returns. If save throws, its message is shown and the dialog
            // stays open with the choices kept.
            try { save(Value); DialogResult = DialogResult.OK; Close(); }
            catch (Exception f) { MessageBox.Show(this, f.Message, "EVIDENCE – oprávnění neuložena", MessageBoxButtons.OK, MessageBoxIcon.Warning); } });
        var cancel = UiDesign.Button("ZRUŠIT", () => { DialogResult = DialogResult.Cancel; Close(); });
        bar.Controls.AddRange([apply, cancel]); Controls.Add(content); Controls.Add(bar); AcceptButton = apply; CancelButton = cancel;
        // Fit runs once now and again on each resize of the content panel. SetMask(Value) then
        // ticks the boxes to match the original mask.
        content.ClientSizeChanged += Fit; Fit(); SetMask(Value);
    }
    /// <summary>
    /// The hint after the summary appears only while Value is null.
    /// </summary>
    private void UpdateCount()
    { count.Text = "Oprávnění: " + PermissionBits.Summary(Value) + (Value is null ? " (dosud nekonfigurováno; výběr nebo Odebrat vše nastaví hodnotu)" : ""); }
    private void SetMask(long? mask)
    {
        loading = true;
        // A null mask unchecks every box but leaves Value null.
        try { Value = mask; for (var i = 0; i < checks.Length; i++) checks[i].Checked = mask is not null && PermissionBits.Allowed(mask.Value, i); }
        finally { loading = false; }
        UpdateCount();
    }
    private void Fit(object? _ = null, EventArgs? __ = null)
    {
        // Labels and the button row wrap at the content width, minus padding, a vertical scroll
        // bar and 10 more pixels, and never below 120.
        var width = Math.Max(120, content.ClientSize.Width - content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 10);
        foreach (var label in content.Controls.OfType<Label>()) label.MaximumSize = new Size(width, 0);
        bulk.MaximumSize = new Size(width, 0);
    }
}

/// <summary>
/// Its three buttons raise SetRequested, RemoveRequested and PermissionsRequested and leave the
/// work to the owner, which sends results back through ShowProfile and ShowPermissions.
/// </summary>
internal sealed class UserProfileCard : Panel
{
    internal event Action? SetRequested;
    internal event Action? RemoveRequested;
    internal event Action? PermissionsRequested;
    private readonly PictureBox picture;
    private readonly Label title = new() { AutoSize = true, ForeColor = UiDesign.Navy, Font = new Font(UiDesign.FontName, 19, FontStyle.Bold) };
    private readonly Label identity = UiDesign.Info("");
    private readonly Label state = UiDesign.Info("");
    private readonly Label email = UiDesign.Info("");
    private readonly Label phone = UiDesign.Info("");
    private readonly Label note = UiDesign.Info("");
    private readonly Label revision = UiDesign.Info("");
    private readonly Label photoStatus = UiDesign.Info("");
    private readonly Label permissions = UiDesign.Info("");
    private readonly Button editPermissions;
    private readonly Button set;
    private readonly Button remove;
    private readonly Panel portrait;
    private readonly FlowLayoutPanel fields;
    private readonly TableLayoutPanel card;
    /// <summary>
    /// fitting keeps Fit from re-entering itself when its own size changes raise ClientSizeChanged.
    /// hasPhoto records whether ShowProfile last got photo bytes, which sets the portrait height.
    /// </summary>
    private bool fitting;
    private bool hasPhoto;
    internal UserProfileCard()
    {
        picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = UiDesign.Pale, AccessibleName = "Profilová fotografie" };
        portrait = new Panel { BackColor = Color.White };
        fields = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.White };
        card = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = false, BackColor = Color.White, Padding = new Padding(12) };
        Dock = DockStyle.Fill; AutoScroll = true; BackColor = UiDesign.Pale; Padding = new Padding(8);
        set = UiDesign.Button("VLOŽIT FOTO", () => SetRequested?.Invoke());
        remove = UiDesign.Button("ODSTRANIT FOTO", () => RemoveRequested?.Invoke());
        editPermissions = UiDesign.Button("UPRAVIT OPRÁVNĚNÍ", () => PermissionsRequested?.Invoke());
        portrait.Controls.Add(picture); portrait.Controls.Add(set); portrait.Controls.Add(remove);
        fields.Controls.AddRange([title, identity, state, Caption("E-mail"), email, Caption("Telefon"), phone,
            Caption("Poznámka ADMINA"), note, revision, photoStatus, Caption("OPRÁVNĚNÍ"), permissions, editPermissions]);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        portrait.Dock = DockStyle.Top; fields.Dock = DockStyle.Top;
        card.Controls.Add(portrait, 0, 0); card.Controls.Add(fields, 1, 0); Controls.Add(card);
        // Layout is redone on resize and after the parent's DPI changes. ShowProfile(null, null,
        // false) puts the card in its empty "choose a user" state.
        ClientSizeChanged += (_, _) => Fit();this.DpiChangedAfterParent += (_, _) => Fit();
        ShowProfile(null, null, false);
    }
    private static Label Caption(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = UiDesign.Navy, Font = new Font("Segoe UI Semibold", 10), Margin = new Padding(0, 5, 0, 1) };
    }
    private int Px(int value) => UiDesign.Px(value, this);
    private void Fit()
    {
        if (fitting || IsDisposed) return; fitting = true;
        try
        {
            // The card is at least Px(260) wide. Below Px(410) the left column narrows from
            // Px(190) to Px(142), and the square photo is at most Px(160) and always Px(12)
            // narrower than that column.
            int photo = Px(260), width = Math.Max(photo, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
            card.Width = width; card.Location = new Point(Padding.Left, Padding.Top);
            var left = Px(width < Px(410) ? 142 : 190); card.ColumnStyles[0].Width = left;
            var side = Math.Min(Px(160), left - Px(12));
            picture.SetBounds(0, 0, side, side);
            set.MaximumSize = new Size(left - Px(8), 0); remove.MaximumSize = new Size(left - Px(8), 0);
            set.Location = new Point(0, side + Px(8)); remove.Location = new Point(0, set.Bottom + Px(4));
            // The portrait ends below the remove button only when that button is shown (a photo exists).
            portrait.Height = (hasPhoto ? remove.Bottom : set.Bottom) + Px(8);
            var textWidth = Math.Max(Px(100), width - left - card.Padding.Horizontal - Px(12));
            foreach (var label in fields.Controls.OfType<Label>()) label.MaximumSize = new Size(textWidth, 0);
            editPermissions.MaximumSize = new Size(textWidth, 0);
            // The card takes the taller column plus padding. AutoScrollMinSize lets the panel
            // scroll when the card is taller than the view.
            card.Height = Math.Max(portrait.Height, fields.PreferredSize.Height) + card.Padding.Vertical + Px(16);
            card.PerformLayout();
            AutoScrollMinSize = new Size(0, card.Height + Padding.Vertical);
        }
        finally { fitting = false; }
    }
    private static Bitmap Placeholder()
    {
        // Draws a 256 × 256 head-and-shoulders placeholder; the lower ellipse runs past the bottom
        // edge and is clipped there.
        var image = new Bitmap(256, 256); using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(UiDesign.Line); using var mark = new SolidBrush(Color.FromArgb(120, 151, 164));
        graphics.FillEllipse(mark, 85, 36, 86, 86); graphics.FillEllipse(mark, 38, 132, 180, 185);
        return image;
    }
    internal void ShowProfile(UserProfile? profile, byte[]? bytes, bool writable, string? error = null)
    {
        // The new image is set before the old one is disposed, so the picture box never holds a
        // disposed bitmap. Null bytes show the placeholder.
        var image = bytes is null ? Placeholder() : UserPhotos.Decode(bytes); var old = picture.Image; picture.Image = image; old?.Dispose();
        var fields = profile?.Fields;
        title.Text = fields is null ? "Vyber uživatele" : fields.FirstName + " " + fields.LastName;
        identity.Text = profile is null ? "" : "NUMER ID: " + profile.Id;
        state.Text = fields is null ? "" : fields.Active ? "Aktivní uživatel" : "Neaktivní uživatel";
        state.ForeColor = fields?.Active == true ? UiDesign.Green : UiDesign.Muted;
        email.Text = fields?.Email ?? "Nevyplněno"; phone.Text = fields?.Phone ?? "Nevyplněno"; note.Text = fields?.Note ?? "Nevyplněno";
        revision.Text = profile is null ? "" : "Revize profilu: " + profile.Revision;
        // An error message replaces the photo status and turns it red.
        photoStatus.Text = error ?? (bytes is null ? "Fotografie: nevyplněna" : "Fotografie: JPEG 256 × 256");
        photoStatus.ForeColor = error is null ? UiDesign.Muted : UiDesign.Red;
        set.Text = bytes is null ? "VLOŽIT FOTO" : "ZMĚNIT FOTO";
        // Photo buttons work only for a writable, loaded profile with no error. Remove also needs
        // a photo and is hidden without one.
        set.Enabled = writable && profile is not null && error is null; remove.Enabled = set.Enabled && bytes is not null; remove.Visible = bytes is not null; hasPhoto = bytes is not null;
        // Resets the permission section to "—" with editing off, so callers must call
        // ShowPermissions after ShowProfile, not before.
        ShowPermissions(null, false);
        Fit();
    }
    internal void ShowPermissions(UserPermissionState? state, bool writable, string? error = null)
    {
        // With a mask, nine lines follow the summary and revision, each marked ✓ or – by
        // PermissionBits.Allowed; a null mask shows only the first line.
        permissions.Text = error ?? (state is null ? "—" :
            PermissionBits.Summary(state.Mask) + " | Revize: " + state.Revision + (state.Mask is { } selected ?
                "\n" + string.Join("\n", Enumerable.Range(0, 9).Select(i => (PermissionBits.Allowed(selected, i) ? "✓ " : "– ") + PermissionBits.Code(i) + " " + PermissionBits.Label(i))) : ""));
        permissions.ForeColor = error is null ? UiDesign.Muted : UiDesign.Red;
        // Editing permissions needs a loaded state, write access and no error.
        editPermissions.Enabled = state is not null && writable && error is null;
        Fit();
    }
    protected override void Dispose(bool disposing)
    {
        // Only the image is released here; the child controls are disposed by base.Dispose.
        if (disposing) { var old = picture.Image; picture.Image = null; old?.Dispose(); }
        base.Dispose(disposing);
    }
}
