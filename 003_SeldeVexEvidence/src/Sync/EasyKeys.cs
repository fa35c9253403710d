namespace SeldeVex.Evidence.Dashboard;

/// <summary>
/// Where the Postman server is and the key this WIN client sends it, read from postman-win.json
/// in Workspace.Root: {"server":"http://127.0.0.1:8717/","key":"..."}. Editing that file points
/// the program at another server.
/// </summary>
internal sealed record EasyKeys(Uri Server, string Key)
{
    internal static string WinFile => Path.Combine(Workspace.Root, "postman-win.json");
    internal static EasyKeys ReadWin() {
        Workspace.Need(File.Exists(WinFile), "POSTMAN_KEYS_MISSING"); EasyState.SafeFile(WinFile);
        using var d = TransferFormat.Parse(File.ReadAllBytes(WinFile)); var e = d.RootElement;
        TransferFormat.Fields(e, "server", "key");
        var server = TransferFormat.S(e, "server");
        return new(new Uri(server.EndsWith("/", StringComparison.Ordinal) ? server : server + "/"), TransferFormat.S(e, "key"));
    }
}
