/*
 * Rebuilds the current state of each asset from a version-3 evidence database. Scan records and
 * manual events are read back as exact text, merged, and checked as one event set. Corrections
 * form chains that run from an original event to its latest replacement. Only the tip of each
 * chain counts, and none of it counts if the original scan was rejected by the import guard. For
 * every asset found in the registry or in the events, the effective events are folded in time
 * order into retirement, movement, service, btk, inventory and hygiene dimensions. Conflicts are
 * recorded as statuses and sorted warnings, and broken rules throw through Need with a short code
 * as the message.
 */
using System.Globalization;
using System.Text;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Dashboard;
using SeldeVex.Evidence.Registry;

namespace SeldeVex.Evidence.History;

internal static class HistoryState
{
    /// <summary>
    /// Strict UTF-8 without a byte-order mark, so invalid stored bytes throw instead of becoming
    /// replacement characters.
    /// </summary>
    static readonly UTF8Encoding Utf = new(false, true);
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Need(bool ok, string code) { if (!ok) throw new InvalidOperationException(code); }
    /// <summary>
    /// The 'R' prefix cannot clash with SQLite hex() output, which only contains the digits 0-9 and
    /// A-F.
    /// </summary>
    static string? Decode(string? hex) => hex == null ? null : hex.StartsWith("R", StringComparison.Ordinal) ? double.Parse(hex.Substring(1), NumberStyles.Float, Inv).ToString("R", Inv) : Utf.GetString(Convert.FromHexString(hex));
    /// <summary>
    /// Time columns hold whole milliseconds; a null or non-integer value throws.
    /// </summary>
    static long Num(string value) => long.Parse(value, Inv);
    /// <summary>
    /// Every column is read back as hex of its stored bytes so text survives unchanged; a real
    /// comes as 'R' and its 17 significant digits, which Decode turns into the shortest text of
    /// the same double, so an imported 50.075596 reads back as 50.075596.
    /// </summary>
    static string Hex(string c) => $"CASE WHEN {c} IS NULL THEN NULL WHEN typeof({c})='real' THEN 'R'||printf('%!.17g',{c}) ELSE hex(CAST({c} AS BLOB)) END";

    static Dictionary<string, string>[] ReadRows(Database.Database db, string table)
    {
        // Each row becomes an ordinal-keyed map from column name to decoded text, using the column
        // list that Database.Columns(3) gives for the table.
        var cols = Database.Database.Columns(3)[table];
        return db.Query("SELECT " + string.Join(",", cols.Select(Hex)) + " FROM " + table)
            .Select(r => cols.Select((c, i) => (c, Decode(r[i]))).ToDictionary(x => x.c, x => x.Item2, StringComparer.Ordinal)).ToArray();
    }

    internal static AssetState[] Read(string path)
    {
        using var db = Database.Database.OpenReadSnapshot(path);
        return Read(db);
    }

    internal static AssetState[] Read(Database.Database db)
    {
        Need(db.Version() >= 3, "V3_REQUIRED");
        // Maps record ids to their rejection; a scan missing from it gets null and stays eligible
        // for the effective history.
        var rejected = Dashboard.SpImportGuard.Rejected(db);
        // Scans have no separate creation time, so scanned_at_ms fills both At and Created, which
        // satisfies Created >= At; scans never carry a correction link.
        var scan = ReadRows(db, "evidence_records").Select(r => new HistoryEvent(
            r["record_id"], r["gtin"], r["serial_number"], r["production_date_iso"], "SCAN", r["event_type"],
            Num(r["scanned_at_ms"]), Num(r["scanned_at_ms"]), r["event_note"], null, null, r,
            rejected.GetValueOrDefault(r["record_id"])));
        // Manual rows supply their own origin and may link to a correction target; they are never
        // matched against the import guard's rejections.
        var manual = ReadRows(db, "manual_events").Select(r => new HistoryEvent(
            r["record_id"], r["gtin"], r["serial_number"], r["production_date"], r["origin"], r["event_type"],
            Num(r["event_at_ms"]), Num(r["created_at_ms"]), r["event_note"], r["correction_target_kind"], r["correction_target_id"], r, null));
        return Project(MasterRegistry.Read(db), scan.Concat(manual));
    }

    static Dimension Unknown(string status = "UNKNOWN") => new(status, null, [], null);
    static Dimension Value(string status, IEnumerable<HistoryEvent> es, string? detail = null)
    {
        var a = es.ToArray();
        // Callers pass events that share one timestamp, so the first event's At is the time of the
        // whole group. Ids are sorted so the result does not depend on input order.
        return new(status, a[0].At, a.Select(x => x.Id).OrderBy(x => x, StringComparer.Ordinal).ToArray(), detail);
    }
    /// <summary>
    /// Ids are unique because byId would throw otherwise, so this order is total and repeatable.
    /// </summary>
    static HistoryEvent[] Sort(IEnumerable<HistoryEvent> e) => e.OrderBy(x => x.At).ThenBy(x => x.Created).ThenBy(x => x.Id, StringComparer.Ordinal).ToArray();

