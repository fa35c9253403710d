/*
 * Immutable records carry a GPS fix, per-location distance results, the match built from those
 * results, and an assignment draft.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldeVex.Evidence.Gps;

/// <summary>
/// Position, accuracy, time and Precise are nullable, so a fix can hold a Status and Provider
/// without any coordinates.
/// </summary>
sealed record GpsFix(
    string Status,
    double? Latitude,
    double? Longitude,
    double? AccuracyM,
    long? At,
    string Provider,
    int? Precise);

sealed record LocationDistance(string Id, double DistanceM, double ToleranceM, bool FullyInside, bool Intersects);

sealed record GpsMatch(string Status, string LocationId, LocationDistance[] Candidates);

/// <summary>
/// SupersedesId defaults to null, so callers may leave it out.
/// </summary>
sealed record AssignmentDraft(
    string Id,
    string Kind,
    string TargetId,
    string LocationId,
    string OperatorId,
    long CreatedAtMs,
    string Reason,
    string SupersedesId = null);
