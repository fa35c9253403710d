/*
 * Checks and installs a signed RÚIAN SQLite database package beside a legacy database path. Verify
 * bounds the JSON envelope's size and checks the RSA key against a SHA-256 pin and the PKCS#1
 * signature over the payload. It then requires every manifest field to equal a fixed value before
 * it returns a RuianSeed. OpenVerified chooses the monthly pointer, the signed folder or the
 * legacy file, and hashes that database against the manifest or against built-in values. Install
 * downloads into a random staging directory, checks each stage again on disk, and moves the
 * staging directory into place only as its last step.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldeVex.Evidence.Ruian;

internal static class RuianDistribution
{
    /// <summary>
    /// Callers build file URLs by appending names such as version.json to this string, not by
    /// combining Uris.
    /// </summary>
    internal static string BaseUrl => global::Evidence.Ruian.CuzkSourceDiscovery.Address(new("https://evidence.seldevex.example/downloads/ruian/"), "ruian-server.json").AbsoluteUri;
    internal const string StateDate = "2026-10-31";
    /// <summary>
    /// Lowercase hex SHA-256 of the key's SubjectPublicKeyInfo, compared by plain string equality
    /// with Hex output. It must stay lowercase to match.
    /// </summary>
    internal const string Pin = "083f40af26f4bb49c74b16bd3f650aca4749a6d4a9878d2b8b7af7a27a5b54fd";
    internal const string Folder = "C01-20261031";
    /// <summary>
    /// These hashes are compared as exact lowercase hex strings with the manifest fields and with
    /// computed digests.
    /// </summary>
    internal const string ArchiveHash = "a7eadbd7cb0ce0bf368bff83e86d3004de8ef684dce5c98429456aa396de1845";
    internal const string DbHash = "9a00d4807e8e7614f772ae7736bd9c70b24f2f8d338110b9148c126d7cdd0080";
    internal const string SourceHash = "56dc1392033cc6ab21e7f2bafc553c2837d49e62049a60a0f238a0ba83c27877";
    internal const long ArchiveBytes = 195622985L, DbBytes = 588165120L;
    /// <summary>
    /// Bounds the envelope whether it is read from disk or from the network. The decoded payload
    /// inside it has a tighter separate cap of 8192 bytes.
    /// </summary>
    internal const int MaxManifest = 16 * 1024;

    /// <summary>
    /// Every check in this class fails through here as an InvalidDataException carrying a Czech
    /// message.
    /// </summary>
    internal static void Need(bool ok,string reason){if(!ok)throw new InvalidDataException(reason);}
    internal static string PublicKey()
    {var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Evidence.UpdatePublicKey.pem");if(s==null)throw new InvalidDataException("Chybí veřejný podpisový klíč.");return ReadKey(s);}    
    private static string ReadKey(Stream s){using(s)using(var r=new StreamReader(s))return r.ReadToEnd();}
    private static string Hex(byte[] h)=>Convert.ToHexString(h).ToLowerInvariant();
    /// <summary>
    /// Sorts the actual and the expected names ordinally and compares them as sequences, so any
    /// missing or extra property fails. A duplicated name also fails, because
    /// ["payload","payload","signature"] is longer than ["payload","signature"].
    /// </summary>
    private static void Exact(JsonElement e,params string[] names){
        Need(e.ValueKind==JsonValueKind.Object && e.EnumerateObject().Select(x=>x.Name).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(names.OrderBy(x=>x,StringComparer.Ordinal)),"Neplatné položky manifestu RÚIAN.");}

    internal static RuianSeed Verify(byte[] envelope,string pem,string expectedPin=Pin)
    {
        // Malformed JSON, bad base64 or non-string fields throw the parser's own exceptions, not
        // InvalidDataException.
        Need(envelope.Length!=0 && envelope.Length<=MaxManifest,"Velikost manifestu RÚIAN.");
        using var doc=JsonDocument.Parse(envelope);var root=doc.RootElement;Exact(root,"payload","signature");
        byte[] payload=Convert.FromBase64String(root.GetProperty("payload").GetString()!),signature=Convert.FromBase64String(root.GetProperty("signature").GetString()!);Need(payload.Length!=0&&payload.Length<=8192,"Velikost payload RÚIAN.");
        // The key must be 3072-bit and match the pin before it is trusted for the signature check.
        // A different PEM in the resource is rejected here even if it could verify some signature.
        using var rsa=RSA.Create();rsa.ImportFromPem(pem);Need(rsa.KeySize==3072 && Hex(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo()))==expectedPin,"Identita veřejného klíče RÚIAN nesouhlasí.");
        // The signature covers the decoded payload bytes, so the payload JSON is parsed only after
        // this check passes.
        Need(rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1),"Neplatný podpis manifestu RÚIAN.");
        using var d=JsonDocument.Parse(payload);var m=d.RootElement;
        // The exact field set means that adding or removing a manifest field on the server breaks
        // every client.
        Exact(m,"schema","product","platform","profile","state_date","published_at","source_url","source_bytes","source_sha256","source_provenance","source_license","source_license_url","rows","indexed","missing_coordinates","operation_accuracy_m","effective_margin_m","accuracy_policy","archive","archive_bytes","archive_sha256","database","database_bytes","database_sha256");
        Need(m.GetProperty("schema").GetInt64()==1&&m.GetProperty("product").GetString()=="HI-AI-EVIDENCE"&&m.GetProperty("platform").GetString()=="ruian"&&m.GetProperty("profile").GetString()=="COMPACT_V1","Manifest nepatří RÚIAN COMPACT V1.");
        // Each value is fixed, so the manifest can only describe this one build. Changing any
        // constant needs a matching newly signed manifest.
        Need(m.GetProperty("state_date").GetString()==StateDate && m.GetProperty("published_at").GetString()=="2026-11-01T04:39:19+02:00" && m.GetProperty("source_url").GetString()=="https://vdp.cuzk.gov.cz/vymenny_format/csv/20261031_OB_ADR_csv.zip" && m.GetProperty("source_bytes").GetInt64()==63371330 && m.GetProperty("source_sha256").GetString()==SourceHash && m.GetProperty("source_provenance").GetString()=="VERIFIED_A03_HTTPS_SHA256_MATCH" && m.GetProperty("source_license").GetString()=="CC BY 4.0; CUZK" && m.GetProperty("source_license_url").GetString()=="https://creativecommons.org/licenses/by/4.0/","Neověřený zdroj C01; tento mezibuild povoluje pouze HI schválená data C01.");
        Need(m.GetProperty("rows").GetInt64()==3023585 && m.GetProperty("indexed").GetInt64()==3022681 && m.GetProperty("missing_coordinates").GetInt64()==904 && m.GetProperty("operation_accuracy_m").GetDouble()==1 && m.GetProperty("effective_margin_m").GetInt64()==5 && m.GetProperty("accuracy_policy").GetString()=="MAX_DECLARED_ACCURACY_OF_ACTUALLY_USED_OPERATIONS","Metadata C01 nesouhlasí.");
        Need(m.GetProperty("archive").GetString()=="RUIAN-COMPACT-20261031.zip" && m.GetProperty("database").GetString()=="RUIAN.sqlite" && m.GetProperty("archive_bytes").GetInt64()==ArchiveBytes && m.GetProperty("archive_sha256").GetString()==ArchiveHash && m.GetProperty("database_bytes").GetInt64()==DbBytes && m.GetProperty("database_sha256").GetString()==DbHash,"Identita balíku C01 nesouhlasí.");
        // The archive name comes from the manifest but was already required to equal the fixed
        // name. It is later used both as a URL suffix and as a staging file name.
        return new(StateDate,m.GetProperty("archive").GetString()!,ArchiveBytes,ArchiveHash,DbBytes,DbHash);
    }

    /// <summary>
    /// For a legacy path dir/RUIAN.sqlite this yields dir joined with Folder, a sibling of the
    /// legacy file.
    /// </summary>
    internal static string SignedDirectory(string legacy)=>Path.Combine(Path.GetDirectoryName(Path.GetFullPath(legacy))!,Folder);
    /// <summary>
    /// Precedence is monthly pointer, then the signed folder, then the legacy path. Returning the
    /// unchanged legacy string is how OpenVerified tells that no signed folder was chosen.
    /// </summary>
    internal static string Resolve(string legacy)
    {if(RuianMonthly.HasPointer(legacy))return RuianMonthly.Active(legacy).DbPath;var d=SignedDirectory(legacy);return Directory.Exists(d)||File.Exists(d)?Path.Combine(d,"RUIAN.sqlite"):legacy;}
    internal static bool HasAny(string legacy)=>RuianMonthly.HasPointer(legacy)||File.Exists(legacy)||Directory.Exists(legacy)||Directory.Exists(SignedDirectory(legacy))||File.Exists(SignedDirectory(legacy));
    /// <summary>
    /// Fails if a -wal, -shm or -journal entry exists beside p, whether as a file or as a
    /// directory.
    /// </summary>
    internal static void NoSidecars(string p){Need(!new[]{"-wal","-shm","-journal"}.Any(s=>File.Exists(p+s)||Directory.Exists(p+s)),"Neočekávaný SQLite doprovodný soubor.");}    
    internal static void SafeFile(string p){Need(File.Exists(p)&&!File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint),"Soubor RÚIAN není bezpečně dostupný: "+Path.GetFileName(p));}
    /// <summary>
    /// Reads exactly the length seen at open and then requires end of stream, so a file that grew
    /// during the read is rejected.
    /// </summary>
    internal static byte[] ReadManifest(string p)
    {SafeFile(p);using var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);Need(s.Length>0&&s.Length<=MaxManifest,"Velikost manifestu RÚIAN.");byte[] b=new byte[(int)s.Length];s.ReadExactly(b);Need(s.ReadByte()==-1,"Manifest změněn.");return b;}
    /// <summary>
    /// With 1 MiB reads, done lands on 16 MiB multiples only while reads return full buffers, so
    /// progress comes at the start, every 16 MiB and at the end. The stream is rewound to 0 on
    /// success so the caller gets it from the start.
    /// </summary>
    internal static void VerifyFile(FileStream f,long bytes,string expected,IProgress<DiscoveryProgress>? progress,CancellationToken ct,string phase)
    {Need(f.Length==bytes,"Velikost RÚIAN nesouhlasí.");f.Position=0;using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);byte[] b=new byte[1024*1024];long done=0;progress?.Report(new DiscoveryProgress(phase,0,bytes));int n;while((n=f.Read(b,0,b.Length))!=0){ct.ThrowIfCancellationRequested();h.AppendData(b,0,n);done+=n;if(done==bytes||done%(16L*1024*1024)==0)progress?.Report(new DiscoveryProgress(phase,done,bytes));}ct.ThrowIfCancellationRequested();Need(done==bytes&&Hex(h.GetHashAndReset())==expected,"SHA-256 RÚIAN nesouhlasí.");f.Position=0;}
    /// <summary>
    /// On success the returned FileStream is open and the caller owns it and must dispose it.
    /// </summary>
    internal static (string path,FileStream stream,string profile) OpenVerified(string legacy,IProgress<DiscoveryProgress>? progress=null,CancellationToken ct=default)
    {
        if(RuianMonthly.HasPointer(legacy))return RuianMonthly.Open(legacy,progress,ct);
        // For the signed folder, both the database's directory and its parent go through
        // DirectorySafe.
        string p=Resolve(legacy);bool signed=p!=legacy;string root=Path.GetDirectoryName(Path.GetFullPath(p))!;Dashboard.Workspace.DirectorySafe(root);if(signed)Dashboard.Workspace.DirectorySafe(Path.GetDirectoryName(root)!);SafeFile(p);NoSidecars(p);
        // Built-in size and hash for the legacy database, replaced by the manifest's values when
        // the signed folder is used.
        long bytes=558678016L;string hash="44b37540a054dd42a25755b0deff7fab029bdff537ee0df582d3f038173bfcd5";
        if(signed){var seed=Verify(ReadManifest(Path.Combine(root,"version.json")),PublicKey());bytes=seed.DbBytes;hash=seed.DbHash;}
        // Sidecars are checked again after the long hash. On any failure the stream is disposed
        // before rethrowing.
        var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);try{VerifyFile(f,bytes,hash,progress,ct,"Ověření RÚIAN");NoSidecars(p);return(p,f,signed?"RÚIAN C01 – podepsaná data ČÚZK 31.10.2026":"RÚIAN – původní ověřený COMPACT V1 (stejný zdroj ČÚZK)");}catch{f.Dispose();throw;}
    }

    /// <summary>
    /// Redirects, decompression and cookies are off. The infinite timeout leaves the overall limit
    /// to Install's linked token.
    /// </summary>
    private static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=System.Net.DecompressionMethods.None,UseCookies=false}){Timeout=Timeout.InfiniteTimeSpan};
    /// <summary>
    /// Counts bytes while reading as well as checking Content-Length, because the header may be
    /// absent or smaller than the body.
    /// </summary>
    private static async Task<byte[]> FetchManifest(HttpClient c,CancellationToken ct)
    {using var r=await c.GetAsync(BaseUrl+"version.json",HttpCompletionOption.ResponseHeadersRead,ct);Need(r.StatusCode==System.Net.HttpStatusCode.OK,"Manifest HTTP "+(int)r.StatusCode);Need(r.Content.Headers.ContentLength is null or <=MaxManifest,"Manifest příliš velký.");
        using var src=await r.Content.ReadAsStreamAsync(ct);using var dst=new MemoryStream();byte[] b=new byte[4096];int n;while((n=await src.ReadAsync(b.AsMemory(),ct))!=0){Need(dst.Length+n<=MaxManifest,"Manifest příliš velký.");dst.Write(b,0,n);}return dst.ToArray();}
    /// <summary>
    /// Rejects a chunk before writing it if it would pass the declared size. The end check needs
    /// both the exact byte count and the hash.
    /// </summary>
    internal static async Task CopyBounded(Stream src,Stream dst,long bytes,string hash,IProgress<DiscoveryProgress>? progress,string phase,CancellationToken ct)
    {byte[] b=new byte[1024*1024];long done=0;using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);progress?.Report(new DiscoveryProgress(phase,0,bytes));int n;while((n=await src.ReadAsync(b.AsMemory(),ct))!=0){Need(done+n<=bytes,"Překročena deklarovaná velikost.");await dst.WriteAsync(b.AsMemory(0,n),ct);h.AppendData(b,0,n);done+=n;progress?.Report(new DiscoveryProgress(phase,done,bytes));}Need(done==bytes&&Hex(h.GetHashAndReset())==hash,"Velikost nebo SHA-256 přenosu nesouhlasí.");}
    /// <summary>
    /// The archive must hold exactly one unencrypted entry named RUIAN.sqlite whose declared
    /// uncompressed length equals the expected database size.
    /// </summary>
    internal static System.IO.Compression.ZipArchiveEntry Member(System.IO.Compression.ZipArchive z,long bytes){Need(z.Entries.Count==1&&z.Entries[0].FullName=="RUIAN.sqlite"&&!z.Entries[0].IsEncrypted&&z.Entries[0].Length==bytes,"Neplatný obsah ZIPu RÚIAN.");return z.Entries[0];}

    internal static async Task<string> Install(string legacy,IProgress<DiscoveryProgress>? progress,CancellationToken ct)
    {
        // Refuses while a monthly pointer or pending monthly install exists.
        Need(!RuianMonthly.HasPointer(legacy)&&!RuianMonthly.HasPending(legacy),"Měsíční RÚIAN existuje; C01 nelze znovu instalovat.");
        string root=Path.GetDirectoryName(Path.GetFullPath(legacy))!,dest=SignedDirectory(legacy);Directory.CreateDirectory(root);Dashboard.Workspace.DirectorySafe(root);
        Need(!Directory.Exists(dest)&&!File.Exists(dest),"C01 již existuje. Není dovoleno přepisovat aktivní databázi; případnou poruchu nejprve prověř.");
        // An existing legacy file must match the built-in hash before installing. An absent one is
        // accepted unless a directory sits at that path.
        if(File.Exists(legacy)){SafeFile(legacy);NoSidecars(legacy);using var f=new FileStream(legacy,FileMode.Open,FileAccess.Read,FileShare.Read);VerifyFile(f,558678016L,"44b37540a054dd42a25755b0deff7fab029bdff537ee0df582d3f038173bfcd5",progress,ct,"Ověření původní DB");}
        else Need(!Directory.Exists(legacy),"Neplatná cesta původní DB.");
        // Archive plus database are 195622985 + 588165120 = 783788105 bytes, about 0.73 GiB, well
        // under the required 2 GiB.
        Need(new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace>=2L*1024*1024*1024,"Pro bezpečnou instalaci je nutné nejméně 2 GiB volného místa.");
        // ct is reassigned, so every later await is bounded by 60 minutes as well as by the
        // caller's token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(60));ct=timeout.Token;
        using var client=Client();progress?.Report(new DiscoveryProgress("Načtení a podpis manifestu",0,0));
        var envelope=await FetchManifest(client,ct);var seed=Verify(envelope,PublicKey());
        // Staging sits in the same root as dest, so the final Directory.Move stays within one
        // directory. The GUID keeps concurrent attempts apart.
        string stage=Path.Combine(root,"C01-STAGING-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);Dashboard.Workspace.DirectorySafe(stage);
        try
        {
            string archive=Path.Combine(stage,seed.Archive),db=Path.Combine(stage,"RUIAN.sqlite");
            using(var response=await client.GetAsync(BaseUrl+seed.Archive,HttpCompletionOption.ResponseHeadersRead,ct))
            {Need(response.StatusCode==System.Net.HttpStatusCode.OK,"ZIP HTTP "+(int)response.StatusCode);Need(response.Content.Headers.ContentLength is null||response.Content.Headers.ContentLength==seed.ArchiveBytes,"HTTP velikost ZIP nesouhlasí.");using var input=await response.Content.ReadAsStreamAsync(ct);using var output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None);await CopyBounded(input,output,seed.ArchiveBytes,seed.ArchiveHash,progress,"Stažení ZIP",ct);output.Flush(true);}
            using(var output=new FileStream(archive,FileMode.Open,FileAccess.Read,FileShare.Read))
            {VerifyFile(output,seed.ArchiveBytes,seed.ArchiveHash,progress,ct,"Kontrola ZIP na disku");using var z=new System.IO.Compression.ZipArchive(output,System.IO.Compression.ZipArchiveMode.Read,true);using var input=Member(z,seed.DbBytes).Open();using var db3=new FileStream(db,FileMode.CreateNew,FileAccess.Write,FileShare.None);await CopyBounded(input,db3,seed.DbBytes,seed.DbHash,progress,"Rozbalení a SHA-256 databáze",ct);db3.Flush(true);}
            // After a disk rehash, one query is run; its result is discarded and only an exception
            // matters. Sidecars are checked afterwards because opening SQLite can create them.
            using(var final=new FileStream(db,FileMode.Open,FileAccess.Read,FileShare.Read)){VerifyFile(final,seed.DbBytes,seed.DbHash,progress,ct,"Kontrola databáze na disku");using var q=new RuianEngine(db);q.Query(50.0909,14.4005,10,100,5);}NoSidecars(db);File.Delete(archive);
            // Writes the exact fetched envelope bytes, then reads them back and verifies them the
            // same way OpenVerified later will.
            using(var m=new FileStream(Path.Combine(stage,"version.json"),FileMode.CreateNew,FileAccess.Write,FileShare.None)){m.Write(envelope);m.Flush(true);}Verify(ReadManifest(Path.Combine(stage,"version.json")),PublicKey());
            ct.ThrowIfCancellationRequested();Dashboard.Workspace.DirectorySafe(root);
            // Destination absence is checked again after the long download, just before the move.
            Need(!Directory.Exists(dest)&&!File.Exists(dest),"Cílová DB mezitím vznikla; nepřepisuji.");progress?.Report(new DiscoveryProgress("Aktivace ověřeného adresáře",0,0));Directory.Move(stage,dest);return Path.Combine(dest,"RUIAN.sqlite");
        }
        finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
    }
}
