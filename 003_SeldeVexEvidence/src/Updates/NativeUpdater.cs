/*
 * Finds, downloads and launches signed Windows installer updates. Check fetches a size-capped
 * manifest and verifies its signature through UpdateContract, and returns it only when it is newer
 * than the running build. Download streams that installer into a fresh folder under the
 * workspace's UPDATES directory and checks its length and SHA-256 before the file gets its final
 * name. Launch checks the staged file again and starts it. The StagedUpdate from Download is what
 * Launch expects, so the normal call order is Check, Download, Launch.
 */
using SeldeVex.Evidence.Dashboard;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
namespace SeldeVex.Evidence.Updates;
internal sealed record StagedUpdate(string File, ReleaseManifest Manifest);
internal static class NativeUpdater
{
    /// <summary>
    /// The assembly version is cut to three parts so that it passes ParseVersion's strict pattern;
    /// if it does not, the throw surfaces as a TypeInitializationException on first use of this
    /// class.
    /// </summary>
    internal static Version Current { get; } = UpdateContract.ParseVersion(typeof(NativeUpdater).Assembly.GetName().Version!.ToString(3));
    internal static string BaseUrl => global::Evidence.Ruian.CuzkSourceDiscovery.Address(new("https://updates.example/downloads/win/"), "update-server.json").AbsoluteUri;
    /// <summary>
    /// Each call builds its own client, with redirects and cookies off and caching disabled, so
    /// every request goes to the exact URL built here.
    /// </summary>
    private static HttpClient Client(TimeSpan timeout) => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = timeout, DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true } } };
    private static string PublicKey()
    {
        using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Evidence.UpdatePublicKey.pem") ?? throw new InvalidOperationException("Chybí veřejný podpisový klíč.");
        using var reader = new StreamReader(resource); return reader.ReadToEnd();
    }
    internal static async Task<ReleaseManifest?> Check(CancellationToken token)
    {
        using var http = Client(TimeSpan.FromSeconds(15)); using var response = await http.GetAsync(BaseUrl + "version.json", HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("Aktualizační manifest zatím není dostupný (HTTP 404).");
        // The header check rejects a declared oversize early; the loop below also enforces the
        // same 16 KiB cap, because Content-Length can be missing or wrong.
        response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > 16384) throw new InvalidDataException("Manifest je příliš velký.");
        using var stream = await response.Content.ReadAsStreamAsync(token); using var memory = new MemoryStream(); var buffer = new byte[4096]; int n;
        while ((n = await stream.ReadAsync(buffer, token)) != 0) { if (memory.Length + n > 16384) throw new InvalidDataException("Manifest je příliš velký."); memory.Write(buffer, 0, n); }
        // Only a strictly higher version is returned; an equal or older signed release yields
        // null.
        var release = UpdateContract.Verify(memory.ToArray(), PublicKey()); return UpdateContract.ParseVersion(release.Version) > Current ? release : null;
    }
    internal static async Task<StagedUpdate> Download(ReleaseManifest release, CancellationToken token)
    {
        // Each download gets its own GUID-named subfolder, so retries and parallel downloads never
        // share a path.
        Workspace.Guard(); var stage = Path.Combine(Workspace.Root, "UPDATES"); Directory.CreateDirectory(stage); Workspace.DirectorySafe(stage); var dir = Path.Combine(stage, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); Workspace.DirectorySafe(dir);
        // Bytes go to a ".part" file first, so a file with the real installer name only ever
        // exists after verification.
        var path = Path.Combine(dir, release.Installer); var temp = path + ".part";
        // On any failure, including cancellation, the partial file is deleted and the original
        // exception is rethrown.
        try
        {
            using var http = Client(TimeSpan.FromMinutes(60)); using var response = await http.GetAsync(BaseUrl + release.Installer, HttpCompletionOption.ResponseHeadersRead, token);
            // Content-Length is optional, so this check only runs when the server sends it; the
            // loop below covers the other case.
            response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength is { } length && length != release.Bytes) throw new InvalidDataException("Velikost stahování nesouhlasí.");
            using (var input = await response.Content.ReadAsStreamAsync(token))
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536]; long count = 0; int n;
                // The running count stops the download once it passes the signed size, for example
                // at 1,000,001 bytes for a manifest of 1,000,000.
                while ((n = await input.ReadAsync(buffer, token)) != 0) { count += n; if (count > release.Bytes) throw new InvalidDataException("Překročená velikost instalátoru."); await output.WriteAsync(buffer.AsMemory(0, n), token); }
                await output.FlushAsync(token);
            }
            // VerifyInstaller also rejects a file that is too short and checks the hash, which the
            // loop alone does not.
            using (var staged = File.OpenRead(temp)) UpdateContract.VerifyInstaller(staged, release);
            // With overwrite false the move fails if the target name already exists, and nothing
            // is replaced.
            File.Move(temp, path, false); return new StagedUpdate(path, release);
        }
        catch { try { File.Delete(temp); } catch { } throw; }
    }
    internal static void Launch(StagedUpdate staged)
    {
        Workspace.Guard(); Workspace.DirectorySafe(Path.Combine(Workspace.Root, "UPDATES")); Workspace.DirectorySafe(Path.GetDirectoryName(staged.File)!);
        // A reparse point at the staged path is refused, so the file that was checked is the one
        // that is started.
        if (File.GetAttributes(staged.File).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Neplatný soubor instalátoru.");
        // The stream stays open with FileShare.Read until the method ends, after Process.Start, so
        // nothing can write to the installer between its hash check and launch.
        using var check = new FileStream(staged.File, FileMode.Open, FileAccess.Read, FileShare.Read); UpdateContract.VerifyInstaller(check, staged.Manifest);
        var p = new ProcessStartInfo(staged.File) { UseShellExecute = true, Arguments = "/EVIDENCEUPDATE", WorkingDirectory = Path.GetDirectoryName(staged.File) };
        using var _ = Process.Start(p) ?? throw new InvalidOperationException("Instalátor se nepodařilo spustit.");
    }
}
