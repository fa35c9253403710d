/*
 * Maintenance plan data: a header with its items, and a review that pairs a plan with warning
 * strings.
 */
namespace SeldeVex.Evidence.Inventory;


internal sealed record MaintenanceHeader(
	string Id,
	string Title,
	string Note,
	string Date,
	string OperatorId,
	string Status,
	long Revision,
	long RegistryRevision,
	long Created,
	long Updated,
	long? Approved,
	string Author,
	string CancelReason,
	string Kind)
{
	/// <summary>
	/// Builds a PlanHeader from every field except Kind, passed in the same order.
	/// </summary>
	internal PlanHeader AsInventory() => new(
		Id,
		Title,
		Note,
		Date,
		OperatorId,
		Status,
		Revision,
		RegistryRevision,
		Created,
		Updated,
		Approved,
		Author,
		CancelReason);
}

internal sealed record MaintenancePlan(
	MaintenanceHeader Header,
	PlanItem[] Items);

internal sealed record MaintenanceReview(
	MaintenancePlan Plan,
	string[] Warnings);
