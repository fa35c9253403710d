/*
 * Keeps a sync-state folder under Workspace.Audit, held by an exclusive lock file, and moves data
 * between the active audit workspace and a PostmanClient server. A pointer file (active.txt) names
 * the current workspace folder and an optional LAB context folder. Once migration has run, a
 * catalog file binds each generation's database id, workspace, context and activation sequence.
 * Reset and restore archive the current workspace, write a transition intent, settle with the
 * server, then rewrite the catalog and the pointer; a local restore does the same through its own
 * intent file. Run imports downloaded packets under numbered receipts, then publishes registry,
 * tasks, results, history and users, in that order.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Users;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.ZipCsv;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Each instance holds the session lock from construction until Dispose, so only one instance can
/// work on a given root at a time. Nearly every state change is written to disk and then read back
/// or re-hashed before the code goes on.
/// </summary>
internal sealed class EasyState : IDisposable
{
    /// <summary>
    /// Absolute path that lies directly under Workspace.Audit and whose name starts with
    /// EASY_SYNC_; the constructor enforces both rules.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Opened with FileShare.None on session.lock, so a second instance on the same root fails to
    /// open it while this one lives; only Dispose releases it.
    /// </summary>
    private readonly FileStream lease;
    /// <summary>
    /// True only when nothing existed at root when the constructor ran. The constructor then
    /// creates the three subfolders instead of checking them, and Open may create a new workspace
    /// when the pointer is missing.
    /// </summary>
    private readonly bool fresh;
    /// <summary>
    /// Whether this file exists decides whether the generation steps apply: RecordBackupBinding
    /// does nothing without it, and the migration methods require that it is absent.
    /// </summary>
    private string CatalogFile => Path.Combine(root, "generations.json");
    private string ArchiveFolder => Path.Combine(root, "generation-archives");
    /// <summary>
    /// A new GenerationTransition is built on each access, so Exists and Read reflect the disk at
    /// the moment of the call.
    /// </summary>
    private GenerationTransition Transition => new(root);
    /// <summary>
    /// ActiveBinding refuses to run while this is true, so an interrupted switch or local restore
    /// must be finished through RecoverPendingAsync before normal work resumes.
    /// </summary>
    internal bool GenerationPending => Transition.Exists || LocalRestorePending;
    /// <summary>
    /// Both paths are made absolute first and compared without regard to case. A relative path
    /// resolves against the current directory.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A sync context is either root itself or a direct child of root named LAB- plus 32 lowercase
    /// hex digits. For example, root\LAB-&lt;32 hex&gt; passes, while root\LAB-&lt;32 hex&gt;\x
    /// fails the parent test. The context and its registry, received and committed folders must
    /// also pass DirectorySafe.
    /// </summary>
    private void CheckContext(string path) {
        var p = Path.GetFullPath(path);
        GenerationWire.Need(SamePath(p, root) || (SamePath(Path.GetDirectoryName(p)!, root) && Regex.IsMatch(Path.GetFileName(p), @"\ALAB-[0-9a-f]{32}\z")), "GENERATION_CONTEXT_PATH");
        Workspace.DirectorySafe(p);
        foreach (var name in new[] { "registry", "received", "committed" }) Workspace.DirectorySafe(Path.Combine(p, name));
    }
    /// <summary>
    /// A binding needs a UUID database id, a positive activation sequence and absolute paths. Its
    /// workspace must sit directly under Workspace.Audit and be named HD-EASY- or HD-RESTORED- plus
    /// 32 hex digits, and its context must pass CheckContext.
    /// </summary>
    private void CheckBinding(GenerationBinding b) {
        GenerationWire.Need(GenerationWire.Uuid(b.database_id) && b.activation_sequence > 0 && Path.IsPathFullyQualified(b.workspace_path) &&
            Path.IsPathFullyQualified(b.sync_context_path) && SamePath(Path.GetDirectoryName(b.workspace_path)!, Workspace.Audit) &&
            Regex.IsMatch(Path.GetFileName(b.workspace_path), @"\AHD-(EASY|RESTORED)-[0-9a-f]{32}\z"), "GENERATION_BINDING_INVALID");
        CheckContext(b.sync_context_path);
        Workspace.DirectorySafe(b.workspace_path);
        // The archive receipt path is optional. When it is set, it must be ArchiveFolder\<one
        // folder>\archive-receipt.json, which is why the directory is taken twice before the
        // comparison, and the file itself must pass SafeFile.
        if (b.archive_receipt_path != null) {
            GenerationWire.Need(SamePath(Path.GetDirectoryName(Path.GetDirectoryName(b.archive_receipt_path))!, ArchiveFolder) &&
                Path.GetFileName(b.archive_receipt_path) == "archive-receipt.json", "GENERATION_ARCHIVE_PATH");
            SafeFile(b.archive_receipt_path);
        }
    }
    /// <summary>
    /// Reads at most 1 MiB. The catalog needs at least one generation, unique database ids, exactly
    /// one entry matching active_database_id, and unique context paths compared case-insensitively
    /// after GetFullPath. Every binding must then pass CheckBinding, so one bad entry rejects the
    /// whole catalog. A missing file reports GENERATION_MIGRATION_REQUIRED.
    /// </summary>
    private GenerationCatalog Catalog() {
        GenerationWire.Need(File.Exists(CatalogFile), "GENERATION_MIGRATION_REQUIRED");
        var c = JsonSerializer.Deserialize<GenerationCatalog>(DatabaseGenerations.ReadBounded(CatalogFile, 1024 * 1024)) ?? throw new InvalidDataException("GENERATION_CATALOG_JSON");
        GenerationWire.Need(c.generations != null && c.generations.Length != 0 && c.generations.Select(x => x.database_id).Distinct().Count() == c.generations.Length &&
            c.generations.Count(x => x.database_id == c.active_database_id) == 1 &&
            c.generations.Select(x => Path.GetFullPath(x.sync_context_path)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == c.generations.Length, "GENERATION_CATALOG_INVALID");
        foreach (var b in c.generations) CheckBinding(b);
        return c;
    }
    /// <summary>
    /// Gate for every generation operation: no pending transition, a valid catalog, and a caller
    /// whose workspace and current operational context both equal the catalog's active binding.
    /// </summary>
    private GenerationBinding ActiveBinding(Workspace w) {
        GenerationWire.Need(!GenerationPending, "GENERATION_TRANSITION_PENDING");
        var c = Catalog();
        var b = c.generations.Single(x => x.database_id == c.active_database_id);
        // OperationalRoot comes from labCache, which is set from the pointer. A workspace or LAB
        // context that differs from the catalog's active entry is therefore refused here.
        GenerationWire.Need(SamePath(w.Folder, b.workspace_path) && SamePath(OperationalRoot, b.sync_context_path), "SYNC_CONTEXT_MISMATCH");
        return b;
    }
    /// <summary>
    /// Checks the local binding first, then fetches the server's status. It hands the client a copy
    /// of that status with the local database id and activation sequence, together with the raw
    /// status, and returns the raw status unchanged.
    /// </summary>
    internal async Task<GenerationStatus> BindActiveAsync(Workspace w, PostmanClient client, CancellationToken ct) {
        var binding = ActiveBinding(w);
        var server = await client.GenerationStatusAsync(ct);
        var expected = server with { active_database_id = binding.database_id, activation_sequence = binding.activation_sequence };
        client.BindGeneration(expected, server);
        return server;
    }
    internal string GenerationId(Workspace w) => ActiveBinding(w).database_id;
    /// <summary>
    /// Hashes the database through a read snapshot. Many checks compare this value before and after
    /// a step to prove the workspace data did not change in between.
    /// </summary>
    internal static string Logical(Workspace w) {
        using var db = Database.Database.OpenReadSnapshot(w.PathDb);
        return BackupGuard.LogicalHash(db);
    }
    /// <summary>
    /// Builds one entry per file: its path relative to the context with forward slashes, its length
    /// in bytes and its content hash. The entries are sorted ordinally by path and the serialized
    /// list is hashed, so the result does not depend on enumeration order or on the path separator.
    /// For example, a 10-byte file committed\x.json contributes ("committed/x.json", 10, hash).
    /// </summary>
    private static string ContextDigest(string path) {
        var entries = new List<(string, long, string)>();
        void Add(string p) {
            SafeFile(p);
            entries.Add((Path.GetRelativePath(path, p).Replace('\\', '/'), new FileInfo(p).Length, BackupGuard.Hash(p)));
        }
        // Recurses through subfolders, checking each one with DirectorySafe, while SafeFile turns
        // away any reparse-point file.
        void Tree(string d) {
            Workspace.DirectorySafe(d);
            foreach (var e in Directory.EnumerateFileSystemEntries(d))
                if ((File.GetAttributes(e) & FileAttributes.Directory) != 0) Tree(e);
                else Add(e);
        }
        // The registry, received and committed folders are required. The two transport folders
        // exist only once generation staging has run, so when they are absent they are simply
        // skipped.
        foreach (var name in new[] { "registry", "received", "committed", "transport-registry", "transport-history" }) {
            var p = Path.Combine(path, name);
            if (Directory.Exists(p)) Tree(p);
            else GenerationWire.Need(name.StartsWith("transport-", StringComparison.Ordinal), "GENERATION_CONTEXT_MISSING");
        }
        // Optional top-level files take part only when present. LAB-* folders under root are not
        // in any of these lists, so the digest of root leaves out the lab contexts.
        foreach (var name in new[] { "history-publication-v1.json", "last-successful-sync.txt" }) {
            var p = Path.Combine(path, name);
            if (File.Exists(p)) Add(p);
        }
        foreach (var p in Directory.GetFiles(path, "mobile-release-*.json")) Add(p);
        // Anonymous objects are used so the tuple members serialize as Item1, Item2 and Item3.
        // Changing that shape changes every recorded digest.
        return ZipCsvReader.Hash(JsonSerializer.SerializeToUtf8Bytes<IEnumerable<object>>(entries.OrderBy(x => x.Item1, StringComparer.Ordinal).Select(x => new { x.Item1, x.Item2, x.Item3 })));
    }
    /// <summary>
    /// Writes the first catalog. This requires that no catalog exists, nothing is pending, the
    /// server is at activation 1 with mobile_gate HOLD, and the supplied hashes equal freshly
    /// computed logical and context hashes. The single binding has no archive receipt.
    /// </summary>
    internal void RegisterVerifiedInitial(Workspace w, GenerationStatus server, string logicalHash, string contextHash) {
        GenerationWire.Validate(server);
        GenerationWire.Need(!GenerationPending && !File.Exists(CatalogFile) && server.activation_sequence == 1 && server.mobile_gate == "HOLD" &&
            GenerationWire.Hash(logicalHash) && GenerationWire.Hash(contextHash), "GENERATION_MIGRATION_INVALID");
        w.Check(); CheckContext(OperationalRoot);
        GenerationWire.Need(Logical(w) == logicalHash && ContextDigest(OperationalRoot) == contextHash, "GENERATION_MIGRATION_HASH");
        var b = new GenerationBinding(server.active_database_id, w.Folder, OperationalRoot, server.activation_sequence, null);
        CheckBinding(b);
        // Passes false as the last argument because no catalog exists yet. Rewrites of an existing
        // catalog, as in CompleteLocalRestore and RecoverGenerationAsync, pass true.
        DatabaseGenerations.WriteDurable(CatalogFile, JsonSerializer.SerializeToUtf8Bytes(new GenerationCatalog(b.database_id, new[] { b })), false);
    }
    /// <summary>
    /// Requires the workspace's logical hash to still equal the backup's, so nothing changed since
    /// the backup was taken. It copies the verified backup into ArchiveFolder\&lt;operationId&gt;
    /// and records the binding, backup hash, logical hash and context digest in
    /// archive-receipt.json. The UUID check keeps the folder name to a single plain segment.
    /// </summary>
    private string ArchiveCurrent(Workspace w, GenerationBinding active, BundleReceipt backup, string operationId) {
        GenerationWire.Need(GenerationWire.Uuid(operationId) && Logical(w) == backup.Manifest.logical_sha256, "GENERATION_BACKUP_CHANGED");
        CheckContext(active.sync_context_path);
        Ensure(ArchiveFolder);
        var folder = Path.Combine(ArchiveFolder, operationId); Ensure(folder);
        var receipt = BackupLocations.CopyVerified(backup, folder);
        var archive = new GenerationArchiveReceipt(active.database_id, w.Folder, active.sync_context_path, receipt.Path, receipt.Sha256, backup.Manifest.logical_sha256, ContextDigest(active.sync_context_path), Workspace.Now());
        var path = Path.Combine(folder, "archive-receipt.json");
        DatabaseGenerations.WriteDurable(path, DatabaseGenerations.EncodeArchive(archive), false);
        return path;
    }
    /// <summary>
    /// Re-validates an archive receipt of at most 64 KiB against the binding it should describe.
    /// The backup must sit in the same folder as the receipt. The backup is inspected again and the
    /// context digest recomputed, so any change after ArchiveCurrent is reported as
    /// GENERATION_ARCHIVE_CHANGED.
    /// </summary>
    private GenerationArchiveReceipt VerifyArchived(string path, GenerationBinding expected) {
        GenerationWire.Need(SamePath(Path.GetDirectoryName(Path.GetDirectoryName(path))!, ArchiveFolder) && Path.GetFileName(path) == "archive-receipt.json", "GENERATION_ARCHIVE_PATH");
        var a = JsonSerializer.Deserialize<GenerationArchiveReceipt>(DatabaseGenerations.ReadBounded(path, 64 * 1024)) ?? throw new InvalidDataException("GENERATION_ARCHIVE_JSON");
        DatabaseGenerations.ValidateArchive(a);
        GenerationWire.Need(a.database_id == expected.database_id && SamePath(a.workspace_path, expected.workspace_path) && SamePath(a.sync_context_path, expected.sync_context_path) && SamePath(Path.GetDirectoryName(a.backup_path)!, Path.GetDirectoryName(path)!), "GENERATION_ARCHIVE_BINDING");
        var b = WorkspaceBackup.InspectAt(a.backup_path, Path.GetDirectoryName(path)!);
        GenerationWire.Need(b.Sha256 == a.backup_sha256 && b.Manifest.logical_sha256 == a.logical_sha256 && ContextDigest(a.sync_context_path) == a.sync_context_digest, "GENERATION_ARCHIVE_CHANGED");
        return a;
    }
    /// <summary>
    /// Does nothing before migration. Otherwise it links a backup, named by its hash, to the active
    /// database id. The record is written once, and later calls for the same backup must serialize
    /// to identical bytes.
    /// </summary>
    internal void RecordBackupBinding(Workspace w, BundleReceipt receipt) {
        if (!File.Exists(CatalogFile)) return;
        var active = ActiveBinding(w);
        var folder = Path.Combine(root, "backup-bindings"); Ensure(folder);
        var path = Path.Combine(folder, receipt.Sha256 + ".json");
        var record = new GenerationBackupBinding(active.database_id, receipt.Sha256, receipt.Manifest.logical_sha256);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record);
        // The byte-for-byte comparison makes repeated calls idempotent, while the same backup
        // recorded under another generation is reported as a conflict.
        if (File.Exists(path)) GenerationWire.Need(DatabaseGenerations.ReadBounded(path, 64 * 1024).SequenceEqual(bytes), "GENERATION_BACKUP_BINDING_CONFLICT");
        else DatabaseGenerations.WriteDurable(path, bytes, false);
    }
    /// <summary>
    /// A backup may be restored in place only if RecordBackupBinding tied it to the current active
    /// generation and the workspace still holds exactly the backup's logical data; otherwise the
    /// restore would discard changes.
    /// </summary>
    internal void RequireSameGenerationBackup(Workspace w, BundleReceipt receipt) {
        var active = ActiveBinding(w);
        var path = Path.Combine(root, "backup-bindings", receipt.Sha256 + ".json");
        GenerationWire.Need(File.Exists(path), "GENERATION_BACKUP_IDENTITY_UNKNOWN");
        var record = JsonSerializer.Deserialize<GenerationBackupBinding>(DatabaseGenerations.ReadBounded(path, 64 * 1024));
        GenerationWire.Need(record != null && record.database_id == active.database_id && record.backup_sha256 == receipt.Sha256 && record.logical_sha256 == receipt.Manifest.logical_sha256, "GENERATION_BACKUP_BINDING_CONFLICT");
        GenerationWire.Need(Logical(w) == receipt.Manifest.logical_sha256, "RESTORE_DATA_CONFLICT");
    }
    /// <summary>
    /// Restore candidates are the inactive generations that carry an archive receipt.
    /// RecoverGenerationAsync attaches a receipt to each generation it retires.
    /// </summary>
    internal GenerationBinding[] ArchivedGenerations(Workspace w) {
        var active = ActiveBinding(w);
        return Catalog().generations.Where(x => x.database_id != active.database_id && x.archive_receipt_path != null).ToArray();
    }

    /// <summary>
    /// The revision is zero-padded to nine digits: 42 becomes registry-map-000000042.json in the
    /// operational context's transport-registry folder.
    /// </summary>
    internal bool HasGenerationMap(long revision) => File.Exists(Path.Combine(OperationalRoot, "transport-registry", $"registry-map-{revision:D9}.json"));
    private string LocalRestoreFile => Path.Combine(root, "local-restore.json");
    private bool LocalRestorePending => File.Exists(LocalRestoreFile);
    /// <summary>
    /// Used when the restored workspace holds the same logical data as the active one. The intent
    /// is made durable before any catalog or pointer change, so a crash leaves GenerationPending
    /// true and RecoverPendingAsync can finish the work.
    /// </summary>
    internal void ActivateSameGenerationRestored(Workspace prior, Workspace next) {
        var active = ActiveBinding(prior);
        var logical = Logical(prior);
        GenerationWire.Need(logical == Logical(next), "RESTORE_DATA_CONFLICT");
        var intent = new LocalRestoreIntent(Workspace.Id(), active.database_id, active.activation_sequence, prior.Folder, next.Folder, active.sync_context_path, logical, ContextDigest(active.sync_context_path));
        DatabaseGenerations.WriteDurable(LocalRestoreFile, JsonSerializer.SerializeToUtf8Bytes(intent), false);
        CompleteLocalRestore();
    }
    /// <summary>
    /// Replays a local restore intent of at most 64 KiB and can run again after an interruption.
    /// The catalog and the pointer may each name either the prior or the target workspace, so it
    /// succeeds whether it stopped before or after rewriting them. Both workspaces must still hold
    /// the recorded logical data.
    /// </summary>
    private Workspace CompleteLocalRestore() {
        var bytes = DatabaseGenerations.ReadBounded(LocalRestoreFile, 64 * 1024);
        var r = JsonSerializer.Deserialize<LocalRestoreIntent>(bytes) ?? throw new InvalidDataException("LOCAL_RESTORE_JSON");
        GenerationWire.Need(GenerationWire.Uuid(r.operation_id) && GenerationWire.Uuid(r.database_id) && r.activation_sequence > 0 && GenerationWire.Hash(r.logical_sha256) && GenerationWire.Hash(r.context_digest), "LOCAL_RESTORE_INVALID");
        var c = Catalog(); var active = c.generations.Single(x => x.database_id == c.active_database_id);
        GenerationWire.Need(active.database_id == r.database_id && active.activation_sequence == r.activation_sequence && SamePath(active.sync_context_path, r.context) && (SamePath(active.workspace_path, r.prior_workspace) || SamePath(active.workspace_path, r.target_workspace)), "LOCAL_RESTORE_BINDING");
        // The pointer is decoded the same way Open decodes it: no LAB part means the context is
        // root, otherwise root\LAB-….
        SafeFile(Pointer); var (folder, lab) = DecodePointer(File.ReadAllText(Pointer));
        var activeFolder = Path.Combine(Workspace.Audit, folder);
        var ctx = lab == null ? root : Path.Combine(root, lab);
        GenerationWire.Need(SamePath(ctx, r.context) && (SamePath(activeFolder, r.prior_workspace) || SamePath(activeFolder, r.target_workspace)), "LOCAL_RESTORE_POINTER");
        var target = Workspace.ReopenTest(r.target_workspace);
        GenerationWire.Need(Logical(target) == r.logical_sha256 && ContextDigest(ctx) == r.context_digest, "LOCAL_RESTORE_CHANGED");
        GenerationWire.Need(Logical(Workspace.ReopenTest(r.prior_workspace)) == r.logical_sha256, "LOCAL_RESTORE_CHANGED");
        // Only the active binding's workspace path changes. Its database id, sequence and context
        // stay the same because this is a restore within one generation.
        var next = active with { workspace_path = target.Folder }; CheckBinding(next);
        DatabaseGenerations.WriteDurable(CatalogFile, JsonSerializer.SerializeToUtf8Bytes(c with { generations = c.generations.Select(x => x.database_id == active.database_id ? next : x).ToArray() }), true);
        // DecodePointer is called here only to validate the new pointer text before it is written;
        // its result is discarded.
        var ptr = Path.GetFileName(target.Folder) + (lab == null ? "" : "|" + lab); DecodePointer(ptr);
        DatabaseGenerations.WriteDurable(Pointer, Encoding.UTF8.GetBytes(ptr), true); labCache = lab;
        // The intent bytes are kept under ArchiveFolder as local-restore-<operation id>.json. A
        // copy left by an earlier interrupted run must be identical.
        Ensure(ArchiveFolder); var archive = Path.Combine(ArchiveFolder, "local-restore-" + r.operation_id + ".json");
        if (File.Exists(archive)) GenerationWire.Need(DatabaseGenerations.ReadBounded(archive, 64 * 1024).SequenceEqual(bytes), "LOCAL_RESTORE_ARCHIVE_CONFLICT");
        else DatabaseGenerations.WriteDurable(archive, bytes, false);
        // The intent is deleted last, so GenerationPending stays true until every step above has
        // succeeded.
        File.Delete(LocalRestoreFile);
        return target;
    }
    /// <summary>
    /// A local restore and a generation transition pending together are refused. A local restore
    /// needs no server, so a client is created only for the generation path.
    /// </summary>
    internal async Task<Workspace> RecoverPendingAsync(CancellationToken ct) {
        GenerationWire.Need(!LocalRestorePending || !Transition.Exists, "MULTIPLE_GENERATION_TRANSITIONS");
        if (LocalRestorePending) return CompleteLocalRestore();
        using var client = new PostmanClient(EasyKeys.ReadWin(), null);
        return await RecoverGenerationAsync(client, ct);
    }
    /// <summary>
    /// Produces, without writing anything, the indented JSON a caller can review before migration:
    /// paths, logical hash, context digest, and a name and hash for each cached revision-*.zip in
    /// ordinal order.
    /// </summary>
    internal string InitialMigrationEvidence(Workspace w) {
        GenerationWire.Need(!GenerationPending && !File.Exists(CatalogFile), "GENERATION_MIGRATION_ALREADY_BOUND");
        w.Check(); CheckContext(OperationalRoot);
        var caches = Directory.GetFiles(Cache, "revision-*.zip").OrderBy(x => x, StringComparer.Ordinal).Select(p => {
            SafeFile(p); return new { file = Path.GetFileName(p), sha256 = BackupGuard.Hash(p) };
        }).ToArray();
        return JsonSerializer.Serialize(new { database_path = w.Folder, sync_context_path = OperationalRoot, logical_sha256 = Logical(w), context_digest = ContextDigest(OperationalRoot), registry_caches = caches }, new JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Accepts an approved manifest only when its fixed field set parses, its constants match
    /// (HIAI_GENERATION, version 1, activation 1), it names this workspace and context, the live
    /// server status agrees, and the local hashes still match. The manifest bytes are stored before
    /// the catalog is written.
    /// </summary>
    internal async Task RegisterInitialManifestAsync(Workspace w, PostmanClient client, byte[] approvedManifest, CancellationToken ct) {
        using var doc = TransferFormat.Parse(approvedManifest);
        TransferFormat.Fields(doc.RootElement, "contract", "version", "database_id", "activation_sequence", "workspace_path", "sync_context_path", "logical_sha256", "sync_context_digest", "registry_high_watermark", "history_high_watermark", "server_migration_manifest_sha256");
        var m = JsonSerializer.Deserialize<InitialGenerationManifest>(doc.RootElement) ?? throw new InvalidDataException("GENERATION_MIGRATION_JSON");
        GenerationWire.Need(m.contract == "HIAI_GENERATION" && m.version == 1 && GenerationWire.Uuid(m.database_id) && m.activation_sequence == 1 && GenerationWire.Hash(m.server_migration_manifest_sha256) && SamePath(m.workspace_path, w.Folder) && SamePath(m.sync_context_path, OperationalRoot), "GENERATION_MIGRATION_INVALID");
        var status = await client.GenerationStatusAsync(ct);
        // Both watermarks must equal the server's exactly, so a server that has moved on since
        // approval is refused.
        GenerationWire.Need(status.active_database_id == m.database_id && status.activation_sequence == m.activation_sequence && status.registry_high_watermark == m.registry_high_watermark && status.history_high_watermark == m.history_high_watermark, "GENERATION_MIGRATION_MISMATCH");
        GenerationWire.Need(status.mobile_gate == "HOLD" && !GenerationPending && !File.Exists(CatalogFile) && GenerationWire.Hash(m.logical_sha256) && GenerationWire.Hash(m.sync_context_digest) && Logical(w) == m.logical_sha256 && ContextDigest(OperationalRoot) == m.sync_context_digest, "GENERATION_MIGRATION_HASH");
        var evidence = Path.Combine(root, "initial-generation-manifest.json");
        // A rerun after an interruption finds the stored manifest and must present the same bytes;
        // a different approved manifest is a conflict.
        if (File.Exists(evidence)) GenerationWire.Need(DatabaseGenerations.ReadBounded(evidence, 64 * 1024).SequenceEqual(approvedManifest), "GENERATION_MIGRATION_PROOF_CONFLICT");
        else DatabaseGenerations.WriteDurable(evidence, approvedManifest, false);
        RegisterVerifiedInitial(w, status, m.logical_sha256, m.sync_context_digest);
    }

    /// <summary>
    /// Standard state folder under Workspace.Audit, which satisfies the constructor's EASY_SYNC_
    /// prefix rule.
    /// </summary>
    internal static string DefaultRoot => Path.Combine(Workspace.Audit, "EASY_SYNC_STATE_100");
    /// <summary>
    /// Null means the operational context is root itself. It is set from the pointer by Open and
    /// updated each time the pointer is rewritten; before Open, every OperationalRoot-based path
    /// refers to root.
    /// </summary>
    private string? labCache; private string OperationalRoot => labCache == null ? root : Path.Combine(root, labCache);
    private string Pointer => Path.Combine(root, "active.txt"); private string Cache => Path.Combine(OperationalRoot, "registry");
    private string Archive => Path.Combine(OperationalRoot, "received"); private string Receipts => Path.Combine(OperationalRoot, "committed");
    /// <summary>
    /// Rejects directories and reparse points. File.GetAttributes throws for a missing path, so
    /// callers test File.Exists first wherever a file is optional.
    /// </summary>
    internal static void SafeFile(string p) => Workspace.Need((File.GetAttributes(p) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0, "UNSAFE_SYNC_FILE");
    /// <summary>
    /// Creates the folder if needed, then checks it with DirectorySafe.
    /// </summary>
    private static void Ensure(string p) { Directory.CreateDirectory(p); Workspace.DirectorySafe(p); }
    /// <summary>
    /// Checks the path rule, creates root if needed, takes the lock, and then creates or checks the
    /// three base subfolders.
    /// </summary>
    internal EasyState(string folder) {
        Workspace.Guard(); root = Path.GetFullPath(folder);
        Workspace.Need(string.Equals(Path.GetDirectoryName(root), Workspace.Audit, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(root).StartsWith("EASY_SYNC_", StringComparison.Ordinal), "SYNC_STATE_PATH");
        fresh = !Directory.Exists(root) && !File.Exists(root); Ensure(root);
        var lockPath = Path.Combine(root, "session.lock");
        // An existing lock file must be a regular file before it is opened.
        if (File.Exists(lockPath)) SafeFile(lockPath);
        lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // If folder setup fails, the lease is released before rethrowing, so a failed constructor
        // does not leave the lock held.
        try { if (fresh) { Ensure(Cache); Ensure(Archive); Ensure(Receipts); } else { Workspace.DirectorySafe(Cache); Workspace.DirectorySafe(Archive); Workspace.DirectorySafe(Receipts); } }
        catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Reopens the workspace named by the pointer and restores labCache from it, checking the LAB
    /// context folders. Without a pointer, only a fresh root may continue: it creates a new
    /// HD-EASY-&lt;guid&gt; workspace and points at it.
    /// </summary>
    internal Workspace Open() {
        if (File.Exists(Pointer)) {
            SafeFile(Pointer); var (f, lab) = DecodePointer(File.ReadAllText(Pointer)); labCache = lab;
            if (lab != null) { Workspace.DirectorySafe(OperationalRoot); Workspace.DirectorySafe(Cache); Workspace.DirectorySafe(Archive); Workspace.DirectorySafe(Receipts); }
            return Workspace.ReopenTest(Path.Combine(Workspace.Audit, f));
        }
        Workspace.Need(fresh, "ACTIVE_POINTER_MISSING");
        var w = new Workspace(Path.Combine(Workspace.Audit, "HD-EASY-" + Guid.NewGuid().ToString("N"))); Activate(w); return w;
    }
    /// <summary>
    /// Accepts "HD-EASY-&lt;32 hex&gt;" or "HD-RESTORED-&lt;32 hex&gt;", optionally followed by
    /// "|LAB-&lt;32 hex&gt;". For example, "HD-EASY-…|LAB-…" yields the folder name and lab name,
    /// while three parts or uppercase hex fail ACTIVE_POINTER.
    /// </summary>
    internal static (string folder, string? lab) DecodePointer(string text) {
        var x = text.Split('|'); Workspace.Need(x.Length is 1 or 2 && Regex.IsMatch(x[0], @"\AHD-(?:EASY|RESTORED)-[0-9a-f]{32}\z") &&
            (x.Length == 1 || Regex.IsMatch(x[1], @"\ALAB-[0-9a-f]{32}\z")), "ACTIVE_POINTER"); return (x[0], x.Length == 2 ? x[1] : null);
    }
    /// <summary>
    /// Writes the pointer for the workspace together with the current labCache, through a temporary
    /// file that replaces the old pointer.
    /// </summary>
    private void Activate(Workspace w) {
        w.Check();
        if (File.Exists(Pointer)) SafeFile(Pointer);
        Atomic(Pointer, Encoding.UTF8.GetBytes(Path.GetFileName(w.Folder) + (labCache == null ? "" : "|" + labCache)), true);
    }
    /// <summary>
    /// Moves to a new LAB context. The pointer must still name the prior workspace and current lab,
    /// so a concurrent change is caught. The new LAB folder and its subfolders, plus a receipt in
    /// the next workspace, are created before the pointer switch. Until that last write, the prior
    /// workspace stays active.
    /// </summary>
    internal void ActivateLabReset(Workspace prior, Workspace next, BundleReceipt backup) {
        prior.Check(); next.Check(); SafeFile(Pointer);
        var pointer = File.ReadAllText(Pointer);
        var (activeFolder, activeLab) = DecodePointer(pointer);
        Workspace.Need(activeFolder == Path.GetFileName(prior.Folder) && activeLab == labCache, "LAB_RESET_ACTIVE_CHANGED");
        var lab = "LAB-" + Guid.NewGuid().ToString("N");
        var folder = Path.Combine(root, lab);
        Workspace.Need(!Directory.Exists(folder) && !File.Exists(folder), "LAB_CACHE_EXISTS");
        Ensure(folder);
        foreach (var name in new[] { "registry", "received", "committed" }) Ensure(Path.Combine(folder, name));
        // The receipt stores the old pointer text and backup identity inside the new workspace,
        // linking it to what it replaced.
        ZipCsvReader.WriteNew(Path.Combine(next.Folder, "lab-reset-receipt.json"),
            JsonSerializer.SerializeToUtf8Bytes(new { previous_pointer = pointer, previous_workspace = prior.Folder, backup_path = backup.Path, backup_sha256 = backup.Sha256, reset_at = Workspace.Now() }));
        Atomic(Pointer, Encoding.UTF8.GetBytes(Path.GetFileName(next.Folder) + "|" + lab), true);
        labCache = lab;
    }
    /// <summary>
    /// Writes a uniquely named temporary file in the target's own folder and then moves it onto the
    /// target. With replace false, File.Move throws if the target already exists, so callers that
    /// create files once rely on that.
    /// </summary>
    private static void Atomic(string path, byte[] bytes, bool replace = false) {
        var folder = Path.GetDirectoryName(path)!; Workspace.DirectorySafe(folder);
        var temp = Path.Combine(folder, "pending-" + Guid.NewGuid().ToString("N") + ".tmp");
        ZipCsvReader.WriteNew(temp, bytes); File.Move(temp, path, replace);
    }
    /// <summary>
    /// Returns file bytes only when their hash equals the expected value.
    /// </summary>
    private static byte[] Read(string p, string hash) {
        SafeFile(p); var bytes = ZipCsvReader.ReadInput(p);
        Workspace.Need(ZipCsvReader.Hash(bytes) == hash, "SYNC_ARCHIVE_HASH"); return bytes;
    }
    /// <summary>
    /// File identity for a packet is device--id; the packet must pass PostmanClient.Valid first.
    /// </summary>
    private static string Key(PostmanItem x) { Workspace.Need(PostmanClient.Valid(x), "BAD_PACKET"); return x.device + "--" + x.id; }
    private string ZipPath(PostmanItem x) => Path.Combine(Archive, Key(x) + ".zip");
    /// <summary>
    /// The hash is checked before anything is written. An existing file is re-verified instead of
    /// overwritten, so a repeated download of the same packet is harmless and a mismatching one
    /// fails.
    /// </summary>
    internal void SaveDownload(PostmanItem x, byte[] bytes) {
        Workspace.Need(ZipCsvReader.Hash(bytes) == x.sha256, "DOWNLOAD_HASH");
        var p = ZipPath(x);
        if (File.Exists(p)) { Read(p, x.sha256); return; }
        Atomic(p, bytes); Read(p, x.sha256);
    }
    /// <summary>
    /// Non-generation registry publish. It returns null when the workspace has no registry
    /// metadata. Otherwise it caches one revision-&lt;9 digits&gt;.zip per registry revision,
    /// refuses a revision older than the newest cached one, and verifies the cached zip against the
    /// current assets and CSV hash before returning it.
    /// </summary>
    internal RegistryPacket? Registry(Workspace w) {
        w.Check(); using (var db = Database.Database.OpenReadSnapshot(w.PathDb)) if (MasterRegistry.Metadata(db) == null) return null;
        var (assets, meta) = RegistryExport.ReadSnapshot(w);
        Workspace.Need(meta.Revision <= 999_999_999, "REGISTRY_TRANSPORT_LIMIT");
        var csv = RegistryExport.Encode(assets);
        var path = Path.Combine(Cache, "revision-" + meta.Revision.ToString("D9", CultureInfo.InvariantCulture) + ".zip");
        // [9..] strips the "revision-" prefix: revision-000000042 gives 42. With no cached files
        // the maximum defaults to 0.
        var latest = Directory.GetFiles(Cache, "revision-*.zip").Select(f => long.Parse(Path.GetFileNameWithoutExtension(f)[9..], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        Workspace.Need(meta.Revision >= latest, "REGISTRY_REVISION_BEHIND_CACHE");
        if (!File.Exists(path)) {
            // The export must carry the revision just read; a different one means the registry
            // changed between the two reads.
            var e = RegistryExport.Publish(w, Workspace.Now()); Workspace.Need(e.Revision == meta.Revision, "REGISTRY_CHANGED");
            var exported = Read(e.Path, e.ZipSha256);
            Workspace.Need(exported.Length <= 1024 * 1024, "REGISTRY_TRANSPORT_LIMIT"); Atomic(path, exported);
        }
        SafeFile(path); var bytes = ZipCsvReader.ReadInput(path);
        var verified = RegistryExport.Verify(bytes);
        Workspace.Need(verified.Export.registry_revision == meta.Revision && verified.Export.csv_sha256 == ZipCsvReader.Hash(csv) && verified.Assets.SequenceEqual(assets), "REGISTRY_REVISION_CONFLICT");
        Workspace.Need(bytes.Length <= 1024 * 1024 && meta.Revision <= 999_999_999, "REGISTRY_TRANSPORT_LIMIT");
        return new RegistryPacket(meta.Revision, ZipCsvReader.Hash(bytes), bytes);
    }
    /// <summary>
    /// Yields receipts lazily in ordinal file-name order, so validation happens as the caller
    /// iterates. Names must number from 1 with no gaps and carry the packet key, for example
    /// 000000000001-&lt;device&gt;--&lt;id&gt;, and each key may appear once.
    /// </summary>
    private IEnumerable<PostmanItem> Committed() {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var seenSequence = 0;
        foreach (var p in Directory.GetFiles(Receipts, "*.json").OrderBy(x => x, StringComparer.Ordinal)) {
            SafeFile(p);
            var x = JsonSerializer.Deserialize<PostmanItem>(File.ReadAllBytes(p)) ?? throw new InvalidDataException("RECEIPT_JSON");
            var name = Path.GetFileNameWithoutExtension(p);
            Workspace.Need(PostmanClient.Valid(x) && name == (++seenSequence).ToString("D12", CultureInfo.InvariantCulture) + "-" + Key(x) && seen.Add(Key(x)), "RECEIPT_IDENTITY");
            yield return x;
        }
    }
    /// <summary>
    /// True when every row in the packet already exists with equal values. One exception: a row
    /// whose index 5 is OPEN in inventory_sessions still counts as present when the stored row has
    /// FINISHED there. Indices 0, 1, 2, 3 and 6 must match, and so must 8 through 14 when the
    /// incoming index 8 is non-null. That session is then validated, and an older OPEN copy does
    /// not trigger a re-import.
    /// </summary>
    internal static bool Covered(Workspace w, byte[] bytes) {
        using var db = Database.Database.OpenReadSnapshot(w.PathDb); var rows = DataIntegrity.Rows(ZipCsvReader.Read(bytes));
        foreach (var r in rows) if (!DataIntegrity.ExistsEqual(db, r)) {
            if (r.Table != "inventory_sessions" || !Equals(r.Values[5], "OPEN")) return false;
            var prior = DataIntegrity.Stored(db, true, $"inventory_session_id IS {DataIntegrity.Literal(r.Values[0])}").SingleOrDefault();
            // Enumerable.Range(8, 7) yields indices 8 to 14.
            if (prior == null || !Equals(prior.Values[5], "FINISHED") || !new[] { 0, 1, 2, 3, 6 }.All(i => Equals(r.Values[i], prior.Values[i])) || (r.Values[8] != null && !Enumerable.Range(8, 7).All(i => Equals(r.Values[i], prior.Values[i])))) return false;
            DataIntegrity.ValidateSession(db, (string)r.Values[0]);
        }
        return true;
    }
    /// <summary>
    /// Import runs only when the packet is not yet covered. The import must PASS for these exact
    /// bytes, and afterwards the packet must read back as covered. A failed import reports
    /// IMPORT_&lt;status&gt;_&lt;reason&gt;.
    /// </summary>
    private static void Apply(Workspace w, byte[] bytes, string p) {
        if (Covered(w, bytes)) return;
        var r = w.Import(p); Workspace.Need(r.status == "PASS" && r.source_sha256 == ZipCsvReader.Hash(bytes), "IMPORT_" + r.status + "_" + (r.reason ?? "UNKNOWN"));
        Workspace.Need(Covered(w, bytes), "IMPORT_READBACK");
    }
    /// <summary>
    /// Re-applies every committed packet in receipt order. Covered makes the replay skip packets
    /// already present.
    /// </summary>
    internal void Recover(Workspace w) { w.Check(); foreach (var x in Committed()) { var p = ZipPath(x); Apply(w, Read(p, x.sha256), p); } }
    internal void ActivateRestored(Workspace w) { Recover(w); Activate(w); }
    /// <summary>
    /// Returns true only when a new receipt was written. A packet already receipted must be
    /// identical and is re-applied, returning false; a differing one conflicts. The new sequence is
    /// the receipt count plus one: with 3 receipts it becomes 000000000004-&lt;key&gt;.json.
    /// </summary>
    internal bool Commit(Workspace w, PostmanItem x) {
        var p = ZipPath(x); var bytes = Read(p, x.sha256); var receipts = Committed().ToArray();
        var old = receipts.SingleOrDefault(y => Key(y) == Key(x));
        if (old != null) { Workspace.Need(old == x, "PACKET_RECEIPT_CONFLICT"); Apply(w, bytes, p); return false; }
        Apply(w, bytes, p);
        var sequenceCandidate = receipts.Length + 1; Atomic(Path.Combine(Receipts, sequenceCandidate.ToString("D12", CultureInfo.InvariantCulture) + "-" + Key(x) + ".json"), JsonSerializer.SerializeToUtf8Bytes(x));
        // Reading the receipts back confirms that the new file parses and fits the numbering rules
        // of Committed.
        Workspace.Need(Committed().Any(y => y == x), "COMMIT_RECEIPT_READBACK");
        return true;
    }

    private string LastSyncFile => Path.Combine(OperationalRoot, "last-successful-sync.txt");
    /// <summary>
    /// Returns null when no sync has been recorded. The file may hold at most 128 bytes in
    /// round-trip "O" format, and the offset must be zero.
    /// </summary>
    internal DateTimeOffset? LastSuccessfulSync() {
        if (!File.Exists(LastSyncFile)) return null;
        SafeFile(LastSyncFile); Workspace.Need(new FileInfo(LastSyncFile).Length <= 128, "SYNC_TIME_SIZE");
        Workspace.Need(DateTimeOffset.TryParseExact(File.ReadAllText(LastSyncFile), "O", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var value) && value.Offset == TimeSpan.Zero, "SYNC_TIME_FORMAT");
        return value;
    }
    /// <summary>
    /// Converts the time to UTC before formatting, so LastSuccessfulSync's zero-offset check
    /// accepts it.
    /// </summary>
    internal void RecordSuccessfulSync(DateTimeOffset at) {
        if (File.Exists(LastSyncFile)) SafeFile(LastSyncFile);
        Atomic(LastSyncFile, Encoding.UTF8.GetBytes(at.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)), true);
    }
    /// <summary>
    /// Binds to the active generation first, so Run takes its generation-mode registry and history
    /// paths with the server's current status.
    /// </summary>
    internal async Task<SyncReceipt> RunGeneration(Workspace w, PostmanClient client, Func<Action, Task> local, CancellationToken ct) {
        var generation = await BindActiveAsync(w, client, ct);
        return await Run(w, client, local, ct, generation);
    }
    /// <summary>
    /// The local callback wraps every local step. Each packet is saved and committed locally before
    /// it is acknowledged, so an ack always follows a durable commit; a retry after a crash
    /// re-downloads and finds a matching receipt.
    /// </summary>
    internal async Task<SyncReceipt> Run(Workspace w, PostmanClient client, Func<Action, Task> local, CancellationToken ct, GenerationStatus? generation = null) {
        int imported = 0, acked = 0; long published = 0;
        await local(() => Recover(w));
        ct.ThrowIfCancellationRequested();
        foreach (var x in await client.Pending(ct)) {
            ct.ThrowIfCancellationRequested();
            var bytes = await client.Download(x, ct);
            await local(() => { SaveDownload(x, bytes); if (Commit(w, x)) imported++; });
            ct.ThrowIfCancellationRequested();
            await client.Ack(x, ct); acked++;
        }
        // In generation mode, a packet staged under the current activation is published again
        // before anything new is built, so a stage left unpublished reaches the server first.
        RegistryPacket? replay = null;
        if (generation != null) {
            await local(() => replay = PendingGenerationRegistry(w, generation));
            if (replay != null) {
                await client.Publish(replay, ct);
                // The local copy of the watermark is raised to the replayed revision, so
                // GenerationRegistry below sees it as the server's floor.
                generation = generation with { registry_high_watermark = Math.Max(generation.registry_high_watermark, replay.Revision) };
                published = replay.Revision;
            }
        }
        RegistryPacket? packet = null;
        await local(() => packet = generation == null ? Registry(w) : GenerationRegistry(w, generation));
        if (packet != null) {
            // Skips publishing a second time when the freshly computed packet equals the one just
            // replayed.
            if (replay == null || replay.Revision != packet.Revision || replay.Hash != packet.Hash) await client.Publish(packet, ct);
            published = packet.Revision;
        }
        TaskPublication[] plans = Array.Empty<TaskPublication>();
        TaskSyncReceipt tasks;
        // Task failures do not stop the sync. The error becomes TASK_SNAPSHOT_<exception type> in
        // the receipt with the planned count, and results and users still run. Cancellation is not
        // caught.
        try {
            await local(() => plans = TaskPublisher.Snapshot(w.PathDb));
            tasks = await TaskPublisher.Publish(plans, client, ct);
        } catch (Exception e) when (!ct.IsCancellationRequested) {
            tasks = new TaskSyncReceipt(plans.Length, 0, "TASK_SNAPSHOT_" + e.GetType().Name);
        }
        // The registry transport revision is passed on so generation-mode history can refer to it.
        var results = await RunResults(w, client, plans, local, ct, generation, packet?.Revision);
        var users = await RunUsers(w, client, local, ct);
        return new SyncReceipt(imported, acked, published, tasks, results, users);
    }
    /// <summary>
    /// Starts a reset. It prepares a fresh workspace and backup, creates an empty LAB context, and
    /// archives the current generation. It then records a RESET request with a new target id, the
    /// expected activation sequence, the backup hash and the archive receipt hash.
    /// RecoverGenerationAsync carries out the server switch and the local commit.
    /// </summary>
    internal async Task<(Workspace, string)> ResetGenerationAsync(Workspace prior, PostmanClient client, CancellationToken ct) {
        var active = await BindActiveAsync(prior, client, ct);
        var old = ActiveBinding(prior);
        var (next, backup) = LabReset.Prepare(prior);
        var operation = Workspace.Id(); var targetId = Workspace.Id();
        // The new context exists before the intent is written, so its digest, with empty
        // subfolders and no transport folders, can be recorded for RecoverGenerationAsync to
        // compare.
        var pendingLab = Path.Combine(root, "LAB-" + Guid.NewGuid().ToString("N")); Ensure(pendingLab);
        foreach (var name in new[] { "registry", "received", "committed" }) Ensure(Path.Combine(pendingLab, name));
        var archive = ArchiveCurrent(prior, old, backup, operation);
        var request = new GenerationSwitchRequest("HIAI_GENERATION", 1, operation, "RESET", old.database_id, targetId, active.activation_sequence, backup.Sha256, BackupGuard.Hash(archive));
        Transition.Prepare(request, prior.Folder, next.Folder, old.sync_context_path, pendingLab, archive, EasyState.Logical(next), EasyState.ContextDigest(pendingLab));
        return (await RecoverGenerationAsync(client, ct), archive);
    }
    /// <summary>
    /// Restores an archived generation. The chosen archive is verified, a restored workspace is
    /// built from it, prior user state is merged in, and the current generation is archived with
    /// the pre-restore backup. The target keeps its old sync context, whose digest is recorded in
    /// the intent.
    /// </summary>
    internal async Task<(Workspace, string)> RestoreGenerationAsync(Workspace prior, string targetId, PostmanClient client, CancellationToken ct) {
        var active = await BindActiveAsync(prior, client, ct);
        var old = ActiveBinding(prior); var target = ArchivedGenerations(prior).Single(x => x.database_id == targetId);
        var archived = VerifyArchived(target.archive_receipt_path!, target);
        var restored = WorkspaceBackup.RestoreArchived(prior, archived);
        AssetArchive.Ensure(restored.Restored);
        SpImportGuard.Ensure(restored.Restored);
        GenerationUserState.Merge(prior, restored.Restored);
        var operation = Workspace.Id();
        var priorArchive = ArchiveCurrent(prior, old, restored.BeforeRestore, operation);
        var request = new GenerationSwitchRequest("HIAI_GENERATION", 1, operation, "RESTORE", old.database_id, targetId, active.activation_sequence, restored.BeforeRestore.Sha256, BackupGuard.Hash(priorArchive));
        Transition.Prepare(request, prior.Folder, restored.Restored.Folder, old.sync_context_path, target.sync_context_path, priorArchive, EasyState.Logical(restored.Restored), EasyState.ContextDigest(target.sync_context_path));
        return (await RecoverGenerationAsync(client, ct), priorArchive);
    }
    /// <summary>
    /// Finishes a pending generation switch and can run again after an interruption. It re-checks
    /// the pointer, the prior binding, the archive receipt, and the prior and target workspaces. It
    /// then asks the server to switch, or fetches the receipt when the server already switched.
    /// Last, it rewrites the catalog and pointer and marks the transition complete.
    /// </summary>
    internal async Task<Workspace> RecoverGenerationAsync(PostmanClient client, CancellationToken ct) {
        var transition = Transition;
        var intent = transition.Read(); var request = GenerationTransition.Validate(intent); var catalog = Catalog();
        SafeFile(Pointer); var (folder, lab) = DecodePointer(File.ReadAllText(Pointer));
        var activeFolder = Path.Combine(Workspace.Audit, folder);
        var activeContext = lab == null ? root : Path.Combine(root, lab);
        // && binds tighter than ||: the pointer must name the prior workspace with the prior
        // context, or the target workspace with the target context.
        GenerationWire.Need(SamePath(activeFolder, intent.prior_workspace) && SamePath(activeContext, intent.prior_context) ||
            SamePath(activeFolder, intent.target_workspace) && SamePath(activeContext, intent.target_context), "GENERATION_TRANSITION_POINTER");
        CheckContext(intent.target_context); CheckContext(intent.prior_context);
        var prior = catalog.generations.Single(x => x.database_id == request.previous_database_id);
        GenerationWire.Need(SamePath(prior.workspace_path, intent.prior_workspace) && SamePath(prior.sync_context_path, intent.prior_context), "GENERATION_TRANSITION_PRIOR");
        // The receipt's file hash must equal the one sealed into the request before its contents
        // are trusted.
        var archiveHash = BackupGuard.Hash(intent.archive_receipt_path);
        GenerationWire.Need(archiveHash == request.archive_receipt_sha256, "GENERATION_ARCHIVE_CHANGED");
        var archive = VerifyArchived(intent.archive_receipt_path, prior);
        GenerationWire.Need(archive.backup_sha256 == request.backup_sha256 && Logical(Workspace.ReopenTest(intent.prior_workspace)) == archive.logical_sha256, "GENERATION_ARCHIVE_CHANGED");
        var candidate = Workspace.ReopenTest(intent.target_workspace);
        GenerationWire.Need(Logical(candidate) == intent.target_logical_sha256 && ContextDigest(intent.target_context) == intent.target_context_digest, "GENERATION_TARGET_CHANGED");
        var status = await client.GenerationStatusAsync(ct);
        // A receipt already recorded in the intent means the server step finished earlier, so it
        // is skipped on a rerun.
        if (intent.receipt == null) {
            GenerationReceipt receipt;
            // The server still on the previous id and sequence means the switch was never sent.
            // The server on the target at sequence plus one, with checked overflow, means it was
            // applied and only the receipt is missing. Any other state is refused.
            if (status.active_database_id == request.previous_database_id && status.activation_sequence == request.expected_activation_sequence)
                receipt = await client.GenerationSwitchAsync(intent.request, ct);
            else if (status.active_database_id == request.target_database_id && status.activation_sequence == checked(request.expected_activation_sequence + 1))
                receipt = await client.GenerationReceiptAsync(request.operation_id, ct);
            else throw new InvalidOperationException("GENERATION_TRANSITION_SERVER_CHANGED");
            transition.Confirm(receipt);
            // Status is fetched again after confirmation, so ReadyToCommit and the new binding use
            // the post-switch activation sequence.
            status = await client.GenerationStatusAsync(ct);
        }
        transition.ReadyToCommit(status);
        // The new active binding has no archive receipt, while the retiring prior binding gains
        // the one written by ArchiveCurrent.
        var target = new GenerationBinding(request.target_database_id, candidate.Folder, intent.target_context, status.activation_sequence, null); CheckBinding(target);
        var updatedPrior = prior with { archive_receipt_path = intent.archive_receipt_path }; CheckBinding(updatedPrior);
        // Existing entries for the prior and target ids are dropped before both are appended. On
        // restore, this replaces the archived target entry with the new active binding.
        var next = catalog.generations.Where(x => x.database_id != prior.database_id && x.database_id != target.database_id).Concat(new[] { updatedPrior, target }).ToArray();
        DatabaseGenerations.WriteDurable(CatalogFile, JsonSerializer.SerializeToUtf8Bytes(new GenerationCatalog(target.database_id, next)), true);
        // A target context equal to root yields a pointer without a LAB part.
        var targetLab = SamePath(intent.target_context, root) ? null : Path.GetFileName(intent.target_context);
        var pointer = Path.GetFileName(candidate.Folder) + (targetLab == null ? "" : "|" + targetLab);
        DecodePointer(pointer); DatabaseGenerations.WriteDurable(Pointer, Encoding.UTF8.GetBytes(pointer), true); labCache = targetLab;
        // The transition is completed with transition-committed.json in the archive folder, only
        // after the catalog and pointer are durable.
        transition.Complete(Path.Combine(Path.GetDirectoryName(intent.archive_receipt_path)!, "transition-committed.json"));
        return candidate;
    }
    /// <summary>
    /// Releases the mobile gate for the current activation. The request file is keyed by activation
    /// sequence. It is created only while the gate is HOLD and the staged registry at the server's
    /// watermark matches both this generation and the current local registry. A retry resends the
    /// stored bytes with the same operation id, and afterwards the server must report OPEN.
    /// </summary>
    internal async Task<GenerationReceipt> ReleaseMobileAsync(Workspace w, PostmanClient client, CancellationToken ct) {
        var active = await BindActiveAsync(w, client, ct);
        var path = Path.Combine(OperationalRoot, $"mobile-release-{active.activation_sequence}.json");
        byte[] bytes;
        if (File.Exists(path)) bytes = DatabaseGenerations.ReadBounded(path, 16 * 1024);
        else {
            GenerationWire.Need(active.mobile_gate == "HOLD", "MOBILE_NOT_HELD");
            var (map, _) = TransportRevisions.Read(Path.Combine(OperationalRoot, "transport-registry"), active.registry_high_watermark);
            GenerationWire.Need(map.database_id == active.active_database_id && map.activation_sequence == active.activation_sequence, "GENERATION_REGISTRY_NOT_READY");
            var (assets, meta) = RegistryExport.ReadSnapshot(w);
            var snapshot = JsonSerializer.Deserialize<RegistrySnapshot>(GenerationSnapshot(w, map.database_id, map.transport_revision).bytes) ?? throw new InvalidDataException("REGISTRY_SNAPSHOT_JSON");
            GenerationWire.Need(snapshot.Metadata == meta && snapshot.Assets.SequenceEqual(assets), "GENERATION_REGISTRY_NOT_READY");
            bytes = GenerationWire.Encode(new GenerationReleaseRequest("HIAI_GENERATION", 1, Workspace.Id(), active.active_database_id, active.activation_sequence));
            DatabaseGenerations.WriteDurable(path, bytes, false);
        }
        var request = JsonSerializer.Deserialize<GenerationReleaseRequest>(bytes) ?? throw new InvalidDataException("GENERATION_RELEASE_JSON");
        GenerationWire.Validate(request);
        GenerationWire.Need(request.database_id == active.active_database_id && request.expected_activation_sequence == active.activation_sequence, "GENERATION_RELEASE_MISMATCH");
        var receipt = await client.GenerationReleaseAsync(bytes, ct);
        var after = await client.GenerationStatusAsync(ct);
        GenerationWire.Need(after.active_database_id == request.database_id && after.activation_sequence == request.expected_activation_sequence && after.mobile_gate == "OPEN", "GENERATION_RELEASE_MISMATCH");
        return receipt;
    }

    private string HistoryFile => Path.Combine(OperationalRoot, "history-publication-v1.json");
    /// <summary>
    /// Reads the non-generation history cache. The file must be 1 to 90,000,000 bytes, hold the
    /// field set sha256 and payload, and carry a base64 payload whose hash equals sha256.
    /// </summary>
    private HistoryPublication? HistoryStored() {
        if (!File.Exists(HistoryFile)) return null; SafeFile(HistoryFile);
        TransferFormat.Need(new FileInfo(HistoryFile).Length is > 0 and <= 90_000_000, "HISTORY_CACHE_LIMIT");
        using var doc = JsonDocument.Parse(File.ReadAllBytes(HistoryFile)); var r = doc.RootElement;
        TransferFormat.Fields(r, "sha256", "payload");
        var bytes = r.GetProperty("payload").GetBytesFromBase64(); TransferFormat.Need(TransferFormat.Hash(bytes) == TransferFormat.S(r, "sha256"), "HISTORY_CACHE_HASH");
        return HistoryPublisher.Read(bytes);
    }
    /// <summary>
    /// The next revision is one past the prior one, or 1 when none exists, with overflow checked.
    /// The cache is replaced only when a prior one exists, and the read-back must match revision,
    /// digest and payload.
    /// </summary>
    private HistoryPublication StageHistory(HistoryContent s, HistoryPublication? prior) {
        var next = HistoryPublisher.Create(s, checked((prior?.Revision ?? 0) + 1), Workspace.Now());
        Atomic(HistoryFile, JsonSerializer.SerializeToUtf8Bytes(new { sha256 = TransferFormat.Hash(next.Packet.Payload), payload = next.Packet.Payload }), prior != null);
        var stored = HistoryStored() ?? throw new InvalidDataException("HISTORY_CACHE_MISSING");
        TransferFormat.Need(stored.Revision == next.Revision && stored.Digest == s.Digest && stored.Packet.Payload.SequenceEqual(next.Packet.Payload), "HISTORY_CACHE_READBACK");
        return stored;
    }
    /// <summary>
    /// Validates every staged history file: it must belong to the active database, its file name
    /// must equal history-&lt;revision D9&gt;.json, and its hash and embedded revision must match.
    /// It returns the highest revision staged under the current activation, which must not be
    /// behind the server's watermark. Files from earlier activations are validated but never
    /// returned.
    /// </summary>
    private HistoryPublication? GenerationHistoryStored(GenerationStatus server) {
        var folder = Path.Combine(OperationalRoot, "transport-history"); Ensure(folder);
        var files = Directory.GetFiles(folder, "history-*.json").Select(p => {
            var s = JsonSerializer.Deserialize<StagedHistory>(DatabaseGenerations.ReadBounded(p, 90_000_000)) ?? throw new InvalidDataException("HISTORY_CACHE_JSON");
            TransferFormat.Need(s.database_id == server.active_database_id && s.activation_sequence > 0 && s.revision is > 0 and <= 999_999_999 && Path.GetFileName(p) == $"history-{s.revision:D9}.json" && TransferFormat.Hash(s.payload) == s.sha256, "HISTORY_CACHE_HASH");
            var r = HistoryPublisher.Read(s.payload); TransferFormat.Need(r.Revision == s.revision, "HISTORY_CACHE_REVISION");
            return (s, r);
        }).OrderBy(x => x.s.revision).ToArray();
        var applicable = files.Where(x => x.s.activation_sequence == server.activation_sequence).LastOrDefault();
        // LastOrDefault on an empty sequence yields a default tuple whose s is null.
        if (applicable.s == null) return null;
        TransferFormat.Need(applicable.s.revision >= server.history_high_watermark, "HISTORY_STAGED_BEHIND_SERVER");
        return applicable.r;
    }
    /// <summary>
    /// [8..] strips "history-" from file names to find the highest local revision.
    /// TransportRevisions.Next then derives the new revision from that floor, or the prior revision
    /// if higher, and the server's watermark. The staged file is created once, without replace.
    /// </summary>
    private HistoryPublication GenerationStageHistory(HistoryContent content, HistoryPublication? prior, GenerationStatus server) {
        var folder = Path.Combine(OperationalRoot, "transport-history"); Ensure(folder);
        var localFloor = Directory.GetFiles(folder, "history-*.json").Select(p => long.Parse(Path.GetFileNameWithoutExtension(p)[8..], CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        var revision = TransportRevisions.Next(Math.Max(localFloor, prior?.Revision ?? 0), server.history_high_watermark);
        var next = HistoryPublisher.Create(content, revision, Workspace.Now());
        var stage = new StagedHistory(server.activation_sequence, server.active_database_id, revision, TransferFormat.Hash(next.Packet.Payload), next.Packet.Payload);
        DatabaseGenerations.WriteDurable(Path.Combine(folder, $"history-{revision:D9}.json"), JsonSerializer.SerializeToUtf8Bytes(stage), false);
        return next;
    }

    /// <summary>
    /// Runs two independent sections, results then history. Every failure is swallowed into a
    /// single first error, and each queue item fails on its own without stopping the others.
    /// Cancellation still propagates because the exception filters exclude it.
    /// </summary>
    private async Task<ResultSyncReceipt> RunResults(Workspace w, PostmanClient client, TaskPublication[] plans, Func<Action, Task> local, CancellationToken ct, GenerationStatus? generation = null, long? registryTransport = null) {
        int ack = 0, pending = 0, delivered = 0; long historyRev = 0; string? error = null;
        // Only the first error is kept. SQLite failures become <phase>_SQLITE_<code>. Messages
        // that are 1 to 100 uppercase letters, digits or underscores are kept as they are; any
        // other message is replaced by the exception type name.
        void Record(Exception e, string phase = "SYNC") {
            if (e is SqliteFailure sql) { error ??= phase + "_SQLITE_" + sql.Code.ToString(CultureInfo.InvariantCulture); return; }
            error ??= Regex.IsMatch(e.Message, @"\A[A-Z0-9_]{1,100}\z") ? e.Message : e.GetType().Name;
        }
        try {
            await client.RequireTransfer("result", ct);
            var queue = await client.ResultQueue(ct);
            var staged = new HashSet<ResultAddress>();
            foreach (var a in queue) {
                ct.ThrowIfCancellationRequested();
                // A result that fails to download or stage is left out of staged, so the
                // acknowledgement loop counts it as pending.
                try { var p = await client.DownloadResult(a, ct); await local(() => TaskResults.Stage(w, a, p)); staged.Add(a); }
                catch (Exception e) when (!ct.IsCancellationRequested) { Record(e, "RESULT_STAGE"); }
            }
            foreach (var a in queue) {
                ct.ThrowIfCancellationRequested();
                try {
                    if (!staged.Contains(a)) { pending++; continue; }
                    var ready = false;
                    // A result is acknowledged only when the plan has exactly one stored result
                    // with this address, that result validated as VALID, and its links check
                    // VALID.
                    await local(() => { using var db = Database.Database.OpenReadSnapshot(w.PathDb); var got = TaskResults.Read(db, a.plan_id); ready = got.Length == 1 && got[0].Address == a && got[0].Validation == "VALID" && TaskResults.CheckLinks(db, got[0].Data).Item1 == "VALID"; });
                    if (!ready) { pending++; continue; }
                    await client.AckResult(a, ct); ack++;
                } catch (Exception e) when (!ct.IsCancellationRequested) { pending++; Record(e, "RESULT_ACK"); }
            }
            foreach (var plan in plans) {
                ct.ThrowIfCancellationRequested();
                try {
                    // Each published plan is re-encoded, and the server is asked whether that
                    // payload was delivered; only then is the delivery recorded locally.
                    var prior = TaskPublisher.Encode(plan);
                    if (await client.Delivered(prior, ct)) { await local(() => TaskResults.Delivery(w, prior)); delivered++; }
                } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
            }
        } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
        try {
            await client.RequireTransfer("history", ct);
            HistoryPublication? old = null;
            // A stored publication is sent again first, so a revision staged before an
            // interruption reaches the server before any newer one.
            await local(() => old = generation == null ? HistoryStored() : GenerationHistoryStored(generation));
            if (old != null) { await client.PublishHistory(old.Packet, old.Revision, ct); historyRev = old.Revision; }
            HistoryContent? content = null;
            await local(() => { var snapshot = HistoryPublisher.Snapshot(w.PathDb, Workspace.Now()); content = generation == null ? snapshot : HistoryPublisher.ForTransport(snapshot, registryTransport); });
            // A new revision is staged only when nothing is stored or the content digest changed,
            // so repeated syncs of unchanged history send only the stored revision.
            if (old == null || old.Digest != content!.Digest) {
                HistoryPublication? next = null;
                await local(() => next = generation == null ? StageHistory(content!, old) : GenerationStageHistory(content!, old, generation));
                var published = next ?? throw new InvalidDataException("HISTORY_STAGE_MISSING");
                await client.PublishHistory(published.Packet, published.Revision, ct);
                historyRev = published.Revision;
            }
        } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
        return new ResultSyncReceipt(ack, pending, delivered, historyRev, error);
    }
    /// <summary>
    /// Generation-mode registry publish. The local snapshot file revision-&lt;19 digits&gt;.json,
    /// at most 16 MiB, must equal the current registry. A stage under this activation with the same
    /// local revision, the same snapshot hash, and a transport revision at or above the server's
    /// watermark is reused. Otherwise a new transport revision is built and staged.
    /// </summary>
    internal RegistryPacket? GenerationRegistry(Workspace w, GenerationStatus server) {
        w.Check(); using (var db = Database.Database.OpenReadSnapshot(w.PathDb)) if (MasterRegistry.Metadata(db) == null) return null;
        var (assets, meta) = RegistryExport.ReadSnapshot(w);
        var snapshotFile = Path.Combine(w.Snapshots, $"revision-{meta.Revision:D19}.json");
        var snapshotBytes = DatabaseGenerations.ReadBounded(snapshotFile, 16 * 1024 * 1024);
        var snapshot = JsonSerializer.Deserialize<RegistrySnapshot>(snapshotBytes) ?? throw new InvalidDataException("REGISTRY_SNAPSHOT_JSON");
        GenerationWire.Need(snapshot.Metadata == meta && snapshot.Assets.SequenceEqual(assets), "REGISTRY_SNAPSHOT_MISMATCH");
        var snapshotHash = ZipCsvReader.Hash(snapshotBytes);
        var folder = Path.Combine(OperationalRoot, "transport-registry"); Ensure(folder);
        var stages = RegistryStages(folder, server);
        var latest = stages.LastOrDefault();
        // No stage may come from a newer local revision, and a stage of the same local revision
        // must have hashed the same snapshot.
        GenerationWire.Need(stages.All(x => x.map.local_revision <= meta.Revision && (x.map.local_revision != meta.Revision || x.map.snapshot_sha256 == snapshotHash)), "REGISTRY_LOCAL_REVISION_CONFLICT");
        // Only a latest stage from the current activation must be at or above the server's
        // watermark; a stage from an earlier activation passes this check.
        GenerationWire.Need(latest.map == null || latest.map.activation_sequence != server.activation_sequence || latest.map.transport_revision >= server.registry_high_watermark, "REGISTRY_STAGED_BEHIND_SERVER");
        if (latest.map != null && latest.map.activation_sequence == server.activation_sequence && latest.map.local_revision == meta.Revision && latest.map.snapshot_sha256 == snapshotHash && latest.map.transport_revision >= server.registry_high_watermark)
            return new RegistryPacket(latest.map.transport_revision, latest.map.zip_sha256, latest.bytes);
        var revision = TransportRevisions.Next(latest.map?.transport_revision ?? 0, server.registry_high_watermark);
        var zip = RegistryExport.BuildPacket(assets, meta, revision, Workspace.Now());
        var hash = ZipCsvReader.Hash(zip);
        TransportRevisions.Stage(folder, new RegistryTransportMap(server.active_database_id, server.activation_sequence, meta.Revision, revision, snapshotHash, hash), zip);
        return new RegistryPacket(revision, hash, zip);
    }
    /// <summary>
    /// Map names are registry-map- (13 characters) plus nine digits, 22 characters in total. Every
    /// map must belong to the active database and to the current or an earlier activation, and the
    /// result is ordered by transport revision.
    /// </summary>
    private static (RegistryTransportMap map, byte[] bytes)[] RegistryStages(string folder, GenerationStatus server) {
        var stages = Directory.GetFiles(folder, "registry-map-*.json").Select(p => {
            var name = Path.GetFileNameWithoutExtension(p); GenerationWire.Need(name.Length == 22 && long.TryParse(name.AsSpan(13), out _), "REGISTRY_MAP_NAME");
            return TransportRevisions.Read(folder, long.Parse(name[13..], CultureInfo.InvariantCulture));
        }).OrderBy(x => x.map.transport_revision).ToArray();
        GenerationWire.Need(stages.All(x => x.map.database_id == server.active_database_id && x.map.activation_sequence <= server.activation_sequence), "REGISTRY_MAP_GENERATION");
        return stages;
    }
    /// <summary>
    /// Returns the latest staged packet for replay, or null when there is none or it belongs to an
    /// earlier activation. The local registry must not have gone below the stage's revision, and
    /// GenerationSnapshot re-verifies the staged zip against its snapshot.
    /// </summary>
    internal RegistryPacket? PendingGenerationRegistry(Workspace w, GenerationStatus server) {
        var folder = Path.Combine(OperationalRoot, "transport-registry"); Ensure(folder);
        var latest = RegistryStages(folder, server).LastOrDefault();
        if (latest.map == null || latest.map.activation_sequence != server.activation_sequence) return null;
        GenerationWire.Need(latest.map.transport_revision >= server.registry_high_watermark, "REGISTRY_STAGED_BEHIND_SERVER");
        using (var db = Database.Database.OpenReadSnapshot(w.PathDb)) {
            var meta = MasterRegistry.Metadata(db);
            GenerationWire.Need(meta != null && meta.Revision >= latest.map.local_revision, "REGISTRY_LOCAL_REVISION_CONFLICT");
        }
        GenerationSnapshot(w, server.active_database_id, latest.map.transport_revision);
        return new RegistryPacket(latest.map.transport_revision, latest.map.zip_sha256, latest.bytes);
    }
    /// <summary>
    /// Loads a staged map and zip, together with the workspace snapshot the map names. The
    /// snapshot's hash, revision, assets, last import id and import time must all agree with the
    /// map and the verified zip.
    /// </summary>
    internal (RegistryTransportMap map, byte[] bytes) GenerationSnapshot(Workspace w, string databaseId, long revision) {
        var loaded = TransportRevisions.Read(Path.Combine(OperationalRoot, "transport-registry"), revision);
        var map = loaded.map;
        GenerationWire.Need(map.database_id == databaseId, "REGISTRY_MAP_GENERATION");
        var snapshot = DatabaseGenerations.ReadBounded(Path.Combine(w.Snapshots, $"revision-{map.local_revision:D19}.json"), 16 * 1024 * 1024);
        var value = JsonSerializer.Deserialize<RegistrySnapshot>(snapshot) ?? throw new InvalidDataException("REGISTRY_SNAPSHOT_JSON");
        var verified = RegistryExport.Verify(loaded.zip);
        GenerationWire.Need(ZipCsvReader.Hash(snapshot) == map.snapshot_sha256 && value.Metadata.Revision == map.local_revision && value.Assets.SequenceEqual(verified.Assets) &&
            value.Metadata.LastImportId == verified.Export.last_import_id && value.Metadata.ImportedAtMs == verified.Export.registry_imported_at_ms, "REGISTRY_SNAPSHOT_MISMATCH");
        return (map, snapshot);
    }
    /// <summary>
    /// Lives under root rather than OperationalRoot, so photo decisions carry across LAB contexts.
    /// </summary>
    private string UserPhotoFolder() { var p = Path.Combine(root, "user-photo-v1"); Ensure(p); return p; }
    /// <summary>
    /// Stores the proposal packet once and rejects a different one under the same id. A recorded
    /// decision is returned after its checks pass. Otherwise it decides, sets the photo if needed,
    /// and records a receipt with the resulting profile revision and photo hash, then reads that
    /// receipt back.
    /// </summary>
    private PhotoDecision ApplyPhoto(Workspace w, PhotoProposal p) {
        var folder = UserPhotoFolder(); var proposal = Path.Combine(folder, p.Id + ".json"); var receipt = Path.Combine(folder, p.Id + ".ack");
        if (File.Exists(proposal)) { SafeFile(proposal); Workspace.Need(File.ReadAllBytes(proposal).AsSpan().SequenceEqual(p.Packet), "PHOTO_PACKET_CONFLICT"); }
        else Atomic(proposal, p.Packet);
        var before = UserRegistry.ReadPublication(w.PathDb, p.Owner);
        if (File.Exists(receipt)) {
            SafeFile(receipt); var local = JsonSerializer.Deserialize<LocalPhotoDecision>(File.ReadAllBytes(receipt)) ?? throw new InvalidDataException("PHOTO_RECEIPT");
            var old = local.Decision;
            // The stored decision must name this proposal, owner and packet hash, and hold a final
            // status of APPLIED or CONFLICT.
            Workspace.Need(old.proposal_id == p.Id && old.operator_id == p.Owner && old.sha256 == p.PacketHash && old.status is "APPLIED" or "CONFLICT", "PHOTO_RECEIPT_CONFLICT");
            // Later or equivalent profile state may acknowledge a lost first receipt; incompatible state remains fail-closed.
            Workspace.Need(before.Profile.Revision >= local.ProfileRevision && (before.Profile.Revision != local.ProfileRevision || before.PhotoHash == local.PhotoHash), "PHOTO_RESTORE_CONFLICT");
            return old;
        }
        var status = UserSyncFormat.Decision(before, p);
        // The photo is written only when the decision is APPLIED and the hash differs. An APPLIED
        // decision for a photo already in place writes nothing but still gets a receipt.
        if (status == "APPLIED" && before.PhotoHash != p.PhotoHash) {
            UserRegistry.SetPhoto(w.PathDb, w.Backups, before.Profile, p.Photo, db => WorkspaceBackup.CheckPhotoCapacity(w, db));
            Workspace.Need(UserRegistry.ReadPublication(w.PathDb, p.Owner).PhotoHash == p.PhotoHash, "PHOTO_APPLY_READBACK");
        }
        var decision = new PhotoDecision(p.Id, p.Owner, status, p.PacketHash);
        var final = UserRegistry.ReadPublication(w.PathDb, p.Owner);
        var localReceipt = new LocalPhotoDecision(decision, final.Profile.Revision, final.PhotoHash);
        Atomic(receipt, JsonSerializer.SerializeToUtf8Bytes(localReceipt));
        SafeFile(receipt);
        Workspace.Need(JsonSerializer.Deserialize<LocalPhotoDecision>(File.ReadAllBytes(receipt)) == localReceipt, "PHOTO_RECEIPT_READBACK");
        return decision;
    }
    /// <summary>
    /// Publishes every local user publication, then works through the photo queue: download, apply
    /// locally, publish the owner's updated record when APPLIED, and acknowledge the decision,
    /// CONFLICT included. Errors are kept in the same first-error form as RunResults.
    /// </summary>
    internal async Task<UserSyncReceipt> RunUsers(Workspace w, PostmanClient client, Func<Action, Task> local, CancellationToken ct) {
        int profiles = 0, photos = 0, conflicts = 0; string? error = null;
        void Record(Exception e) => error ??= Regex.IsMatch(e.Message, @"\A[A-Z0-9_]{1,100}\z") ? e.Message : e.GetType().Name;
        try {
            await client.RequireUserCapability(ct); UserPublication[] list = Array.Empty<UserPublication>();
            await local(() => list = UserRegistry.ReadPublications(w.PathDb));
            foreach (var p in list) { ct.ThrowIfCancellationRequested(); try { await client.PublishUser(p, ct); profiles++; } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); } }
            foreach (var (id, hash) in await client.PhotoQueue(ct)) {
                ct.ThrowIfCancellationRequested();
                try {
                    var p = await client.DownloadPhoto(id, hash, ct); PhotoDecision? r = null; UserPublication? current = null;
                    await local(() => { r = ApplyPhoto(w, p); current = UserRegistry.ReadPublication(w.PathDb, p.Owner); });
                    if (r == null || current == null) throw new InvalidOperationException("PHOTO_DECISION_MISSING");
                    if (r!.status == "APPLIED") await client.PublishUser(current, ct);
                    await client.AckPhoto(r, ct); if (r.status == "APPLIED") photos++;
                } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
            }
        } catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
        // Conflicts are counted from every stored receipt on disk, not only those from this run.
        try { await local(() => conflicts = Directory.GetFiles(UserPhotoFolder(), "*.ack").Count(f => { SafeFile(f); return (JsonSerializer.Deserialize<LocalPhotoDecision>(File.ReadAllBytes(f)) ?? throw new InvalidDataException("PHOTO_RECEIPT")).Decision.status == "CONFLICT"; })); }
        catch (Exception e) when (!ct.IsCancellationRequested) { Record(e); }
        return new UserSyncReceipt(profiles, photos, conflicts, error);
    }

    /// <summary>
    /// Releasing the lease lets another instance open the same root.
    /// </summary>
    public void Dispose() => lease.Dispose();

    /// <summary>
    /// Property names are in snake_case, so the JSON written to local-restore.json uses them as
    /// field names.
    /// </summary>
    private sealed record LocalRestoreIntent(string operation_id, string database_id, long activation_sequence, string prior_workspace, string target_workspace, string context, string logical_sha256, string context_digest);
    /// <summary>
    /// One staged history file. GenerationHistoryStored checks its revision against the file name
    /// and its sha256 against the payload.
    /// </summary>
    private sealed record StagedHistory(long activation_sequence, string database_id, long revision, string sha256, byte[] payload);
}
