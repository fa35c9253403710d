/*
 * Two immutable records pair an asset's Gtin and Serial with a position status, label and optional
 * identifiers.
 */
using System.Text.Json;

namespace SeldeVex.Evidence.Ruian;

internal sealed record AssetPosition(string Status, string Label, long? At = null, string? Kind = null, string? TargetId = null, string? AssignmentId = null, string? DecisionId = null, string? LocationId = null);
/// <summary>
/// Record equality also compares the nested Position by value, since AssetPosition is itself a
/// record.
/// </summary>
internal sealed record AssetLocationTarget(string Gtin, string Serial, AssetPosition Position, string EvidenceToken);
