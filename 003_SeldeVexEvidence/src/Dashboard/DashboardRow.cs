/*
 * Immutable dashboard row for one asset, identified by GTIN and serial, with alerts and optional
 * retirement, address, position and process details.
 */
namespace SeldeVex.Evidence.Dashboard; 
internal sealed record DashboardRow(string Gtin,string Serial,string Date,string Product,string Lifecycle,
 string Movement,string BtkTerm,string Due,string BtkBasis,string BtkResult,string Service,string Hygiene,string[] Alerts,
 string? RetirementReason=null,string? CurrentAddress=null,Ruian.AssetPosition? Position=null,
 Maintenance.ProcessAssessment? Process=null);
