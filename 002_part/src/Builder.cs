/*
 * Parses the command line and passes full paths to a build step, with helpers that hash files,
 * check conditions and read S-JTSK coordinates. Projection wraps the PROJ native library to turn
 * S-JTSK points into WGS 84 longitude and latitude. It loads the library and its functions when
 * constructed, builds one EPSG:5514 to EPSG:4326 operation, and releases the native objects in
 * Dispose. Each Convert call also counts, per point, the name and declared accuracy of the
 * operation PROJ actually used, which Operations and MaxAccuracy then report.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

static partial class Program
{
    /// <summary>
    /// Nineteen column headings split on '|'; Fields below holds eleven of them.
    /// </summary>
    static readonly string[] Head = ("Kód ADM|Kód obce|Název obce|Kód MOMC|Název MOMC|Kód obvodu Prahy|Název obvodu Prahy|Kód části obce|Název části obce|Kód ulice|Název ulice|Typ SO|Číslo domovní|Číslo orientační|Znak čísla orientačního|PSČ|Souřadnice Y|Souřadnice X|Platí Od").Split('|');
    static readonly string[] Fields = ("Kód obce|Název obce|Název MOMC|Název obvodu Prahy|Název části obce|Název ulice|Typ SO|Číslo domovní|Číslo orientační|Znak čísla orientačního|PSČ").Split('|');
    /// <summary>
    /// Streams the whole file through SHA-256 and returns the 64-character lowercase hex digest.
    /// </summary>
    static string Hash(string p) { using var f = File.OpenRead(p); return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant(); }
    /// <summary>
    /// Every failed check becomes an InvalidDataException, which Main prints with the BUILDER=FAIL
    /// prefix before returning exit code 1.
    /// </summary>
    static void Need(bool ok, string msg) { if (!ok) throw new InvalidDataException(msg); }
    /// <summary>
    /// A decimal comma becomes a point before invariant parsing, so "1045000,12" reads as
    /// 1045000.12; zero, negatives, NaN and infinities are rejected because Convert expects
    /// positive S-JTSK values, which it then negates.
    /// </summary>
    static double Number(string s) { Need(double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) && d > 0, "Invalid S-JTSK coordinate"); return d; }
    static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so console output carries no BOM prefix.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            // A fifth argument is accepted only when it is exactly --fixture, and its presence
            // becomes the last flag passed to Build.
            Need(args.Length == 4 || (args.Length == 5 && args[4] == "--fixture"), "Usage: Builder <ZIP> <NEW output directory> <PROJ DLL> <PROJ DATA> [--fixture]");
            Build(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), Path.GetFullPath(args[3]), args.Length == 5);
            return 0;
        }
        catch (Exception e) { Console.Error.WriteLine("BUILDER=FAIL | " + e); return 1; }
    }
    /// <summary>
    /// Y and X are nullable, so a row can exist without coordinates.
    /// </summary>
    private sealed record Row(long Adm, string[] Fields, double? Y, double? X, string Valid);
}

internal sealed class Projection : IDisposable
{
    /// <summary>
    /// Text summary of the settings the constructor applies.
    /// </summary>
    public const string Pipeline = "EPSG:5514 -> EPSG:4326; always_xy; ALLOW_BALLPARK=NO; offline; automatic operation selection";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Create(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string definition);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CrsToCrs(nint ctx, nint src, nint dst, nint area, nint options);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Destroy(nint ptr);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint LastOperation(nint pj);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Network(nint ctx, int enabled);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NewContext();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint Normalize(nint ctx, nint obj);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate double OperationAccuracy(nint ctx, nint op);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint OperationName(nint op);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SearchPaths(nint ctx, int count, nint paths);
    /// <summary>
    /// Matches PROJ's four-double coordinate, which proj_trans takes and returns by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Coord { public double X, Y, Z, T; }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate Coord TransPoint(nint pj, int direction, Coord coord);
    private nint lib, ctx, pj;
    private Destroy destroy, ctxDestroy;
    private TransPoint trans;
    private LastOperation last;
    private OperationName name;
    private OperationAccuracy accuracy;
    /// <summary>
    /// Sorted by name in ordinal order, then by accuracy, so the output order does not depend on
    /// dictionary order.
    /// </summary>
    public Operation[] Operations => trace.OrderBy(x => x.Key.Name, StringComparer.Ordinal).ThenBy(x => x.Key.Accuracy).Select(x => new Operation(x.Key.Name, x.Key.Accuracy, x.Value)).ToArray();
    /// <summary>
    /// Largest declared accuracy among the operations used; with no converted points there is no
    /// evidence, so it throws.
    /// </summary>
    public double MaxAccuracy => trace.Count == 0 ? throw new InvalidDataException("No transformation evidence") : trace.Keys.Max(x => x.Accuracy);
    private T Load<T>(string name) where T: Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(lib, name));
    /// <summary>
    /// Number of converted points, keyed by the name and declared accuracy of the operation used
    /// for each.
    /// </summary>
    private readonly Dictionary<(string Name,double Accuracy), long> trace = new();
    public Projection(string dll, string data)
    {
        // Runs only on Windows or Linux, and only in a 64-bit process.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() || !Environment.Is64BitProcess) throw new PlatformNotSupportedException("Windows x64 LAB");
        // On Windows the two flags are 0x1100: LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_DEFAULT_DIRS,
        // so the DLL's dependencies resolve from its own folder first.
        lib = NativeLibrary.Load(Path.GetFullPath(dll), typeof(Projection).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.SafeDirectories);
        try
        {
            // Both destroy functions are loaded before the context exists, so the catch's Dispose
            // can release whatever was created if a later step fails.
            ctxDestroy = Load<Destroy>("proj_context_destroy"); destroy = Load<Destroy>("proj_destroy"); ctx = Load<NewContext>("proj_context_create")(); if (ctx == 0) throw new Exception("PROJ context");
            // Network access is disabled, so grids must come from the local data folder.
            Load<Network>("proj_context_set_enable_network")(ctx, 0);
            if (!File.Exists(Path.Combine(data, "proj.db"))) throw new FileNotFoundException("PROJ database missing");
            // PROJ takes an array of UTF-8 string pointers; here it holds one entry, the data
            // folder, and both buffers are freed after the call.
            nint p = Marshal.StringToCoTaskMemUTF8(Path.GetFullPath(data)), arr = Marshal.AllocHGlobal(IntPtr.Size); try { Marshal.WriteIntPtr(arr, p); Load<SearchPaths>("proj_context_set_search_paths")(ctx, 1, arr); } finally { Marshal.FreeHGlobal(arr); Marshal.FreeCoTaskMem(p); }
            Create create = Load<Create>("proj_create");
            nint src = 0, dst = 0, op = 0, optionList = 0, optionText = 0; try
            {
                src = create(ctx, "EPSG:5514"); dst = create(ctx, "EPSG:4326"); if (src == 0 || dst == 0) throw new Exception("PROJ CRS");
                // The options form a zero-terminated list: one pointer to the option string, then
                // a zero pointer. ALLOW_BALLPARK=NO keeps PROJ from falling back to ballpark
                // transformations.
                optionText = Marshal.StringToCoTaskMemUTF8("ALLOW_BALLPARK=NO"); optionList = Marshal.AllocHGlobal(IntPtr.Size * 2); Marshal.WriteIntPtr(optionList, 0, optionText); Marshal.WriteIntPtr(optionList, IntPtr.Size, 0);
                op = Load<CrsToCrs>("proj_create_crs_to_crs_from_pj")(ctx, src, dst, 0, optionList); if (op == 0) throw new Exception("PROJ CRS operation");
                // Normalizing puts longitude first and latitude second on output. The finally
                // destroys the unnormalized op, src and dst, while pj is kept.
                pj = Load<Normalize>("proj_normalize_for_visualization")(ctx, op); if (pj == 0) throw new Exception("PROJ normalized operation");
            }
            finally { if (op != 0) destroy(op); if (src != 0) destroy(src); if (dst != 0) destroy(dst); if (optionList != 0) Marshal.FreeHGlobal(optionList); if (optionText != 0) Marshal.FreeCoTaskMem(optionText); }
            trans = Load<TransPoint>("proj_trans"); last = Load<LastOperation>("proj_trans_get_last_used_operation"); name = Load<OperationName>("proj_get_name"); accuracy = Load<OperationAccuracy>("proj_coordoperation_get_accuracy");
        }
        catch { Dispose(); throw; }
    }
    public (double Y,double X)[] Convert((double Y,double X)[] src)
    {
        var res = new (double,double)[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            // The input (Y, X) is fed in as X = -Y, Y = -X. For example, (740000, 1045000) enters
            // as (-740000, -1045000), the negative form EPSG:5514 uses. Direction 1 is forward.
            var p = trans(pj, 1, new() { X = -src[i].Y, Y = -src[i].X });
            // Output X is longitude and Y is latitude. Any point outside 12–19 degrees east or
            // 48.4–51.2 degrees north aborts the whole batch.
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 12 || p.X > 19 || p.Y < 48.4 || p.Y > 51.2) throw new InvalidDataException("Coordinate outside CZ bounds");
            // The operation object returned here is destroyed in the finally, whether or not its
            // name and accuracy pass the checks.
            nint used = last(pj); if (used == 0) throw new InvalidDataException("Missing actual PROJ operation");
            try { string n = Marshal.PtrToStringUTF8(name(used)); double a = accuracy(ctx, used); if (string.IsNullOrWhiteSpace(n) || !double.IsFinite(a) || a < 0) throw new InvalidDataException("Unknown declared PROJ accuracy"); var key = (n,a); trace[key] = trace.GetValueOrDefault(key) + 1; }
            finally { destroy(used); }
            // Stored as (latitude, longitude) in the (Y, X) tuple.
            res[i] = (p.Y, p.X);
        }
        return res;
    }
    /// <summary>
    /// Releases the operation, then the context, then the library that holds the function pointers.
    /// Zeroing each handle makes repeat calls do nothing.
    /// </summary>
    public void Dispose() { if (pj != 0) { destroy(pj); pj = 0; } if (ctx != 0) { ctxDestroy(ctx); ctx = 0; } if (lib != 0) { NativeLibrary.Free(lib); lib = 0; } }
    /// <summary>
    /// One entry per distinct operation name and accuracy, with the number of points it converted.
    /// </summary>
    internal sealed record Operation(string name, double accuracy_m, long count);
}
