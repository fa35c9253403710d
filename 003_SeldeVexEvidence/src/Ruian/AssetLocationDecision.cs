/*
 * Record tying an asset's GTIN and serial to a location, with operator, time and reason.
 */
namespace SeldeVex.Evidence.Ruian;
internal sealed record AssetLocationDecision(string Id,string Gtin,string Serial,string LocationId,string Name,string Address,double Lat,double Lon,double Tolerance,string OperatorId,string FirstName,string LastName,long At,string Reason);
