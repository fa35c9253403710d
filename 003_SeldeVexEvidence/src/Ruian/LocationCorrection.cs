/*
 * Corrects the location of scans, manual records or inventory sessions in two steps. Capture reads
 * each target's GPS fix, latest assignment and, for sessions, unassigned E07 member scans from a
 * read snapshot. Write then runs inside BackupGuard.Execute. It re-captures every target and
 * aborts if anything differs from the earlier capture. It then ensures one active location
 * matching the verified address exists and appends a superseding assignment row per target. Each
 * write is read back, and any failed check throws InvalidOperationException.
 */
using System.Text.Json;
using SeldeVex.Evidence.Dictionaries;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Gps;
using SeldeVex.Evidence.Integrity;
namespace SeldeVex.Evidence.Ruian;
internal static class LocationCorrection {
    private static void Need(bool ok, string text) { if (!ok) throw new InvalidOperationException(text); }
    /// <summary>
    /// Every SQL statement here is built by concatenating values rendered through this literal
    /// helper.
    /// </summary>
    private static string Lit(object x) => SeldeVex.Evidence.Integrity.DataIntegrity.Literal(x);
    /// <summary>
    /// Accepts text that is not blank, has at most max characters and contains no control
    /// characters.
    /// </summary>
    private static bool Text(string s, int max) => !string.IsNullOrWhiteSpace(s) && s.Length <= max && !s.Any(char.IsControl);
    private static CorrectionTarget Capture(Database.Database db, string kind, string id) {
        Need(kind is "SCAN" or "MANUAL" or "SESSION", "Neplatný typ záznamu.");
        // prev is the newest history entry, or null when the record has never been assigned a
        // location.
        GpsFix fix = GpsLocations.ReadFix(db, kind, id); var history = GpsLocations.History(db, kind, id); Assignment prev = history.LastOrDefault();
        string[] members = Array.Empty<string>();
        // An unassigned E07 scan inside an inventory session takes its GPS from the session, so it
        // must be corrected through the session row instead.
        if (kind == "SCAN" && prev == null) Need(Convert.ToInt32(db.Scalar("SELECT count(*) FROM evidence_records WHERE record_id IS " + Lit(id) + " AND event_type='E07' AND inventory_session_id IS NOT NULL")) == 0, "Sken E07 sdílí GPS inventury. Vyber řádek inventurní relace, ne jednotlivé lůžko.");
        if (kind == "SESSION") {
            Need(Convert.ToString(db.Scalar("SELECT inventory_status FROM inventory_sessions WHERE inventory_session_id IS " + Lit(id))) == "FINISHED", "Nejprve ukonči inventurní relaci.");
            // Collects the session's E07 scans without their own SCAN assignment. Binary ordering
            // keeps the list stable, so SequenceEqual in Write compares like with like.
            members = db.Query("SELECT record_id FROM evidence_records WHERE inventory_session_id IS " + Lit(id) + " AND event_type='E07' AND NOT EXISTS (SELECT 1 FROM location_assignments a WHERE a.target_kind='SCAN' AND a.target_id=evidence_records.record_id) ORDER BY record_id COLLATE BINARY").Select(r=>r[0]).ToArray();
        }
        return new(kind, id, fix, prev, members);
    }
    internal static CorrectionTarget[] Capture(string path, (string Kind,string Id)[] keys) {
        // An empty list, or a repeated (Kind, Id) pair, is rejected before any database is opened.
        Need(keys.Length != 0 && keys.Distinct().Count()==keys.Length, "Vyber jeden nebo více různých záznamů.");
        using Database.Database db = Database.Database.OpenReadSnapshot(path); return keys.Select(k => Capture(db, k.Kind, k.Id)).ToArray();
    }
    /// <summary>
    /// Resolves the key through the verified RUIAN session and passes the resulting choice to
    /// Write.
    /// </summary>
    internal static SeldeVex.Evidence.Backup.BackupReceipt Correct(string path, string backups, CorrectionTarget[] targets, RuianAddressSearch.VerifiedSession ruian, string key, string name, double tolerance, string operatorId, long now, string reason, Action<Database.Database> validateScope = null) { var verified = ruian.Resolve(key); return Write(path, backups, targets, verified, name, tolerance, operatorId, now, reason, validateScope); }
    internal static SeldeVex.Evidence.Backup.BackupReceipt Write(string path, string backups, CorrectionTarget[] targets, ApprovalChoice verified, string name, double tolerance, string operatorId, long now, string reason, Action<Database.Database> validateScope = null) {
        Need(targets.Length!=0 && targets.Select(t=>(t.Kind,t.Id)).Distinct().Count()==targets.Length, "Prázdný nebo duplicitní výběr.");
        Need(DataContract.OperatorId(operatorId) && Text(reason,2000) && now>0 && now<=253402300799999L, "Neplatný pracovník, čas nebo důvod.");
        Location proposed=LocationApproval.ToLocation(verified,name,tolerance);
        return BackupGuard.Execute(path, backups, db => {
            // validateScope runs first, so a caller check can abort before any row is written.
            Need(db.Version()>=4,"V4_REQUIRED"); validateScope?.Invoke(db);
            // If a target's fix, previous assignment or session members changed since capture, the
            // whole correction aborts.
            foreach(CorrectionTarget report in targets){var c=Capture(db,report.Kind,report.Id);Need(c.Fix==report.Fix&&c.Previous==report.Previous&&c.SessionMembers.SequenceEqual(report.SessionMembers),"Výběr se změnil. Zavři okno a obnov záznamy.");}
            var op=db.Query("SELECT first_name,last_name FROM operators WHERE active=1 AND operator_id IS "+Lit(operatorId)).SingleOrDefault(); Need(op!=null,"Vyžadován aktivní pracovník.");
            var locations=GpsLocations.Locations(db); var loc=locations.SingleOrDefault(l=>l.Id==proposed.Id);
            // A case-insensitive address match under another id blocks the write, so the location
            // table gains no duplicate.
            Need(!locations.Any(l=>l.Id!=proposed.Id&&string.Equals(l.Address,proposed.Address,StringComparison.OrdinalIgnoreCase)),"Adresa existuje pod jiným ID v číselníku. Oprav číselník; nevytvářím duplicitu.");
            if(loc==null){
                // The values are positional and must follow the order of the locations column
                // list.
                loc=proposed;object?[] p=[loc.Id,loc.Name,loc.Address,loc.Latitude,loc.Longitude,loc.ToleranceM,1L];
                db.Execute("INSERT INTO locations ("+string.Join(",",Database.Database.Columns(2)["locations"])+") VALUES ("+string.Join(",",p.Select(Lit))+")");
            }else Need(loc.Active&&loc.Address==proposed.Address&&loc.Latitude==proposed.Latitude&&loc.Longitude==proposed.Longitude&&loc.Name==proposed.Name&&loc.ToleranceM==proposed.ToleranceM,"Existující lokalita není aktivní nebo neodpovídá ověřenému ADM. Číselník nebyl změněn.");
            Need(GpsLocations.Locations(db).Single(l=>l.Id==loc.Id)==loc,"LOCATION_READBACK");
            var cols=Database.Database.Columns(4)["location_assignments"];
            foreach(CorrectionTarget report in targets) {
                // A target is refused only when its previous assignment matches the location id,
                // address, latitude and longitude all at once. Tolerance is not compared.
                Need(report.Previous==null||report.Previous.LocationId!=loc.Id||report.Previous.LocationAddress!=loc.Address||report.Previous.Latitude!=loc.Latitude||report.Previous.Longitude!=loc.Longitude,"Některý vybraný záznam již má stejnou adresu. Vyber pouze záznamy určené ke změně.");
                // The row gets a new GUID and supersedes the previous assignment id, which is null
                // for a first assignment. Values follow the order of the column list.
                string id=Guid.NewGuid().ToString("D"); object?[] vals=[id,report.Kind,report.Id,loc.Id,loc.Name,loc.Address,loc.Latitude,loc.Longitude,loc.ToleranceM,operatorId,op[0],op[1],now,reason,report.Previous?.Id];
                db.Execute("INSERT INTO location_assignments ("+string.Join(",",cols)+") VALUES ("+string.Join(",",vals.Select(Lit))+")");
                // The readback needs exactly one row matching every column. It uses IS, so null
                // columns compare, and binary collation, so matching is exact.
                Need(Convert.ToInt32(db.Scalar("SELECT count(*) FROM location_assignments WHERE "+string.Join(" AND ",cols.Select((c,i)=>c+" IS "+Lit(vals[i])+" COLLATE BINARY")))) == 1,"CORRECTION_READBACK");
                // The new row must be last in history, linked to the previous row, and the raw GPS
                // fix must stay unchanged.
                var h=GpsLocations.History(db,report.Kind,report.Id);Need(h.Last().Id==id&&h.Last().SupersedesId==report.Previous?.Id&&GpsLocations.ReadFix(db,report.Kind,report.Id)==report.Fix,"CORRECTION_HISTORY_READBACK");
            }
        });
    }
}
