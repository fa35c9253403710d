/*
 * Holds one asset history event with its event and creation times, optional operation code and
 * source fields.
 */
namespace SeldeVex.Evidence.History;

internal sealed record HistoryEvent(string Id, string Gtin, string Serial, string Date, string Origin,
    string? Code, long At, long Created, string? Note, string? TargetKind = null, string? TargetId = null,
    IReadOnlyDictionary<string, string>? Source = null, string? SpRejection = null);
