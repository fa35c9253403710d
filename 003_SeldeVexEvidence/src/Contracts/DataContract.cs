/*
 * Holds the column lists for evidence, inventory and registry records, the event code table and
 * the validation predicates for record fields. GS1 checks on GTIN, serial and date are handed to
 * Gs1Parser. CsvField turns single values into CSV text using invariant culture.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
#nullable enable

namespace SeldeVex.Evidence.Contracts;

public static class DataContract {
 public static IReadOnlyList<string> EvidenceColumns{get;}=Array.AsReadOnly("record_id,gtin,serial_number,production_date_raw,production_date_iso,raw_text,raw_hex,scanned_at_ms,scan_time_zone_id,operator_id,operator_first_name,operator_last_name,app_instance_id,location_status,latitude,longitude,accuracy_m,location_at_ms,location_provider,precise_permission,event_type,event_note,inventory_session_id".Split(','));
 public static IReadOnlyList<string> InventoryColumns{get;}=Array.AsReadOnly("inventory_session_id,operator_id,app_instance_id,started_at_ms,finished_at_ms,inventory_status,registry_revision,inventory_note,location_status,latitude,longitude,accuracy_m,location_at_ms,location_provider,precise_permission".Split(','));
 public static IReadOnlyList<string> RegistryColumns{get;}=Array.AsReadOnly("gtin,serial_number,production_date,asset_id,product_name".Split(','));
 public static IReadOnlyDictionary<string,string> Events{get;} = new ReadOnlyDictionary<string,string>(new Dictionary<string,string>(StringComparer.Ordinal){
  ["E01"]="PŘÍJEM NA SKLAD",["E02"]="VÝDEJ ZE SKLADU",["E03"]="PŘEDÁNÍ ZÁKAZNÍKOVI",["E04"]="PŘEVZETÍ OD ZÁKAZNÍKA",["E05"]="SERVIS / OPRAVA",["E06"]="BTK",["E07"]="INVENTURA",["E08"]="VYŘAZENÍ",["E09"]="DEZINFEKCE"});
 /// <summary>
 /// Accepts only the canonical lowercase hyphenated form. The string must round-trip through
 /// ToString("D"), so an uppercase or braced GUID parses but is rejected.
 /// </summary>
 public static bool Uuid(string? s)=>s is not null&&Guid.TryParseExact(s,"D",out var g)&&g.ToString("D")==s;
 public static bool OperatorId(string? s)=>s is {Length:>=1 and <=32}&&Gs1Parser.AsciiDigits(s);
 public static bool Name(string? s)=>s is {Length:>=1 and <=100}&&s.Any(char.IsLetter)&&!s.Any(char.IsControl);
 public static bool TimeZone(string? s)=>!string.IsNullOrWhiteSpace(s)&&!s.Any(char.IsControl);
 public static bool Epoch(long ms)=>ms>0;
 /// <summary>
 /// Null is accepted. Otherwise the text must be uppercase two-digit hex bytes separated by single
 /// spaces, for example "0A 1F". An empty string fails.
 /// </summary>
 public static bool RawHex(string? s)=>s is null||Regex.IsMatch(s,@"\A[0-9A-F]{2}( [0-9A-F]{2})*\z",RegexOptions.CultureInvariant);
 /// <summary>
 /// Re-parses RawText and compares using record equality, so every stored field must equal the
 /// parsed one.
 /// </summary>
 public static bool IdentityMatches(BedIdentity identity)=>Gs1Parser.Parse(identity.RawText).Identity==identity;
 /// <summary>
 /// The date must be yyyy-MM-dd in the 2000s. It is rebuilt as yyMMdd and round-tripped through
 /// DateToIso, so "2024-02-30" fails because that day does not exist.
 /// </summary>
 public static bool RegistryIdentity(string gtin,string serial,string date)=>Gs1Parser.ValidGtin(gtin)&&Gs1Parser.ValidSerial(serial)&&date.Length==10&&date.StartsWith("20",StringComparison.Ordinal)&&date[4]=='-'&&date[7]=='-'&&Gs1Parser.DateToIso(date[2..4]+date[5..7]+date[8..10])==date;
 /// <summary>
 /// An OPEN session must have no finish time. A FINISHED session needs finish &gt;= start. Any
 /// other status is false.
 /// </summary>
 public static bool Inventory(string status,long started,long?finished,long revision)=>Epoch(started)&&revision>0&&(status is "OPEN"?finished is null:status is "FINISHED"&&finished is not null&&finished>=started);
 /// <summary>
 /// A null code requires a null note. A session id is allowed only with E07 and a valid UUID.
 /// Without a session, E07 passes only when legacyRead is set.
 /// </summary>
 public static bool Event(string? code,string? note,string? session,bool legacyRead=false)=>(code is null?note is null:Events.ContainsKey(code))&&(session is not null?code=="E07"&&Uuid(session):code!="E07"||legacyRead);
 /// <summary>
 /// ACQUIRED needs coordinates in range, accuracy that fits a float, and precise 1 with gps or 0
 /// with network. Any other listed status (or null, for inventory) needs every location field to be
 /// null.
 /// </summary>
 public static bool Location(string? status,double? lat,double? lon,double? accuracy,long? at,string? provider,int? precise,bool inventory=false)=>status=="ACQUIRED"?lat is >=-90 and <=90&&lon is >=-180 and <=180&&accuracy is >0 and <=float.MaxValue&&at is >0&&((precise==1&&provider=="gps")||(precise==0&&provider=="network")):(status is "NO_PERMISSION"or"PROVIDER_DISABLED"or"TIMEOUT"or"CANCELLED"or"ERROR"||inventory&&status is null)&&lat is null&&lon is null&&accuracy is null&&at is null&&provider is null&&precise is null;
 /// <summary>
 /// Strings are always quoted, with inner quotes doubled: a"b becomes "a""b". Non-finite numbers
 /// and other types throw.
 /// </summary>
 public static string CsvField(object? value)=>value switch{null=>"",string s=>"\""+s.Replace("\"","\"\"")+"\"",int v=>v.ToString(CultureInfo.InvariantCulture),long v=>v.ToString(CultureInfo.InvariantCulture),double v when double.IsFinite(v)=>v.ToString("R",CultureInfo.InvariantCulture),float v when float.IsFinite(v)=>v.ToString("R",CultureInfo.InvariantCulture),_=>throw new ArgumentException("Unsupported field")};
}
