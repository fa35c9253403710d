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
        var server = TransferFormat.S(e, "server"); var key = TransferFormat.S(e, "key");
        // The key travels as a bearer token, so it is one printable token of 16 to 256 characters.
        Workspace.Need(Uri.TryCreate(server.EndsWith("/", StringComparison.Ordinal) ? server : server + "/", UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            && System.Text.RegularExpressions.Regex.IsMatch(key, @"\A[\x21-\x7e]{16,256}\z"), "POSTMAN_KEYS_INVALID");
        return new(uri, key);
    }
}
