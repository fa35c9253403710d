namespace SeldeVex.Evidence.Dashboard;

using System.Text.RegularExpressions;

/// <summary>
/// The server's generation state as GenerationWire.ReadStatus reads it; a receipt adds the
/// operation it commits.
/// </summary>
internal sealed record GenerationStatus(string active_database_id, long activation_sequence, long registry_high_watermark, long history_high_watermark, string mobile_gate);
internal sealed record GenerationReceipt(string OperationId, GenerationStatus State);

/// <summary>
/// The sync client. Only the members that the code below the main window names are here: the
/// sync issue gives it its constructor and server calls, so until then nothing can create one.
/// </summary>
internal sealed partial class PostmanClient
{
    private PostmanClient() { }
    /// <summary>
    /// A device name becomes part of packet file names (device--id), so it is one short token.
    /// </summary>
    internal static bool ValidDevice(string? device) => device is not null && Regex.IsMatch(device, @"\A[A-Za-z0-9_-]{1,64}\z");
    internal Task RequireTaskCapability(CancellationToken ct) => throw new NotSupportedException("POSTMAN_CLIENT");
    internal Task PublishTask(TaskPacket packet, CancellationToken ct) => throw new NotSupportedException("POSTMAN_CLIENT");
}
