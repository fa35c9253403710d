/*
 * Covers user profiles, permissions, photos, history and QR output through UserRegistry,
 * UserPhotos, UserHistory and UserQr. Each change is written to the workspace database with
 * backups.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Users;
using Xunit;

namespace Parts.Tests.Data;

public class UsersTests
{
    [Fact]
    public void ProfilesAreCreatedUpdatedDeactivatedAndAudited()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        // Ids are given in order as three-digit text, starting at 001.
        var id = UserRegistry.CreateProfile(w.PathDb, w.Backups, new(" Jana ", "Dvořáková", "jana@example.cz", "", null, true), []);
        Assert.Equal("001", id);
        var second = UserRegistry.CreateProfile(w.PathDb, w.Backups, new("Eva", "Malá", null, null, null, true), []);
        Assert.Equal("002", second);
        var jana = UserRegistry.ReadProfiles(w.PathDb).Single(p => p.Id == id);
        // On read-back, the first name is trimmed and the empty phone becomes null.
        Assert.Equal(new UserFields("Jana", "Dvořáková", "jana@example.cz", null, null, true), jana.Fields);
        // A second holder of the address must be confirmed by the current list of ids.
        Assert.Throws<System.InvalidOperationException>(() => UserRegistry.UpdateProfile(w.PathDb, w.Backups, UserRegistry.ReadProfiles(w.PathDb)[1], new("Eva", "Malá", "JANA@example.cz", null, null, true), []));
        // Deactivating and setting a phone in one update raises the revision to 2.
        UserRegistry.UpdateProfile(w.PathDb, w.Backups, jana, jana.Fields with { Active = false, Phone = "+420 777 000 111" }, []);
        var after = UserRegistry.ReadProfiles(w.PathDb).Single(p => p.Id == id);
        Assert.Equal((2L, false), (after.Revision, after.Fields.Active));
        // A stale copy is refused.
        Assert.Throws<System.InvalidOperationException>(() => UserRegistry.UpdateProfile(w.PathDb, w.Backups, jana, jana.Fields, []));
        // Permissions start empty, at mask 0.
        var p = UserRegistry.ReadPermissions(w.PathDb, id);
        Assert.Equal(0L, p.Mask);
        UserRegistry.SetPermissions(w.PathDb, w.Backups, p, PermissionBits.Bit(0) | PermissionBits.Bit(8));
        // Two of nine bits are set, summarised as "2/9", and the permission revision goes to 2.
        Assert.Equal(("2/9", 2L), (PermissionBits.Summary(UserRegistry.ReadPermissions(w.PathDb, id).Mask), UserRegistry.ReadPermissions(w.PathDb, id).Revision));
        // p is now stale, so a further change through it is refused.
        Assert.Throws<System.InvalidOperationException>(() => UserRegistry.SetPermissions(w.PathDb, w.Backups, p, 1));
        // The history holds exactly these three origins; the update above is recorded as
        // DEACTIVATE.
        Assert.Equal(["CREATE", "DEACTIVATE", "PERMISSIONS"], UserHistory.Read(w.PathDb, id, true).Select(r => r.Origin).OrderBy(x => x));
    }

    [Fact]
    public void PhotoIsCroppedToASquareJpegAndHistoryExportsAsCsv()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var id = UserRegistry.CreateProfile(w.PathDb, w.Backups, new("Jana", "Nová", null, "123", null, true), []);
        var png = Path.Combine(w.Folder, "photo.png");
        // A red 400×300 PNG, deliberately not square, so the crop is visible.
        using (var b = new Bitmap(400, 300)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(png, ImageFormat.Png); }
        var jpeg = UserPhotos.Load(png);
        // Load returns JPEG bytes that decode to 256×256.
        using (var decoded = UserPhotos.Decode(jpeg)) Assert.Equal(new Size(256, 256), decoded.Size);
        File.WriteAllBytes(Path.Combine(w.Folder, "photo.jpg"), jpeg);
        // The saved JPEG loads again at the same size.
        Assert.Equal((256, 256, false, 1), UserPhotos.Inspect(UserPhotos.Load(Path.Combine(w.Folder, "photo.jpg"))));
        var profile = UserRegistry.ReadProfiles(w.PathDb).Single();
        // SetPhoto takes a capacity check bound to the workspace.
        UserRegistry.SetPhoto(w.PathDb, w.Backups, profile, jpeg, db => WorkspaceBackup.CheckPhotoCapacity(w, db));
        profile = UserRegistry.ReadProfiles(w.PathDb).Single();
        // The stored photo comes back byte for byte.
        Assert.Equal(jpeg, UserRegistry.ReadPhoto(w.PathDb, profile));
        // Flipping one bit near the end of the PNG makes Normalize throw.
        var broken = File.ReadAllBytes(png); broken[^5] ^= 1;
        Assert.Throws<InvalidDataException>(() => UserPhotos.Normalize(broken));
        var rows = UserHistory.Read(w.PathDb, id, true);
        // History lists the newer PHOTO_SET row before CREATE.
        Assert.Equal(["PHOTO_SET", "CREATE"], rows.Select(r => r.Origin));
        // The search matches regardless of case.
        Assert.Single(UserHistory.Filter(rows, new(Search: "photo_set")));
        // With only two rows, page 1 is empty.
        Assert.Empty(UserHistory.Page(rows, 1));
        var csv = Path.Combine(w.Folder, "history.csv");
        UserHistory.Export(csv, rows, true, false);
        var text = File.ReadAllText(csv);
        // The file starts with the BOM and quoted headers separated by ";".
        Assert.StartsWith("\uFEFF\"Čas UTC\";\"NUMER ID\"", text);
        // Each row line ends with its quoted Id and CRLF.
        Assert.All(rows, r => Assert.Contains("\"" + r.Id + "\"\r\n", text));
        // Column 9 names the profile as the operator, so the scan shows up in the user's activity.
        var scan = Device.Gps(Device.Scan(Device.Gtin(11), "U1", Device.T0), 50.08, 14.42); scan[9] = id;
        w.Import(Device.Zip(w.Folder, [scan]));
        var activity = UserHistory.Read(w.PathDb, id, false);
        Assert.Equal(("Evidenční událost", "E01 – PŘÍJEM NA SKLAD", (1, 1, 0, 0)), (activity.Single().Category, activity.Single().Label, UserHistory.Counts(activity)));
        UserHistory.Export(Path.Combine(w.Folder, "activity.csv"), activity, false, false);
        // The fix columns are exported as quoted text, with accuracy written as "5.0".
        Assert.Contains(";\"ACQUIRED\";\"50.08\";\"14.42\";\"5.0\";", File.ReadAllText(Path.Combine(w.Folder, "activity.csv")));
        // Formula-like text is neutralised for spreadsheets; numeric cells keep their sign.
        Assert.Equal(("\"'=1+1\"", "\"-12.5\""), (UserHistory.CsvField("=1+1"), UserHistory.CsvField("-12.5", true)));
        // Exporting activity rows in the history format is refused.
        Assert.Throws<System.InvalidOperationException>(() => UserHistory.Export(Path.Combine(w.Folder, "mixed.csv"), activity, true, false));
        var qr = UserQr.Png(UserQr.Payload(profile, UserRegistry.ReadPermissions(w.PathDb, id)));
        using var image = Image.FromStream(new MemoryStream(qr));
        // The QR output decodes as a PNG image.
        Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
    }
}
