/*
 * Fetches a service Atom feed, follows its single entry's alternate link to a dataset feed, and
 * turns that feed's single entry into metadata about a ZIP archive without downloading the
 * archive. DiscoverAsync drives the flow. ReadService must run first, because ReadDataset needs
 * its dataset URL and publication stamp, and the two feeds' updated stamps must match. Every URI
 * named in a feed is held to a fixed host and path allowlist, while Address may send the actual
 * request to a server named in a local JSON file. Any failed check throws InvalidDataException
 * with a short message.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace Evidence.Ruian;
/// <summary>
/// StateDate is the archive file name's date as yyyy-MM-dd, PublishedAt is the dataset entry's
/// updated stamp in round-trip form, and RelationToLocal holds one of four fixed labels.
/// </summary>
public sealed record SourceMetadata(string DatasetId, string ServiceUrl, string DatasetUrl, string ArchiveUrl, string StateDate, string PublishedAt, long ArchiveBytes, string Crs, string RelationToLocal, string ContentIdentity);
/// <summary>Allowlisted Atom discovery. It parses bytes in memory only: no files, secrets, XML resolution, ZIP reading or raw body.</summary>
public static class CuzkSourceDiscovery
{
    public const string ServiceUrl = "https://atom.cuzk.gov.cz/RUIAN-CSV-ADR-ST/RUIAN-CSV-ADR-ST.xml";
    public const string DatasetId  = "CZ-00025712-CUZK_RUIAN-CSV-ADR-ST_1";
    private const string DatasetPath = "/RUIAN-CSV-ADR-ST/datasetFeeds/" + DatasetId + ".xml";
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Inspire = "http://inspire.ec.europa.eu/schemas/inspire_dls/1.0";
    private const string Crs = "http://www.opengis.net/def/crs/EPSG/0/5513";
    private const int MaxXml = 1_048_576; private const long MaxZip = 1_073_741_824L;
    private static void Need(bool condition, string error) { if (!condition) throw new InvalidDataException(error); }
    /// <summary>
    /// Take(2) stops after a second match, so zero or several matches both throw without scanning
    /// the rest.
    /// </summary>
    private static XElement One(IEnumerable<XElement> nodes, string label) { var items = nodes.Take(2).ToArray(); Need(items.Length == 1, "Expected exactly one " + label); return items[0]; }
    private static string Value(XElement e, XName name) => One(e.Elements(name), name.LocalName).Value.Trim();
    /// <summary>
    /// A missing attribute becomes an empty string, which then fails every equality check its
    /// callers make.
    /// </summary>
    private static string Attr(XElement e, string name) => (string?)e.Attribute(name) ?? "";
    private static Uri Allowed(string raw, bool dataset)
    {
        // Besides the scheme, this rejects any user info, query or fragment, so only host and path
        // remain to be compared.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u) || u.Scheme != "https" || !u.IsDefaultPort || u.UserInfo.Length != 0 || u.Query.Length != 0 || u.Fragment.Length != 0) throw new InvalidDataException("Invalid HTTPS URI");
        // The raw text must equal its rebuilt form, so an uppercase host, an explicit ":443", dot
        // segments or escapes that Uri normalizes all fail.
        Need(raw == "https://" + u.Host + u.AbsolutePath, "Noncanonical URI");
        // Dataset links may use either host but must name exactly this one dataset feed path.
        if (dataset) Need((u.Host == "atom.cuzk.cz" || u.Host == "atom.cuzk.gov.cz") && u.AbsolutePath == DatasetPath, "Untrusted dataset URI");
        else Need(u.Host == "vdp.cuzk.gov.cz" && Regex.IsMatch(u.AbsolutePath, @"\A/vymenny_format/csv/[0-9]{8}_OB_ADR_csv\.zip\z", RegexOptions.CultureInvariant), "Untrusted archive URI");
        return u;
    }
    private static XElement Entry(byte[] bytes)
    {
        Need(bytes.Length != 0 && bytes.Length <= MaxXml, "XML size outside limit");
        using var input = new MemoryStream(bytes, false);
        // With DTDs prohibited and no resolver, entities are never expanded and nothing external
        // is fetched; the character cap matches the byte cap.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml };
        using var reader = XmlReader.Create(input, settings); var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("Missing root");
        Need(root.Name == Atom + "feed", "Not an Atom feed");
        return One(root.Elements(Atom + "entry"), "Atom entry");
    }
    private static DateTimeOffset Updated(XElement e)
    {
        // The pattern demands an explicit Z or offset, so parsing never falls back to local time,
        // and allows at most seven fraction digits.
        var s = Value(e, Atom + "updated"); Need(Regex.IsMatch(s, @"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})\z"), "Invalid Atom updated format");
        Need(DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d), "Invalid Atom updated date"); return d;
    }
    private static void CheckCrs(XElement e) => Need(e.Elements(Atom + "category").Any(c => Attr(c, "term") == Crs), "Missing EPSG:5513");
    private static XElement Alternate(XElement e) => One(e.Elements(Atom + "link").Where(l => Attr(l, "rel") == "alternate"), "alternate link");
    public static (Uri DatasetUrl, DateTimeOffset Published) ReadService(byte[] xml)
    {
        var e = Entry(xml); CheckCrs(e);
        Need(Value(e, Inspire + "spatial_dataset_identifier_code") == DatasetId, "Wrong dataset identifier");
        var l = Alternate(e); Need(Attr(l, "type") == "application/atom+xml", "Wrong dataset link media type");
        // The entry id must pass the same allowlist and equal the link, so the two cannot
        // disagree.
        var u = Allowed(Attr(l, "href"), true); Need(Allowed(Value(e, Atom + "id"), true) == u, "Dataset ID/link mismatch");
        return (u, Updated(e));
    }
    public static SourceMetadata ReadDataset(byte[] xml, Uri datasetUrl, DateTimeOffset servicePublished, DateOnly? localDate)
    {
        // The caller's dataset URL is checked again, because this public method may be called
        // without ReadService.
        Allowed(datasetUrl.AbsoluteUri, true); var e=Entry(xml); CheckCrs(e); var l=Alternate(e);
        Need(Attr(l,"type") is "text/csv" or "application/zip" or "application/x-zip-compressed", "Wrong archive media type");
        var u = Allowed(Attr(l,"href"), false); Need(Allowed(Value(e,Atom+"id"),false)==u, "Archive ID/link mismatch");
        // NumberStyles.None rejects sign, spaces and separators, and a zero length or one over 1
        // GiB fails.
        Need(long.TryParse(Attr(l,"length"), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) && bytes>0 && bytes<=MaxZip, "Invalid archive length");
        // The first eight characters of the file name are the digits the allowlist guaranteed, and
        // TryParseExact still rejects impossible dates such as month 13.
        var date = DateOnly.TryParseExact(Path.GetFileName(u.AbsolutePath)[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new InvalidDataException("Invalid archive date");
        // The day must be the month's last, so day 30 of a 31-day month fails.
        Need(date.Day == DateTime.DaysInMonth(date.Year, date.Month), "Not a month-end state date");
        // The publication date is taken in the stamp's own offset and must not fall before the
        // archive's state date.
        var published=Updated(e); Need(published==servicePublished, "Service/dataset publication mismatch; retry later"); Need(DateOnly.FromDateTime(published.Date)>=date, "Publication precedes state date");
        // An equal date does not prove equal content, because no hash is available, hence the
        // UNVERIFIED label.
        var relation = localDate is null ? "LOCAL_DATE_UNKNOWN" : date>localDate.Value ? "NEWER_AVAILABLE" : date<localDate.Value ? "OLDER_DO_NOT_DOWNGRADE" : "SAME_DATE_CONTENT_UNVERIFIED";
        return new(DatasetId, ServiceUrl, datasetUrl.AbsoluteUri, u.AbsoluteUri, date.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture), published.ToString("O",CultureInfo.InvariantCulture), bytes, "EPSG:5513", relation, "ZIP_NOT_DOWNLOADED_NO_HASH_IN_FEED");
    }
    /// <summary>
    /// The server that answers for an official address: a file in the data root ({"server":"http://127.0.0.1:8719/"}, README;
    /// cuzk-server.json for ČÚZK, update-server.json and ruian-server.json for the program's update and RÚIAN downloads) names
    /// one that serves the same paths, such as the replacements in stubs/Cuzk and stubs/UpdateServer; without the file, the
    /// official address itself. What the feeds say is checked against the official addresses either way.
    /// </summary>
    internal static Uri Address(Uri official, string file = "cuzk-server.json")
    {
        var setting = Path.Combine(SeldeVex.Evidence.Dashboard.Workspace.Root, file);
        if (!File.Exists(setting)) return official;
        using var d = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(setting));
        // Relative resolution with an absolute path keeps only the scheme, host and port of
        // "server" and always uses the official path; a missing "server" property throws from
        // GetProperty.
        return new Uri(new Uri(d.RootElement.GetProperty("server").GetString() ?? throw new InvalidDataException(file)), official.AbsolutePath);
    }
    public static async Task<SourceMetadata> DiscoverAsync(DateOnly? localDate, CancellationToken cancellationToken = default)
    {
        // With redirects off, a 3xx reaches the status check and fails, and the message says so.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression=DecompressionMethods.GZip | DecompressionMethods.Deflate, UseCookies=false };
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }; client.DefaultRequestHeaders.UserAgent.ParseAdd("EVIDENCE-RUIAN-LAB/0.1");
        // The HttpClient timeout is disabled, and this one 60-second deadline covers both requests
        // together.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(60));
        async Task<byte[]> Read(Uri uri)
        {
            using var r = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            Need(r.StatusCode == HttpStatusCode.OK, "HTTP " + (int)r.StatusCode + " (redirects not followed)");
            var type = r.Content.Headers.ContentType?.MediaType;
            Need(type is "text/xml" or "application/xml" or "application/atom+xml", "Unexpected feed Content-Type: " + type);
            // Content-Length may be absent or refer to compressed bytes, so the read loop enforces
            // the limit on decoded bytes as well.
            Need(r.Content.Headers.ContentLength is null or <= 1_048_576, "Oversize HTTP response");
            using var source = await r.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream(); var buffer=new byte[8192]; int n;
            // The size is checked before each write, so the buffer never exceeds MaxXml.
            while((n=await source.ReadAsync(buffer,timeout.Token))!=0){Need(output.Length+n <= MaxXml, "Oversize XML stream");output.Write(buffer,0,n);}
            return output.ToArray();
        }
        var service = ReadService(await Read(Address(new Uri(ServiceUrl))));
        // The dataset request goes to the URL the service feed named, redirected through Address
        // like the first request.
        return ReadDataset(await Read(Address(service.DatasetUrl)), service.DatasetUrl, service.Published, localDate);
    }
}
