/*
 * Immutable records pairing a plan header, which carries revisions, timestamps and an optional
 * approval value, with the plan's items.
 */
namespace SeldeVex.Evidence.Inventory;

internal sealed record PlanHeader(
    string Id, string Title, string Note,
    string Date, string OperatorId, string Status,
    long Revision, long RegistryRevision,
    long Created, long Updated, long? Approved,
    string Author, string CancelReason);

internal sealed record InventoryPlan(
    PlanHeader Header, PlanItem[] Items);
