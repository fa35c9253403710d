/*
 * Defines the signed update manifest and the rules that check it. Sign builds an envelope whose
 * payload holds the manifest fields plus fixed schema, product and platform markers, signed with
 * RSA PKCS#1 SHA-256. Verify accepts only that exact shape: it checks the signature over the raw
 * payload bytes before reading them, then requires the same markers. Both paths run Validate, so a
 * manifest that passes is well formed either way. VerifyInstaller then binds a downloaded file to
 * the manifest by size and hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Reflection;
namespace SeldeVex.Evidence.Updates;
internal sealed record ReleaseManifest(string Version, long Bytes, string Sha256, string Installer);
internal static class UpdateContract
{
    internal const long MaxInstaller = 256L * 1024 * 1024; internal const int MaxManifest = 16 * 1024;
    /// <summary>
    /// Exactly three parts are allowed, each 0 or up to six digits with no leading zero: "1.2.3"
    /// passes, while "1.02.3" and "1.2" throw.
    /// </summary>
    internal static Version ParseVersion(string v) { if (!Regex.IsMatch(v, @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z") || !Version.TryParse(v, out var p)) throw new InvalidDataException("Neplatná verze aktualizace."); return p; }
    /// <summary>
    /// Because the version holds only digits and dots, the installer name is limited to forms such
    /// as "INSTAL-2.0.1.exe" and cannot carry path separators. The hash must be 64 lowercase hex
    /// digits.
    /// </summary>
    internal static ReleaseManifest Validate(string version, long bytes, string hash, string installer) { ParseVersion(version); if (bytes <= 0 || bytes > MaxInstaller || !Regex.IsMatch(hash, "\\A[0-9a-f]{64}\\z") || installer != $"INSTAL-{version}.exe") throw new InvalidDataException("Neplatné údaje instalátoru."); return new(version, bytes, hash, installer); }
    private static void Exact(JsonElement e, params string[] names)
    { if (e.ValueKind!=JsonValueKind.Object || !e.EnumerateObject().Select(x=>x.Name).OrderBy(x=>x,StringComparer.Ordinal).SequenceEqual(names.OrderBy(x=>x,StringComparer.Ordinal))) throw new InvalidDataException("Neplatný formát manifestu."); }
    internal static ReleaseManifest Verify(byte[] envelope, string publicPem)
    {
        if (envelope.Length == 0 || envelope.Length > MaxManifest) throw new InvalidDataException("Velikost manifestu.");
        using var doc = JsonDocument.Parse(envelope); var root=doc.RootElement; Exact(root,"payload","signature");
        var payload=Convert.FromBase64String(root.GetProperty("payload").GetString()!); var signature=Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        // Keys shorter than 3072 bits are refused even if the signature would check.
        using var rsa=RSA.Create(); rsa.ImportFromPem(publicPem); if(rsa.KeySize<3072 || !rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new CryptographicException("Podpis aktualizace není platný.");
        using var mdoc=JsonDocument.Parse(payload); var m=mdoc.RootElement; Exact(m,"schema","product","platform","version","bytes","sha256","installer"); if(m.GetProperty("schema").GetInt32()!=1||m.GetProperty("product").GetString()!="HI-AI-EVIDENCE"||m.GetProperty("platform").GetString()!="win-x64") throw new InvalidDataException("Aktualizace není určena pro tuto aplikaci.");
        return Validate(m.GetProperty("version").GetString()!,m.GetProperty("bytes").GetInt64(),m.GetProperty("sha256").GetString()!,m.GetProperty("installer").GetString()!);
    }
    internal static byte[] Sign(ReleaseManifest m, RSA key) { Validate(m.Version,m.Bytes,m.Sha256,m.Installer); var payload=JsonSerializer.SerializeToUtf8Bytes(new{schema=1,product="HI-AI-EVIDENCE",platform="win-x64",version=m.Version,bytes=m.Bytes,sha256=m.Sha256,installer=m.Installer}); var sig=key.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1); return JsonSerializer.SerializeToUtf8Bytes(new{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(sig)}); }
    /// <summary>
    /// The stream must be seekable; the hash is compared case-insensitively because ToHexString
    /// gives uppercase while manifests hold lowercase.
    /// </summary>
    internal static void VerifyInstaller(Stream input, ReleaseManifest m)
    { if(input.Length!=m.Bytes) throw new InvalidDataException("Velikost instalátoru nesouhlasí."); input.Position=0; if(!string.Equals(Convert.ToHexString(SHA256.HashData(input)),m.Sha256,StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("SHA256 instalátoru nesouhlasí."); }
}
