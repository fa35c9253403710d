namespace SeldeVex.Evidence.Inventory;

/// <summary>
/// A planned set of inventory actions together with its warnings.
/// </summary>
internal sealed record PlanReview(InventoryPlan Plan, string[] Warnings);
