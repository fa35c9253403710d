// Stand-in for ČÚZK's ATOM download service of the RÚIAN address CSV (the service feed, the dataset
// feed and the monthly archives), which 003 reads through CuzkSourceDiscovery and RuianMonthly and
// which cannot be reached here. It publishes the newest YYYYMMDD_OB_ADR_csv.zip of its data folder:
// the feeds name it by its official address, with its length and its file time as the publication.
// Start: mono Cuzk.exe --url http://127.0.0.1:8719/ --data FOLDER
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Cuzk;

public sealed class Server : IDisposable
{
    const string Service = "/RUIAN-CSV-ADR-ST/RUIAN-CSV-ADR-ST.xml", Dataset = "CZ-00025712-CUZK_RUIAN-CSV-ADR-ST_1", Archives = "/vymenny_format/csv/";
    static readonly XNamespace Atom = "http://www.w3.org/2005/Atom", Inspire = "http://inspire.ec.europa.eu/schemas/inspire_dls/1.0";
    readonly HttpListener listener = new();
    readonly string data;

    public Server(string url, string data)
    {
        this.data = Path.GetFullPath(data);
        listener.Prefixes.Add(url); listener.Start();
        Task.Run(Loop);
    }
    public void Dispose() => listener.Close();

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
            try { Answer(c); } catch (Exception) { c.Response.StatusCode = 500; }
            c.Response.Close();
        }
    }

    FileInfo Newest() => new DirectoryInfo(data).EnumerateFiles("*_OB_ADR_csv.zip").Where(f => Regex.IsMatch(f.Name, @"\A[0-9]{8}_OB_ADR_csv\.zip\z")).OrderBy(f => f.Name, StringComparer.Ordinal).LastOrDefault();

    static XElement Entry(string link, string type, string updated, long? length, params XElement[] more) =>
        new(Atom + "entry", new XElement(Atom + "id", link), new XElement(Atom + "updated", updated),
            new XElement(Atom + "category", new XAttribute("term", "http://www.opengis.net/def/crs/EPSG/0/5513")),
            new XElement(Atom + "link", new XAttribute("rel", "alternate"), new XAttribute("type", type), new XAttribute("href", link), length is null ? null : new XAttribute("length", length.Value)), more);

    void Answer(HttpListenerContext c)
    {
        var path = c.Request.Url.AbsolutePath; var archive = Newest();
        if (c.Request.HttpMethod != "GET" || archive is null) { c.Response.StatusCode = 404; return; }
        var updated = archive.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        XElement entry;
        if (path == Service) entry = Entry("https://atom.cuzk.gov.cz/RUIAN-CSV-ADR-ST/datasetFeeds/" + Dataset + ".xml", "application/atom+xml", updated, null, new XElement(Inspire + "spatial_dataset_identifier_code", Dataset));
        else if (path == "/RUIAN-CSV-ADR-ST/datasetFeeds/" + Dataset + ".xml") entry = Entry("https://vdp.cuzk.gov.cz" + Archives + archive.Name, "application/zip", updated, archive.Length);
        else if (path.StartsWith(Archives, StringComparison.Ordinal) && File.Exists(Path.Combine(data, path.Substring(Archives.Length))) && Regex.IsMatch(path.Substring(Archives.Length), @"\A[0-9]{8}_OB_ADR_csv\.zip\z"))
        {
            var bytes = File.ReadAllBytes(Path.Combine(data, path.Substring(Archives.Length)));
            c.Response.ContentType = "application/zip"; c.Response.ContentLength64 = bytes.Length; c.Response.OutputStream.Write(bytes, 0, bytes.Length); return;
        }
        else { c.Response.StatusCode = 404; return; }
        var xml = System.Text.Encoding.UTF8.GetBytes(new XDocument(new XElement(Atom + "feed", new XElement(Atom + "title", "RÚIAN CSV ADR ST"), entry)).ToString());
        c.Response.ContentType = "application/atom+xml"; c.Response.ContentLength64 = xml.Length; c.Response.OutputStream.Write(xml, 0, xml.Length);
    }

    static void Main(string[] args)
    {
        string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("Usage: Cuzk.exe --url http://127.0.0.1:8719/ --data FOLDER"); }
        using var server = new Server(Arg("--url"), Arg("--data"));
        Console.WriteLine("ČÚZK stand-in on " + Arg("--url"));
        Thread.Sleep(Timeout.Infinite);
    }
}
