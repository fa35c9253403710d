namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// One line of the dashboard sheet: where the result lives (<see cref="Address"/>), what the carrier
/// reported (<see cref="Data"/>), and what the dashboard read from the bundle (<see cref="Validation"/>).
/// </summary>
internal sealed record StoredResult(
    ResultAddress Address,
    ResultData Data,
    string Validation,
    string? Reason,
    long? Evaluated,
    string? EvaluationNote);
