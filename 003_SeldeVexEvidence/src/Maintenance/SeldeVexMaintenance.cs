/*
 * Builds a per-asset maintenance report, as of a given instant, from a database snapshot. Read
 * loads product intervals, registry production dates and event history, keeps only what was
 * recorded by the cut-off, projects assets and passes each one to Evaluate. Evaluate splits the
 * asset's events into inspection (E06), service (E05) and hygiene (E01/E04/E09) streams. From
 * these it derives the latest outcomes, the still-open failures, the due-term and the alert codes.
 * Event timestamps become calendar dates in their own recorded time zone, while "today" comes from
 * the caller's evaluation zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.History;
using SeldeVex.Evidence.Registry;

namespace SeldeVex.Evidence.Maintenance;

/// <summary>
/// Result for one asset; Alerts is empty for retired assets.
/// </summary>
internal sealed record MaintenanceState(
    string Gtin,
    string Serial,
    bool Approved,
    string Lifecycle,
    string Movement,
    BtkTerm Term,
    Outcome BtkResult,
    Outcome Service,
    Outcome Hygiene,
    bool PriorBtkFailureUnresolved,
    bool PriorServiceFaultUnresolved,
    string[] Alerts);

internal static class BtkService
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Accepts either a system zone id or an IANA id, trying the IANA id again as a Windows id.
    /// Blank or unresolvable ids yield null instead of throwing.
    /// </summary>
    static TimeZoneInfo? Zone(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (TimeZoneNotFoundException) { }
        catch (InvalidTimeZoneException) { }
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows))
            try { return TimeZoneInfo.FindSystemTimeZoneById(windows); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        return null;
    }

    /// <summary>
    /// Returns null when the zone cannot be resolved or the millisecond value is outside the range
    /// DateTimeOffset accepts.
    /// </summary>
    static DateOnly? Local(long at, string? id)
    {
        var zone = Zone(id!);
        if (zone is null) return null;
        try { return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), zone).DateTime); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Scan events read their zone from a different source key than other events.
    /// </summary>
    static string? EventZone(HistoryEvent e)
        => e.Source is not null && e.Source.TryGetValue(e.Origin == "SCAN" ? "scan_time_zone_id" : "event_time_zone_id", out var id) ? id : null;

    static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);
    static string[] Ids(IEnumerable<HistoryEvent> e) => e.Select(x => x.Id).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Keeps every event that shares the maximum timestamp, so simultaneous records stay together
    /// as one group.
    /// </summary>
    static HistoryEvent[] Last(IEnumerable<HistoryEvent> e)
    {
        var x = e.ToArray();
        return x.Length == 0 ? [] : x.Where(z => z.At == x.Max(y => y.At)).ToArray();
    }
    static string Code(string note, bool btk) => btk
        ? note == "RESULT=PASS" ? "PASS" : note == "RESULT=FAIL" ? "FAIL" : "UNKNOWN"
        : note == "RESULT=REPAIRED" ? "REPAIRED" : note == "RESULT=UNRESOLVED" ? "UNRESOLVED" : "UNKNOWN";
    /// <summary>
    /// Simultaneous events that disagree, such as PASS and FAIL at the same instant, report
    /// CONFLICT.
    /// </summary>
    static string GroupCode(HistoryEvent[] e, bool btk)
    {
        var codes = e.Select(x => Code(x.Note, btk)).Distinct().ToArray();
        return codes.Length == 1 ? codes[0] : "CONFLICT";
    }
    static Outcome Latest(IEnumerable<HistoryEvent> e, bool btk)
    {
        var l = Last(e); return l.Length == 0 ? new("UNKNOWN", null, []) : new(GroupCode(l, btk), l[0].At, Ids(l));
    }
    /// <summary>
    /// Walks timestamp groups in time order. Any failure code in a group opens the flag, and only a
    /// group made up purely of PASS (or REPAIRED) closes it. For example, FAIL then a later {PASS,
    /// UNKNOWN} group stays unresolved, while FAIL then a later PASS clears it.
    /// </summary>
    static bool Negative(IEnumerable<HistoryEvent> e, bool btk)
    {
        var unresolved = false;
        foreach (var group in e.GroupBy(x => x.At).OrderBy(x => x.Key))
        {
            var codes = group.Select(x => Code(x.Note, btk)).Distinct().ToArray();
            if (codes.Contains(btk ? "FAIL" : "UNRESOLVED")) unresolved = true;
            else if (codes.Length == 1 && codes[0] == (btk ? "PASS" : "REPAIRED")) unresolved = false;
        }
        return unresolved;
    }

    /// <summary>
    /// With no prior inspection, the first term counts from the production date. Otherwise it
    /// counts from the local date of the latest inspection, which every tied event must agree on.
    /// The anchor is reported only when it comes from events.
    /// </summary>
    static BtkTerm Term(HistoryEvent[] last, long? months, DateOnly today, string? productionDate)
    {
        var ids = Ids(last);
        BtkTerm Unknown(string why, string? date = null)
            => new("UNKNOWN", date, null, null, months, why, ids);
        DateOnly basis;
        if (last.Length == 0)
        {
            if (!DateOnly.TryParseExact(productionDate, "yyyy-MM-dd", Inv, DateTimeStyles.None, out basis)) return Unknown("NO_VALID_PRODUCTION_DATE");
            if (basis > today) return Unknown("PRODUCTION_DATE_IN_FUTURE");
        }
        else
        {
            var dates = last.Select(e => Local(e.At, EventZone(e))).ToArray();
            if (dates.Any(d => d is null)) return Unknown("EVENT_TIME_ZONE_UNVERIFIED");
            if (dates.Distinct().Count() != 1) return new("CONFLICT", null, null, null, months, "LOCAL_DATE_CONFLICT", ids);
            basis = dates[0]!.Value;
        }
        var anchor = last.Length == 0 ? null : Iso(basis);
        // Also catches a product with no interval row, which arrives here as null.
        if (months is null or < 1 or > 1200) return Unknown("NO_VALID_PRODUCT_INTERVAL", anchor);
        DateOnly due;
        // AddMonths clamps to the month's last day, so a basis on day 31 plus one month lands on
        // day 30 or earlier.
        try { due = basis.AddMonths((int)months.Value); }
        catch (ArgumentOutOfRangeException) { return Unknown("DUE_DATE_OUT_OF_RANGE", anchor); }
        var days = due.DayNumber - today.DayNumber;
        // A due date 10 days ahead gives WARNING, 31 days ahead gives IN_INTERVAL, and yesterday
        // gives OVERDUE.
        return new(days < 0 ? "OVERDUE" : days == 0 ? "DUE_TODAY" : days <= 30 ? "WARNING" : "IN_INTERVAL", anchor, Iso(due), days, months,
            last.Length == 0 ? "FIRST_TERM_FROM_PRODUCTION_DATE" : "CALENDAR_MONTHS_CURRENT_PRODUCT_INTERVAL", ids);
    }

    internal static MaintenanceState Evaluate(AssetState asset, long? months, long asOfMs, DateOnly today, string? productionDate)
    {
        // Events dated after the cut-off are ignored, even if they were recorded before it.
        var effective = asset.Effective.Where(e => e.At <= asOfMs).ToArray();
        var btk = effective.Where(e => e.Code == "E06").ToArray();
        var service = effective.Where(e => e.Code == "E05").ToArray();
        var hygiene = Last(effective.Where(e => e.Code is "E01" or "E04" or "E09"));
        var term = asset.Lifecycle.Status == "RETIRED"
            ? new BtkTerm("RETIRED", null, null, null, months, "RETIRED_ASSET", [])
            : Term(Last(btk), months, today, asset.Approved ? productionDate : null);
        var result = Latest(btk, true);
        var repair = Latest(service, false);
        // A latest hygiene group that holds E01 or E04 alongside E09 is CONFLICT. E01 or E04
        // without E09 is pending, and E09 alone counts as recorded.
        var hygieneOutcome = hygiene.Length == 0 ? new Outcome("UNKNOWN", null, []) :
            hygiene.Any(e => e.Code is "E01" or "E04") ? hygiene.Any(e => e.Code == "E09") ? new("CONFLICT", hygiene[0].At, Ids(hygiene)) :
                new(hygiene[0].Code is "E01" or "E04" ? "PENDING_DISINFECTION" : "DISINFECTION_RECORDED", hygiene[0].At, Ids(hygiene)) :
            new("DISINFECTION_RECORDED", hygiene[0].At, Ids(hygiene));
        var priorBtk = Negative(btk, true);
        var priorRepair = Negative(service, false);
        var alerts = new List<string>();
        if (term.Status != "IN_INTERVAL") alerts.Add("BTK_" + term.Status);
        if (result.Status != "PASS") alerts.Add("BTK_RESULT_" + result.Status);
        if (priorBtk) alerts.Add("BTK_FAILURE_UNRESOLVED");
        if (repair.Status == "CONFLICT") alerts.Add("SERVICE_CONFLICT");
        if (priorRepair) alerts.Add("SERVICE_FAULT_UNRESOLVED");
        // An asset with no hygiene events at all raises HYGIENE_UNKNOWN.
        if (hygieneOutcome.Status != "DISINFECTION_RECORDED") alerts.Add("HYGIENE_" + hygieneOutcome.Status);
        return new(asset.Gtin, asset.Serial, asset.Approved, asset.Lifecycle.Status, asset.Movement.Status, term, result, repair, hygieneOutcome, priorBtk, priorRepair,
            asset.Lifecycle.Status == "RETIRED" ? [] : alerts.ToArray());
    }

    internal static MaintenanceState[] Read(string path, long asOfMs, string evaluationZone)
    {
        // "Today" for term calculations is the cut-off instant seen in the evaluation zone; an
        // unusable zone aborts the whole read.
        var basis = Local(asOfMs, evaluationZone) ?? throw new InvalidOperationException("EVALUATION_ZONE_OR_TIME_INVALID");
        using var db = Database.Database.OpenReadSnapshot(path);
        if (db.Version() < 4) throw new InvalidOperationException("V4_REQUIRED");
        // A non-numeric interval makes long.Parse throw and aborts the read.
        var intervals = db.Query("SELECT gtin,btk_interval_months FROM products ORDER BY gtin COLLATE BINARY")
            .ToDictionary(r => r[0], r => long.Parse(r[1], Inv), StringComparer.Ordinal);
        var registry = MasterRegistry.Read(db);
        // Duplicate GTIN/serial pairs in the registry make ToDictionary throw.
        var dates = registry.ToDictionary(a => (a.Gtin, a.SerialNumber), a => a.ProductionDate);
        var states = HistoryState.Read(db);
        // Filters by recording time here, while Evaluate later filters by event time, so an event
        // must satisfy both cut-offs.
        var projected = HistoryState.Project(registry, states.SelectMany(a => a.History).Where(e => e.Created <= asOfMs));
        return projected
            .Select(a => Evaluate(a, intervals.TryGetValue(a.Gtin, out var m) ? m : null, asOfMs, basis, dates.GetValueOrDefault((a.Gtin, a.Serial))))
            .ToArray();
    }
}
