using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Positional parameters become property names as written, so default System.Text.Json
/// serialization keeps these snake_case keys.
/// </summary>
internal sealed record BundleManifest(
  string contract_version,
  bool test_only,
  int schema_version,
  string reason,
  long created_at_ms,
  long registry_revision,
  int registry_rows,
  int events,
  int sessions,
  string logical_sha256,
  BackupEntry[] files);

internal sealed record BundleReceipt(string Path, string Sha256, long Bytes, BundleManifest Manifest)
{
  /// <summary>
  /// Defaults to an empty array rather than null, so receipts built without warnings can be
  /// enumerated directly.
  /// </summary>
  internal string[] Warnings { get; init; } = [];
}

/// <summary>
/// Pairs the restored workspace with the BeforeRestore receipt and the source SHA-256 string.
/// </summary>
internal sealed record RestoreResult(Workspace Restored, BundleReceipt BeforeRestore, string SourceSha256);
