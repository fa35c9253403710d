/*
 * Declares positional record types that only hold data: a generation manifest, a revision-tagged
 * byte packet with its hash, a sync receipt combining counts with task, result and user receipts,
 * and a device-scoped item with a SHA-256 string.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace SeldeVex.Evidence.Dashboard;
/// <summary>
/// Positional records name their properties after the constructor parameters, so these properties
/// keep the lowercase underscore spelling.
/// </summary>
internal sealed record InitialGenerationManifest(string contract, int version, string database_id, long activation_sequence, string workspace_path, string sync_context_path, string logical_sha256, string sync_context_digest, long registry_high_watermark, long history_high_watermark, string server_migration_manifest_sha256);
internal sealed record RegistryPacket(long Revision, string Hash, byte[] Bytes);
internal sealed record SyncReceipt(int Imported, int Acknowledged, long Published, TaskSyncReceipt Tasks, ResultSyncReceipt Results, UserSyncReceipt Users);
internal sealed record PostmanItem(string device, string id, string sha256);
