/*
 * Parses GS1 element strings holding a GTIN (AI 01), a production date (AI 11) and a serial (AI
 * 21) into a BedIdentity. The validators are also used by DataContract. Parse returns either an
 * identity or a Czech error message, never both.
 */
#nullable enable
using System.Globalization; using System.Text; namespace SeldeVex.Evidence.Contracts;

public sealed record BedIdentity(string Gtin,string ProductionDateRaw,string ProductionDateIso,string SerialNumber,string RawText);
public sealed record ParseResult(BedIdentity? Identity,string? Error);
public static class Gs1Parser {
 public const char GS='\x1d'; const string SerialChars="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!\"%&'()*+,-./:;<=>?_";
 public static bool AsciiDigits(string s)=>s.All(c=>c is >='0'and<='9');
 /// <summary>
 /// Weights alternate 3,1 from the digit left of the check digit. For "00000000000017", sum=1*3=3
 /// and check=(10-3)%10=7, which matches.
 /// </summary>
 public static bool ValidGtin(string s){if(s.Length!=14||!AsciiDigits(s))return false;int sum=0;for(int i=12;i>=0;i--)sum+=(s[i]-48)*((12-i)%2==0?3:1);return (10-sum%10)%10==s[13]-48;}
 /// <summary>
 /// A two-digit year maps to 2000–2099, and days are checked with DaysInMonth: "240229" gives
 /// "2024-02-29", while "230229" gives null.
 /// </summary>
 public static string? DateToIso(string s){if(s.Length!=6||!AsciiDigits(s))return null;int y=2000+int.Parse(s[..2],CultureInfo.InvariantCulture),m=int.Parse(s[2..4],CultureInfo.InvariantCulture),d=int.Parse(s[4..],CultureInfo.InvariantCulture);if(m<1||m>12||d<1||d>DateTime.DaysInMonth(y,m))return null;return$"20{s[..2]}-{s[2..4]}-{s[4..]}";}
 public static bool ValidSerial(string s)=>s.Length is >=1and<=20&&s.All(c=>SerialChars.Contains(c));
 /// <summary>
 /// A "]d2" prefix and one leading GS are dropped. AIs 01 and 11 are fixed length, and 21 runs to
 /// the next GS or to the end. Each AI must occur exactly once. One GS may follow a value, but a
 /// trailing or doubled GS fails. RawText keeps the unmodified input.
 /// </summary>
 public static ParseResult Parse(string? raw){ParseResult Fail(string s)=>new(null,s);if(string.IsNullOrEmpty(raw))return Fail("Chybí RAW TEXT.");string p=raw.StartsWith("]d2",StringComparison.Ordinal)?raw[3..]:raw;if(p.StartsWith(GS))p=p[1..];int i=0;string? gtin=null,date=null,serial=null;while(i<p.Length){if(p.Length-i<2)return Fail("Neúplný GS1 identifikátor.");string a=p.Substring(i,2);i+=2;int len=a switch{"01"=>14,"11"=>6,"21"=>(p.IndexOf(GS,i) is >=0 and var n?n:p.Length)-i,_=>-1};if(len<0)return Fail("Nepodporovaný GS1 identifikátor: "+a);if(i+len>p.Length)return Fail("Neúplná hodnota AI "+a+".");string v=p.Substring(i,len);i+=len;switch(a){case"01":if(gtin!=null)return Fail("Duplicitní AI 01.");if(!ValidGtin(v))return Fail("Neplatný GTIN.");gtin=v;break;case"11":if(date!=null)return Fail("Duplicitní AI 11.");if(DateToIso(v)==null)return Fail("Neplatné datum výroby.");date=v;break;case"21":if(serial!=null)return Fail("Duplicitní AI 21.");if(!ValidSerial(v))return Fail("Neplatné sériové číslo.");serial=v;break;}if(i<p.Length&&p[i]==GS){i++;if(i==p.Length||p[i]==GS)return Fail("Nadbytečný oddělovač GS.");}}if(gtin==null)return Fail("Chybí AI 01 (GTIN).");if(date==null)return Fail("Chybí AI 11 (datum výroby).");if(serial==null)return Fail("Chybí AI 21 (sériové číslo).");return new(new(gtin,date,DateToIso(date)!,serial,raw),null);}
}
