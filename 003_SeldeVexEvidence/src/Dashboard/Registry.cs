/*
 * Reads the approved registry from a read snapshot of the workspace database, writes it as a
 * semicolon-separated UTF-8 CSV with a byte-order mark, packs it with a JSON manifest into a
 * two-entry zip, and publishes the zip under the export folder. Publish drives the chain:
 * ReadSnapshot, then BuildPacket, then Verify, then a temporary file renamed into place. Each
 * stage re-checks its own output by decoding the CSV back, verifying the built zip, and re-hashing
 * the file on disk. Every check hands a reason code to Workspace.Need.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Registry;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.ZipCsv;
using static SeldeVex.Evidence.Dashboard.Workspace; using SeldeVex.Evidence.Dashboard;
namespace SeldeVex.Evidence.Dashboard;
internal sealed record ExportReceipt(string Path,long Revision,int Rows,string CsvSha256,string ZipSha256,long Bytes);
internal static class RegistryExport {
 /// <summary>
 /// The encoder emits a BOM preamble and throws on invalid surrogates instead of substituting
 /// characters.
 /// </summary>
 static readonly UTF8Encoding Utf=new(true,true);
 internal static string Root=>Path.Combine(Workspace.Root,"03_EXPORT");
 /// <summary>
 /// Resolves to the same folder as Root.
 /// </summary>
 internal static string TestRoot=>Root;
 static void Need(bool ok,string reason)=>Workspace.Need(ok,reason);
 internal static byte[] Encode(RegistryAsset[] assets){
  Need(assets.Length<=100_000,"EXPORT_ROW_LIMIT");
  var sb=new StringBuilder();
  // The header row comes from RegistryColumns, and every line ends in CRLF.
  sb.Append(string.Join(";",DataContract.RegistryColumns.Select(x=>DataContract.CsvField(x)))).Append("\r\n");
  foreach(var a in assets){MasterRegistry.Validate(a);
   string[] f={a.Gtin,a.SerialNumber,a.ProductionDate,a.AssetId,a.ProductName};
   // Null fields pass this check; any other field may hold at most 65,536 characters.
   Need(f.All(v=>v==null||v.Length<=65536),"EXPORT_FIELD_LIMIT");
   sb.Append(string.Join(";",f.Select(v=>DataContract.CsvField(v)))).Append("\r\n");
   // Counting characters per row stops an oversized build early, but characters are not bytes.
   Need(sb.Length<=8*1048576,"EXPORT_CSV_LIMIT");
  }
  // The byte total is checked again because multi-byte characters and the 3-byte BOM can push it
  // past the 8,388,608 limit.
  var b=Utf.GetPreamble().Concat(Utf.GetBytes(sb.ToString())).ToArray();Need(b.Length<=8*1048576,"EXPORT_CSV_LIMIT");return b;
 }
 internal static RegistryAsset[] Decode(byte[] bytes)=>ZipCsvReader.ParseCsv(bytes,DataContract.RegistryColumns).Select(r=>{
  // Every non-null cell must have been quoted, and the first three cells must be present and
  // quoted.
  Need(r.All(c=>c.Value==null||c.Quoted)&&r.Take(3).All(c=>c.Value!=null&&c.Quoted),"EXPORT_TEXT_CONTRACT");
  var a=new RegistryAsset(r[0].Value,r[1].Value,r[2].Value,r[3].Value,r[4].Value);MasterRegistry.Validate(a);return a;
 }).ToArray();
 internal static (RegistryAsset[],RegistryMeta) ReadSnapshot(Workspace work){
  work.Check();
  using var db=Database.Database.OpenReadSnapshot(work.PathDb);Need(db.Version()>=4,"SCHEMA_V4_REQUIRED");
  var assets=MasterRegistry.Read(db);var meta=MasterRegistry.Metadata(db);
  Need(assets.Length!=0&&meta!=null,"EXPORT_EMPTY_APPROVED_REGISTRY");
  // Two assets sharing a (Gtin, SerialNumber) pair make the export fail.
  Need(assets.Select(a=>(a.Gtin,a.SerialNumber)).Distinct().Count()==assets.Length,"EXPORT_DUPLICATE_KEY");
  return(assets,meta);
 }
 internal static (ExportManifest Export,RegistryAsset[] Assets) Verify(byte[] zip){
  Need(zip.Length!=0&&zip.Length<=16777216,"EXPORT_ZIP_LIMIT");using var ms=new MemoryStream(zip,false);
  // Get reads exactly the declared length, then requires the stream to be at its end and the
  // CRC-32 to match the entry header.
  using var za=new ZipArchive(ms,ZipArchiveMode.Read);byte[] Get(string name,int max){var e=za.GetEntry(name);Need(!e.IsEncrypted&&e.Length>0&&e.Length<=max,"EXPORT_ENTRY_LIMIT");using var s=e.Open();var b=new byte[(int)e.Length];s.ReadExactly(b);Need(s.ReadByte()==-1&&ZipCsvReader.Crc32(b)==e.Crc32,"EXPORT_ENTRY_CRC");return b;}
  // The zip must hold exactly these two names, compared after an ordinal sort.
  Need(za.Entries.Count==2&&za.Entries.Select(e=>e.FullName).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(new[]{"manifest.json","master_registry.csv"}),"EXPORT_ENTRY_SET");
  var csv=Get("master_registry.csv",8*1048576);var mf=JsonSerializer.Deserialize<ExportManifest>(Get("manifest.json",65536))??throw new InvalidDataException("EXPORT_MANIFEST");var assets=Decode(csv);
  // The manifest must agree with the decoded CSV on row count, byte length, SHA-256 and column
  // order, and it must be marked test-only at version 1.0.
  Need(mf.contract_version=="1.0"&&mf.test_only&&mf.registry_revision>0&&mf.row_count==assets.Length&&assets.Length!=0&&mf.csv_bytes==csv.Length&&mf.csv_sha256==ZipCsvReader.Hash(csv)&&mf.exported_at_ms>0&&mf.registry_imported_at_ms>0&&DataContract.Uuid(mf.last_import_id)&&mf.columns.SequenceEqual(DataContract.RegistryColumns)&&assets.Select(a=>(a.Gtin,a.SerialNumber)).Distinct().Count()==assets.Length,"EXPORT_MANIFEST_MISMATCH");
  return(mf,assets);
 }
 internal static byte[] BuildPacket(RegistryAsset[] assets,RegistryMeta meta,long revision,long at){
  // The decoded CSV must equal the input asset by asset, which proves the encoding loses nothing.
  Need(at>0&&revision>0,"EXPORT_TIME_OR_TRANSPORT_REVISION");var csv=Encode(assets);Need(Decode(csv).AsSpan().SequenceEqual(assets),"EXPORT_CSV_ROUNDTRIP");
  var mf=new ExportManifest("1.0",revision,assets.Length,ZipCsvReader.Hash(csv),csv.Length,at,meta.LastImportId,meta.ImportedAtMs,true,DataContract.RegistryColumns.ToArray());
  // leaveOpen keeps the MemoryStream alive, and the archive is disposed before ToArray so that its
  // central directory is written.
  byte[] z;using(var ms=new MemoryStream()){using(var za=new ZipArchive(ms,ZipArchiveMode.Create,true)){foreach(var x in new[]{("master_registry.csv",csv),("manifest.json",JsonSerializer.SerializeToUtf8Bytes(mf,new JsonSerializerOptions{WriteIndented=true}))}){using var o=za.CreateEntry(x.Item1,CompressionLevel.Optimal).Open();o.Write(x.Item2);}}z=ms.ToArray();}
  var verified=Verify(z);Need(verified.Item2.AsSpan().SequenceEqual(assets)&&verified.Item1.registry_revision==revision,"EXPORT_ZIP_ROUNDTRIP");return z;
 }
 internal static ExportReceipt Publish(Workspace work,long at){
  // The registry's own revision serves as the transport revision.
  var (a,m)=ReadSnapshot(work);var p=BuildPacket(a,m,m.Revision,at);var mf=Verify(p).Item1;work.Check();Workspace.DirectorySafe(Root);Directory.CreateDirectory(TestRoot);Workspace.DirectorySafe(TestRoot);
  // For example, revision 42 gives a name starting EVIDENCE_REGISTRY_R000042_, and the random id
  // keeps both file names unique.
  var id=Guid.NewGuid().ToString("N");var final=Path.Combine(TestRoot,$"EVIDENCE_REGISTRY_R{m.Revision:D6}_{id}.zip");var pending=Path.Combine(TestRoot,"pending-"+id+".tmp");var hash=ZipCsvReader.Hash(p);bool pendingOpen=false;
  // CreateNew refuses an existing file, and Flush(true) pushes the bytes to disk before they are
  // re-read and hashed.
  try{using(var s=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){pendingOpen=true;s.Write(p);s.Flush(true);}Need(ZipCsvReader.Hash(ZipCsvReader.ReadInput(pending))==hash,"EXPORT_DISK_HASH");
   // The move never overwrites, and clearing pendingOpen stops the finally block from deleting
   // anything once the rename has happened.
   Workspace.DirectorySafe(TestRoot);File.Move(pending,final,false);pendingOpen=false;Need(ZipCsvReader.Hash(ZipCsvReader.ReadInput(final))==hash,"EXPORT_PUBLISHED_HASH");
   return new ExportReceipt(final,m.Revision,a.Length,mf.csv_sha256,hash,p.LongLength);
  }finally{if(pendingOpen&&File.Exists(pending))File.Delete(pending);}
 }
}
