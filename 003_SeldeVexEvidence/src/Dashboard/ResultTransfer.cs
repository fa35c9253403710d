/*
 * Records for a result transfer: hashed parts, an address naming the result, its plan and hashes,
 * and a packet holding manifest bytes, payload bytes and parts.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace SeldeVex.Evidence.Dashboard;

internal sealed record TransferPart(int index, int bytes, string sha256);
internal sealed record ResultAddress(string device, string result_id,
    string plan_id, long plan_revision, string operator_id, string app_instance_id,
    string kind, string manifest_sha256, string sha256);
internal sealed record TransferPacket(byte[] Manifest, byte[] Payload, TransferPart[] Parts);
