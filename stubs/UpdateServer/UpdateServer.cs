// Stand-in for the update server of the desktop program (NativeUpdater; update-server.json in its
// data root names it), which cannot be had here. A small HTTP server on 127.0.0.1 that serves under its URL
// version.json, the envelope UpdateContract.Verify expects (the release's payload signed
// RSA-SHA256 PKCS#1 with the project's update key, update-private.pem, whose public half the
// program holds as Evidence.UpdatePublicKey.pem), and INSTAL-<version>.exe, the installer file
// it is given. Size and SHA-256 are computed from that file on each request.
// Start: mono UpdateServer.exe --url http://127.0.0.1:8718/downloads/win/ --installer FILE --version X.Y.Z [--key PEM]
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateServer;

public sealed class Server : IDisposable
{
    readonly HttpListener listener = new();
    readonly string path, installer, version;
    readonly RSA key;

    public Server(string url, string installer, string version, string keyPem)
    {
        path = new Uri(url).AbsolutePath; this.installer = Path.GetFullPath(installer); this.version = version; key = Key(File.ReadAllText(keyPem));
        listener.Prefixes.Add(url); listener.Start();
        Task.Run(Loop);
    }
    public void Dispose() { listener.Close(); key.Dispose(); }

    public static void Main(string[] args)
    {
        string Arg(string name, string fallback = null) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback ?? throw new ArgumentException("usage: UpdateServer.exe --url http://127.0.0.1:8718/downloads/win/ --installer FILE --version X.Y.Z [--key PEM]"); }
        using var server = new Server(Arg("--url"), Arg("--installer"), Arg("--version"), Arg("--key", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-private.pem")));
        Console.WriteLine("UpdateServer listening on " + Arg("--url"));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>PEM "PRIVATE KEY" (PKCS#8) holding an RSAPrivateKey (PKCS#1).</summary>
    static RSA Key(string pem)
    {
        var der = Convert.FromBase64String(string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----"))));
        var info = new AsnReader(der, AsnEncodingRules.DER).ReadSequence(); info.ReadInteger(); info.ReadSequence();
        var k = new AsnReader(info.ReadOctetString(), AsnEncodingRules.DER).ReadSequence(); k.ReadInteger();
        // RSAParameters wants unsigned big-endian values, the private ones at their full length.
        byte[] Next(int size) { var b = k.ReadIntegerBytes().ToArray().SkipWhile(x => x == 0).ToArray(); return new byte[Math.Max(0, size - b.Length)].Concat(b).ToArray(); }
        var n = Next(0); var half = (n.Length + 1) / 2;
        var rsa = RSA.Create(); rsa.ImportParameters(new RSAParameters { Modulus = n, Exponent = Next(0), D = Next(n.Length), P = Next(half), Q = Next(half), DP = Next(half), DQ = Next(half), InverseQ = Next(half) });
        return rsa;
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Handle(c));
        }
    }

    void Handle(HttpListenerContext c)
    {
        var r = c.Response; var name = c.Request.Url.AbsolutePath;
        try
        {
            using var file = File.OpenRead(installer);
            if (name == path + "version.json") { var body = Manifest(file); r.ContentType = "application/json"; r.ContentLength64 = body.Length; r.OutputStream.Write(body, 0, body.Length); }
            else if (name == path + "INSTAL-" + version + ".exe") { r.ContentType = "application/octet-stream"; r.ContentLength64 = file.Length; file.CopyTo(r.OutputStream); }
            else r.StatusCode = 404;
        }
        catch (Exception) { r.StatusCode = 500; }
        r.Close();
    }

    /// <summary>The same payload fields and constants that UpdateContract.Verify checks.</summary>
    byte[] Manifest(Stream file)
    {
        using var sha = SHA256.Create();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, product = "HI-AI-EVIDENCE", platform = "win-x64", version, bytes = file.Length, sha256 = string.Concat(sha.ComputeHash(file).Select(x => x.ToString("x2"))), installer = "INSTAL-" + version + ".exe" });
        byte[] signature; lock (key) signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
    }
}
