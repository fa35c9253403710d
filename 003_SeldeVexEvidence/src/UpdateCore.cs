/*
 * Checks and applies a newer national address dataset by comparing it with a pinned baseline
 * SQLite database. A download is streamed to disk with exact length and SHA-256 checks, the ZIP's
 * member names and sizes are checked, and `ReadDb` opens old and candidate databases read-only for
 * row counts and per-address comparisons. `Decide` classifies dates and digests and is re-run by
 * `Activate`. Activation swaps the JSON pointer file only if the pointer still holds the expected
 * identity and the candidate file is unchanged.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evidence.Ruian;

/// <summary>
/// Stateless helpers; every check fails through `Guard.Need`, so callers see a failure, not a false
/// result.
/// </summary>
internal static class UpdateCore {
 /// <summary>
 /// Pinned digests, stored as lowercase hex to match the output of `CopyExact` and the hashes it is
 /// compared with.
 /// </summary>
 public const string Date="2026-10-31";public const string SourceHash="56dc1392033cc6ab21e7f2bafc553c2837d49e62049a60a0f238a0ba83c27877";public const string ReferenceHash="44b37540a054dd42a25755b0deff7fab029bdff537ee0df582d3f038173bfcd5";public const string SignedHash="9a00d4807e8e7614f772ae7736bd9c70b24f2f8d338110b9148c126d7cdd0080";public const string RuntimePin="d84594996805f03c4747c0bb1f39cac30d1d9518c8d5464abf5c0bc143a92598";
 /// <summary>
 /// Same column list as the query in `Address`; the floating-point coordinates are printed with
 /// `printf` so rows compare as exact text.
 /// </summary>
 public const string AddressProjection="municipality_code,municipality,district,prague_district,part,street,building_type,house,orientation,orientation_suffix,postal,CASE WHEN y IS NULL THEN NULL ELSE printf('%!.26g',y) END,CASE WHEN x IS NULL THEN NULL ELSE printf('%!.26g',x) END,CASE WHEN lat IS NULL THEN NULL ELSE printf('%!.26g',lat) END,CASE WHEN lon IS NULL THEN NULL ELSE printf('%!.26g',lon) END";
 /// <summary>
 /// Strict ISO format with the invariant culture; any other shape throws instead of being guessed.
 /// </summary>
 public static DateOnly ParseDate(string s){return DateOnly.ParseExact(s,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None);}
 /// <summary>
 /// Downgrades are refused before the digest is looked at. When the date is equal or newer, a
 /// different digest with the same date, or the same digest with a newer date, both need review.
 /// Only a newer date with a different digest gives `NEWER_CANDIDATE`.
 /// </summary>
 public static string Decide(Identity old,string date,string sourceHash){var a=ParseDate(old.StateDate);var b=ParseDate(date);if(b<a)return "OLDER_DO_NOT_DOWNGRADE";if(sourceHash is null)return "DOWNLOAD_REQUIRED";Guard.Need(Guard.Hex(sourceHash),"Invalid source digest");if(b==a)return sourceHash==old.SourceHash?"SAME_CONTENT_NO_UPDATE":"SAME_DATE_CHANGED_REVIEW";return sourceHash!=old.SourceHash?"NEWER_CANDIDATE":"NEWER_DATE_SAME_CONTENT_REVIEW";}
 /// <summary>
 /// Only two exact digest and length pairs are accepted. The result carries the constant date and
 /// source digest, not values read from the file.
 /// </summary>
 public static Identity Baseline(string path){path=Path.GetFullPath(path);using var hold=Guard.Hold(path);var hash=Guard.Hash(path);Guard.Need(hash==ReferenceHash&&hold.Length==558678016L||hash==SignedHash&&hold.Length==588165120L,"Baseline not accepted C01/COMPACT");return new Identity(Date,SourceHash,path,hash,hold.Length);}
 /// <summary>
 /// Strips a leading UTF-8 byte order mark before parsing. Each listed path must be relative, have
 /// no empty, `.` or `..` segment, and be unique after separators are normalised, and its size and
 /// hash must match.
 /// </summary>
 public static string Runtime(string root){root=Path.GetFullPath(root);Guard.Need(!File.GetAttributes(root).HasFlag(FileAttributes.ReparsePoint),"Runtime root reparse");var manifest=Path.Combine(root,"RUNTIME-MANIFEST.json");Guard.FileSafe(manifest);Guard.Need(Guard.Hash(manifest)==RuntimePin,"Runtime manifest pin mismatch");using var doc=JsonDocument.Parse(File.ReadAllBytes(manifest).StartsWith(new byte[]{239,187,191})?File.ReadAllBytes(manifest).AsSpan(3).ToArray():File.ReadAllBytes(manifest));var listed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var f in doc.RootElement.GetProperty("files").EnumerateArray()){var rel=f.GetProperty("path").GetString()!;Guard.Need(!Path.IsPathRooted(rel)&&rel.Split('/','\\').All(x=>x.Length>0&&x!="."&&x!="..")&&listed.Add(rel.Replace('\\','/')),"Invalid manifest path");var p=Path.Combine(root,rel);Guard.FileSafe(p);Guard.Need(new FileInfo(p).Length==f.GetProperty("bytes").GetInt64()&&Guard.Hash(p)==f.GetProperty("sha256").GetString(),"Runtime file mismatch: "+rel);}
  // Breadth-first walk of the whole tree, collecting every real file to compare with the manifest.
  var q=new Queue<string>();q.Enqueue(root);var actual=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Any reparse-point subdirectory aborts the walk. The manifest itself is left out because it is
  // not listed in itself.
  while(q.Count>0){var d=q.Dequeue();foreach(var x in Directory.GetDirectories(d)){Guard.Need(!File.GetAttributes(x).HasFlag(FileAttributes.ReparsePoint),"Runtime directory reparse");q.Enqueue(x);}foreach(var p in Directory.GetFiles(d)){Guard.FileSafe(p);if(p!=manifest)actual.Add(Path.GetRelativePath(root,p).Replace('\\','/'));}}
  // `Single` throws unless exactly one `proj*.dll` exists in `bin`. The path returned is that
  // library, after its hash and the hash of `data/proj.db` are checked.
  Guard.Need(actual.SetEquals(listed),"Runtime files differ");var core=Directory.GetFiles(Path.Combine(root,"bin"),"proj*.dll").Single();Guard.Need(Guard.Hash(core)=="f7c0e557890e501e33545c3406f167810faed118c79b6c0de25100b29058af80" && Guard.Hash(Path.Combine(root,"data","proj.db"))=="47a7205d83ba6b7774b763f276ab57331f4dade2b2cfbcc0d486677e6543350b","Runtime core mismatch");return core;}
 /// <summary>
 /// Size must lie in 1 byte to 1 GiB. Data is copied in 1 MiB chunks and hashed as it goes, so the
 /// file is never read back for the digest.
 /// </summary>
 public static async Task<string> CopyExact(Stream input,Stream output,long size,CancellationToken ct,bool progress=false){Guard.Need(size>0&&size<=1073741824L,"Archive size ceiling");using var h=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var b=new byte[1<<20];long n=0,next=0;var sw=Stopwatch.StartNew();
  // A progress line is printed at the first read, then after each further 4 MiB, and at
  // completion. For example, with full 1 MiB reads of a 10 MiB file, it prints at 1, 5, 9 and 10
  // MiB.
  while(true){int k=await input.ReadAsync(b.AsMemory(),ct);if(k==0)break;Guard.Need(n+k<=size,"Oversize stream");await output.WriteAsync(b.AsMemory(0,k),ct);h.AppendData(b,0,k);n+=k;if(progress&&(n>=next||n==size)){Console.WriteLine($"DOWNLOAD={n}/{size} ({100.0*n/size:F1}%) ELAPSED={sw.Elapsed:c}");next=n+(4L<<20);}}
  // A stream that ends early fails here, and one that runs over fails inside the loop, so success
  // means exactly `size` bytes were copied.
  ct.ThrowIfCancellationRequested();Guard.Need(n==size,"Truncated stream");return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();}
 /// <summary>
 /// The URL must equal the one built from the state date, so the catalogue can't point the download
 /// elsewhere.
 /// </summary>
 public static async Task<string> Download(SourceMetadata m,string path,CancellationToken ct){var date=ParseDate(m.StateDate).ToString("yyyyMMdd",CultureInfo.InvariantCulture);Guard.Need(m.ArchiveUrl=="https://vdp.cuzk.gov.cz/vymenny_format/csv/"+date+"_OB_ADR_csv.zip","Invalid source URI");
  // No redirects, no transparent decompression and no cookies, so the bytes hashed are exactly the
  // bytes served. The client timeout is turned off in favour of the linked token below.
  using var handler=new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None,UseCookies=false};using var client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan};
  // Caps the whole download at 30 minutes while still honouring the caller's token.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromMinutes(30));ct=timeout.Token;
  // A missing Content-Length is allowed because `CopyExact` enforces the size anyway. `CreateNew`
  // refuses to overwrite an existing file. After a flush to disk, the file is hashed again from
  // disk to catch write corruption.
  using var response=await client.GetAsync(m.ArchiveUrl,HttpCompletionOption.ResponseHeadersRead,ct);Guard.Need(response.StatusCode==HttpStatusCode.OK,"Archive HTTP "+(int)response.StatusCode);Guard.Need(response.Content.Headers.ContentLength is null || response.Content.Headers.ContentLength==m.ArchiveBytes,"HTTP length differs from catalogue");Guard.Need(response.Content.Headers.ContentEncoding.Count==0,"Encoded archive response");using var src=await response.Content.ReadAsStreamAsync(ct);string actual;using(var dst=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){actual=await CopyExact(src,dst,m.ArchiveBytes,ct,true);dst.Flush(true);}Guard.Need(Guard.Hash(path)==actual,"Disk readback mismatch");return actual;}
 /// <summary>
 /// Returns the count of CSV members after checking every entry name and size against the stamp
 /// from `date`.
 /// </summary>
 public static int Preflight(string zip,string date){using var src=File.OpenRead(zip);using var a=new ZipArchive(src,ZipArchiveMode.Read);var stamp=ParseDate(date).ToString("yyyyMMdd",CultureInfo.InvariantCulture);var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
  // A zero-length `CSV/` directory entry is skipped. Any other entry must match the exact dated
  // pattern and be 1 byte to 256 MiB, and `checked` makes an overflowing total throw.
  foreach(var e in a.Entries){Guard.Need(names.Add(e.FullName)&&!e.IsEncrypted,"Duplicate/encrypted ZIP entry");if(e.FullName=="CSV/" && e.Length==0L)continue;Guard.Need(Regex.IsMatch(e.FullName,@"\ACSV/"+stamp+@"_OB_[0-9]{6}_ADR\.csv\z",RegexOptions.CultureInvariant),"Unexpected ZIP member: "+e.FullName);Guard.Need(e.Length>0&&e.Length<=1L<<28,"CSV length limit");checked{total+=e.Length;}}
  // The directory entry is removed from the count. Between 6000 and 10000 members and at most 4
  // GiB of uncompressed data are required.
  var members=names.Count-(names.Contains("CSV/")?1:0);Guard.Need(members>=6000&&members<=10000&&total<=4L<<30,"National ZIP gate");return members;}
 /// <summary>
 /// Returns null when no row has this `adm`. The id is a `long` formatted invariantly, so the
 /// concatenated SQL holds only digits.
 /// </summary>
 public static string[] Address(ReadDb d,long adm)=>d.Query("SELECT municipality_code,municipality,district,prague_district,part,street,building_type,house,orientation,orientation_suffix,postal,CASE WHEN y IS NULL THEN NULL ELSE printf('%!.26g',y) END,CASE WHEN x IS NULL THEN NULL ELSE printf('%!.26g',x) END,CASE WHEN lat IS NULL THEN NULL ELSE printf('%!.26g',lat) END,CASE WHEN lon IS NULL THEN NULL ELSE printf('%!.26g',lon) END FROM address WHERE adm="+adm.ToString(CultureInfo.InvariantCulture)).SingleOrDefault();
 /// <summary>
 /// The last two columns are lat and lon, so a surviving address without both coordinates is
 /// flagged before contents are compared. Columns are compared as exact strings.
 /// </summary>
 public static string Classify(string[]? before,string[]? after){if(after==null)return before==null?"MISSING_BOTH_REVIEW":"REMOVED_REVIEW";if(before==null)return "BASELINE_MISSING_REVIEW";if(after[^1]==null||after[^2]==null)return "NO_COORDINATES_REVIEW";return before.AsSpan().SequenceEqual(after)?"UNCHANGED":"CHANGED_REVIEW";}
 /// <summary>
 /// SQL matches the prefix case-insensitively, then each id must round-trip exactly. For example,
 /// `ADM:0123` and `adm:5` are rejected because they differ from `ADM:123` and `ADM:5`. Results are
 /// distinct and sorted.
 /// </summary>
 public static long[] Protected(ReadDb db)=>db.Query("SELECT location_id FROM locations WHERE substr(location_id,1,4)='ADM:' COLLATE NOCASE ORDER BY location_id").Select(r=>{var raw=r.Single();Guard.Need(raw.StartsWith("ADM:",StringComparison.Ordinal)&&long.TryParse(raw[4..],NumberStyles.None,CultureInfo.InvariantCulture,out var protectedId)&&protectedId>0&&raw=="ADM:"+protectedId.ToString(CultureInfo.InvariantCulture),"Malformed protected ADM");return long.Parse(raw[4..],CultureInfo.InvariantCulture);}).Distinct().Order().ToArray();
 /// <summary>
 /// Looks up each protected id in both databases and records both rows with the classification.
 /// </summary>
 public static AdmChange[] Compare(ReadDb old,ReadDb next,long[] ids)=>ids.Select(id=>{var b=Address(old,id);var a=Address(next,id);return new AdmChange(id,Classify(b,a),b,a);}).ToArray();
 /// <summary>
 /// Indices are: 0 for addresses, 1 for spatial rows, 2 for addresses with neither lat nor lon, and
 /// 3 for distinct municipalities.
 /// </summary>
 public static long[] Counts(ReadDb d)=>(new[]{"SELECT count(*) FROM address","SELECT count(*) FROM spatial","SELECT count(*) FROM address WHERE lat IS NULL AND lon IS NULL","SELECT count(DISTINCT municipality_code) FROM address"}).Select(s=>long.Parse(d.Scalar(s),CultureInfo.InvariantCulture)).ToArray();
 /// <summary>
 /// Every address must either have a spatial row or lack coordinates. Indices 0, 1 and 3 may drop
 /// at most 5%; for example, an old count of 3,000,000 needs at least 2,850,000. Index 2 is not
 /// gated against the old count.
 /// </summary>
 public static void Gate(long[] old,long[] next){Guard.Need(next.Length==4&&old.Length==4&&next[0]==next[1]+next[2]&&next[0]>=2000000&&next[3]>=6000,"National count gate");foreach(var i in new[]{0,1,3})Guard.Need(next[i]>=old[i]*0.95,"Mass loss gate >5%: "+i);}
 /// <summary>
 /// Rechecks that the candidate is strictly newer, that the pointer still equals `expected`, and
 /// that the held candidate keeps its length and hash. The new pointer is written to a unique temp
 /// file and swapped in with `File.Replace`. The `finally` block removes the temp file if the swap
 /// did not happen.
 /// </summary>
 public static void Activate(string pointer,Identity expected,Identity next,CancellationToken ct){Guard.Need(Decide(expected,next.StateDate,next.SourceHash)=="NEWER_CANDIDATE","Activation requires strictly newer date and different source");Guard.FileSafe(pointer);Guard.Need(JsonSerializer.Deserialize<Identity>(File.ReadAllBytes(pointer))==expected,"Active generation changed");using var hold=Guard.Hold(next.DbPath);Guard.Need(hold.Length==next.DbBytes&&Guard.Hash(next.DbPath)==next.DbHash,"Candidate changed");var temp=pointer+".tmp-"+Guid.NewGuid().ToString("N");try{Guard.WriteNew(temp,next);ct.ThrowIfCancellationRequested();File.Replace(temp,pointer,null);}finally{if(File.Exists(temp))File.Delete(temp);}}
}
/// <summary>
/// Calls the system `winsqlite3.dll` through P/Invoke. The handle `db` is zero when closed.
/// </summary>
internal sealed class ReadDb:IDisposable{const string D="winsqlite3.dll";[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]delegate int Callback(nint ctx,int n,nint values,nint names);nint db;[System.Runtime.InteropServices.DllImport(D,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl),System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]static extern int sqlite3_open_v2([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)]string p,out nint d,int flags,nint vfs);[System.Runtime.InteropServices.DllImport(D,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl),System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]static extern int sqlite3_close(nint d);[System.Runtime.InteropServices.DllImport(D,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl),System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]static extern int sqlite3_db_readonly(nint d,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)]string name);[System.Runtime.InteropServices.DllImport(D,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl),System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]static extern int sqlite3_exec(nint d,[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)]string s,Callback cb,nint arg,out nint err);[System.Runtime.InteropServices.DllImport(D,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl),System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.System32)]static extern void sqlite3_free(nint p);
 /// <summary>
 /// Flag 1 opens the database read-only; 6 (read-write plus create) is used only for fixtures. A
 /// non-fixture open must report read-only and is also set to `query_only`. Any failure closes the
 /// handle before rethrowing.
 /// </summary>
 public ReadDb(string path,bool fixtureCreate=false){try{if(!fixtureCreate)Guard.FileSafe(path);if(sqlite3_open_v2(path,out db,fixtureCreate?6:1,0)!=0)throw new IOException("SQLite open failed");if(!fixtureCreate){Guard.Need(sqlite3_db_readonly(db,"main")==1,"Not readonly");Query("PRAGMA query_only=ON");}}catch{Dispose();throw;}}
 /// <summary>
 /// Rows are collected through the `sqlite3_exec` callback, and SQL NULL becomes a null string. An
 /// exception in the callback is stored and rethrown after `sqlite3_exec` returns, since it can't
 /// cross native code; returning 1 aborts the query. The error text is freed, and `KeepAlive` keeps
 /// the delegate alive through the native call.
 /// </summary>
 public string[][] Query(string sql){var rows=new List<string[]>();Exception? failure=null;Callback cb=(_,n,v,_)=>{try{var r=new string[n];for(int i=0;i<n;i++)r[i]=System.Runtime.InteropServices.Marshal.PtrToStringUTF8(System.Runtime.InteropServices.Marshal.ReadIntPtr(v,i*nint.Size))!;rows.Add(r);return 0;}catch(Exception e){failure=e;return 1;}};int rc=sqlite3_exec(db,sql,cb,0,out var err);try{if(failure!=null)throw failure;if(rc!=0)throw new InvalidDataException("SQLite: "+System.Runtime.InteropServices.Marshal.PtrToStringUTF8(err));}finally{if(err!=0)sqlite3_free(err);GC.KeepAlive(cb);}return rows.ToArray();}
 /// <summary>
 /// Throws unless there is exactly one row with one column whose value is not NULL.
 /// </summary>
 public string Scalar(string sql)=>Query(sql).Single().Single()??throw new InvalidDataException("Unexpected NULL");
 /// <summary>
 /// Zeroing the handle makes repeated `Dispose` calls harmless.
 /// </summary>
 public void Dispose(){if(db!=0){sqlite3_close(db);db=0;}}
}
