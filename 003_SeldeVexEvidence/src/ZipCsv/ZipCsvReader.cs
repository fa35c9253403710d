/*
 * Checks an in-memory ZIP that must hold exactly two named CSV entries, inflating each under size
 * limits and verifying its length and CRC-32. Each entry is then parsed with a strict semicolon
 * grammar against a fixed column list. Read returns a Package with the archive hash and both
 * tables. Stage then writes the original archive and both extracted entries into a directory that
 * must not exist yet. Failures throw InvalidDataException whose message is a short code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SeldeVex.Evidence.Contracts;

namespace SeldeVex.Evidence.ZipCsv;

public sealed record Package(string Sha256, CsvTable Evidence, CsvTable Sessions);

public static class ZipCsvReader
{
    /// <summary>
    /// The sizes are 16 MiB for the archive and 8 MiB per entry, and MaxRows counts data rows only,
    /// not the header.
    /// </summary>
    public const int MaxZip = 16_777_216, MaxEntry = 8_388_608, MaxRows = 100_000, MaxField = 65_536;
    /// <summary>
    /// Because throwOnInvalid is true, malformed UTF-8 throws instead of becoming replacement
    /// characters.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// The pattern accepts "-3", "4.25" and "1e9" but rejects "+1", ".5" and "1.".
    /// </summary>
    static readonly Regex Number = new(@"\A-?[0-9]+(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// This is the reflected lookup table for the standard ZIP CRC-32 polynomial.
    /// </summary>
    static readonly uint[] CrcTable = Enumerable.Range(0,256).Select(i=>{uint c=(uint)i;for(int k=0;k<8;k++) c=(c&1)!=0?0xEDB88320u^(c>>1):c>>1;return c;}).ToArray();
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static uint Crc32(byte[] bytes){ uint c=0xffffffffu; foreach(var b in bytes) c=CrcTable[(c^b)&255]^(c>>8); return ~c; }
    static void Require(bool condition,string code){ if(!condition) throw new InvalidDataException(code); }
    /// <summary>
    /// Size is checked before allocating, and requiring end of file afterwards rejects a file that
    /// grew while being read.
    /// </summary>
    public static byte[] ReadInput(string path){ using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); Require(f.Length>0&&f.Length<=MaxZip,"ZIP_SIZE"); var b=new byte[(int)f.Length]; f.ReadExactly(b); Require(f.ReadByte()==-1,"ZIP_CHANGED"); return b; }

    public static Package Read(byte[] bytes)
    {
        Require(bytes.Length>0 && bytes.Length<=MaxZip,"ZIP_SIZE");
        using var raw=new MemoryStream(bytes,false); using var zip=new ZipArchive(raw,ZipArchiveMode.Read);
        Require(zip.Entries.Count==2,"ZIP_ENTRY_COUNT");
        var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.Ordinal);
        // Inflation stops as soon as the output would exceed the declared length or MaxEntry, so a
        // mislabelled entry cannot expand without bound; the exact length and CRC must then match.
        CsvTable Load(string name,IReadOnlyList<string> columns){var e=entries[name];using var s=e.Open();using var m=new MemoryStream();var buf=new byte[8192];int n;while((n=s.Read(buf,0,buf.Length))>0){Require(m.Length+n<=MaxEntry&&m.Length+n<=e.Length,"ZIP_EXPANSION_LIMIT");m.Write(buf,0,n);}var data=m.ToArray();Require(data.Length==e.Length,"ZIP_LENGTH");var c=Crc32(data);Require(c==e.Crc32,"ZIP_CRC");return new(name,data,ParseCsv(data,columns),Hash(data),c);}
        // The upper 16 bits hold a Unix mode whose type must be none or a regular file, and the
        // DOS directory (0x10) and reparse point (0x400) flags must be clear. With two entries,
        // fixed names and no duplicates, both names are present.
        foreach(var e in zip.Entries){Require(e.FullName=="evidence_records.csv"||e.FullName=="inventory_sessions.csv","ZIP_NAME");Require(entries.TryAdd(e.FullName,e),"ZIP_DUPLICATE");int mode=e.ExternalAttributes>>16&0xf000;Require((mode==0||mode==0x8000)&&(e.ExternalAttributes&0x410)==0,"ZIP_NONREGULAR");Require(!e.IsEncrypted,"ZIP_ENCRYPTED");Require(e.Length>0&&e.Length<=MaxEntry&&e.CompressedLength>0&&e.CompressedLength<=MaxZip,"ZIP_ENTRY_SIZE");}
        // Load reads from the dictionary, so it can only run after the loop above has filled it.
        return new(Hash(bytes),Load("evidence_records.csv",DataContract.EvidenceColumns),Load("inventory_sessions.csv",DataContract.InventoryColumns));
    }

    public static List<Cell[]> ParseCsv(byte[] bytes,IReadOnlyList<string> columns)
    {
        // A UTF-8 BOM is mandatory, and a file holding only the BOM later fails CSV_NO_HEADER.
        Require(bytes.Length>=3 && bytes.Length<=MaxEntry && bytes[0]==0xef && bytes[1]==0xbb && bytes[2]==0xbf,"CSV_BOM_OR_SIZE");
        var text=Utf8.GetString(bytes,3,bytes.Length-3); int i=0; var rows=new List<Cell[]>(); bool header=true;
        // Quoted fields use "" as an escaped quote; unquoted fields must be empty or numeric. With
        // three columns, "a";12;\r\n yields "a" quoted, "12", and null for the empty unquoted
        // field, while "" yields an empty string. The count check before each cell stops over-wide
        // rows early.
        while(i<text.Length){var cells=new List<Cell>();while(true){Require(cells.Count<columns.Count,"CSV_COLUMN_COUNT");bool q=i<text.Length&&text[i]=='"';var sb=new StringBuilder();if(q){i++;bool closed=false;while(i<text.Length){char c=text[i++];if(c=='"'){if(i<text.Length&&text[i]=='"'){sb.Append('"');i++;}else{closed=true;break;}}else sb.Append(c);Require(sb.Length<=MaxField,"CSV_FIELD_LIMIT");}Require(closed,"CSV_UNCLOSED_QUOTE");}else while(i<text.Length&&text[i]!=';'&&text[i]!='\r'&&text[i]!='\n'){Require(text[i]!='"',"CSV_BARE_QUOTE");sb.Append(text[i++]);Require(sb.Length<=MaxField,"CSV_FIELD_LIMIT");}string val=sb.ToString();Require(q||val.Length==0||Number.IsMatch(val),"CSV_UNQUOTED_NOT_NUMBER");cells.Add(new(q||val.Length>0?val:null,q));Require(i<text.Length,"CSV_MISSING_CRLF");if(text[i]!=';')break;i++;}
            // Every row, the last included, must end in CRLF, so a bare LF or missing final line
            // break fails.
            Require(text[i]=='\r'&&i+1<text.Length&&text[i+1]=='\n',"CSV_EXPECT_CRLF");i+=2;Require(cells.Count==columns.Count,"CSV_COLUMN_COUNT");
            // Each header cell must be quoted and equal its column name in order.
            if(header){Require(cells.Select((c,n)=>c.Quoted&&c.Value==columns[n]).All(x=>x),"CSV_HEADER");header=false;}
            else {Require(rows.Count<MaxRows,"CSV_ROW_LIMIT");rows.Add(cells.ToArray());}
        }
        Require(!header,"CSV_NO_HEADER"); return rows;
    }

    /// <summary>
    /// CreateNew refuses to overwrite an existing file, and Flush(true) forces the bytes to disk.
    /// </summary>
    public static void WriteNew(string path,byte[] bytes){ using var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None); f.Write(bytes); f.Flush(true); }
    /// <summary>
    /// The hash check ties the package to these exact bytes, and the entry names are the two fixed
    /// ones, so every file lands inside freshDir.
    /// </summary>
    public static void Stage(Package pkg,byte[] original,string freshDir){ Require(pkg.Sha256==Hash(original),"STAGE_HASH"); Require(!Directory.Exists(freshDir)&&!File.Exists(freshDir),"STAGE_EXISTS"); Directory.CreateDirectory(freshDir); WriteNew(Path.Combine(freshDir,"original.zip"),original); WriteNew(Path.Combine(freshDir,pkg.Evidence.Name),pkg.Evidence.Bytes); WriteNew(Path.Combine(freshDir,pkg.Sessions.Name),pkg.Sessions.Bytes); }
}
