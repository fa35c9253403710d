/*
 * Immutable records for an item's lifecycle report, keyed by GTIN and optional serial: timeline
 * entries, plus statistics with event counts, customer and warehouse day totals, closed stays and
 * gap strings.
 */
using System.Text.Json;

namespace SeldeVex.Evidence.History;

internal sealed record LifecycleEntry(string Id, long At, long Created, string Origin,
    string Code, string Label, string State, string Operator, string Location, string Note, object? Detail);

/// <summary>
/// A stay pairs a start entry and an end entry by their Ids, together with their long timestamps.
/// </summary>
internal sealed record Stay(string Kind, string StartId, string EndId, long Start, long End);

internal sealed record LifecycleStats(int Loans, int Service, int Btk, int Disinfection,
    int Inventory, double CustomerDays, double WarehouseDays, Stay[] ClosedStays, string[] Gaps);

internal sealed record LifecycleReport(string Gtin, string? Serial, string Movement, string Lifecycle,
    string? CurrentLocation, LifecycleEntry[] Entries, LifecycleStats Stats);
