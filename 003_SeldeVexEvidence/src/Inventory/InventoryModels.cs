namespace SeldeVex.Evidence.Inventory;

using SeldeVex.Evidence.Dictionaries;

/// <summary>Registry state bound to an inventory session.</summary>
/// <param name="SessionId">Session identity.</param>
/// <param name="AppInstanceId">Application instance identity.</param>
/// <param name="Revision">Registry revision.</param>
/// <param name="SnapshotSha256">Snapshot digest.</param>
internal sealed record RegistryBinding(
    string SessionId,
    string AppInstanceId,
    long Revision,
    string SnapshotSha256);

/// <summary>Location scope for an inventory session.</summary>
/// <param name="LocationId">Current location identifier.</param>
/// <param name="HistoricalLocations">Accepted historical locations.</param>
/// <param name="Confirmed">Whether the scope was confirmed.</param>
internal sealed record InventoryScope(
    string LocationId,
    Location[] HistoricalLocations,
    bool Confirmed);

/// <summary>Inventory decision for one GTIN/serial identity.</summary>
/// <param name="Gtin">Product GTIN.</param>
/// <param name="Serial">Product serial.</param>
/// <param name="Expected">Whether the identity was expected in scope.</param>
/// <param name="Observed">Whether the identity was observed.</param>
/// <param name="Category">Mismatch category.</param>
/// <param name="Reason">Reason identifier.</param>
/// <param name="EvidenceIds">Evidence identities supporting the item.</param>
internal sealed record InventoryItem(
    string Gtin,
    string Serial,
    bool Expected,
    bool Observed,
    string Category,
    string Reason,
    string[] EvidenceIds);

/// <summary>Inventory result summary.</summary>
/// <param name="SessionId">Session identity.</param>
/// <param name="SessionStatus">Session lifecycle status.</param>
/// <param name="RegistryStatus">Registry status.</param>
/// <param name="LocationStatus">Location status.</param>
/// <param name="Status">Inventory status.</param>
/// <param name="Revision">Registry revision at cutoff.</param>
/// <param name="SnapshotSha256">Snapshot digest at cutoff.</param>
/// <param name="Observations">Observation count.</param>
/// <param name="Expected">Expected registry item count.</param>
/// <param name="Items">Inventory items.</param>
internal sealed record InventoryResult(
    string SessionId,
    string SessionStatus,
    string RegistryStatus,
    string LocationStatus,
    string Status,
    long Revision,
    string SnapshotSha256,
    int Observations,
    int Expected,
    InventoryItem[] Items);
