using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Parts.Tests.Evidence;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Updates;
using Xunit;

namespace Parts.Tests.Update;

/// <summary>
/// NativeUpdater against the replacement update server (stubs/UpdateServer), started here on a free
/// port of 127.0.0.1 that update-server.json in the data root names.
/// </summary>
public class UpdateTests
{
    [Fact]
    public async Task CheckFindsTheNewerSignedReleaseAndDownloadStagesOnlyAVerifiedInstaller()
    {
        DataRoot.NewWorkspace();
        var installer = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N") + ".exe");
        var bytes = new byte[70000]; new Random(1).NextBytes(bytes); File.WriteAllBytes(installer, bytes);
        var next = $"{NativeUpdater.Current.Major}.{NativeUpdater.Current.Minor}.{NativeUpdater.Current.Build + 1}";
        var port = DataRoot.FreePort();
        using var server = new UpdateServer.Server($"http://127.0.0.1:{port}/downloads/win/", installer, next, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-private.pem"));
        var setting = Path.Combine(Workspace.Root, "update-server.json");
        File.WriteAllText(setting, $"{{\"server\":\"http://127.0.0.1:{port}/\"}}");
        try
        {
            var release = await NativeUpdater.Check(CancellationToken.None);
            Assert.Equal(next, release.Version);
            var staged = await NativeUpdater.Download(release, CancellationToken.None);
            Assert.Equal(bytes, File.ReadAllBytes(staged.File));
            // The server now serves other bytes under the signed manifest: they are refused and nothing is staged.
            bytes[0] ^= 1; File.WriteAllBytes(installer, bytes);
            await Assert.ThrowsAsync<CryptographicException>(() => NativeUpdater.Download(release, CancellationToken.None));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Path.GetDirectoryName(staged.File)), "*", SearchOption.AllDirectories));
        }
        finally { File.Delete(setting); }
    }
}
