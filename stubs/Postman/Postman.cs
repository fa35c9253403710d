// Stand-in for the Postman sync server, which the desktop program (PostmanClient) and the mobile
// devices talk to and which cannot be had here. A small HTTP server on 127.0.0.1 with storage of
// its own in a data folder (state.json and content-addressed blobs): generations and their
// switch, receipt and release; device packets, registry, history, task and user publications;
// task delivery, results, photos, mobile registrations and device bindings. The device side
// (activate, upload, fetch tasks) and the operator's approval of the G001 start are served here
// too, since neither the mobile app nor the operator is rebuilt.
// Start: mono Postman.exe --url http://127.0.0.1:8717/ --data FOLDER --key KEY
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Postman;

public sealed class Server : IDisposable
{
    sealed class Fail(int code, string error) : Exception(error) { public int Code = code; }
    public sealed class Packet { public string device { get; set; } public string id { get; set; } public string sha256 { get; set; } public bool Acked { get; set; } }
    public sealed class TaskRow { public string Operator { get; set; } public string Sha256 { get; set; } public bool Delivered { get; set; } }
    public sealed class Registration { public string Device { get; set; } public string KeySha256 { get; set; } public long Expires { get; set; } public int Pending { get; set; } public int Acknowledged { get; set; } public long ProfileRevision { get; set; } public long PermissionRevision { get; set; } public string ProfileSha256 { get; set; } }
    public sealed class Result { public Dictionary<string, object> Address { get; set; } public string Manifest { get; set; } public string Payload { get; set; } public bool Acked { get; set; } }
    public sealed class Photo { public string Id { get; set; } public string Operator { get; set; } public string Sha256 { get; set; } public string Decision { get; set; } }
    public sealed class Generation
    {
        public long Registry { get; set; }
        public long History { get; set; }
        public Dictionary<string, string> Published { get; set; } = new();
        public List<Packet> Packets { get; set; } = new();
        public Dictionary<string, TaskRow> Tasks { get; set; } = new();
        public Dictionary<string, Registration> Users { get; set; } = new();
        public List<string> Deactivate { get; set; } = new();
        public List<Result> Results { get; set; } = new();
        public List<Photo> Photos { get; set; } = new();
    }
    public sealed class State
    {
        public string Active { get; set; }
        public long Sequence { get; set; }
        public string Gate { get; set; } = "HOLD";
        public string Initial { get; set; }
        public Dictionary<string, Generation> Generations { get; set; } = new();
        public Dictionary<string, string> Receipts { get; set; } = new();
    }

    readonly HttpListener listener = new();
    readonly string data, key;
    readonly State s;
    string StateFile => Path.Combine(data, "state.json");

