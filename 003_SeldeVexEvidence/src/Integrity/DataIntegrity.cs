/*
 * Imports a ZIP package of session and evidence CSV tables into a SQLite database and leaves an
 * audit trail in a new folder for each call. The raw bytes are saved and hashed first. Each cell
 * is then converted to a typed value by its column position and checked against DataContract
 * before any database access. Inside the BackupGuard.Execute callback, each row is either skipped
 * as an exact replay, inserted, or used to finish an OPEN session in place, and every write is
 * read back with ExistsEqual. Any other difference stops the import with conflict.json. Exceptions
 * map to a status and error code, and result.json records the outcome.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Users;
using SeldeVex.Evidence.ZipCsv;
using static System.Convert;
using static System.Guid;
using static System.IO.Directory;
using static System.IO.Path;

namespace SeldeVex.Evidence.Integrity;

/// <summary>
/// 以資料庫回讀驗證匯入：先備份，逐列比對、插入後回讀確認，失敗時不寫入狀態。
/// </summary>
internal static class DataIntegrity
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The encoder writes no BOM and throws on invalid bytes when decoding; the catch for
    /// DecoderFallbackException turns that into UTF8_INVALID.
    /// </summary>
    private static readonly UTF8Encoding Utf = new(false, true);
    /// <summary>
    /// Values line up by index with Columns, and Row is the 1-based position within the row's own
    /// source table.
    /// </summary>
    internal sealed record Typed(string Table, IReadOnlyList<string> Columns, object[] Values, int Row);
    private static void Need(bool ok, string code) { if (!ok) throw new ImportRejected(code); }
    /// <summary>
    /// A quoted cell is the only wire form for text; an unquoted non-null cell is rejected, and
    /// null passes through as null.
    /// </summary>
    private static string Text(Cell c) { Need(c.Value is null || c.Quoted, "TEXT_WIRE_TYPE"); return c.Value!; }
    private static long? Integer(Cell c)
    {
        if (c.Value is null) return null;
        // Only digits with an optional leading sign parse, so "5.0", " 5" or a value outside the
        // long range are rejected rather than coerced.
        Need(!c.Quoted && long.TryParse(c.Value, NumberStyles.AllowLeadingSign, Inv, out _), "INTEGER_WIRE_TYPE");
        return long.Parse(c.Value, NumberStyles.AllowLeadingSign, Inv);
    }
    private static double? Real(Cell c)
    {
        if (c.Value is null) return null;
        // NumberStyles.Float accepts exponents, but anything that parses to infinity or NaN, such
        // as "1e400", fails the IsFinite test.
        Need(!c.Quoted && double.TryParse(c.Value, NumberStyles.Float, Inv, out var parsed) && double.IsFinite(parsed), "REAL_WIRE_TYPE");
        var v = double.Parse(c.Value, NumberStyles.Float, Inv);
        // The mantissa is the text before any exponent; "1e-400" parses to 0 while its mantissa
        // "1" has a nonzero digit, so it is rejected, whereas "0.0e5" passes.
        var mantissa = c.Value.Split('e', 'E')[0];
        Need(v != 0 || !mantissa.Any(ch => ch is >= '1' and <= '9'), "REAL_UNDERFLOW"); // 禁止非零 decimal 表示静默變 0
        return v;
    }
    /// <summary>
    /// Gives 0 or 1 only for a long in that range, and null for anything else, including null.
    /// </summary>
    private static int? Precise(object? v) => v is long l and >= 0 and <= 1 ? (int)l : null;
    private static string? S(object?[] v, int i) => (string?)v[i];
    private static long? L(object?[] v, int i) => (long?)v[i];
    private static double? D(object?[] v, int i) => (double?)v[i];
    /// <summary>
    /// Reads seven consecutive values from i: text, three reals, an integer, text, and a 0/1 flag
    /// at i+6; a flag outside 0/1 rejects before DataContract.Location is called.
    /// </summary>
    private static bool Loc(object?[] v, int i, bool inventory)
    {
        return v[i + 6] is null || Precise(v[i + 6]) is not null
            ? DataContract.Location(S(v, i), D(v, i + 1), D(v, i + 2), D(v, i + 3), L(v, i + 4), S(v, i + 5), Precise(v[i + 6]), inventory) : false;
    }
    private static Typed ConvertRow(Cell[] cells, bool session, int index)
    {
        var definition = session ? DataContract.InventoryColumns : DataContract.EvidenceColumns;
        Need(cells.Length == definition.Count, "ROW_COLUMNS");
        // These positions must match the ints and reals arrays in Stored, or read-back rows would
        // be typed differently from imported ones; every other column is text.
        var integerColumns = session ? new[] { 3, 4, 6, 12, 14 } : new[] { 7, 17, 19 };
        var realColumns = session ? new[] { 9, 10, 11 } : new[] { 14, 15, 16 };
        var values = new object?[cells.Length];
        for (var i = 0; i < cells.Length; i++)
        {
            if (integerColumns.Contains(i)) values[i] = Integer(cells[i]);
            else if (realColumns.Contains(i)) values[i] = Real(cells[i]);
            else values[i] = Text(cells[i]);
        }
        // Column 0 is the row identity for both tables, and Key and the conflict records rely on
        // it.
        Need(DataContract.Uuid(S(values, 0)), "UUID");
        if (session)
        {
            Need(DataContract.OperatorId(S(values, 1)) && DataContract.Uuid(S(values, 2)), "SESSION_OPERATOR");
            // Start time (3) and saved time (6) must be present, while column 4 may be null.
            Need(L(values, 3) is { } started && L(values, 6) is { } saved && DataContract.Inventory(S(values, 5), started, L(values, 4), saved), "SESSION_STATE");
            Need(Loc(values, 8, true), "SESSION_GPS");
        }
        else
        {
            // The GS1 string in column 5 must parse, and its identity must equal columns 1–4
            // exactly.
            var parsed = Gs1Parser.Parse(S(values, 5)).Identity;
            Need(parsed is not null && parsed.Gtin == S(values, 1) && parsed.SerialNumber == S(values, 2) && parsed.ProductionDateRaw == S(values, 3) && parsed.ProductionDateIso == S(values, 4), "GS1_IDENTITY");
            Need(DataContract.RawHex(S(values, 6)), "RAW_HEX_FORMAT");
            if (S(values, 6) is { } hex)
            {
                // Spaces are removed before hex decoding, and the bytes must be strict UTF-8. The
                // re-parsed identity is compared on GTIN, serial and raw production date, but not
                // the ISO date.
                var raw = Utf.GetString(Convert.FromHexString(hex.Replace(" ", "")));
                var rawParsed = Gs1Parser.Parse(raw).Identity;
                Need(rawParsed is not null && rawParsed.Gtin == parsed.Gtin && rawParsed.SerialNumber == parsed.SerialNumber && rawParsed.ProductionDateRaw == parsed.ProductionDateRaw, "RAW_HEX_IDENTITY");
            }
            // Column 7 is the scan time used later for ordering and the session time window.
            Need(L(values, 7) is { } scanned && DataContract.Epoch(scanned) && DataContract.TimeZone(S(values, 8)), "SCAN_TIME");
            Need(DataContract.OperatorId(S(values, 9)) && DataContract.Name(S(values, 10)) && DataContract.Name(S(values, 11)) && DataContract.Uuid(S(values, 12)), "OPERATOR");
            Need(Loc(values, 13, false), "EVIDENCE_GPS");
            Need(DataContract.Event(S(values, 20), S(values, 21), S(values, 22), false), "EVENT_LINK");
        }
        // The table name chosen here drives every later branch in Import.
        return new Typed(session ? "inventory_sessions" : "evidence_records", definition, values, index);
    }
    private static string Q(string s) => "\"" + s + "\"";
    /// <summary>
    /// Text is embedded as a hex blob cast back to TEXT, so quotes never appear in the SQL; for
    /// example "O'K" becomes CAST(X'4F274B' AS TEXT).
    /// </summary>
    internal static string Literal(object? v) => v switch
    {
        null => "NULL",
        // 文字以 UTF-8 hex 寫入，不直接嵌入 SQL 字串常數。
        string s => "CAST(X'" + Convert.ToHexString(Utf.GetBytes(s)) + "' AS TEXT)",
        long l => l.ToString(Inv),
        // R 格式可往返還原 double；非有限值拒絕。
        double d when double.IsFinite(d) => "CAST(" + d.ToString("R", Inv) + " AS REAL)",
        _ => throw new InvalidOperationException("SQL_TYPE")
    };
    /// <summary>
    /// IS rather than = lets a NULL key still match a NULL.
    /// </summary>
    private static string Key(Typed r) => Q(r.Columns[0]) + " IS " + Literal(r.Values[0]);
    /// <summary>
    /// Every column must match under IS with binary collation, so case or NULL differences count as
    /// differences.
    /// </summary>
    private static string Equal(Typed r) => string.Join(" AND ", r.Columns.Select((c, i) => Q(c) + " IS " + Literal(r.Values[i]) + " COLLATE BINARY"));
    /// <summary>
    /// 以 BINARY 逐欄比對既有紀錄；double 欄位另以完整精度回讀後比較。
    /// </summary>
    internal static bool ExistsEqual(Database.Database db, Typed r)
    {
        // Exactly one matching row is required; zero means the stored row differs in some column.
        if (db.Scalar("SELECT count(*) FROM " + Q(r.Table) + " WHERE " + Key(r) + " AND " + Equal(r)) != "1") return false;
        for (var i = 0; i < r.Values.Length; i++)
        {
            // Only doubles get the extra full-precision check, because the REAL comparison in
            // Equal can depend on SQLite's conversion of the literal.
            if (r.Values[i] is not double d) continue;
            // %!.26g 足以精確表示任何 IEEE binary64，回讀後與原值逐位比較。
            if (!double.TryParse(db.Scalar("SELECT printf('%!.26g'," + Q(r.Columns[i]) + ") FROM " + Q(r.Table) + " WHERE " + Key(r)), NumberStyles.Float, Inv, out var stored) || stored != d) return false;
        }
        return true;
    }
    /// <summary>
    /// Session rows come first, then evidence rows, each numbered from 1 within its own table.
    /// </summary>
    internal static List<Typed> Rows(Package p) => p.Sessions.Rows.Select((r, i) => ConvertRow(r, true, i + 1)).Concat(p.Evidence.Rows.Select((r, i) => ConvertRow(r, false, i + 1))).ToList();
    internal static Typed[] Stored(Database.Database db, bool session, string where)
    {
        var columns = session ? DataContract.InventoryColumns : DataContract.EvidenceColumns;
        // Each column is read back as the hex of its bytes, with reals first formatted by %!.26g
        // so their text keeps full precision; NULL stays null.
        var select = string.Join(",", columns.Select(c => "CASE WHEN " + Q(c) + " IS NULL THEN NULL WHEN typeof(" + Q(c) + ")='real' THEN hex(CAST(printf('%!.26g'," + Q(c) + ") AS BLOB)) ELSE hex(CAST(" + Q(c) + " AS BLOB)) END"));
        var ints = session ? new[] { 3, 4, 6, 12, 14 } : new[] { 7, 17, 19 };
        var reals = session ? new[] { 9, 10, 11 } : new[] { 14, 15, 16 };
        // Stored cells are rebuilt as quoted only for non-null text columns, so ConvertRow
        // re-applies the same typing and contract checks to database rows, and a stored row that
        // fails them throws ImportRejected.
        return db.Query("SELECT " + select + " FROM " + (session ? "inventory_sessions" : "evidence_records") + " WHERE " + where)
            .Select((r, i) => ConvertRow(r.Select((v, j) => new Cell(
                v is null ? null : Utf.GetString(Convert.FromHexString(v)),
                v is not null && !ints.Contains(j) && !reals.Contains(j))).ToArray(), session, i + 1)).ToArray();
    }
    // 唯一允許的就地更新是 OPEN→FINISHED：識別與開始時間欄位不變，既有 GPS 不覆蓋。
    private static bool CanFinish(Typed old, Typed next)
    {
        // Columns 0, 1, 2, 3 and 6 must be unchanged. If the old location text at 8 is set, all
        // seven location values (8–14) must match; Equals on boxed values also requires the same
        // type.
        var o = old.Values; var n = next.Values;
        return (string?)o[5] == "OPEN" && (string?)n[5] == "FINISHED"
            && new[] { 0, 1, 2, 3, 6 }.All(i => Equals(o[i], n[i]))
            && (o[8] is null || Enumerable.Range(8, 7).All(i => Equals(o[i], n[i])));
    }
    /// <summary>檢查 session 存在，且其下每筆 evidence 皆為同一操作者在 session 時間內的 E07，GPS 與 session 一致。</summary>
    internal static void ValidateSession(Database.Database db, string id)
    {
        // At most one session is expected for an id, and a missing one rejects.
        var s = Stored(db, true, "inventory_session_id IS " + Literal(id)).SingleOrDefault();
        Need(s is not null, "SESSION_MISSING");
        var sv = s.Values;
        foreach (var e in Stored(db, false, "inventory_session_id IS " + Literal(id)))
        {
            var ev = e.Values;
            // The evidence must be E07 with column 9 equal to session column 1 and column 12 equal
            // to session column 2, inside the start–end window; with start 1000 and end 2000, a
            // scan at 1500 passes and 2500 fails, and a null end leaves the window open.
            var owner = "E07".Equals(ev[20]) && Equals(ev[9], sv[1]) && Equals(ev[12], sv[2]) && ev[7] as long? is { } ts && sv[3] as long? is { } start && ts >= start && (sv[4] is null || (ev[7] as long?) <= (sv[4] as long?));
            Need(owner, "SESSION_OWNER_OR_TIME");
            // Every E07 using a session must share the session's exact location evidence.
            Need(sv[8] is not null && Enumerable.Range(0, 7).All(i => Equals(ev[13 + i], sv[8 + i])), "E07_SHARED_SESSION_GPS_MISMATCH");
        }
    }
    /// <summary>
    /// WriteNew is used for every audit file, written as indented JSON.
    /// </summary>
    private static void Write(string path, object data) => ZipCsvReader.WriteNew(path, JsonSerializer.SerializeToUtf8Bytes(data, new JsonSerializerOptions { WriteIndented = true }));
    internal static ImportResult Import(string dbPath, string backupRoot, string auditRoot, byte[] raw)
    {
        // A fresh GUID folder keeps each import's audit files apart.
        var audit = Combine(auditRoot, "IMPORT-" + NewGuid().ToString("N"));
        CreateDirectory(audit);
        // The hash is taken over the exact input bytes and is attached to every audit record.
        var sha = ZipCsvReader.Hash(raw);
        // The exact ZIP bytes are preserved before parsing or database access.
        ZipCsvReader.WriteNew(Combine(audit, "original.zip"), raw);
        var evidenceInserted = 0; var evidenceSkipped = 0; var sessionsInserted = 0; var sessionsSkipped = 0; var sessionsUpdated = 0; BackupReceipt? backup = null;
        var provenance = new List<object>();
        // committing turns true only after prepared.json is written, and the final catch uses it
        // to choose between the two FAIL_STOP error codes.
        string? error = null; var status = "REJECT"; var committing = false;
        try
        {
            // Parsing and conversion happen before BackupGuard.Execute is called, so malformed
            // packages are rejected without touching the database.
            var package = ZipCsvReader.Read(raw);
            var rows = Rows(package);
            backup = BackupGuard.Execute(dbPath, backupRoot, db =>
            {
                // Collects every session id to validate: ids from session rows and from evidence
                // column 22.
                var sessions = new HashSet<string>(StringComparer.Ordinal);
                // Session rows are inserted before the evidence rows that depend on them;
                // evidence follows in scan-time order.
                var ordered = db.Version() >= 12 ? rows.OrderBy(row => row.Table != "inventory_sessions").ThenBy(row => row.Table == "inventory_sessions" ? 0 : (long)row.Values[7]).ToList() : rows;
                foreach (var r in ordered)
                {
                    if (r.Table == "inventory_sessions") sessions.Add((string)r.Values[0]!);
                    else if (r.Values[22] is string trigger) sessions.Add(trigger);
                    // A record id already referenced by a manual event is a conflict.
                    if (db.Version() >= 3 && r.Table == "evidence_records" && db.Scalar("SELECT count(*) FROM manual_events WHERE record_id IS " + Literal(r.Values[0])) != "0")
                    { Write(Combine(audit, "conflict.json"), new { Table = r.Table, Row = r.Row, Identity = r.Values[0], ConflictField = new[] { "origin" }, SourceZipSha = sha }); throw new ImportRejected("UUID_CONFLICT"); }
                    var q = Q(r.Table); var key = Key(r);
                    // An existing row is found by id alone; whether it is an exact replay is
                    // checked next.
                    var exists = db.Scalar("SELECT count(*) FROM " + q + " WHERE " + key) == "1";
                    // An existing row conflicts only when it differs; an exact replay is a SKIP.
                    var finishing = false;
                    string? sp = null;
                    if (exists && !ExistsEqual(db, r))
                    {
                        // The prior row is read back through Stored, so it is also typed and
                        // checked before being compared.
                        var prior = Stored(db, r.Table == "inventory_sessions", key).Single();
                        // 既有 session 由 OPEN 轉 FINISHED 時就地更新，其餘差異皆為衝突。
                        if (r.Table == "inventory_sessions" && CanFinish(prior, r))
                        {
                            // Only columns 4, 5 and 7–14 are written, leaving the columns
                            // CanFinish required to be unchanged.
                            db.Execute("UPDATE inventory_sessions SET " + string.Join(",", new[] { 4, 5, 7, 8, 9, 10, 11, 12, 13, 14 }.Select(i => Q(r.Columns[i]) + "=" + Literal(r.Values[i]))) + " WHERE " + key);
                            if (!ExistsEqual(db, r)) throw new ImportRejected("SESSION_UPDATE_READBACK");
                            finishing = true;
                            provenance.Add(new { Table = r.Table, Row = r.Row, Identity = r.Values[0], Mode = "OPEN_TO_FINISHED", PriorValues = prior.Values, Values = r.Values, SourceZipSha = sha });
                        }
                        else
                        {
                            // Lists the names of the columns whose stored and incoming values
                            // differ.
                            var conflictField = r.Columns.Where((c, i) => !Equals(prior.Values[i], r.Values[i])).ToArray();
                            Write(Combine(audit, "conflict.json"), new { Table = r.Table, Row = r.Row, Identity = r.Values[0], ConflictField = conflictField, SourceZipSha = sha });
                            throw new ImportRejected("UUID_CONFLICT");
                        }
                    }
                    if (!exists)
                    {
                        // A non-null result from SpImportGuard.Check does not stop the insert; it
                        // is recorded as the rejection reason and marked after the insert.
                        sp = db.Version() >= 12 ? SpImportGuard.Check(db, r) : null;
                        db.Execute("INSERT INTO " + q + " (" + string.Join(",", r.Columns.Select(Q)) + ") VALUES (" + string.Join(",", r.Values.Select(Literal)) + ")");
                        // The inserted row must read back exactly, including full double
                        // precision.
                        if (!ExistsEqual(db, r)) throw new ImportRejected("POST_INSERT_MISMATCH");
                        if (sp is not null) SpImportGuard.Mark(db, (string)r.Values[0]!, sp);
                    }
                    // An evidence row that exists always counts as skipped here, because any
                    // differing one has already thrown.
                    if (r.Table == "evidence_records") { if (exists) evidenceSkipped++; else evidenceInserted++; }
                    else if (finishing) sessionsUpdated++;
                    else if (exists) sessionsSkipped++; else sessionsInserted++;
                    // Finished sessions already logged their own provenance entry with prior
                    // values.
                    if (!finishing) provenance.Add(new { Table = r.Table, Row = r.Row, Identity = r.Values[0], Mode = exists ? "SKIP" : sp is not null ? "SP_REJECTED_MOVEMENT" : "INSERT", SpRejectionReason = sp, SourceZipSha = sha });
                }
                // Runs after all rows are written, so each session is checked against the evidence
                // from this package as well as earlier data.
                foreach (var s in sessions) ValidateSession(db, s);
                // v6 起，提交前擷取使用者歷史。
                if (db.Version() >= 6) UserRegistry.CaptureHistory(db, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Written inside the callback while still uncommitted, so the prepared counts
                // exist even if committing fails afterwards.
                Write(Combine(audit, "prepared.json"), new { Stage = "PREPARED_NOT_COMMITTED", SourceZipSha = sha, EvidenceInserted = evidenceInserted, EvidenceSkipped = evidenceSkipped, InventoryInserted = sessionsInserted, InventorySkipped = sessionsSkipped, SessionsUpdated = sessionsUpdated, Provenance = provenance });
                committing = true;
            });
            // PASS is set only when Execute returns without throwing.
            status = "PASS";
        }
        catch (ImportRejected r) { error = r.Message; status = error == "UUID_CONFLICT" ? "CONFLICT" : "REJECT"; }
        catch (InvalidDataException) { error = "ZIP_OR_CSV_INVALID"; }
        catch (DecoderFallbackException) { error = "UTF8_INVALID"; }
        catch (SqliteFailure) { error = "SQLITE_CONSTRAINT_OR_WRITE_FAILURE"; status = "ROLLBACK"; }
        catch (AggregateException) { error = "ROLLBACK_UNCONFIRMED"; status = "FAIL_STOP"; }
        catch (Exception) { error = committing ? "COMMIT_OR_GUARD_FAILURE" : "BACKUP_OR_IO_FAILURE"; status = "FAIL_STOP"; }
        // Any failure writes quarantine.json and zeroes the counts, but keeps any backup receipt
        // already returned.
        if (status != "PASS")
        {
            Write(Combine(audit, "quarantine.json"), new { Stage = status, ErrorCode = error, SourceZipSha = sha, QuarantinedFile = "original.zip" });
            evidenceInserted = evidenceSkipped = sessionsInserted = sessionsSkipped = sessionsUpdated = 0;
        }
        var result = new ImportResult(status, evidenceInserted, evidenceSkipped, sessionsInserted, sessionsSkipped, error, sha, audit, backup, sessionsUpdated);
        // result.json is written for both passing and failing imports.
        Write(Combine(audit, "result.json"), result);
        return result;
    }
}
