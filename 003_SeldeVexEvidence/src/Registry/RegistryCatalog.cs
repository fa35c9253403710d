/*
 * Immutable record shapes for registry assets and for registry import metadata.
 */
namespace SeldeVex.Evidence.Registry;
internal sealed record RegistryAsset(string Gtin,string SerialNumber,string ProductionDate,string? AssetId=null,string? ProductName=null);
internal sealed record RegistryMeta(long Revision,string LastImportId,long ImportedAtMs);
