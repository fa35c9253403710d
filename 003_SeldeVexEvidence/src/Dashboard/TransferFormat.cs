/*
 * Checks and builds the JSON manifests and byte payloads of chunked transfers, and Need throws
 * InvalidOperationException with a code string on any failure. Parse limits size, demands strict
 * UTF-8, caps depth and rejects repeated field names; Fields then demands an exact property set.
 * ResultManifest hashes the raw manifest against a result address before reading it, matches its
 * identity fields and returns the part list, which Verify checks slice by slice against the
 * payload. HistoryPacket goes the other way, cutting a payload into 1 MiB parts and describing
 * them in a new manifest.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.ZipCsv;
namespace SeldeVex.Evidence.Dashboard;
internal static class TransferFormat
{
    /// <summary>
    /// 64 MiB, shared by raw JSON, declared totals and payloads; 64 parts of at most 1 MiB each fit
    /// exactly within it.
    /// </summary>
    internal const int Max = 64 << 20;
    internal static readonly System.Text.UTF8Encoding Utf = new(false, true);
    internal static void Need([DoesNotReturnIf(false)] bool b, string code)
    {
        if (!b) throw new InvalidOperationException(code);
    }
    internal static bool HashOk(string h) => h != null && Regex.IsMatch(h, "\\A[0-9a-f]{64}\\z");
    internal static string Hash(byte[] b) => ZipCsvReader.Hash(b);
    internal static JsonDocument Parse(byte[] b)
    {
        Need(b.Length != 0 && b.Length <= Max, "TRANSFER_SIZE");
        // The result is discarded because the encoder throws on invalid UTF-8, so this line only
        // rejects malformed bytes before parsing.
        Utf.GetCharCount(b);
        JsonDocument d = JsonDocument.Parse(b, new JsonDocumentOptions { MaxDepth = 32 });
        try
        {
            Unique(d.RootElement);
            return d;
        }
        catch
        {
            // The caller never receives the document when a check fails, so it is disposed here.
            d.Dispose();
            throw;
        }
    }
    private static void Unique(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty p in e.EnumerateObject())
            {
                // JsonDocument keeps repeated names, so they are caught here, per object and with
                // ordinal comparison.
                Need(names.Add(p.Name), "TRANSFER_DUPLICATE_FIELD");
                Unique(p.Value);
            }
        }
        else if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in e.EnumerateArray())
                Unique(item);
        }
    }
    /// <summary>
    /// Order is ignored but the name set must match exactly: fields b and a accept an object with
    /// keys a and b, and reject it if it has a third key.
    /// </summary>
    internal static void Fields(JsonElement e, params string[] fields) => Need(e.ValueKind == JsonValueKind.Object &&
        e.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(
        fields.Order(StringComparer.Ordinal), StringComparer.Ordinal), "TRANSFER_FIELDS");
    /// <summary>
    /// A missing key or a non-string value throws from JsonElement; only an explicit JSON null
    /// reaches the InvalidDataException.
    /// </summary>
    internal static string S(JsonElement e, string k) => e.GetProperty(k).GetString()
        ?? throw new InvalidDataException("TRANSFER_STRING");
    internal static long N(JsonElement e, string k) => e.GetProperty(k).GetInt64();
    internal static string Nullable(JsonElement e, string k) => e.GetProperty(k).GetString();
    internal static void Identity(ResultAddress a)
    {
        bool ok = PostmanClient.ValidDevice(a.device) && DataContract.Uuid(a.result_id) &&
            DataContract.Uuid(a.plan_id) && DataContract.Uuid(a.app_instance_id) &&
            DataContract.OperatorId(a.operator_id) && a.plan_revision > 0 &&
            a.kind is "INVENTURA" or "BTK" or "SERVIS";
        Need(ok && HashOk(a.manifest_sha256) && HashOk(a.sha256), "RESULT_ADDRESS");
    }
    internal static ResultAddress Receipt(JsonElement e, string status)
    {
        Fields(e, "status", "manifest_sha256", "sha256", "device", "result_id", "plan_id", "plan_revision",
            "operator_id", "app_instance_id", "kind");
        Need(S(e, "status") == status, "RESULT_RECEIPT_STATUS");
        ResultAddress a = new(S(e, "device"), S(e, "result_id"), S(e, "plan_id"), N(e, "plan_revision"),
            S(e, "operator_id"), S(e, "app_instance_id"), S(e, "kind"), S(e, "manifest_sha256"), S(e, "sha256"));
        Identity(a);
        return a;
    }
    internal static TransferPart[] Parts(JsonElement e)
    {
        TransferPart[] parts = [.. e.GetProperty("parts").EnumerateArray().Select(p =>
        {
            Fields(p, "index", "bytes", "sha256");
            return new TransferPart(p.GetProperty("index").GetInt32(), p.GetProperty("bytes").GetInt32(), S(p, "sha256"));
        })];
        // Indexes must run 0, 1, 2 in order and the sizes must add up to the declared bytes, so a
        // 1.5 MiB payload is described as parts of 1048576 and 524288 bytes.
        Need(parts.Length is >= 1 and <= 64 && parts.Select((p, i) => p.index == i && p.bytes is > 0 and <= (1 << 20) &&
            HashOk(p.sha256)).All(x => x) && parts.Sum(p => (long)p.bytes) == N(e, "bytes") &&
            N(e, "bytes") <= Max, "TRANSFER_PARTS");
        return parts;
    }
    internal static TransferPart[] ResultManifest(byte[] bytes, ResultAddress a)
    {
        Identity(a);
        Need(Hash(bytes) == a.manifest_sha256, "RESULT_MANIFEST_HASH");
        using JsonDocument d = Parse(bytes);
        JsonElement e = d.RootElement;
        Fields(e, "type", "version", "bytes", "sha256", "parts", "result_id", "plan_id", "plan_revision",
            "operator_id", "app_instance_id", "kind");
        Need(S(e, "type") == "BRAVIRA_TASK_RESULT_MANIFEST" && N(e, "version") == 1 && S(e, "sha256") == a.sha256 &&
            S(e, "result_id") == a.result_id && S(e, "plan_id") == a.plan_id && N(e, "plan_revision") == a.plan_revision &&
            S(e, "operator_id") == a.operator_id && S(e, "app_instance_id") == a.app_instance_id &&
            S(e, "kind") == a.kind, "RESULT_MANIFEST_IDENTITY");
        return Parts(e);
    }
    internal static void Verify(TransferPacket p, string hash)
    {
        Need(p.Payload.Length != 0 && p.Payload.Length <= Max && Hash(p.Payload) == hash, "TRANSFER_PAYLOAD_HASH");
        int at = 0;
        foreach (TransferPart part in p.Parts)
        {
            // Parts cover consecutive slices starting at offset 0; the bounds test runs before
            // AsSpan, so an oversized part fails with the code rather than a range exception.
            Need(at + part.bytes <= p.Payload.Length && Hash(p.Payload.AsSpan(at, part.bytes).ToArray()) == part.sha256, "TRANSFER_PART_HASH");
            at += part.bytes;
        }
        // Rejects parts that stop short of the payload's end.
        Need(at == p.Payload.Length, "TRANSFER_LENGTH");
    }
    internal static TransferPacket HistoryPacket(byte[] payload, long revision)
    {
        Need(payload.Length > 0 && payload.Length <= Max && revision is > 0 and <= 999999999,
            "HISTORY_LIMIT");
        // Chunk yields full 1 MiB pieces and a shorter last one, matching the limits Parts
        // enforces when reading.
        TransferPart[] parts = payload.Chunk(1 << 20).Select((b, i) => new TransferPart(i, b.Length, Hash(b)))
            .ToArray();
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "BRAVIRA_ASSET_HISTORY_MANIFEST",
            version = 1,
            bytes = payload.Length,
            sha256 = Hash(payload),
            parts,
            revision
        });
        return new TransferPacket(manifest, payload, parts);
    }
}
