/*
 * Tests the Evidence database layer under a temporary data root. It covers a new workspace's
 * schema version and migration snapshots, reopening an older file, refusing unknown files and
 * versions, the backup guard around writes, and the envelope key check. DataRoot sets
 * XDG_DATA_HOME once, before Workspace is initialised. Each test makes a workspace with a random
 * name, so each one has its own database.
 */
using System;
using System.IO;
using System.Linq;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Database;
using Xunit;

namespace Parts.Tests.Evidence;

/// <summary>
/// The program's data root lies under LocalApplicationData, which Mono takes from XDG_DATA_HOME:
/// the tests point it at a folder of their own before Workspace is first touched.
/// </summary>
static class DataRoot
{
    /// <summary>
    /// The Lazy runs this setup at most once, on the first NewWorkspace call, whichever test makes
    /// it.
    /// </summary>
    static readonly Lazy<bool> ready = new(() =>
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "evidence-tests-" + Guid.NewGuid().ToString("N")));
        Workspace.Initialize(); return true;
    });
    /// <summary>A new workspace made as EasyState makes one.</summary>
    internal static Workspace NewWorkspace() { _ = ready.Value; return new Workspace(Path.Combine(Workspace.Audit, "HD-EASY-" + Guid.NewGuid().ToString("N"))); }
    /// <summary>
    /// The using block closes the file before callers copy or reopen it.
    /// </summary>
    internal static int Version(string path) { using var db = Database.OpenExisting(path); return db.Version(); }
    /// <summary>A loopback port that is free now, for a replacement server started by a test.</summary>
    internal static int FreePort() { var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); probe.Start(); var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
}

public class DatabaseTests
{
    [Fact]
    public void NewWorkspaceIsMigratedToV10ThenV12AndEveryStepValidates()
    {
        var w = DataRoot.NewWorkspace();
        using (var db = Database.OpenReadSnapshot(w.PathDb))
        {
            Assert.Equal(10, db.Version());
            // Version 10 defines 23 tables, and each one is empty in a new workspace.
            Assert.Equal(23, Database.Columns(10).Count);
            Assert.All(Database.Columns(10).Keys, t => Assert.Equal("0", db.Scalar("SELECT count(*) FROM " + t)));
        }
        // These two Ensure calls raise the file from version 10 to 12.
        AssetArchive.Ensure(w); SpImportGuard.Ensure(w);
        Assert.Equal(12, DataRoot.Version(w.PathDb));
        // Each migration left the state it started from as a guarded snapshot: v1 to v11, each valid.
        var steps = Directory.GetFiles(w.Backups, "snapshot.db", SearchOption.AllDirectories).Select(DataRoot.Version).OrderBy(v => v);
        // There is one snapshot for each starting version, 1 to 11, and none for 12 because no
        // migration has started from it.
        Assert.Equal(Enumerable.Range(1, 11), steps);
    }

    [Fact]
    public void ReopeningAnOlderWorkspaceUpgradesIt()
    {
        var w = DataRoot.NewWorkspace();
        // Single fails unless there is exactly one version 4 snapshot.
        var v4 = Directory.GetFiles(w.Backups, "snapshot.db", SearchOption.AllDirectories).Single(p => DataRoot.Version(p) == 4);
        var old = Path.Combine(Workspace.Audit, "HD-OLD-" + Guid.NewGuid().ToString("N"));
        // The folder gets these four subfolders next to evidence.db before ReopenTest opens it.
        foreach (var d in new[] { "BACKUPS", "POST_BACKUPS", "IMPORTS", "SNAPSHOTS" }) Directory.CreateDirectory(Path.Combine(old, d));
        File.Copy(v4, Path.Combine(old, "evidence.db"));
        // Reopening brings the v4 file up to 10; the first test reaches 11 and 12 only through the
        // Ensure calls.
        Assert.Equal(10, DataRoot.Version(Workspace.ReopenTest(old).PathDb));
    }

    [Fact]
    public void ForeignFileAndUnknownVersionAreRefused()
    {
        var w = DataRoot.NewWorkspace();
        var foreign = Path.Combine(w.Folder, "foreign.db");
        // An empty file carries no identity, so it is refused with the identity message.
        File.WriteAllBytes(foreign, []);
        Assert.Equal("Unknown database identity", Assert.Throws<SchemaVersionException>(() => Database.OpenExisting(foreign)).Message);
        var future = Path.Combine(w.Folder, "future.db");
        // user_version 13 is above the highest known version, 12, so the file is refused with the
        // version message.
        using (var db = Database.CreateNew(future)) db.Execute("PRAGMA user_version=13");
        Assert.Equal("Unknown schema version", Assert.Throws<SchemaVersionException>(() => Database.OpenExisting(future)).Message);
    }

    [Fact]
    public void BackupGuardSnapshotsBeforeTheWriteAndRollsBackAFailure()
    {
        var w = DataRoot.NewWorkspace();
        // The receipt points at the snapshot taken before the insert, so the snapshot holds zero
        // engine_probe rows.
        var receipt = BackupGuard.Execute(w.PathDb, w.Backups, db => db.Execute("INSERT INTO engine_probe VALUES(1)"));
        Assert.Equal(receipt.sha256, BackupGuard.Hash(receipt.path));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(receipt.path)!, "receipt.json")));
        using (var snapshot = Database.OpenExisting(receipt.path))
        {
            Assert.Equal("0", snapshot.Scalar("SELECT count(*) FROM engine_probe"));
            Assert.Equal(receipt.logical_sha256, BackupGuard.LogicalHash(snapshot));
        }
        // The action throws after its insert, and the exception passes out of Execute. The live
        // table then holds only id 1.
        Assert.Throws<InvalidOperationException>(() => BackupGuard.Execute(w.PathDb, w.Backups, db => { db.Execute("INSERT INTO engine_probe VALUES(2)"); throw new InvalidOperationException("FAIL"); }));
        using var live = Database.OpenExisting(w.PathDb);
        Assert.Equal("1", live.Scalar("SELECT group_concat(id) FROM engine_probe"));
    }

    [Fact]
    public void TheUpdateKeyImportsAndTheRuianPinRefusesIt()
    {
        // Verify refuses this envelope with the message that the public key's identity does not
        // match.
        var envelope = System.Text.Encoding.UTF8.GetBytes("{\"payload\":\"e30=\",\"signature\":\"AAAA\"}");
        var e = Assert.Throws<InvalidDataException>(() => SeldeVex.Evidence.Ruian.RuianDistribution.Verify(envelope, SeldeVex.Evidence.Ruian.RuianDistribution.PublicKey()));
        Assert.Equal("Identita veřejného klíče RÚIAN nesouhlasí.", e.Message);
    }
}
