namespace SeldeVex.Evidence.History;

/// <summary>One derivative dimension with provenance.</summary>
/// <param name="Status">unknown | ok | overdue | open | violation…</param>
/// <param name="At">Tick of the dimension’s most recent basis, or null.</param>
/// <param name="EvidenceIds">Every record id the answer rests on.</param>
/// <param name="Detail">Optional scalar (e.g. km for service when it came from a capa-km schedule).</param>
internal sealed record Dimension(string Status, long? At, string[] EvidenceIds, string? Detail = null);

/// <summary>Deterministic cascade fold over verified history.</summary>
/// <remarks>
/// The fold order is fixed and is NOT a claim of world truth — it is the
/// capa-syntropy no-single-root-of-truth rule in miniature: lifecycle →
/// movement → service → btk → inventory → hygiene. Every causal fact
/// (posting, service.performed, service.due, inventory.observed) contributes
/// a VIEW. Two records are a conflict only on real ASSERTED disagreement
/// (different result for the same posting; an effective-pointer race) —
/// never because one is unapproved, unflushed or unreceived.
/// </remarks>
internal sealed record AssetState(
    string Gtin, string Serial, bool Approved,
    HistoryEvent[] History, HistoryEvent[] Effective,
    Dimension Lifecycle, Dimension Movement, Dimension Service,
    Dimension Btk, Dimension Inventory, Dimension Hygiene,
    string[] Conflicts);
