/*
 * Keeps a local RÚIAN address SQLite database current, month by month, in the folder that holds
 * the legacy path. Run checks the ČÚZK catalogue and downloads and hashes the CSV archive. It then
 * runs an external importer and checks the built database against the importer's report and the
 * current database. It leaves the result in a MONTHLY-<date>-<hex> folder with LOCAL-RECEIPT.json
 * and writes MONTHLY-PENDING.json. On the next start, ActivateAtStartup re-checks that candidate,
 * compares the workspace's ADM ids between the old and new databases, writes an activation
 * protocol and points MONTHLY-ACTIVE.json at the new identity. Open and StateDate follow that
 * pointer, or the baseline database when there is none. All shared state lives in these files, so
 * Run refuses to start while a pending file exists.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;
using Evidence.Ruian;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Database;
namespace SeldeVex.Evidence.Ruian;

internal static class RuianMonthly
{
    /// <summary>
    /// Both files sit in Root, the directory of the fully resolved legacy path, next to the monthly
    /// folders.
    /// </summary>
    internal const string PointerName = "MONTHLY-ACTIVE.json";
    internal const string PendingName = "MONTHLY-PENDING.json";
    private static string Root(string legacy) => Path.GetDirectoryName(Path.GetFullPath(legacy))!;
    private static string Pointer(string legacy) => Path.Combine(Root(legacy), PointerName);
    private static string Pending(string legacy) => Path.Combine(Root(legacy), PendingName);
    /// <summary>
    /// A directory with the file's name also counts as present, so it is never mistaken for "no
    /// pointer". Reading it then fails instead of falling back to the baseline.
    /// </summary>
    private static bool Exists(string p) => File.Exists(p) || Directory.Exists(p);
    internal static bool HasPointer(string legacy) => Exists(Pointer(legacy));
    internal static bool HasPending(string legacy) => Exists(Pending(legacy));
    /// <summary>
    /// Accepts only files of 1 to 1048576 bytes (1 MiB). A JSON literal null deserializes to null
    /// and is turned into InvalidDataException.
    /// </summary>
    private static T Read<T>(string path) where T : class
    {
        Guard.FileSafe(path);
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Guard.Need(s.Length > 0 && s.Length <= 1048576, "Neplatný lokální protokol RÚIAN.");
        return JsonSerializer.Deserialize<T>(s)
            ?? throw new InvalidDataException("Prázdný protokol RÚIAN.");
    }
    /// <summary>
    /// The state date must be the last day of its month and later than the fixed baseline date: the
    /// 30th of a 30-day month passes, the 29th fails. DbBytes must lie in 1..4294967296 (4 GiB).
    /// </summary>
    internal static void ValidateIdentity(string legacy, Identity id)
    {
        var date = UpdateCore.ParseDate(id.StateDate);
        Guard.Need(date.Day == DateTime.DaysInMonth(date.Year, date.Month) &&
            date > UpdateCore.ParseDate("2026-10-31") &&
            Guard.Hex(id.SourceHash) && Guard.Hex(id.DbHash) &&
            id.DbBytes > 0 && id.DbBytes <= 4294967296L,
            "Neplatná identita měsíční DB.");
        // The database must be exactly <root>\MONTHLY-<StateDate>-<32 lowercase hex>\RUIAN.sqlite,
        // with the folder's parent equal to root ignoring case. Run names its final folder with a
        // Guid in "N" format, which yields exactly those 32 hex digits.
        var root = Root(legacy);
        var dir = Path.GetDirectoryName(Path.GetFullPath(id.DbPath))!;
        Guard.Need(string.Equals(Path.GetDirectoryName(dir), root, StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(Path.GetFileName(dir), @"\AMONTHLY-" + id.StateDate + @"-[0-9a-f]{32}\z") &&
            string.Equals(id.DbPath, Path.Combine(dir, "RUIAN.sqlite"), StringComparison.OrdinalIgnoreCase),
            "Cesta měsíční DB mimo úložiště.");
        Workspace.DirectorySafe(root);
        Workspace.DirectorySafe(dir);
    }
    /// <summary>
    /// Throws if the pointer is missing, unreadable or fails ValidateIdentity. Callers use
    /// HasPointer first when a fallback is wanted.
    /// </summary>
    internal static Identity Active(string legacy)
    {
        var id = Read<Identity>(Pointer(legacy));
        ValidateIdentity(legacy, id);
        return id;
    }
    /// <summary>
    /// Binds an identity to the LOCAL-RECEIPT.json in its own folder. The receipt's Next must equal
    /// the identity and carry the fixed runtime manifest hash. Its Previous must still rank the
    /// identity as NEWER_CANDIDATE. Its source must name the fixed dataset, CRS and an archive URL
    /// built from the state date as yyyyMMdd.
    /// </summary>
    private static void VerifyReceipt(string legacy, Identity id)
    {
        ValidateIdentity(legacy, id);
        var dir = Path.GetDirectoryName(id.DbPath)!;
        var rec = Read<MonthlyPending>(Path.Combine(dir, "LOCAL-RECEIPT.json"));
        Guard.Need(rec.Next == id && rec.RuntimeManifestHash == "d84594996805f03c4747c0bb1f39cac30d1d9518c8d5464abf5c0bc143a92598" &&
            UpdateCore.Decide(rec.Previous, id.StateDate, id.SourceHash) == "NEWER_CANDIDATE" &&
            rec.Source.StateDate == id.StateDate &&
            rec.Source.DatasetId == "CZ-00025712-CUZK_RUIAN-CSV-ADR-ST_1" &&
            rec.Source.ArchiveUrl == "https://vdp.cuzk.gov.cz/vymenny_format/csv/" + UpdateCore.ParseDate(id.StateDate)
                .ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "_OB_ADR_csv.zip" &&
            rec.Source.Crs == "EPSG:5513" && rec.Source.ArchiveBytes > 0 &&
            Guard.Hex(rec.BuildReceiptHash), "Lokální protokol RÚIAN nesouhlasí.");
        // The report's SHA-256 must match the hash stored in the receipt, and the report must
        // repeat the identity's source hash, database hash and size. Editing either file alone
        // therefore breaks verification.
        var report = Path.Combine(dir, "BUILD-REPORT.json");
        Guard.FileSafe(report);
        Guard.Need(Guard.Hash(report) == rec.BuildReceiptHash, "Protokol importéru změněn.");
        using var doc = JsonDocument.Parse(File.ReadAllBytes(report));
        var r = doc.RootElement;
        Guard.Need(r.GetProperty("status").GetString() == "REPORT_READY_NOT_ACCEPTED" &&
            r.GetProperty("source_sha256").GetString() == id.SourceHash &&
            r.GetProperty("database_sha256").GetString() == id.DbHash &&
            r.GetProperty("database_bytes").GetInt64() == id.DbBytes,
            "Identita importu nesouhlasí.");
    }
    /// <summary>
    /// The caller owns the returned Keep stream and must dispose it. The file stays held for as
    /// long as the path is in use.
    /// </summary>
    internal static (string Path, FileStream Keep, string Key) Open(string legacy, IProgress<DiscoveryProgress>? p, CancellationToken ct)
    {
        var id = Active(legacy); return OpenIdentity(legacy, id, p, ct);
    }
    /// <summary>
    /// Checks the receipt before opening the file, then holds the file while its size and hash are
    /// verified and sidecars are checked. Any failure disposes the hold before rethrowing, so only
    /// a successful call hands the open stream out.
    /// </summary>
    private static (string Path, FileStream Keep, string Key) OpenIdentity(string legacy, Identity id, IProgress<DiscoveryProgress>? p, CancellationToken ct)
    {
        VerifyReceipt(legacy, id);
        var hold = Guard.Hold(id.DbPath);
        try
        {
            RuianDistribution.VerifyFile(hold, id.DbBytes, id.DbHash, p, ct,
                "Ověření měsíční RÚIAN");
            Guard.NoSidecars(id.DbPath);
            return (id.DbPath, hold, "RÚIAN – ČÚZK HTTPS / lokální SHA-256 | " + id.StateDate);
        }
        catch { hold.Dispose(); throw; }
    }
    /// <summary>
    /// Opening the baseline verifies it even when a pointer exists. Its stream is released at once,
    /// and the result is the active identity or, without a pointer, the identity
    /// UpdateCore.Baseline derives from the baseline file.
    /// </summary>
    private static Identity Current(string legacy, IProgress<DiscoveryProgress>? p, CancellationToken ct)
    {
        var full = RuianDistribution.OpenVerified(legacy, p, ct);
        using var _ = full.stream;
        return HasPointer(legacy) ? Active(legacy) : UpdateCore.Baseline(full.path);
    }
    internal static string StateDate(string legacy) => HasPointer(legacy) ? Active(legacy).StateDate : "2026-10-31";
    /// <summary>
    /// Returns the sorted, deduplicated numbers of the workspace's ADM location ids. Each id must
    /// be "ADM:" plus a canonical positive decimal, so "ADM:12" gives 12. "ADM:012" fails the
    /// round-trip comparison and "ADM:+5" is refused by NumberStyles.None. The NOCASE filter also
    /// selects "adm:5", which then fails the ordinal prefix check and stops the call.
    /// </summary>
    private static long[] Protected(Workspace work)
    {
        work.Check();
        using var db = Database.Database.OpenReadSnapshot(work.PathDb);
        return [.. db.Query("SELECT location_id FROM locations WHERE substr(location_id,1,4)='ADM:' COLLATE NOCASE ORDER BY location_id")
            .Select(r => { var t = r.Single(); long id;
                Guard.Need(t.StartsWith("ADM:", StringComparison.Ordinal) && long.TryParse(t[4..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id) && id > 0 && t == "ADM:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture), "Neplatné schválené ADM."); return long.Parse(t[4..], System.Globalization.CultureInfo.InvariantCulture); }).Distinct().Order()];
    }
    /// <summary>
    /// The move does not overwrite, so it fails if the target already exists. The finally block
    /// removes the temporary file whenever the move did not happen.
    /// </summary>
    private static void NewAtomic<T>(string path, T obj)
    {
        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try { Guard.WriteNew(tmp, obj); File.Move(tmp, path); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Returns "" when nothing is pending. Every failure becomes a STOP message instead of an
    /// exception, so startup continues on the previous database.
    /// </summary>
    internal static string ActivateAtStartup(string legacy, Workspace work)
    {
        if (!HasPending(legacy)) return "";
        try
        {
            var prep = Read<MonthlyPending>(Pending(legacy));
            ValidateIdentity(legacy, prep.Next);
            // The pointer already names the candidate, so the switch happened earlier but the
            // pending file survived. The candidate is re-verified and only the pending file is
            // removed.
            if (HasPointer(legacy) && Active(legacy) == prep.Next)
            {
                using var keep = OpenIdentity(legacy, prep.Next, null, default).Keep;
                File.Delete(Pending(legacy));
                return "Měsíční RÚIAN již aktivován; obnoven protokol.";
            }
            // The current database must still be the one the candidate was prepared against, and
            // the candidate must still rank as newer. Otherwise activation stops and waits for a
            // manual check.
            var old = Current(legacy, null, default);
            Guard.Need(old == prep.Previous && UpdateCore.Decide(old, prep.Next.StateDate, prep.Next.SourceHash) == "NEWER_CANDIDATE",
                "Změněná výchozí DB; nutná kontrola HI.");
            var dir = Path.GetDirectoryName(prep.Next.DbPath)!;
            // The pending file must compare equal to the receipt stored beside the candidate. This
            // catches a pending file that was changed after Run wrote both.
            Guard.Need(Read<MonthlyPending>(Path.Combine(dir, "LOCAL-RECEIPT.json")) == prep,
                "Protokol kandidáta nesouhlasí.");
            // Holds the candidate open from verification through the comparison and the pointer
            // switch.
            using var nextKeep = OpenIdentity(legacy, prep.Next, null, default).Keep;
            var protectedIds = Protected(work);
            AdmChange[] changes;
            using (var A = new ReadDb(old.DbPath, false)) using (var B = new ReadDb(prep.Next.DbPath, false))
                changes = UpdateCore.Compare(A, B, protectedIds);
            // The protocol gets a random name and is written before the switch, so a record of the
            // planned change exists even if switching fails.
            var prot = Path.Combine(dir, "ACTIVATION-" + Guid.NewGuid().ToString("N") + ".json");
            Guard.WriteNew(prot, new { before = old, active = prep.Next, state = "CURRENT_EVIDENCE_V5_ALL_ADM",
                baseline = protectedIds, changes, changed=false, created_at_utc=DateTimeOffset.UtcNow });
            // An existing pointer is switched by UpdateCore.Activate with the expected old
            // identity. A first activation creates the pointer without overwriting.
            if (HasPointer(legacy)) UpdateCore.Activate(Pointer(legacy), old, prep.Next, default);
            else NewAtomic(Pointer(legacy), prep.Next);
            // Deleted only after the switch. A crash in between is resolved on the next start by
            // the branch at the top.
            File.Delete(Pending(legacy));
            var changed = changes.Count(x => x.Status != "UNCHANGED");
            return $"RÚIAN {prep.Next.StateDate} aktivován. ADM ke kontrole: {changed}. Protokol: {prot}";
        }
        catch (Exception e) { return "RÚIAN – aktivace STOP: " + e.Message + ". Dosavadní DB zachována, pokud dosud nedošlo k atomickému přepnutí."; }
    }
    /// <summary>
    /// ids are the protected ADM ids given to Compare. force skips the once-per-UTC-day marker.
    /// Early exits return a status text instead of throwing.
    /// </summary>
    internal static async Task<string> Run(string legacy, long[] ids, string runtime, string builder, bool force,
        IProgress<DiscoveryProgress>? progress, CancellationToken ct)
    {
        if (!RuianDistribution.HasAny(legacy)) return "RÚIAN není instalován.";
        if (HasPending(legacy)) return "Kandidát čeká na příští spuštění EVIDENCE.";
        var root = Root(legacy); Workspace.DirectorySafe(root);
        var marker = Path.Combine(root, "MONTHLY-LAST-CHECK.txt");
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // The marker holds the UTC date as yyyy-MM-dd. An exact match means a check already ran
        // today.
        if (!force && Exists(marker)) { Guard.FileSafe(marker); if (File.ReadAllText(marker) == today) return "Dnešní automatická kontrola již proběhla."; }
        // The current database stays held until Run returns, and its hash is checked again before
        // the candidate is recorded.
        var old = Current(legacy, progress, ct);
        using var hold = Guard.Hold(old.DbPath);
        // The marker is replaced through a temporary file before discovery starts, so a failed
        // check still counts as today's check unless force is set.
        var tmp = marker + ".tmp-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(tmp, today); File.Move(tmp, marker, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
        progress?.Report(new DiscoveryProgress("Kontrola ATOM katalogu ČÚZK", 0, 0));
        // With no content hash yet, Decide can only say whether a download is needed. Every other
        // status is returned as it is.
        var m = await CuzkSourceDiscovery.DiscoverAsync(UpdateCore.ParseDate(old.StateDate), ct);
        var status = UpdateCore.Decide(old, m.StateDate, null);
        if (status != "DOWNLOAD_REQUIRED") return status;
        // At least 5 GiB (5368709120 bytes) must be free on the drive holding root.
        Guard.Need(new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace >= 5L * 1024 * 1024 * 1024,
            "Nutno alespoň 5 GiB volného místa.");
        // Scratch work goes into a randomly named folder, which the finally block always deletes.
        var run = Path.Combine(root, "MONTHLY-WORK-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(run); Workspace.DirectorySafe(run);
        string? output = null; bool keep = false;
        try
        {
            var archive = Path.Combine(run, Path.GetFileName(new Uri(m.ArchiveUrl).AbsolutePath));
            progress?.Report(new DiscoveryProgress("Stažení CSV ČÚZK", 0, m.ArchiveBytes));
            var digest = await Download(m, archive, progress, ct);
            // Now that the archive hash is known, only NEWER_CANDIDATE continues. Any other status
            // except SAME_CONTENT_NO_UPDATE also leaves a REVIEW file in root before returning.
            status = UpdateCore.Decide(old, m.StateDate, digest);
            if (status != "NEWER_CANDIDATE")
            {
                if (status != "SAME_CONTENT_NO_UPDATE") Guard.WriteNew(Path.Combine(root,
                    "REVIEW-" + Guid.NewGuid().ToString("N") + ".json"), new { status,
                        source = m, source_sha256 = digest, active = old });
                return status;
            }
            var exe = UpdateCore.Runtime(runtime); Guard.FileSafe(builder);
            // Preflight's member count is checked later against the report's csv_members.
            var members = UpdateCore.Preflight(archive, m.StateDate);
            var finalOutput = Path.Combine(root, "MONTHLY-" + m.StateDate + "-" + Guid.NewGuid().ToString("N"));
            output = Path.Combine(run, "BUILT");
            var scratch = Path.Combine(run, "scratch"); Directory.CreateDirectory(scratch);
            // The runtime executable is passed as the importer's project argument, and
            // runtime\data becomes its PROJ data directory.
            await Build(builder, archive, output, exe, Path.Combine(runtime, "data"), scratch, run, progress, ct);
            var candidate = Path.Combine(output, "RUIAN.sqlite");
            var report = Path.Combine(output, "BUILD-REPORT.json");
            // The candidate stays held while it is hashed and checked against the report's status,
            // source hash, database hash, size and CSV member count.
            using var candidateHold = Guard.Hold(candidate);
            using var d = JsonDocument.Parse(File.ReadAllBytes(report));
            var r = d.RootElement; var hash = Guard.Hash(candidate);
            Guard.Need(r.GetProperty("status").GetString() == "REPORT_READY_NOT_ACCEPTED" &&
                r.GetProperty("source_sha256").GetString() == digest &&
                r.GetProperty("database_sha256").GetString() == hash &&
                r.GetProperty("database_bytes").GetInt64() == candidateHold.Length &&
                r.GetProperty("csv_members").GetInt32() == members,
                "Protokol importéru nesouhlasí.");
            progress?.Report(new DiscoveryProgress("Validace SQLite, RTree a ADM", 0, 0));
            long[] counts; AdmChange[] changes;
            using (var O = new ReadDb(old.DbPath, false)) using (var N = new ReadDb(candidate, false))
            {
                // The candidate must pass SQLite's integrity check and the R-tree check on
                // 'spatial'. Gate compares the new counts with the old ones. The counts must equal
                // the report's rows, indexed, missing_coordinates and municipalities, in that
                // order.
                Guard.Need(N.Scalar("PRAGMA integrity_check") == "ok" && N.Scalar("SELECT rtreecheck('spatial')") == "ok", "Integrita kandidáta.");
                counts = UpdateCore.Counts(N); UpdateCore.Gate(UpdateCore.Counts(O), counts); Guard.Need(counts.SequenceEqual(new long[] { r.GetProperty("rows").GetInt64(), r.GetProperty("indexed").GetInt64(), r.GetProperty("missing_coordinates").GetInt64(), r.GetProperty("municipalities").GetInt64() }), "Počty importu nesouhlasí.");
                changes = UpdateCore.Compare(O, N, ids);
            }
            // The trace must be non-empty, every accuracy finite and non-negative, and every count
            // positive. The counts must add up to the indexed total and the largest accuracy must
            // equal operation_accuracy_m. The effective margin must be max(5, accuracy): 3.2 gives
            // 5.0 and 7.5 gives 7.5.
            var trace = r.GetProperty("operation_accuracy_trace").EnumerateArray().ToArray();
            var acc = r.GetProperty("operation_accuracy_m").GetDouble();
            Guard.Need(trace.Length > 0 && trace.All(x => double.IsFinite(x.GetProperty("accuracy_m").GetDouble()) && x.GetProperty("accuracy_m").GetDouble() >= 0 && x.GetProperty("count").GetInt64() > 0) && trace.Sum(x => x.GetProperty("count").GetInt64()) == counts[1] && trace.Max(x => x.GetProperty("accuracy_m").GetDouble()) == acc && r.GetProperty("effective_margin_m").GetDouble() == Math.Max(5.0, acc), "GOLD trace nesouhlasí.");
            // A sample query against the candidate must complete without throwing.
            using (var e = new RuianEngine(candidate)) e.Query(50.0909,14.4005,10,100,5);
            // Just before committing, all three files are hashed again, the runtime is checked
            // again, and the catalogue must return the same metadata as at the start.
            Guard.Need(Guard.Hash(old.DbPath)==old.DbHash && Guard.Hash(archive)==digest && Guard.Hash(candidate)==hash, "Změna vstupu.");
            UpdateCore.Runtime(runtime);
            Guard.Need(await CuzkSourceDiscovery.DiscoverAsync(UpdateCore.ParseDate(old.StateDate), ct) == m, "Katalog se změnil; opakuj kontrolu.");
            // The identity names the final folder rather than BUILT, because the receipt is
            // verified there after the move.
            var next = new Identity(m.StateDate, digest, Path.Combine(finalOutput,"RUIAN.sqlite"), hash, candidateHold.Length);
            var receipt = new MonthlyPending(old,next,m,Guard.Hash(report),"d84594996805f03c4747c0bb1f39cac30d1d9518c8d5464abf5c0bc143a92598");
            Guard.WriteNew(Path.Combine(output,"LOCAL-RECEIPT.json"),receipt);
            Guard.WriteNew(Path.Combine(output,"PREPARE-REVIEW.json"),new{status="START_OF_UPDATE_SNAPSHOT",changes,verification="OFFICIAL_HTTPS_LOCAL_SHA256_NO_PUBLISHER_DIGEST",counts});
            // The hold on the candidate is released before its folder is moved.
            candidateHold.Dispose();
            File.Move(archive,Path.Combine(output,Path.GetFileName(archive)));
            ct.ThrowIfCancellationRequested();
            // output now names the final folder, so the finally block deletes it if writing the
            // pending file fails.
            Directory.Move(output,finalOutput);output=finalOutput;
            // keep turns true only once the pending file exists, which is what makes the prepared
            // folder survive cleanup.
            NewAtomic(Pending(legacy),receipt);keep=true;
            return $"Nová data {m.StateDate} ověřena. Aktivace při příštím spuštění EVIDENCE.";
        }
        finally { if (!keep && output != null && Directory.Exists(output)) Directory.Delete(output, true); if (Directory.Exists(run)) Directory.Delete(run, true); }
    }
    internal static long[] Capture(Workspace work) => Protected(work);
    /// <summary>
    /// The URL must match the fixed pattern for the state date. Redirects, automatic decompression
    /// and cookies are off. The client never times out itself, but a linked token cancels the
    /// download after 30 minutes.
    /// </summary>
    private static async Task<string> Download(SourceMetadata m, string path, IProgress<DiscoveryProgress>? progress, CancellationToken ct)
    {
        Guard.Need(m.ArchiveUrl == "https://vdp.cuzk.gov.cz/vymenny_format/csv/" + UpdateCore.ParseDate(m.StateDate)
            .ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "_OB_ADR_csv.zip",
            "Neplatný zdroj.");
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(30)); ct = timeout.Token;
        using var res = await client.GetAsync(CuzkSourceDiscovery.Address(new Uri(m.ArchiveUrl)), HttpCompletionOption.ResponseHeadersRead, ct);
        // A Content-Length, if sent, must equal the expected size, and any Content-Encoding is
        // refused.
        Guard.Need(res.StatusCode == System.Net.HttpStatusCode.OK && (res.Content.Headers.ContentLength is not { } len || len == m.ArchiveBytes) && res.Content.Headers.ContentEncoding.Count == 0, "Neplatná odpověď ČÚZK.");
        using var src = await res.Content.ReadAsStreamAsync(ct); using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1024 * 1024]; long done = 0;
        // CreateNew fails if the file already exists. Each chunk is checked against the expected
        // size before it is written, so an oversized body stops at the chunk that would exceed it.
        using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
            { Guard.Need(done + n <= m.ArchiveBytes, "Překročena velikost."); await dst.WriteAsync(buf.AsMemory(0, n), ct); sha.AppendData(buf, 0, n); done += n; progress?.Report(new DiscoveryProgress("Stažení CSV ČÚZK", done, m.ArchiveBytes)); }
            // Flush(true) pushes the data to disk. The file is then re-hashed from disk and must
            // match the streamed hash and the expected byte count.
            dst.Flush(true);
        }
        var h = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        Guard.Need(done == m.ArchiveBytes && Guard.Hash(path) == h, "Neúplný archiv / SHA-256.");
        return h;
    }
    /// <summary>
    /// Arguments go to the importer in this order: archive, output, PROJ project file, data. Python
    /// and PROJ variables are removed, PATH is reduced to the Windows directories, and PROJ is
    /// limited to the given data and scratch directories with network access off.
    /// </summary>
    private static async Task Build(string builder, string archive, string output, string proj, string data, string scratch, string run,
        IProgress<DiscoveryProgress>? progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(builder) { UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=run,RedirectStandardOutput=true,RedirectStandardError=true };
        foreach (var a in new[] { archive, output, proj, data }) psi.ArgumentList.Add(a);
        foreach (var k in new[] { "PYTHONHOME", "PYTHONPATH", "VIRTUAL_ENV", "PROJ_LIB", "PROJ_DATA", "PROJ_NETWORK", "PROJ_USER_WRITABLE_DIRECTORY" }) psi.Environment.Remove(k);
        psi.Environment["PATH"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32") + ";" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        psi.Environment["PROJ_DATA"] = data; psi.Environment["PROJ_NETWORK"] = "OFF"; psi.Environment["PROJ_USER_WRITABLE_DIRECTORY"] = scratch;
        using var p = new Process { StartInfo = psi };
        // A stdout line such as "IMPORT CSV=3/14 ... ROWS=1200 INDEXED=1190" reports "adresy 1200"
        // with progress 3 of 14. Lines starting with VALIDATION switch the progress label.
        p.OutputDataReceived += (_, e) => { var line = e.Data; if (line == null) return; var mch = Regex.Match(line, @"^IMPORT CSV=(\d+)/(\d+).* ROWS=(\d+) INDEXED=(\d+)"); if (mch.Success) progress?.Report(new DiscoveryProgress("Import CSV | adresy " + mch.Groups[3].Value, long.Parse(mch.Groups[1].Value), long.Parse(mch.Groups[2].Value))); else if (line.StartsWith("VALIDATION")) progress?.Report(new DiscoveryProgress("Validace importéru", 0, 0)); };
        // Stderr is kept only while under 8192 characters, though the last appended line can push
        // it past that limit. It becomes part of the failure message.
        var errors = new StringBuilder(); p.ErrorDataReceived += (_, e) => { if (e.Data != null && errors.Length < 8192) errors.AppendLine(e.Data); };
        Guard.Need(p.Start(), "Importér nelze spustit."); p.BeginOutputReadLine(); p.BeginErrorReadLine();
        // Lowering the priority is best effort. The parameterless WaitForExit lets the redirected
        // output handlers finish. On cancellation the whole process tree is killed and awaited,
        // and the original exception is rethrown with its stack trace.
        try { try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { } await p.WaitForExitAsync(ct); p.WaitForExit(); }
        catch (OperationCanceledException e) { if (!p.HasExited) p.Kill(entireProcessTree: true); await p.WaitForExitAsync(CancellationToken.None); System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw(); }
        Guard.Need(p.ExitCode == 0, "Importér STOP: " + errors);
    }
}
