/*
 * Runs the program's sync state and Postman client against an in-process replacement server,
 * started per test on a free local port with its own data folder. A raw HttpClient plays the phone
 * and the operator. The constructor makes a fresh workspace, writes the keys file the program
 * reads, and gives the raw client the same bearer key. Start registers a sync root whose initial
 * manifest comes from the operator route and binds it as active. Device adds a user and activates
 * a phone for them, and Packet zips one CSV scan. The tests then run generations, resets and
 * registrations, and check counts, server status and label texts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Parts.Tests.Evidence;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.Users;
using SeldeVex.Evidence.ZipCsv;
using Xunit;

namespace Parts.Tests.Sync;

/// <summary>
/// EasyState and PostmanClient against the replacement server (stubs/Postman), started here on a
/// free port of 127.0.0.1 with a data folder of its own. The mobile app and the operator are
/// played by plain HTTP calls to the server's device and operator routes.
/// </summary>
public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// One secret shared by the server and the keys; the raw client sends it as a bearer token.
    /// </summary>
    const string Key = "test-key-0123456789abcdef";
    /// <summary>
    /// The one product code used both in scan packets and in the later approval.
    /// </summary>
    const string Gtin = "08594000000013";
    static readonly CancellationToken None = CancellationToken.None;
    readonly Postman.Server server;
    readonly EasyKeys keys;
    /// <summary>
    /// Stands in for the phone and the operator, separate from PostmanClient.
    /// </summary>
    readonly HttpClient http = new();

    public SyncTests()
    {
        // A new workspace before any path below is taken from it.
        DataRoot.NewWorkspace();
        var port = DataRoot.FreePort();
        // The base URL ends in '/', so relative paths such as "operator/initial" are appended
        // beneath it.
        keys = new EasyKeys(new Uri($"http://127.0.0.1:{port}/"), Key);
        // The server listens on the same URL the keys name, with a data folder unique to this
        // instance.
        server = new Postman.Server(keys.Server.ToString(), Path.Combine(Path.GetTempPath(), "postman-" + Guid.NewGuid().ToString("N")), Key);
        // The setting a user edits to point the program at this server.
        File.WriteAllText(EasyKeys.WinFile, JsonSerializer.Serialize(new { server = keys.Server.ToString(), key = Key }));
        // Set once, so every Post and GetAsync below carries it.
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + Key);
    }
    /// <summary>
    /// Deleting WinFile keeps a later test from reading this test's server address.
    /// </summary>
    public void Dispose() { server.Dispose(); http.Dispose(); File.Delete(EasyKeys.WinFile); }

    /// <summary>
    /// Runs the action on the calling thread and returns an already completed task, so
    /// RunGeneration's local work happens inline.
    /// </summary>
    static Task Local(Action a) { a(); return Task.CompletedTask; }
    async Task<JsonElement> Post(string path, object body)
    {
        // A byte[] body is sent as is; anything else is serialized to UTF-8 JSON; no content type
        // is set.
        using var r = await http.PostAsync(keys.Server + path, new ByteArrayContent(body as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(body)));
        // A failing status fails the test, with the path and response body in the message.
        var text = await r.Content.ReadAsStringAsync(); Assert.True(r.IsSuccessStatusCode, path + " " + text);
        // Clone detaches the element from its JsonDocument so it can be used on its own.
        return JsonDocument.Parse(text).RootElement.Clone();
    }
    /// <summary>A fresh sync root whose G001 the operator approves from the program's evidence.</summary>
    async Task<(EasyState, Workspace, PostmanClient)> Start()
    {
        // A GUID name keeps each test's sync root separate under Workspace.Audit.
        var state = new EasyState(Path.Combine(Workspace.Audit, "EASY_SYNC_" + Guid.NewGuid().ToString("N")));
        var w = state.Open(); var client = new PostmanClient(keys);
        // The operator route receives the evidence bytes the state builds and answers with the
        // manifest.
        var manifest = await Post("operator/initial", Encoding.UTF8.GetBytes(state.InitialMigrationEvidence(w)));
        // The manifest's raw JSON goes back as bytes; the next line checks its database_id became
        // the generation id.
        await state.RegisterInitialManifestAsync(w, client, Encoding.UTF8.GetBytes(manifest.GetRawText()), None);
        Assert.Equal(manifest.GetProperty("database_id").GetString(), state.GenerationId(w));
        await state.BindActiveAsync(w, client, None);
        return (state, w, client);
    }
    /// <summary>An activated device of a new user with the given permission mask.</summary>
    async Task<string> Device(Workspace w, PostmanClient client, string device)
    {
        var id = UserRegistry.Create(w.PathDb, w.Backups, "Jana", "Nováková");
        // Mask 64 replaces the user's permissions; the registration test later changes it to 65 to
        // produce a new profile state.
        UserRegistry.SetPermissions(w.PathDb, w.Backups, UserRegistry.ReadPermissions(w.PathDb, id), 64);
        var key = UserSyncFormat.NewKey();
        // Expiry is now plus 86340 seconds, 60 seconds short of a day.
        await client.IssueMobileRegistrationAsync(UserRegistry.ReadPublication(w.PathDb, id), key, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86340, None);
        Assert.Equal("ČEKÁ NA AKTIVACI", (await client.ReadMobileRegistrationsAsync(None)).LabelFor(id));
        // The phone activates with the same key that was issued for the user.
        await Post($"device/{device}/activate", new { operator_id = id, key });
        return id;
    }
    /// <summary>
    /// Quoted header, ';'-joined rows through DataContract.CsvField, CRLF after each line, prefixed
    /// by the UTF-8 byte order mark EF BB BF; with no rows only the header is written.
    /// </summary>
    static byte[] Csv(System.Collections.Generic.IReadOnlyList<string> columns, params object[][] rows)
    {
        var lines = new[] { string.Join(";", columns.Select(c => "\"" + c + "\"")) }.Concat(rows.Select(r => string.Join(";", r.Select(DataContract.CsvField))));
        return new byte[] { 0xef, 0xbb, 0xbf }.Concat(Encoding.UTF8.GetBytes(string.Concat(lines.Select(l => l + "\r\n")))).ToArray();
    }
    /// <summary>A device packet as the app writes it: one E01 scan.</summary>
    static byte[] Packet(string operatorId, string serial)
    {
        // Fields follow EvidenceColumns; the code field is built as GS1 element strings with
        // application identifiers 01, 11 and 21 around the GTIN, date and serial.
        var row = new object[] { Guid.NewGuid().ToString("D"), Gtin, serial, "240115", "2024-01-15", "01" + Gtin + "11240115" + "21" + serial, null, 1_700_000_000_000L, "Europe/Prague", operatorId, "Jana", "Nováková", Guid.NewGuid().ToString("D"), "NO_PERMISSION", null, null, null, null, null, null, "E01", null, null };
        using var m = new MemoryStream();
        // leaveOpen true keeps m usable after the archive is disposed, which writes the archive's
        // central directory.
        using (var zip = new ZipArchive(m, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in new[] { ("evidence_records.csv", Csv(DataContract.EvidenceColumns, row)), ("inventory_sessions.csv", Csv(DataContract.InventoryColumns)) })
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length);
        return m.ToArray();
    }
    /// <summary>
    /// Counts evidence rows through a read snapshot of the workspace database.
    /// </summary>
    static int Records(Workspace w) { using var db = SeldeVex.Evidence.Database.Database.OpenReadSnapshot(w.PathDb); return int.Parse(db.Scalar("SELECT count(*) FROM evidence_records")); }

    [Fact]
    public async Task FirstStartThenSyncImportsPublishesAndTakesResultsAndPhotosBack()
    {
        var (state, w, client) = await Start();
        using (state) using (client)
        {
            var id = await Device(w, client, "phone-1");
            await Post("device/phone-1/packets", Packet(id, "SN1"));
            var result = JsonSerializer.SerializeToUtf8Bytes(new { type = "HIAI_TASK_RESULT", version = 1, result_id = Guid.NewGuid().ToString("D"), plan_id = Guid.NewGuid().ToString("D"), plan_revision = 2, operator_id = id, app_instance_id = Guid.NewGuid().ToString("D"), kind = "BTK", status = "FINISHED", started_at_ms = 1_700_000_000_000L, finished_at_ms = 1_700_000_100_000L, inventory_session_id = (string)null, note = "", items = new object[0] });
            using (var r = JsonDocument.Parse(result))
            {
                var e = r.RootElement; string S(string k) => e.GetProperty(k).GetString();
                var manifest = JsonSerializer.SerializeToUtf8Bytes(new { type = "BRAVIRA_TASK_RESULT_MANIFEST", version = 1, bytes = result.Length, sha256 = ZipCsvReader.Hash(result), parts = new[] { new { index = 0, bytes = result.Length, sha256 = ZipCsvReader.Hash(result) } }, result_id = S("result_id"), plan_id = S("plan_id"), plan_revision = 2, operator_id = id, app_instance_id = S("app_instance_id"), kind = "BTK" });
                await Post("device/phone-1/results", new { manifest, payload = result });
            }
            await Post("device/phone-1/photos", new { type = "HIAI_USER_PHOTO", version = 1, proposal_id = Guid.NewGuid().ToString("D"), operator_id = id, base_profile_revision = 1, base_photo_sha256 = (string)null, photo_base64 = (string)null, photo_sha256 = (string)null });

            // The first generation imports the packet, takes the photo proposal and stages the
            // result.
            var first = await state.RunGeneration(w, client, Local, None);
            Assert.Equal((1, 1, 1), (first.Imported, first.Acknowledged, Records(w)));
            // The result's plan is unknown here, so it is staged and stays pending on the server.
            Assert.Equal((0, 1, 1L, null), (first.Results.Acknowledged, first.Results.Pending, first.Results.HistoryRevision, first.Results.Error));
            Assert.Equal((1, 1, 0, null), (first.Users.Profiles, first.Users.Photos, first.Users.Conflicts, first.Users.Error));

            // The scanned bed enters the registry and an approved inventory goes to the worker.
            w.Approve(new[] { (Gtin, "SN1") }, Workspace.Now());
            var catalog = InventoryPlanner.Catalog(w.PathDb);
            // Plans the whole catalogue for the user, then reads, reviews and approves the plan so
            // the next generation publishes it.
            var plan = InventoryPlanner.Save(w.PathDb, w.Backups, null, "Inventura", "", DateTime.UtcNow.ToString("yyyy-MM-dd"), id, catalog.Revision, catalog.Items);
            InventoryPlanner.Approve(w.PathDb, w.Backups, InventoryPlanner.Review(w.PathDb, InventoryPlanner.Read(w.PathDb).Single(p => p.Header.Id == plan)));
            var second = await state.RunGeneration(w, client, Local, None);
            Assert.Equal((1L, 1, 1), (second.Published, second.Tasks.Total, second.Tasks.Stored));
            var status = await client.GenerationStatusAsync(None);
            // After publishing, the mobile gate stays HOLD until it is released.
            Assert.Equal((1L, 2L, "HOLD"), (status.registry_high_watermark, status.history_high_watermark, status.mobile_gate));

            // Released, the phone fetches its task and the next SYNC records the delivery.
            Assert.Equal("OPEN", (await state.ReleaseMobileAsync(w, client, None)).State.mobile_gate);
            // The phone fetches its tasks before the next generation, which then counts one
            // delivery.
            using (var fetched = await http.GetAsync(keys.Server + "device/phone-1/tasks")) Assert.True(fetched.IsSuccessStatusCode);
            Assert.Equal(1, (await state.RunGeneration(w, client, Local, None)).Results.Delivered);
            // Stored and compared in UTC as ISO "O" strings.
            var at = DateTimeOffset.UtcNow; state.RecordSuccessfulSync(at);
            Assert.Equal(at.ToUniversalTime().ToString("O"), state.LastSuccessfulSync()?.ToString("O"));
        }
    }

    /// <summary>
    /// Keys read from WinFile equal the ones built in the constructor; once the file is gone,
    /// ReadWin throws POSTMAN_KEYS_MISSING.
    /// </summary>
    [Fact]
    public void KeysNameAnHttpServerOfTheUsersChoiceAndAKey()
    {
        Assert.Equal(keys, EasyKeys.ReadWin());
        File.Delete(EasyKeys.WinFile);
        Assert.Equal("POSTMAN_KEYS_MISSING", Assert.Throws<InvalidOperationException>(() => EasyKeys.ReadWin()).Message);
    }

    [Fact]
    public async Task OfflineSyncChangesNothing()
    {
        var (state, w, client) = await Start();
        using (state) using (client)
        {
            // Logical state plus the number of files under the root's parent folder, compared
            // after the failed sync.
            var before = (EasyState.Logical(w), Directory.GetFiles(Path.GetDirectoryName(w.Folder)!, "*", SearchOption.AllDirectories).Length);
            // With the server gone, the next request fails with HttpRequestException.
            server.Dispose();
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => state.RunGeneration(w, client, Local, None));
            Assert.Equal(before, (EasyState.Logical(w), Directory.GetFiles(Path.GetDirectoryName(w.Folder)!, "*", SearchOption.AllDirectories).Length));
            Assert.Null(state.LastSuccessfulSync());
        }
    }

    /// <summary>Passes every call on, but loses the answer to the switch, as a crash would.</summary>
    sealed class LostSwitch() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The server receives the request and answers it before the throw, so the switch has
            // taken place while the caller sees a failure.
            var response = await base.SendAsync(request, ct);
            if (request.RequestUri.AbsolutePath.EndsWith("generation/switch")) throw new HttpRequestException("lost");
            return response;
        }
    }

    [Fact]
    public async Task ResetLostAtTheSwitchIsRecoveredAtTheNextStart()
    {
        var (state, w, client) = await Start();
        using (state) using (client)
        {
            var prior = state.GenerationId(w);
            using (var lossy = new PostmanClient(keys, new LostSwitch()))
                await Assert.ThrowsAsync<HttpRequestException>(() => state.ResetGenerationAsync(w, lossy, None));
            // After the lost answer, the state is marked as pending and refuses GenerationId until
            // recovery.
            Assert.True(state.GenerationPending);
            Assert.Equal("GENERATION_TRANSITION_PENDING", Assert.Throws<InvalidOperationException>(() => state.GenerationId(w)).Message);
            // Recovery completes the switch and returns the workspace of the new generation.
            var next = await state.RecoverPendingAsync(None);
            Assert.False(state.GenerationPending);
            var status = await client.GenerationStatusAsync(None);
            Assert.Equal((state.GenerationId(next), 2L, "HOLD"), (status.active_database_id, status.activation_sequence, status.mobile_gate));
            Assert.NotEqual(prior, status.active_database_id);
            Assert.Equal(prior, state.ArchivedGenerations(next).Single().database_id);
            // A client still bound to the old generation is refused by the server.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Pending(None));
            Assert.Equal(("POSTMAN_HTTP_409", "GENERATION_CHANGED", "2"), (e.Message, e.Data["server_error"], e.Data["server_activation_sequence"]));
        }
    }

    [Fact]
    public async Task UserRegistrationIsIssuedReadAndItsDeviceReset()
    {
        var (state, w, client) = await Start();
        using (state) using (client)
        {
            var id = await Device(w, client, "phone-2");
            Assert.Equal("phone-2", await client.ReadUserBinding(id, None));
            Assert.Equal("AKTIVNÍ | phone-2", (await client.ReadMobileRegistrationsAsync(None)).LabelFor(id));
            // A bound user gets no new invite.
            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => client.IssueMobileRegistrationAsync(UserRegistry.ReadPublication(w.PathDb, id), UserSyncFormat.NewKey(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, None));
            Assert.Equal("POSTMAN_HTTP_409", taken.Message);
            // The reset drops the binding and queues a DEACTIVATE for the phone, as the next label
            // shows.
            await client.ResetUser(id, "phone-2", None);
            Assert.Null(await client.ReadUserBinding(id, None));
            Assert.Equal("ČEKÁ NA DEAKTIVACI | čeká DEACTIVATE 1", (await client.ReadMobileRegistrationsAsync(None)).LabelFor(id));
            // The phone reads its state, whose response contains "true"; afterwards the label
            // shows the acknowledgement.
            using (var told = await http.GetAsync(keys.Server + "device/phone-2/state")) Assert.Contains("true", await told.Content.ReadAsStringAsync());
            Assert.Equal("NEAKTIVNÍ | ACK 1", (await client.ReadMobileRegistrationsAsync(None)).LabelFor(id));
            // Changed permissions make a new profile state, which the next QR carries.
            UserRegistry.SetPermissions(w.PathDb, w.Backups, UserRegistry.ReadPermissions(w.PathDb, id), 65);
            // Issued again after the permission change, the new invite waits for activation while
            // the earlier ACK is still listed.
            await client.IssueMobileRegistrationAsync(UserRegistry.ReadPublication(w.PathDb, id), UserSyncFormat.NewKey(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, None);
            Assert.Equal("ČEKÁ NA AKTIVACI | ACK 1", (await client.ReadMobileRegistrationsAsync(None)).LabelFor(id));
        }
    }
}
