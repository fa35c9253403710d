/*
 * Publishes, prunes, inspects and restores workspace backups, and sets the secondary backup
 * folder. Restores go into a new folder and leave the source workspace as it was.
 */
using System;
using System.IO;
using System.Linq;
using SeldeVex.Evidence.Dashboard;
using Xunit;
using static Parts.Tests.Data.Device;

namespace Parts.Tests.Data;

public class BackupTests
{
    [Fact]
    public void BackupsArePublishedPrunedToThreeInspectedAndRestoredIntoANewWorkspace()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        w.Import(Zip(w.Folder, [Scan(Gtin(8), "G1", T0)]));
        w.Approve([(Gtin(8), "G1")], T0 + 1);
        var first = WorkspaceBackup.Publish(w, "MANUAL", Workspace.Now(), null, false);
        // One approved scan gives registry revision 1, one registry row and one event.
        Assert.Equal((1L, 1, 1), (first.Manifest.registry_revision, first.Manifest.registry_rows, first.Manifest.events));
        for (var i = 0; i < 3; i++) WorkspaceBackup.Publish(w, "MANUAL", Workspace.Now(), null, false);
        var exit = WorkspaceBackup.OnExit(w);
        Assert.StartsWith("EVIDENCE_BACKUP_ON_EXIT_", Path.GetFileName(exit.Path));
        // Three more manual backups plus the exit backup push the first one out, keeping the count
        // within BackupLocations.Limit.
        Assert.False(File.Exists(first.Path));
        Assert.True(WorkspaceBackup.Available().Length <= BackupLocations.Limit);

        var copy = Path.Combine(w.Folder, Path.GetFileName(exit.Path));
        File.Copy(exit.Path, copy);
        // Inspect refuses the same file once it is copied into the workspace folder.
        Assert.Equal("BACKUP_TEST_PATH_REQUIRED", Assert.Throws<InvalidOperationException>(() => WorkspaceBackup.Inspect(copy)).Message);
        var inspected = WorkspaceBackup.Inspect(exit.Path);
        // This scan reaches only the live workspace, so the restored copy has 1 event and the live
        // one has 2.
        w.Import(Zip(w.Folder, [Scan(Gtin(8), "G2", T0)]));
        // Restore publishes a PRE_RESTORE backup first and passes it to the callback.
        var r = WorkspaceBackup.Restore(w, exit.Path, Workspace.Now(), inspected.Sha256, before => Assert.Equal("PRE_RESTORE", before.Manifest.reason));
        Assert.StartsWith("HD-RESTORED-", Path.GetFileName(r.Restored.Folder));
        Assert.Equal((1, 2), (r.Restored.Read(Workspace.Now()).Events, w.Read(Workspace.Now()).Events));
        Assert.True(File.Exists(Path.Combine(r.Restored.Folder, "restore-receipt.json")));
        // A hash other than the inspected one makes Restore refuse the file.
        Assert.Equal("BACKUP_CHANGED_SINCE_SELECTION", Assert.Throws<InvalidOperationException>(() => WorkspaceBackup.Restore(w, exit.Path, Workspace.Now(), new string('0', 64))).Message);
    }

    [Fact]
    public void SecondaryFolderGetsAVerifiedCopyAndMustLieOutsideTheDataRoot()
    {
        var w = Evidence.DataRoot.NewWorkspace();
        var parent = Path.Combine(Path.GetTempPath(), "evidence-secondary-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(parent);
        // The workspace folder inside the data root is refused as a secondary folder.
        Assert.Throws<InvalidOperationException>(() => BackupLocations.Save(Workspace.Root, w.Folder));
        try
        {
            var location = BackupLocations.Save(Workspace.Root, parent);
            Assert.Equal(location, BackupLocations.Load(Workspace.Root));
            var receipt = WorkspaceBackup.Publish(w, "MANUAL", Workspace.Now(), null, false);
            var copy = Path.Combine(location.Target, Path.GetFileName(receipt.Path));
            Assert.Equal(receipt.Sha256, WorkspaceBackup.InspectAt(copy, location.Target).Sha256);
        }
        finally { BackupLocations.Save(Workspace.Root, null); }
        Assert.Null(BackupLocations.Load(Workspace.Root).Target);
    }
}