    public Server(string url, string data, string key)
    {
        this.data = Path.GetFullPath(data); this.key = key;
        Directory.CreateDirectory(Path.Combine(this.data, "blobs"));
        s = File.Exists(StateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllBytes(StateFile)) : new State();
        listener.Prefixes.Add(url); listener.Start();
        Task.Run(Loop);
    }
    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("usage: Postman.exe --url http://127.0.0.1:8717/ --data FOLDER --key KEY"); }
        using var server = new Server(Arg("--url"), Arg("--data"), Arg("--key"));
        Console.WriteLine("Postman listening on " + Arg("--url"));
        Thread.Sleep(Timeout.Infinite);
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
        int code = 200; byte[] answer;
        try
        {
            using var m = new MemoryStream(); c.Request.InputStream.CopyTo(m);
            lock (s) { answer = Route(c.Request, c.Request.Url.AbsolutePath.Trim('/').Split('/'), m.ToArray()); Save(); }
        }
        catch (Fail f) { code = f.Code; answer = Json(Error(f.Message)); }
        catch (Exception) { code = 400; answer = Json(Error("BAD_REQUEST")); }
        c.Response.StatusCode = code; c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(answer, 0, answer.Length); c.Response.Close();
    }
    Dictionary<string, object> Error(string error) => new() { ["error"] = error, ["database_id"] = s.Active, ["activation_sequence"] = s.Sequence };

    static void Need(bool ok, int code, string error) { if (!ok) throw new Fail(code, error); }
    static byte[] Json(object o) => JsonSerializer.SerializeToUtf8Bytes(o);
    static string Hash(byte[] b) { using var sha = SHA256.Create(); return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2"))); }
    static bool Uuid(string v) => Guid.TryParseExact(v, "D", out var g) && g.ToString("D") == v;
    static bool Token(string v) => Regex.IsMatch(v ?? "", @"\A[A-Za-z0-9_-]{1,64}\z");
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    void Save() { var temp = StateFile + ".tmp"; File.WriteAllBytes(temp, Json(s)); if (File.Exists(StateFile)) File.Delete(StateFile); File.Move(temp, StateFile); }
    string Blob(byte[] b) { var h = Hash(b); var p = Path.Combine(data, "blobs", h); if (!File.Exists(p)) File.WriteAllBytes(p, b); return h; }
    byte[] Blob(string h) => File.ReadAllBytes(Path.Combine(data, "blobs", h));
    Generation G => s.Generations[s.Active ?? throw new Fail(404, "GENERATION_MISSING")];
    Dictionary<string, object> Status() => new() { ["contract"] = "HIAI_GENERATION", ["version"] = 1, ["active_database_id"] = s.Active, ["activation_sequence"] = s.Sequence, ["registry_high_watermark"] = G.Registry, ["history_high_watermark"] = G.History, ["mobile_gate"] = s.Gate };

    byte[] Route(HttpListenerRequest r, string[] p, byte[] body)
    {
        string Verb(int n, string verb, params string[] path) => r.HttpMethod == verb && p.Length == n && path.Select((x, i) => x == null || x == p[i]).All(b => b) ? verb : null;
        if (p[0] == "device") return Device(r, p, body);
        Need(r.Headers["Authorization"] == "Bearer " + key, 401, "KEY_REFUSED");
        if (Verb(1, "GET", "generation") != null) return Json(Status());
        if (Verb(2, "POST", "generation", "switch") != null) return Switch(body);
        if (Verb(3, "GET", "generation", "receipts", null) != null) return s.Receipts.TryGetValue(p[2], out var old) ? Encoding.UTF8.GetBytes(old.Split('|')[1]) : throw new Fail(404, "RECEIPT_MISSING");
        if (Verb(2, "POST", "generation", "release") != null) return Release(body);
        if (Verb(2, "POST", "operator", "initial") != null) return Initial(body);
        if (Verb(1, "GET", "capabilities") != null) return Json(new { capabilities = new[] { "task", "result", "history", "user" } });
        // A client bound to a generation names it; any other active generation refuses the call.
        var bound = r.Headers["X-Database-Id"];
        Need(bound == null || bound == s.Active && r.Headers["X-Activation-Sequence"] == s.Sequence.ToString(), 409, "GENERATION_CHANGED");
        var g = G;
        if (Verb(1, "GET", "packets") != null) return Json(g.Packets.Where(x => !x.Acked).Select(x => new { x.device, x.id, x.sha256 }));
        if (Verb(3, "GET", "packets", null, null) != null) return Blob(Find(g.Packets, p[1], p[2]).sha256);
        if (Verb(4, "POST", "packets", null, null, "ack") != null)
        {
            var x = Find(g.Packets, p[1], p[2]); using var d = JsonDocument.Parse(body);
            Need(d.RootElement.GetProperty("sha256").GetString() == x.sha256, 409, "PACKET_HASH"); x.Acked = true; return Json(new { status = "ACKED" });
        }
        if (Verb(3, "POST", "registry", null, null) != null) { Need(Hash(body) == p[2], 400, "REGISTRY_HASH"); g.Registry = Publish(g, "registry", long.Parse(p[1]), g.Registry, p[2]); return Json(new { status = "STORED" }); }
        if (Verb(2, "POST", "history", null) != null) return History(g, long.Parse(p[1]), body);
        if (Verb(4, "POST", "tasks", null, null, null) != null)
        {
            using var d = JsonDocument.Parse(body); var t = d.RootElement;
            Need(Hash(body) == p[3] && t.GetProperty("type").GetString() == "HIAI_TASK" && t.GetProperty("task_id").GetString() == p[1] && t.GetProperty("task_revision").GetInt64().ToString() == p[2], 400, "TASK_PACKET");
            var id = p[1] + "/" + p[2]; Blob(body);
            Need(!g.Tasks.TryGetValue(id, out var old) || old.Sha256 == p[3], 409, "TASK_REVISION_CONFLICT");
            g.Tasks[id] = old ?? new TaskRow { Operator = t.GetProperty("operator_id").GetString(), Sha256 = p[3] };
            return Json(new { status = "STORED" });
        }
        if (Verb(3, "GET", "tasks", null, null) != null) { var t = g.Tasks.TryGetValue(p[1] + "/" + p[2], out var x) ? x : throw new Fail(404, "TASK_MISSING"); return Json(new { sha256 = t.Sha256, delivered = t.Delivered }); }
        if (Verb(2, "POST", "users", null) != null) { Profile(g, p[1], body); return Json(new { status = "STORED" }); }
        if (Verb(3, "GET", "users", null, "binding") != null) return Json(new { device = User(g, p[1]).Device });
        if (Verb(3, "POST", "users", null, "reset") != null)
        {
            var u = User(g, p[1]); using var d = JsonDocument.Parse(body);
            Need(u.Device != null && d.RootElement.GetProperty("device").GetString() == u.Device, 409, "BINDING_CHANGED");
            g.Deactivate.Add(p[1] + ":" + u.Device); u.Device = null; u.Pending++; return Json(new { status = "RESET" });
        }
        if (Verb(1, "GET", "results") != null) return Json(g.Results.Where(x => !x.Acked).Select(x => Receipt(x, "QUEUED")));
        if (Verb(3, "GET", "results", null, null) != null) { var x = ResultOf(g, p[1]); return Blob(p[2] == "manifest" ? x.Manifest : p[2] == "payload" ? x.Payload : throw new Fail(404, "NOT_FOUND")); }
        if (Verb(3, "POST", "results", null, "ack") != null)
        {
            var x = ResultOf(g, p[1]); using var d = JsonDocument.Parse(body);
            Need(x.Address.All(a => d.RootElement.GetProperty(a.Key).ToString() == a.Value.ToString()), 409, "RESULT_ADDRESS");
            x.Acked = true; return Json(Receipt(x, "ACKED"));
        }
        if (Verb(1, "GET", "photos") != null) return Json(g.Photos.Where(x => x.Decision == null).Select(x => new { proposal_id = x.Id, sha256 = x.Sha256 }));
        if (Verb(2, "GET", "photos", null) != null) { var x = PhotoOf(g, p[1]); return Json(new { operator_id = x.Operator, packet = Blob(x.Sha256) }); }
        if (Verb(3, "POST", "photos", null, "ack") != null)
        {
            var x = PhotoOf(g, p[1]); using var d = JsonDocument.Parse(body); var e = d.RootElement;
            Need(e.GetProperty("operator_id").GetString() == x.Operator && e.GetProperty("sha256").GetString() == x.Sha256 && e.GetProperty("status").GetString() is "APPLIED" or "CONFLICT", 409, "PHOTO_DECISION");
            x.Decision = e.GetProperty("status").GetString(); return Json(new { status = "ACKED" });
        }
        if (Verb(2, "POST", "registrations", null) != null) return Invite(g, p[1], body);
        if (Verb(1, "GET", "registrations") != null)
            return Json(new { contract = "HIAI_MOBILE_REGISTRATION", version = 1, database_id = s.Active, activation_sequence = s.Sequence, registrations = g.Users.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => new { operator_id = x.Key, device = x.Value.Device, invite_pending = x.Value.KeySha256 != null && x.Value.Expires > Now, pending_deactivations = x.Value.Pending, acknowledged_deactivations = x.Value.Acknowledged }) });
        throw new Fail(404, "NOT_FOUND");
    }

    static Packet Find(List<Packet> list, string device, string id) => list.SingleOrDefault(x => x.device == device && x.id == id) ?? throw new Fail(404, "PACKET_MISSING");
    static Result ResultOf(Generation g, string id) => g.Results.SingleOrDefault(x => x.Address["result_id"].ToString() == id) ?? throw new Fail(404, "RESULT_MISSING");
    static Photo PhotoOf(Generation g, string id) => g.Photos.SingleOrDefault(x => x.Id == id) ?? throw new Fail(404, "PHOTO_MISSING");
    static Registration User(Generation g, string id) => g.Users.TryGetValue(id, out var u) ? u : throw new Fail(404, "USER_MISSING");
    static Dictionary<string, object> Receipt(Result x, string status) => new(x.Address) { ["status"] = status };

    /// <summary>
    /// A revision may be sent again with the same bytes; a lower one or other bytes are refused.
    /// Returns the new high watermark.
    /// </summary>
    static long Publish(Generation g, string kind, long revision, long watermark, string sha)
    {
        Need(revision is > 0 and <= 999999999, 400, "REVISION_LIMIT");
        var id = kind + "/" + revision;
        Need(g.Published.TryGetValue(id, out var old) ? old == sha : revision > watermark, 409, kind.ToUpperInvariant() + "_REVISION_CONFLICT");
        g.Published[id] = sha; return Math.Max(revision, watermark);
    }
    byte[] History(Generation g, long revision, byte[] body)
    {
        using var d = JsonDocument.Parse(body);
        var manifest = d.RootElement.GetProperty("manifest").GetBytesFromBase64(); var payload = d.RootElement.GetProperty("payload").GetBytesFromBase64();
        using var m = JsonDocument.Parse(manifest); var e = m.RootElement;
        Need(e.GetProperty("type").GetString() == "BRAVIRA_ASSET_HISTORY_MANIFEST" && e.GetProperty("revision").GetInt64() == revision && e.GetProperty("sha256").GetString() == Hash(payload) && e.GetProperty("bytes").GetInt64() == payload.Length, 400, "HISTORY_MANIFEST");
        g.History = Publish(g, "history", revision, g.History, Blob(payload)); Blob(manifest);
        return Json(new { status = "STORED" });
    }
    /// <summary>
    /// A profile revision never goes back; within one, the permission revision never goes back,
    /// and one pair of revisions always has the same bytes.
    /// </summary>
    Registration Profile(Generation g, string id, byte[] body)
    {
        using var d = JsonDocument.Parse(body); var e = d.RootElement;
        Need(Regex.IsMatch(id, @"\A[0-9]{1,32}\z") && e.GetProperty("type").GetString() == "HIAI_USER_PROFILE" && e.GetProperty("profile_id").GetString() == id, 400, "PROFILE_PACKET");
        if (!g.Users.TryGetValue(id, out var u)) g.Users[id] = u = new Registration();
        var revision = e.GetProperty("profile_revision").GetInt64(); var permissions = e.GetProperty("permission_revision").GetInt64(); var sha = Blob(body);
        Need(revision > u.ProfileRevision || revision == u.ProfileRevision && (permissions > u.PermissionRevision || permissions == u.PermissionRevision && sha == u.ProfileSha256), 409, "PROFILE_CONFLICT");
        u.ProfileRevision = revision; u.PermissionRevision = permissions; u.ProfileSha256 = sha; return u;
    }
    /// <summary>
    /// A new invite replaces an unused one; a user whose device is still bound is refused.
    /// </summary>
    byte[] Invite(Generation g, string id, byte[] body)
    {
        using var d = JsonDocument.Parse(body); var e = d.RootElement;
        var keySha = e.GetProperty("key_sha256").GetString(); var expires = e.GetProperty("expires_at").GetInt64();
        Need(Regex.IsMatch(keySha, @"\A[0-9a-f]{64}\z") && expires > Now, 400, "INVITE_INVALID");
        Need(!g.Users.TryGetValue(id, out var old) || old.Device == null, 409, "REGISTRATION_OCCUPIED");
        var u = Profile(g, id, Encoding.UTF8.GetBytes(e.GetProperty("profile").GetRawText()));
        u.KeySha256 = keySha; u.Expires = expires;
        return Json(new { status = "ISSUED" });
    }

    byte[] Initial(byte[] evidence)
    {
        var initial = Path.Combine(data, "initial-manifest.json");
        if (s.Active != null) { Need(s.Initial == Hash(evidence), 409, "GENERATION_EXISTS"); return File.ReadAllBytes(initial); }
        using var d = JsonDocument.Parse(evidence); var e = d.RootElement;
        // The registry revisions published before generations become the first watermark.
        var caches = e.GetProperty("registry_caches").EnumerateArray().Select(x => long.Parse(x.GetProperty("file").GetString().Substring(9, 9))).DefaultIfEmpty(0).Max();
        var id = Guid.NewGuid().ToString("D");
        var manifest = Json(new { contract = "HIAI_GENERATION", version = 1, database_id = id, activation_sequence = 1, workspace_path = e.GetProperty("database_path").GetString(), sync_context_path = e.GetProperty("sync_context_path").GetString(), logical_sha256 = e.GetProperty("logical_sha256").GetString(), sync_context_digest = e.GetProperty("context_digest").GetString(), registry_high_watermark = caches, history_high_watermark = 0, server_migration_manifest_sha256 = Blob(evidence) });
        File.WriteAllBytes(initial, manifest);
        s.Generations[id] = new Generation { Registry = caches }; s.Active = id; s.Sequence = 1; s.Gate = "HOLD"; s.Initial = Hash(evidence);
        return manifest;
    }
    /// <summary>
    /// Commits an operation once; the same request again gets the stored receipt.
    /// </summary>
    byte[] Commit(string operation, byte[] request, Action change)
    {
        if (s.Receipts.TryGetValue(operation, out var old)) { Need(old.Split('|')[0] == Hash(request), 409, "OPERATION_CONFLICT"); return Encoding.UTF8.GetBytes(old.Split('|')[1]); }
        change();
        var receipt = Status(); receipt["status"] = "COMMITTED"; receipt["operation_id"] = operation;
        var bytes = Json(receipt); s.Receipts[operation] = Hash(request) + "|" + Encoding.UTF8.GetString(bytes);
        return bytes;
    }
    byte[] Switch(byte[] body)
    {
        using var d = JsonDocument.Parse(body); var e = d.RootElement;
        string S(string k) => e.GetProperty(k).GetString();
        var target = S("target_database_id");
        Need(S("contract") == "HIAI_GENERATION" && e.GetProperty("version").GetInt32() == 1 && Uuid(S("operation_id")) && Uuid(target), 400, "GENERATION_SWITCH_INVALID");
        return Commit(S("operation_id"), body, () =>
        {
            Need(S("previous_database_id") == s.Active && e.GetProperty("expected_activation_sequence").GetInt64() == s.Sequence && target != s.Active
                && (S("operation") == "RESET" ? !s.Generations.ContainsKey(target) : S("operation") == "RESTORE" && s.Generations.ContainsKey(target)), 409, "GENERATION_SWITCH_CONFLICT");
            if (!s.Generations.ContainsKey(target)) s.Generations[target] = new Generation();
            s.Active = target; s.Sequence++; s.Gate = "HOLD";
        });
    }
    byte[] Release(byte[] body)
    {
        using var d = JsonDocument.Parse(body); var e = d.RootElement;
        Need(e.GetProperty("contract").GetString() == "HIAI_GENERATION" && Uuid(e.GetProperty("operation_id").GetString()), 400, "GENERATION_RELEASE_INVALID");
        return Commit(e.GetProperty("operation_id").GetString(), body, () =>
        {
            Need(e.GetProperty("database_id").GetString() == s.Active && e.GetProperty("expected_activation_sequence").GetInt64() == s.Sequence, 409, "GENERATION_RELEASE_CONFLICT");
            Need(s.Gate == "HOLD", 409, "MOBILE_NOT_HELD"); s.Gate = "OPEN";
        });
    }

    /// <summary>
    /// What the mobile app does: activate with the invite's key, upload evidence packets, results
    /// and photo proposals, fetch its tasks (not while the gate holds), and learn of a reset.
    /// </summary>
    byte[] Device(HttpListenerRequest r, string[] p, byte[] body)
    {
        Need(p.Length == 3 && Token(p[1]), 404, "NOT_FOUND");
        var g = G; var device = p[1];
        using var d = r.HttpMethod == "POST" && p[2] != "packets" ? JsonDocument.Parse(body) : null; var e = d?.RootElement ?? default;
        if (p[2] == "activate")
        {
            var id = e.GetProperty("operator_id").GetString(); var u = User(g, id);
            Need(u.KeySha256 != null && u.Expires > Now && Hash(Encoding.UTF8.GetBytes(e.GetProperty("key").GetString())) == u.KeySha256, 409, "ACTIVATION_REFUSED");
            foreach (var x in g.Users.Values.Where(x => x.Device == device)) x.Device = null;
            if (u.Device != null) { g.Deactivate.Add(id + ":" + u.Device); u.Pending++; }
            u.Device = device; u.KeySha256 = null; return Json(new { status = "ACTIVE" });
        }
        if (p[2] == "state")
        {
            // Each entry is operator:device; the device learns of it once and that counts as acknowledged.
            var gone = g.Deactivate.FirstOrDefault(x => x.EndsWith(":" + device, StringComparison.Ordinal));
            if (gone != null) { g.Deactivate.Remove(gone); var u = g.Users[gone.Split(':')[0]]; u.Pending--; u.Acknowledged++; }
            return Json(new { deactivated = gone != null });
        }
        var owner = g.Users.SingleOrDefault(x => x.Value.Device == device).Key ?? throw new Fail(403, "DEVICE_NOT_ACTIVE");
        if (p[2] == "packets") { var x = new Packet { device = device, id = Guid.NewGuid().ToString("D"), sha256 = Blob(body) }; g.Packets.Add(x); return Json(new { x.id, x.sha256 }); }
        if (p[2] == "results")
        {
            var manifest = e.GetProperty("manifest").GetBytesFromBase64(); var payload = e.GetProperty("payload").GetBytesFromBase64();
            using var m = JsonDocument.Parse(manifest); var a = m.RootElement;
            Need(a.GetProperty("operator_id").GetString() == owner && a.GetProperty("sha256").GetString() == Hash(payload) && !g.Results.Any(x => x.Address["result_id"].ToString() == a.GetProperty("result_id").GetString()), 409, "RESULT_REFUSED");
            var address = new Dictionary<string, object> { ["device"] = device, ["manifest_sha256"] = Blob(manifest), ["sha256"] = Blob(payload), ["plan_revision"] = a.GetProperty("plan_revision").GetInt64() };
            foreach (var k in new[] { "result_id", "plan_id", "operator_id", "app_instance_id", "kind" }) address[k] = a.GetProperty(k).GetString();
            g.Results.Add(new Result { Address = address, Manifest = address["manifest_sha256"].ToString(), Payload = address["sha256"].ToString() });
            return Json(new { status = "QUEUED" });
        }
        if (p[2] == "photos")
        {
            Need(e.GetProperty("operator_id").GetString() == owner, 409, "PHOTO_REFUSED");
            var packet = Json(new { device, proposal = e });
            g.Photos.Add(new Photo { Id = e.GetProperty("proposal_id").GetString(), Operator = owner, Sha256 = Blob(packet) });
            return Json(new { status = "QUEUED" });
        }
        if (p[2] == "tasks")
        {
            Need(s.Gate == "OPEN", 423, "MOBILE_HOLD");
            var mine = g.Tasks.Where(x => x.Value.Operator == owner).ToArray();
            foreach (var x in mine) x.Value.Delivered = true;
            return Json(mine.Select(x => new { task = x.Key, packet = Blob(x.Value.Sha256) }));
        }
        throw new Fail(404, "NOT_FOUND");
    }
}
