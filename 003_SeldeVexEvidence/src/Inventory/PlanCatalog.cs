/*
 * Immutable records for a revisioned catalog of plan items and workers.
 */
namespace SeldeVex.Evidence.Inventory;

internal sealed record PlanItem(
    string Gtin, string Serial, string Date,
    string Product, string Lifecycle,
    string Movement, string LocationId,
    string LocationStatus, string LocationLabel);

internal sealed record PlanWorker(
    string Id, string Name, bool Active,
    long? Mask)
{
    /// <summary>
    /// Needs Active plus a non-null Mask with bit 64 set, so Mask 65 passes while 63 or null fails.
    /// </summary>
    internal bool Eligible => Active && Mask is { } m && (m & 64L) != 0;
}

internal sealed record PlanCatalog(
    long Revision, PlanItem[] Items,
    PlanWorker[] Workers);