    internal static AssetState[] Project(IEnumerable<RegistryAsset> registry, IEnumerable<HistoryEvent> events)
    {
        var approved = registry.ToDictionary(x => (x.Gtin, x.SerialNumber));
        var all = events.ToArray();
        // A duplicate event id makes ToDictionary throw, just as a duplicate registry key does
        // above.
        var byId = all.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var predecessor = new Dictionary<string, HistoryEvent>(StringComparer.Ordinal);
        foreach (var e in all)
        {
            Need(DataContract.Uuid(e.Id) && DataContract.RegistryIdentity(e.Gtin, e.Serial, e.Date) && e.At > 0 && e.Created >= e.At, "HISTORY_IDENTITY_OR_TIME");
            Need(e.Origin is "SCAN" or "MANUAL" or "CORRECTION" or "ASSET_APPROVAL", "HISTORY_ORIGIN");
            // A missing code is allowed only for scans and approvals, and approvals must never
            // carry one.
            Need(e.Code == null ? e.Origin is "SCAN" or "ASSET_APPROVAL" : e.Origin != "ASSET_APPROVAL" && DataContract.Events.ContainsKey(e.Code), "HISTORY_EVENT");
            if (e.Origin == "CORRECTION")
            {
                Need(e.TargetId != null && byId.ContainsKey(e.TargetId), "MISSING_CORRECTION_TARGET");
                var t = byId[e.TargetId!];
                // TargetKind must be SCAN when the target is a scan and MANUAL for any other
                // target, including another correction. E07 events can neither be corrected nor
                // act as a correction.
                Need(t.Gtin == e.Gtin && t.Serial == e.Serial && t.Id != e.Id && t.Created <= e.Created && t.Code != null && t.Code != "E07" && t.Origin != "ASSET_APPROVAL" && e.Code != "E07" && e.TargetKind == (t.Origin == "SCAN" ? "SCAN" : "MANUAL"), "INVALID_CORRECTION_TARGET");
                // Maps a corrected event to the single correction replacing it; a second
                // correction of the same target throws.
                Need(predecessor.TryAdd(t.Id, e), "BRANCHED_CORRECTION");
            }
            else Need(e.TargetKind == null && e.TargetId == null, "UNEXPECTED_CORRECTION_LINK");
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var canonical = new List<HistoryEvent>();
        // Walks from each non-correction root to the last correction in its chain. Example: scan S
        // (E01) is corrected by C1 (E02), and C1 is corrected by C2 (E03). The walk visits S, C1
        // and C2, and only C2 becomes canonical.
        foreach (var e in all.Where(x => x.Origin != "CORRECTION"))
        {
            var current = e;
            Need(seen.Add(current.Id), "CORRECTION_CYCLE");
            while (predecessor.TryGetValue(current.Id, out var next))
            {
                current = next;
                Need(seen.Add(current.Id), "CORRECTION_CYCLE");
            }
            // The rejection check uses the root, so corrections of a rejected scan are dropped as
            // well; an uncorrected scan without a code adds nothing.
            if (current.Code != null && e.SpRejection == null) canonical.Add(current);
        }
        // Corrections that only target each other are never reached from a root, which leaves seen
        // smaller than the event count.
        Need(seen.Count == all.Length, "UNROOTED_CORRECTION_CHAIN");
        var grouped = all.ToLookup(x => (x.Gtin, x.Serial));
        var active = canonical.ToLookup(x => (x.Gtin, x.Serial));
        // Assets come from both the registry and the events, each listed once in ordinal
        // GTIN-then-serial order, so unregistered assets still get a state.
        return approved.Keys.Concat(grouped.Select(g => g.Key)).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal).Select(k =>
        {
            var isApproved = approved.TryGetValue(k, out var reg);
            // History keeps every event, including corrected, correcting and rejected ones, while
            // effective keeps only the canonical tips.
            var history = Sort(grouped[k]);
            var effective = Sort(active[k]);
            var warnings = new SortedSet<string>(StringComparer.Ordinal);
            // A registered asset with no E08 reads REGISTERED_NO_RETIREMENT, and inventory
            // defaults to NO_RECORD.
            var retirement = Unknown(isApproved ? "REGISTERED_NO_RETIREMENT" : "UNKNOWN");
            var movement = Unknown();
            var service = Unknown();
            var btk = Unknown();
            var inventory = Unknown("NO_RECORD");
            var hygiene = Unknown();
            var retirementSeen = false;
            if (history.Any(e => e.SpRejection != null)) warnings.Add("SP_REJECTED_MOVEMENT");
            // The registry date joins the effective event dates, and two or more distinct values
            // flag a conflict.
            if (effective.Select(e => e.Date).Concat(reg == null ? [] : [reg.ProductionDate]).Distinct(StringComparer.Ordinal).Count() > 1) warnings.Add("PRODUCTION_DATE_CONFLICT");
            // Groups arrive in ascending time because effective is sorted, so a later instant
            // overwrites whatever an earlier one set and the latest event wins.
            foreach (var group in effective.GroupBy(x => x.At))
            {
                var retire = group.Where(x => x.Code == "E08").ToArray();
                var logistic = group.Where(x => x.Code is "E01" or "E02" or "E03" or "E04").ToArray();
                if (retire.Length != 0)
                {
                    var reasons = retire.Select(x => Reason(x.Note)).Distinct().ToArray();
                    if (reasons.Length > 1)
                    {
                        retirement = Value("CONFLICT", retire, "RETIREMENT_REASON_CONFLICT"); warnings.Add("RETIREMENT_REASON_CONFLICT");
                    }
                    else if (retirementSeen && retirement.Detail != reasons[0])
                    {
                        retirement = Value("CONFLICT", retire, "RETIREMENT_REASON_CONFLICT"); warnings.Add("RETIREMENT_REASON_CONFLICT");
                    }
                    else if (retirement.Status != "CONFLICT") retirement = Value("RETIRED", retire, reasons[0]);
                    retirementSeen = true;
                }
                if (logistic.Length != 0)
                {
                    var codes = logistic.Select(x => x.Code!).Distinct().ToArray();
                    // retirementSeen is already set for the current group, so movement at the
                    // retirement instant is a conflict, and so is any movement at a later instant.
                    if (retirementSeen)
                    {
                        movement = Value("CONFLICT", logistic, retire.Length != 0 ? "MOVEMENT_AT_RETIREMENT" : "MOVEMENT_AFTER_RETIREMENT");
                        warnings.Add(movement.Detail!);
                    }
                    else if (codes.Length > 1)
                    {
                        movement = Value("CONFLICT", logistic, "SIMULTANEOUS_MOVEMENT"); warnings.Add("SIMULTANEOUS_MOVEMENT");
                    }
                    else movement = Value(codes[0] switch { "E01" => "IN_WAREHOUSE", "E02" => "OUTSIDE_WAREHOUSE", "E03" => "AT_CUSTOMER", "E04" => "IN_TRANSIT", _ => throw new InvalidOperationException() }, logistic);
                }
                // The latest instant holding E05, E06 or E07 sets service, btk or inventory
                // respectively to RECORDED.
                foreach (var code in new[] { "E05", "E06", "E07" })
                {
                    var occurred = group.Where(x => x.Code == code).ToArray();
                    if (occurred.Length == 0) continue;
                    var recorded = Value("RECORDED", occurred);
                    if (code == "E05") service = recorded;
                    else if (code == "E06") btk = recorded;
                    else inventory = recorded;
                }
                // E01 and E04 count as returns here as well as movements, E09 counts as
                // disinfection, and both kinds at one instant conflict.
                var returnEvents = group.Where(x => x.Code is "E01" or "E04" or "E09").ToArray();
                if (returnEvents.Length != 0)
                {
                    var ret = returnEvents.Any(x => x.Code is "E01" or "E04");
                    var disinfection = returnEvents.Any(x => x.Code == "E09");
                    if (ret && disinfection)
                    {
                        hygiene = Value("CONFLICT", returnEvents, "SIMULTANEOUS_RETURN_DISINFECTION"); warnings.Add("SIMULTANEOUS_RETURN_DISINFECTION");
                    }
                    else hygiene = Value(ret ? "RETURN_RECORDED" : "DISINFECTION_RECORDED", returnEvents);
                }
            }
            // The sorted set yields warnings once each, in ordinal order.
            return new AssetState(k.Item1, k.Item2, isApproved, history, effective, retirement, movement, service, btk, inventory, hygiene, [.. warnings]);
        }).ToArray();
    }

    /// <summary>
    /// Any note other than the four listed words, including null, becomes UNKNOWN, so unrecognised
    /// notes never conflict with each other.
    /// </summary>
    static string Reason(string? note) => note switch { "PRODEJ" => "PRODEJ", "LIKVIDACE" => "LIKVIDACE", "ZTRATA" => "ZTRATA", "OSTATNI" => "OSTATNI", _ => "UNKNOWN" };
}
