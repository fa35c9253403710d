/*
 * Immutable positional record holding one assignment's target, named location with coordinates and
 * tolerance, operator name, creation timestamp, reason and nullable SupersedesId.
 */
namespace SeldeVex.Evidence.Gps;
internal sealed record Assignment(
    string Id, string Kind, string TargetId, string LocationId, string LocationName,
    string LocationAddress, double Latitude, double Longitude, double ToleranceM,
    string OperatorId, string FirstName, string LastName,
    long CreatedAtMs, string Reason, string? SupersedesId);
