using System.Text.Json;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// The intent of a generation switch: the request, both workspaces and contexts, the archive
/// receipt and the target's hashes, then the server's receipt once it has committed.
/// </summary>
internal sealed record TransitionIntent(GenerationSwitchRequest request, string prior_workspace, string target_workspace, string prior_context, string target_context, string archive_receipt_path, string target_logical_sha256, string target_context_digest, GenerationReceipt? receipt);

/// <summary>
/// The crash-safe journal of a generation switch, generation-transition.json in the sync root.
/// Prepare writes it before the server is asked, Confirm adds the server's receipt, and Complete
/// moves it beside the archive receipt once catalog and pointer name the target, so a crash at any
/// step leaves it for RecoverPendingAsync.
/// </summary>
internal sealed class GenerationTransition(string root)
{
    private string File => Path.Combine(root, "generation-transition.json");
    internal bool Exists => System.IO.File.Exists(File);
    internal TransitionIntent Read() {
        var intent = JsonSerializer.Deserialize<TransitionIntent>(DatabaseGenerations.ReadBounded(File, 64 * 1024)) ?? throw new InvalidDataException("GENERATION_TRANSITION_JSON");
        Validate(intent); return intent;
    }
    /// <summary>
    /// A receipt must commit this operation and show the target one sequence after the expected
    /// one.
    /// </summary>
    internal static GenerationSwitchRequest Validate(TransitionIntent t) {
        var r = t.request ?? throw new InvalidDataException("GENERATION_TRANSITION_JSON"); GenerationWire.Validate(r);
        GenerationWire.Need(new[] { t.prior_workspace, t.target_workspace, t.prior_context, t.target_context, t.archive_receipt_path }.All(p => p != null && Path.IsPathFullyQualified(p)) &&
            GenerationWire.Hash(t.target_logical_sha256) && GenerationWire.Hash(t.target_context_digest), "GENERATION_TRANSITION_INVALID");
        if (t.receipt != null) {
            GenerationWire.Validate(t.receipt.State);
            GenerationWire.Need(t.receipt.OperationId == r.operation_id && t.receipt.State.active_database_id == r.target_database_id && t.receipt.State.activation_sequence == r.expected_activation_sequence + 1, "GENERATION_RECEIPT_MISMATCH");
        }
        return r;
    }
    internal void Prepare(GenerationSwitchRequest request, string priorWorkspace, string targetWorkspace, string priorContext, string targetContext, string archiveReceipt, string targetLogical, string targetContextDigest) {
        GenerationWire.Need(!Exists, "GENERATION_TRANSITION_PENDING");
        Write(new TransitionIntent(request, priorWorkspace, targetWorkspace, priorContext, targetContext, archiveReceipt, targetLogical, targetContextDigest, null), false);
    }
    internal void Confirm(GenerationReceipt receipt) {
        var intent = Read(); GenerationWire.Need(intent.receipt == null, "GENERATION_TRANSITION_CONFIRMED");
        Write(intent with { receipt = receipt }, true);
    }
    /// <summary>
    /// The server must still show exactly the committed generation.
    /// </summary>
    internal void ReadyToCommit(GenerationStatus status) {
        var receipt = Read().receipt ?? throw new InvalidOperationException("GENERATION_TRANSITION_UNCONFIRMED");
        GenerationWire.Validate(status);
        GenerationWire.Need(status.active_database_id == receipt.State.active_database_id && status.activation_sequence == receipt.State.activation_sequence, "GENERATION_TRANSITION_SERVER_CHANGED");
    }
    internal void Complete(string archive) {
        var bytes = DatabaseGenerations.ReadBounded(File, 64 * 1024);
        if (System.IO.File.Exists(archive)) GenerationWire.Need(DatabaseGenerations.ReadBounded(archive, 64 * 1024).SequenceEqual(bytes), "GENERATION_TRANSITION_ARCHIVE_CONFLICT");
        else DatabaseGenerations.WriteDurable(archive, bytes, false);
        System.IO.File.Delete(File);
    }
    private void Write(TransitionIntent intent, bool replace) { Validate(intent); DatabaseGenerations.WriteDurable(File, JsonSerializer.SerializeToUtf8Bytes(intent), replace); }
}
