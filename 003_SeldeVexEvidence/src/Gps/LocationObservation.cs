/*
 * Immutable record joining an optional fix and match, assignment history and manual assignment;
 * GpsOrigin defaults to "INDEPENDENT".
 */
namespace SeldeVex.Evidence.Gps;
internal sealed record LocationObservation(
    string Kind, string TargetId, GpsFix? Fix, GpsMatch? Automatic,
    Assignment[] History, Assignment? Manual, string Status, string? LocationId,
    string GpsOrigin = "INDEPENDENT");
