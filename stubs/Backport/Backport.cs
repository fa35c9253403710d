// Backport for net48 (stubs/Backport, see README): .NET 5+ members that 003 calls and that neither
// Polyfill nor another served package gives, working for real on Mono.
using System.Formats.Asn1;
using System.IO.Compression;
using System.Net.Mail;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TimeZoneConverter;

namespace System
{
    internal static class Backport
    {
        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }
        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }
        extension(Array)
        {
            public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        }
        extension(IntPtr)
        {
            public static int Size => IntPtr.Size;
        }
        extension(Marshal)
        {
            public static string PtrToStringUTF8(IntPtr p)
            {
                if (p == IntPtr.Zero) return null;
                int n = 0; while (Marshal.ReadByte(p, n) != 0) n++;
                var bytes = new byte[n]; Marshal.Copy(p, bytes, 0, n); return Encoding.UTF8.GetString(bytes);
            }
        }
        extension(IO.Path)
        {
            /// <summary>A drive or UNC root on Windows, a leading separator elsewhere.</summary>
            public static bool IsPathFullyQualified(string path) => IO.Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
        }
        extension(TimeZoneInfo)
        {
            public static bool TryConvertIanaIdToWindowsId(string ianaId, out string windowsId) => TZConvert.TryIanaToWindows(ianaId, out windowsId);
        }
        extension(BitOperations)
        {
            public static int PopCount(ulong value) { int n = 0; for (; value != 0; value &= value - 1) n++; return n; }
        }
        extension(MailAddress)
        {
            public static bool TryCreate(string address, out MailAddress result)
            {
                try { result = new MailAddress(address); return true; }
                catch (Exception e) when (e is FormatException or ArgumentException) { result = null; return false; }
            }
        }
        /// <summary>PEM "PUBLIC KEY" (SubjectPublicKeyInfo) and "RSA PUBLIC KEY" (PKCS#1), DER through System.Formats.Asn1.</summary>
        extension(RSA rsa)
        {
            // Only the two public-key labels are read. The .NET ImportFromPem also imports RSA
            // PRIVATE KEY and PRIVATE KEY blocks, which here throw ArgumentException. This version
            // also accepts a BEGIN and END pair with different labels and lets the BEGIN label
            // choose the format, where .NET requires the two labels to match.
            public void ImportFromPem(string pem)
            {
                var m = Text.RegularExpressions.Regex.Match(pem, "-----BEGIN (RSA )?PUBLIC KEY-----([A-Za-z0-9+/=\\s]+)-----END (RSA )?PUBLIC KEY-----");
                if (!m.Success) throw new ArgumentException("No supported PEM key", nameof(pem));
                var der = Convert.FromBase64String(m.Groups[2].Value);
                if (m.Groups[1].Success) { rsa.ImportParameters(ReadPkcs1(der)); return; }
                var spki = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
                var algorithm = spki.ReadSequence();
                if (algorithm.ReadObjectIdentifier() != RsaOid) throw new CryptographicException("Not an RSA key");
                rsa.ImportParameters(ReadPkcs1(spki.ReadBitString(out _)));
            }
            public byte[] ExportSubjectPublicKeyInfo()
            {
                var p = rsa.ExportParameters(false);
                var key = new AsnWriter(AsnEncodingRules.DER);
                using (key.PushSequence()) { key.WriteIntegerUnsigned(p.Modulus); key.WriteIntegerUnsigned(p.Exponent); }
                var w = new AsnWriter(AsnEncodingRules.DER);
                using (w.PushSequence())
                {
                    using (w.PushSequence()) { w.WriteObjectIdentifier(RsaOid); w.WriteNull(); }
                    w.WriteBitString(key.Encode());
                }
                return w.Encode();
            }
        }
        const string RsaOid = "1.2.840.113549.1.1.1";
        static RSAParameters ReadPkcs1(byte[] der)
        {
            var s = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            return new RSAParameters { Modulus = Unsigned(s.ReadIntegerBytes()), Exponent = Unsigned(s.ReadIntegerBytes()) };
        }
        static byte[] Unsigned(ReadOnlyMemory<byte> v) => (v.Length > 1 && v.Span[0] == 0 ? v.Slice(1) : v).ToArray();
        /// <summary>The header fields that ZipArchiveEntry reads but does not show before .NET 5.</summary>
        extension(ZipArchiveEntry entry)
        {
            public uint Crc32 => (uint)typeof(ZipArchiveEntry).GetField("_crc32", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entry);
            public bool IsEncrypted => (Convert.ToInt32(typeof(ZipArchiveEntry).GetField("_generalPurposeBitFlag", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(entry)) & 1) != 0;
        }
    }
}
