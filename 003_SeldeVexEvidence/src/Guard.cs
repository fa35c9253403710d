using System.Text.Json;
using System.Security.Cryptography;
static class Guard
{
    public static void Need(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
    public static string Hash(string p){using var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();}
    public static void FileSafe(string p)=>Need(File.Exists(p)&&!File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint),"Unsafe input: "+p);
    /// <summary>
    /// A -wal, -shm or -journal entry blocks the read, whether it is a file or a folder.
    /// </summary>
    public static void NoSidecars(string p)=>Need(!new[]{"-wal","-shm","-journal"}.Any(s=>File.Exists(p+s)||Directory.Exists(p+s)),"SQLite sidecar present: "+p);
    /// <summary>
    /// Other writers are blocked until the caller disposes the stream.
    /// </summary>
    public static FileStream Hold(string p){ FileSafe(p); NoSidecars(p); return new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read); }
    /// <summary>
    /// CreateNew never overwrites an existing file. Hex accepts only the 64 lowercase characters
    /// that Hash produces.
    /// </summary>
    public static void WriteNew<T>(string path,T value){using var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(f,value,new JsonSerializerOptions{WriteIndented=true});f.Flush(true);}    public static bool Hex(string s)=>System.Text.RegularExpressions.Regex.IsMatch(s,"\\A[0-9a-f]{64}\\z");
}
record Identity(string StateDate,string SourceHash,string DbPath,string DbHash,long DbBytes);
record AdmChange(long Adm,string Status,string[] Before,string[] After);
