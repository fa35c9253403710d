/*
 * Three immutable records carry discovery data: a scanned member, an input with its kind, id,
 * serial, event and GPS fix, and a snapshot of inputs, locations and two counts.
 */
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Integrity;
using SeldeVex.Evidence.Dictionaries;
namespace SeldeVex.Evidence.Ruian;

internal sealed record DiscoveryMember(string Id,string Gtin,string Serial,string Event,long At,GpsFix Fix);
internal sealed record DiscoveryInput(string Kind,string Id,string Serial,string Event,GpsFix Fix,bool MissingSession=false,DiscoveryMember[] Members=null);
internal sealed record DiscoverySnapshot(DiscoveryInput[] Inputs,Location[] Locations,int Assigned,int SharedScans);
