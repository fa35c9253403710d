/*
 * Talks to the sync server over HTTP through one HttpClient that sends the bearer key on every
 * request. Every call goes through Send. Once BindGeneration has succeeded, Send adds the bound
 * generation as two headers, and it turns any non-success status into an InvalidOperationException
 * whose Data holds diagnostics. Json and Receipt parse on top of Send. The public methods check
 * ids before building a path and check hashes or echoed fields after the reply, failing through
 * TransferFormat.Need. Capabilities are fetched once and cached, and ReadMobileRegistrationsAsync
 * needs BindGeneration to have run first.
 */
namespace SeldeVex.Evidence.Dashboard;

using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVex.Evidence.Contracts;

/// <summary>
/// The server's generation state as GenerationWire.ReadStatus reads it; a receipt adds the
/// operation it commits.
/// </summary>
internal sealed record GenerationStatus(string active_database_id, long activation_sequence, long registry_high_watermark, long history_high_watermark, string mobile_gate);
/// <summary>
/// Built by GenerationWire.ReadReceipt from the response body and the operation id the caller
/// passed in.
/// </summary>
internal sealed record GenerationReceipt(string OperationId, GenerationStatus State);

/// <summary>
/// The sync client of the Postman server, at the address and with the key of EasyKeys. A refused
/// call throws POSTMAN_HTTP_{status} with operation, http_status, server_error and the generation
/// on both sides in Exception.Data; an unreachable server throws HttpRequestException (offline).
/// Once bound to a generation, every data call names it and the server refuses another.
/// </summary>
internal sealed class PostmanClient : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Stays null until BindGeneration succeeds. While it is null, requests carry no generation
    /// headers and ReadMobileRegistrationsAsync throws. Nothing in this class resets it.
    /// </summary>
    private GenerationStatus? bound;
    /// <summary>
    /// Filled by the first Require call and reused for the rest of this client's lifetime, so the
    /// server is asked only once.
    /// </summary>
    private string[]? capabilities;
    internal PostmanClient(EasyKeys keys, HttpMessageHandler? handler = null) {
        http = handler == null ? new HttpClient() : new HttpClient(handler);
        // Response bodies are buffered up to twice TransferFormat.Max bytes. A larger body makes
        // the read fail inside HttpClient.
        http.BaseAddress = keys.Server; http.MaxResponseContentBufferSize = TransferFormat.Max * 2L;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", keys.Key);
    }
    public void Dispose() => http.Dispose();
    /// <summary>
    /// A device name becomes part of packet file names (device--id), so it is one short token.
    /// </summary>
    internal static bool ValidDevice(string? device) => device is not null && Regex.IsMatch(device, @"\A[A-Za-z0-9_-]{1,64}\z");
    /// <summary>
    /// Download and Ack put device and id straight into the URL path, so an item must pass this
    /// first. The device regex allows no slash or other path character.
    /// </summary>
    internal static bool Valid(PostmanItem? x) => x is not null && ValidDevice(x.device) && DataContract.Uuid(x.id) && TransferFormat.HashOk(x.sha256);

    /// <summary>
    /// Returns the raw body on success. The data pairs are extra diagnostics, copied into
    /// Exception.Data only when the call fails.
    /// </summary>
    private async Task<byte[]> Send(HttpMethod method, string path, byte[]? body, string operation, CancellationToken ct, params (string, object)[] data) {
        using var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = new ByteArrayContent(body);
        if (bound != null) { request.Headers.Add("X-Database-Id", bound.active_database_id); request.Headers.Add("X-Activation-Sequence", bound.activation_sequence.ToString(CultureInfo.InvariantCulture)); }
        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check, so a failed call's body can still be searched
        // for server fields below.
        var bytes = await response.Content.ReadAsByteArrayAsync();
        if (response.IsSuccessStatusCode) return bytes;
        var e = new InvalidOperationException("POSTMAN_HTTP_" + (int)response.StatusCode);
        // utc uses the round-trip "O" format with the invariant culture, so it reads the same on
        // every machine.
        e.Data["operation"] = operation; e.Data["http_status"] = (int)response.StatusCode; e.Data["utc"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        if (bound != null) { e.Data["database_id"] = bound.active_database_id; e.Data["activation_sequence"] = bound.activation_sequence; }
        foreach (var (k, v) in data) e.Data[k] = v;
        // The server's error body names its code and its generation; anything else is left out.
        try {
            using var d = JsonDocument.Parse(bytes);
            // Only these three top-level properties are copied, each as a string. For example,
            // {"error":"X","database_id":"D"} gives server_error=X and server_database_id=D.
            foreach (var p in d.RootElement.EnumerateObject()) if (p.Name is "error" or "database_id" or "activation_sequence") e.Data[p.Name == "error" ? "server_error" : "server_" + p.Name] = p.Value.ToString();
        } catch (JsonException) { }
        throw e;
    }
    /// <summary>
    /// The caller owns the returned JsonDocument, and every caller here disposes it with using.
    /// </summary>
    private async Task<JsonDocument> Json(HttpMethod method, string path, byte[]? body, string operation, CancellationToken ct) => TransferFormat.Parse(await Send(method, path, body, operation, ct));
    private static byte[] Body(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// Before binding this request carries no generation headers, so it reports the server's state
    /// as it is.
    /// </summary>
    internal async Task<GenerationStatus> GenerationStatusAsync(CancellationToken ct) { using var d = await Json(HttpMethod.Get, "generation", null, "GENERATION_STATUS", ct); return GenerationWire.ReadStatus(d.RootElement); }
    /// <summary>
    /// The server must show the generation this workspace is bound to; from then on every call
    /// names it.
    /// </summary>
    internal void BindGeneration(GenerationStatus expected, GenerationStatus server) {
        // Both statuses are validated before they are compared. Only the database id and the
        // activation sequence must match, so differing watermarks or mobile_gate still bind.
        GenerationWire.Validate(expected); GenerationWire.Validate(server);
        if (expected.active_database_id != server.active_database_id || expected.activation_sequence != server.activation_sequence) {
            var e = new InvalidOperationException("GENERATION_MISMATCH");
            e.Data["operation"] = "GENERATION_BIND"; e.Data["database_id"] = expected.active_database_id; e.Data["server_database_id"] = server.active_database_id;
            e.Data["activation_sequence"] = expected.activation_sequence; e.Data["server_activation_sequence"] = server.activation_sequence;
            throw e;
        }
        // The expected status is stored, and it agrees with the server's on the two fields that
        // Send puts in headers.
        bound = expected;
    }
    private async Task<GenerationReceipt> Receipt(HttpMethod method, string path, byte[]? body, string operationId, string operation, CancellationToken ct) {
        using var d = await Json(method, path, body, operation, ct); return GenerationWire.ReadReceipt(d.RootElement, operationId);
    }
    /// <summary>
    /// The request's own operation_id is passed on so the receipt can be read against it.
    /// </summary>
    internal Task<GenerationReceipt> GenerationSwitchAsync(GenerationSwitchRequest request, CancellationToken ct) => Receipt(HttpMethod.Post, "generation/switch", GenerationWire.Encode(request), request.operation_id, "GENERATION_SWITCH", ct);
    internal Task<GenerationReceipt> GenerationReceiptAsync(string operationId, CancellationToken ct) {
        // The id must be a UUID before it is appended to the receipt path.
        GenerationWire.Need(GenerationWire.Uuid(operationId), "GENERATION_RECEIPT_MISMATCH");
        return Receipt(HttpMethod.Get, "generation/receipts/" + operationId, null, operationId, "GENERATION_RECEIPT", ct);
    }
    internal Task<GenerationReceipt> GenerationReleaseAsync(byte[] request, CancellationToken ct) {
        // The caller's bytes are sent exactly as given. They are deserialized here only to
        // validate them and to take operation_id.
        var r = JsonSerializer.Deserialize<GenerationReleaseRequest>(request) ?? throw new InvalidDataException("GENERATION_RELEASE_JSON"); GenerationWire.Validate(r);
        return Receipt(HttpMethod.Post, "generation/release", request, r.operation_id, "GENERATION_RELEASE", ct);
    }

    private async Task Require(string capability, CancellationToken ct) {
        // A null entry becomes an empty string, so it never matches a capability name.
        if (capabilities == null) { using var d = await Json(HttpMethod.Get, "capabilities", null, "CAPABILITIES", ct); TransferFormat.Fields(d.RootElement, "capabilities"); capabilities = d.RootElement.GetProperty("capabilities").EnumerateArray().Select(x => x.GetString() ?? "").ToArray(); }
        // The error code names the missing capability in upper case. For example, "task" gives
        // POSTMAN_CAPABILITY_TASK.
        TransferFormat.Need(capabilities.Contains(capability), "POSTMAN_CAPABILITY_" + capability.ToUpperInvariant());
    }
    internal Task RequireTransfer(string kind, CancellationToken ct) => Require(kind, ct);
    internal Task RequireTaskCapability(CancellationToken ct) => Require("task", ct);
    internal Task RequireUserCapability(CancellationToken ct) => Require("user", ct);

    internal async Task<PostmanItem[]> Pending(CancellationToken ct) {
        using var d = await Json(HttpMethod.Get, "packets", null, "PACKET_LIST", ct);
        var items = d.RootElement.EnumerateArray().Select(e => { TransferFormat.Fields(e, "device", "id", "sha256"); return new PostmanItem(TransferFormat.S(e, "device"), TransferFormat.S(e, "id"), TransferFormat.S(e, "sha256")); }).ToArray();
        // The whole list is rejected if any item is invalid or if two items share a device--id
        // pair, because that pair names the packet file.
        TransferFormat.Need(items.All(Valid) && items.Select(x => x.device + "--" + x.id).Distinct().Count() == items.Length, "POSTMAN_PACKET_LIST");
        return items;
    }
    internal async Task<byte[]> Download(PostmanItem x, CancellationToken ct) {
        TransferFormat.Need(Valid(x), "BAD_PACKET");
        var bytes = await Send(HttpMethod.Get, $"packets/{x.device}/{x.id}", null, "PACKET_DOWNLOAD", ct, ("packet_sha256", x.sha256));
        // The bytes are returned only if their hash equals the one the list gave. Otherwise
        // DOWNLOAD_HASH is thrown.
        TransferFormat.Need(TransferFormat.Hash(bytes) == x.sha256, "DOWNLOAD_HASH"); return bytes;
    }
    /// <summary>
    /// The ack body is the item itself serialized, so it carries device, id and sha256.
    /// </summary>
    internal Task Ack(PostmanItem x, CancellationToken ct) => Send(HttpMethod.Post, $"packets/{x.device}/{x.id}/ack", Body(x), "PACKET_ACK", ct, ("packet_sha256", x.sha256));
    internal Task Publish(RegistryPacket p, CancellationToken ct) => Send(HttpMethod.Post, $"registry/{p.Revision}/{p.Hash}", p.Bytes, "REGISTRY_PUBLISH", ct, ("transport_revision", p.Revision), ("packet_sha256", p.Hash));
    /// <summary>
    /// Manifest and payload are wrapped in one JSON object, and the revision comes from the caller
    /// rather than from the packet.
    /// </summary>
    internal Task PublishHistory(TransferPacket p, long revision, CancellationToken ct) => Send(HttpMethod.Post, $"history/{revision}", Body(new { manifest = p.Manifest, payload = p.Payload }), "HISTORY_PUBLISH", ct, ("transport_revision", revision));
    internal Task PublishUser(UserPublication p, CancellationToken ct) => Send(HttpMethod.Post, "users/" + p.Profile.Id, p.Payload(), "USER_PUBLISH", ct);
    internal Task PublishTask(TaskPacket p, CancellationToken ct) => Send(HttpMethod.Post, $"tasks/{p.Id}/{p.Revision}/{p.Hash}", p.Bytes, "TASK_PUBLISH", ct, ("packet_sha256", p.Hash));
    /// <summary>
    /// True once a device has fetched this revision of the task; the server must hold the same
    /// bytes.
    /// </summary>
    internal async Task<bool> Delivered(TaskPacket p, CancellationToken ct) {
        using var d = await Json(HttpMethod.Get, $"tasks/{p.Id}/{p.Revision}", null, "TASK_DELIVERY", ct); var e = d.RootElement;
        // The server's hash must equal the local packet hash. A mismatch throws TASK_DELIVERY_HASH
        // before delivered is read.
        TransferFormat.Fields(e, "sha256", "delivered"); TransferFormat.Need(TransferFormat.S(e, "sha256") == p.Hash, "TASK_DELIVERY_HASH");
        return e.GetProperty("delivered").GetBoolean();
    }

    internal async Task<ResultAddress[]> ResultQueue(CancellationToken ct) {
        using var d = await Json(HttpMethod.Get, "results", null, "RESULT_QUEUE", ct);
        // Each queue entry is read as a receipt in state QUEUED.
        return d.RootElement.EnumerateArray().Select(e => TransferFormat.Receipt(e, "QUEUED")).ToArray();
    }
    internal async Task<TransferPacket> DownloadResult(ResultAddress a, CancellationToken ct) {
        TransferFormat.Identity(a);
        // The manifest is fetched and checked against the address first, so a bad manifest stops
        // the call before the payload is downloaded. On failure, each fetch reports its own
        // expected hash.
        var manifest = await Send(HttpMethod.Get, $"results/{a.result_id}/manifest", null, "RESULT_DOWNLOAD", ct, ("packet_sha256", a.manifest_sha256));
        var parts = TransferFormat.ResultManifest(manifest, a);
        var packet = new TransferPacket(manifest, await Send(HttpMethod.Get, $"results/{a.result_id}/payload", null, "RESULT_DOWNLOAD", ct, ("packet_sha256", a.sha256)), parts);
        // The assembled packet is checked against the address's payload hash before it is
        // returned.
        TransferFormat.Verify(packet, a.sha256); return packet;
    }
    internal async Task AckResult(ResultAddress a, CancellationToken ct) {
        using var d = await Json(HttpMethod.Post, $"results/{a.result_id}/ack", Body(a), "RESULT_ACK", ct);
        // The server's ACKED receipt must compare equal to the address that was sent, or
        // RESULT_ACK_MISMATCH is thrown.
        TransferFormat.Need(TransferFormat.Receipt(d.RootElement, "ACKED") == a, "RESULT_ACK_MISMATCH");
    }

    internal async Task<(string id, string hash)[]> PhotoQueue(CancellationToken ct) {
        using var d = await Json(HttpMethod.Get, "photos", null, "PHOTO_QUEUE", ct);
        var queue = d.RootElement.EnumerateArray().Select(e => { TransferFormat.Fields(e, "proposal_id", "sha256"); return (TransferFormat.S(e, "proposal_id"), TransferFormat.S(e, "sha256")); }).ToArray();
        // Every entry needs a UUID proposal id and a well-formed hash. One bad entry rejects the
        // whole queue.
        TransferFormat.Need(queue.All(x => DataContract.Uuid(x.Item1) && TransferFormat.HashOk(x.Item2)), "PHOTO_QUEUE"); return queue;
    }
    internal async Task<PhotoProposal> DownloadPhoto(string id, string hash, CancellationToken ct) {
        TransferFormat.Need(DataContract.Uuid(id), "PHOTO_QUEUE");
        using var d = await Json(HttpMethod.Get, "photos/" + id, null, "PHOTO_DOWNLOAD", ct); var e = d.RootElement;
        // The packet arrives base64-encoded inside the JSON. It is decoded and then hashed against
        // the hash taken from the queue.
        TransferFormat.Fields(e, "operator_id", "packet"); var packet = e.GetProperty("packet").GetBytesFromBase64();
        TransferFormat.Need(TransferFormat.Hash(packet) == hash, "PHOTO_PACKET_HASH");
        return UserSyncFormat.Photo(packet, id, TransferFormat.S(e, "operator_id"));
    }
    internal Task AckPhoto(PhotoDecision decision, CancellationToken ct) => Send(HttpMethod.Post, $"photos/{decision.proposal_id}/ack", Body(decision), "PHOTO_ACK", ct);

    /// <summary>
    /// The server keeps only the key's hash; 409 means the user's registration is taken or the
    /// profile conflicts.
    /// </summary>
    internal Task IssueMobileRegistrationAsync(UserPublication publication, string key, long expires, CancellationToken ct) {
        // The payload is parsed so it is embedded as a JSON object rather than as a string. Body
        // serializes it before Send is called, so disposing profile when this method returns does
        // not affect the request.
        using var profile = JsonDocument.Parse(publication.Payload());
        return Send(HttpMethod.Post, "registrations/" + publication.Profile.Id, Body(new { key_sha256 = UserSyncFormat.KeyHash(key), expires_at = expires, profile = profile.RootElement }), "MOBILE_REGISTRATION", ct);
    }
    internal async Task<MobileRegistrationSnapshot> ReadMobileRegistrationsAsync(CancellationToken ct) {
        // The bound status is passed to the parser, so the snapshot is read against this client's
        // generation.
        var expected = bound ?? throw new InvalidOperationException("GENERATION_NOT_BOUND");
        using var d = await Json(HttpMethod.Get, "registrations", null, "MOBILE_REGISTRATIONS", ct); return MobileRegistrationSnapshot.Parse(d.RootElement, expected);
    }
    internal async Task<string?> ReadUserBinding(string id, CancellationToken ct) {
        TransferFormat.Need(DataContract.OperatorId(id), "USER_ID");
        using var d = await Json(HttpMethod.Get, $"users/{id}/binding", null, "USER_BINDING", ct);
        // A null device is accepted and returned as null. Any other value must be a valid device
        // token.
        TransferFormat.Fields(d.RootElement, "device"); var device = TransferFormat.Nullable(d.RootElement, "device");
        TransferFormat.Need(device is null || ValidDevice(device), "USER_BINDING"); return device;
    }
    /// <summary>
    /// Only the device read before is unbound; the server refuses when the binding has changed.
    /// </summary>
    internal Task ResetUser(string id, string device, CancellationToken ct) {
        // Both values are checked before the id goes into the path and the device goes into the
        // body.
        TransferFormat.Need(DataContract.OperatorId(id) && ValidDevice(device), "USER_BINDING");
        return Send(HttpMethod.Post, $"users/{id}/reset", Body(new { device }), "USER_RESET", ct);
    }
}
