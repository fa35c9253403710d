/*
 * Reads one operator's activity history or administrative audit history from a read-only database
 * snapshot, then filters, pages, counts and renders it as detail text or a semicolon-separated CSV
 * file. Read pulls every V6 column of each table as hex, decodes it to strings and builds
 * UserHistoryRow records sorted newest first. Filter, Page, Counts, Detail and Cells all work on
 * those rows. Audit rows carry before and after JSON snapshots, which AuditDiff flattens and
 * compares; the result feeds the search in Filter, Detail and the audit CSV cells. Export passes
 * each value through CsvField into a temporary file and moves that file onto the target only after
 * it is flushed to disk.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Integrity;
namespace SeldeVex.Evidence.Users;

internal static class UserHistory
{
    /// <summary>
    /// Fixed number of rows that Page returns per page.
    /// </summary>
    internal const int PageSize=100;
    /// <summary>
    /// Read and HistoricalIds scan these tables. Each name needs an entry in the V6 column map and
    /// in the table switch in Read, which throws for any other name.
    /// </summary>
    internal static readonly string[] ActivityTables={"evidence_records","manual_events","inventory_sessions","location_assignments","asset_location_decisions"};
    /// <summary>
    /// The order must match the activity array returned by Cells. Export expects indexes 16–18 to
    /// hold GPS latitude, longitude and accuracy.
    /// </summary>
    internal static readonly string[] ActivityHeaders={"Čas UTC","NUMER ID","Historické jméno","Historické příjmení","Kategorie","Kód události","Událost","GTIN","SN","Původ","Poznámka","UUID","Tabulka","Čas zadání UTC","Časové pásmo zdroje","GPS stav","GPS šířka","GPS délka","GPS přesnost m","GPS čas UTC","GPS poskytovatel","Přesné oprávnění GPS","Inventurní relace","Konec inventury UTC","Stav inventury","Revize registru","Typ cíle korekce","ID cíle korekce","Důvod korekce","Předchozí přiřazení","ID lokality","Název lokality","Adresa lokality"};
    /// <summary>
    /// Matches the ten values Cells returns in audit mode.
    /// </summary>
    internal static readonly string[] AuditHeaders={"Čas UTC","NUMER ID","Typ změny","Změna","Původ","Revize před","Revize po","Původní stav","Nový stav","Audit ID"};
    private static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
    /// <summary>
    /// Strict UTF-8 without a BOM. Invalid stored bytes throw during decoding instead of turning
    /// into replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf=new(false,true);
    /// <summary>
    /// Formats Unix epoch milliseconds as UTC with millisecond precision.
    /// </summary>
    internal static string Utc(long ms)=>DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("yyyy-MM-dd HH:mm:ss.fff 'UTC'",Inv);
    /// <summary>
    /// A null value passes through unchanged; a non-numeric string makes long.Parse throw.
    /// </summary>
    internal static string? Utc(string? ms)=>ms is null?null:Utc(long.Parse(ms,Inv));
    /// <summary>
    /// Returns operator IDs that occur in activity tables but no longer exist in operators. They
    /// sort by length and then by text, so "9" comes before "10".
    /// </summary>
    internal static string[] HistoricalIds(string path)
    {
        using var db=Database.Database.OpenReadSnapshot(path);RequireV6(db);
        // UNION rather than UNION ALL, so an ID used in several tables appears once.
        var union=string.Join(" UNION ",ActivityTables.Select(t=>"SELECT operator_id FROM "+t));
        return db.Query("SELECT operator_id FROM ("+union+") WHERE operator_id NOT IN (SELECT operator_id FROM operators) ORDER BY length(operator_id),operator_id")
            .Select(r=>r[0]??throw new InvalidOperationException("Historické ID chybí.")).ToArray();
    }
    /// <summary>
    /// Every reader calls this before querying, because the column map used is the version-6 one.
    /// </summary>
    private static void RequireV6(Database.Database db){if(db.Version()<6)throw new InvalidOperationException("Historie vyžaduje V6.");}
    internal static UserHistoryRow[] Read(string path,string id,bool audit)
    {
        // The ID is checked before it is embedded into SQL as a literal.
        if(!DataContract.OperatorId(id))throw new InvalidOperationException("Neplatné NUMER ID.");
        using var db=Database.Database.OpenReadSnapshot(path);RequireV6(db);var rows=new List<UserHistoryRow>();
        var tables=audit?new[]{"operator_audit"}:ActivityTables;
        foreach(var table in tables){
            var cols=Database.Database.Columns(6)[table];
            // Each non-NULL column is cast to BLOB and hex-encoded, so the stored bytes come back
            // unchanged and are decoded below with the strict UTF-8 decoder. NULL stays NULL, so a
            // missing value stays distinct from an empty string.
            var projected=string.Join(",",cols.Select(c=>"CASE WHEN "+c+" IS NULL THEN NULL ELSE hex(CAST("+c+" AS BLOB)) END"));
            // COLLATE BINARY makes the match exact and case-sensitive.
            foreach(var values in db.Query("SELECT "+projected+" FROM "+table+" WHERE operator_id COLLATE BINARY IS "+DataIntegrity.Literal(id)))
            {
                var f=cols.Select((c,i)=>(c,values[i]==null?null:Utf.GetString(Convert.FromHexString(values[i])))).ToDictionary(x=>x.Item1,x=>x.Item2,StringComparer.Ordinal);
                // Get returns null for a missing or NULL column. Req throws and names the column
                // and table.
                string? Get(string? k)=>k is null?null:f.GetValueOrDefault(k);
                string Req(string k)=>Get(k)??throw new InvalidOperationException("Chybí "+k+" v "+table);
                // The third element becomes the row's Origin and the fourth its Code. For example,
                // every inventory session gets Origin SESSION and Code E07, and manual events take
                // their Origin from the origin column.
                var (idKey,timeKey,code,label,note)=table switch{
                    "evidence_records"=>("record_id","scanned_at_ms","SCAN",Get("event_type"),Get("event_note")),
                    "manual_events"=>("record_id","event_at_ms",Req("origin"),Get("event_type"),Get("event_note")),
                    "inventory_sessions"=>("inventory_session_id","started_at_ms","SESSION","E07",Get("inventory_note")),
                    "location_assignments"=>("assignment_id","created_at_ms","LOCATION_ASSIGNMENT",null,Get("reason")),
                    "asset_location_decisions"=>("decision_id","created_at_ms","ASSET_LOCATION",null,Get("reason")),
                    "operator_audit"=>("audit_id","changed_at_ms",Req("action_type"),null,null),
                    _=>throw new InvalidOperationException("Unknown history table")
                };
                // A location assignment that targets a scan or manual record takes its GTIN and
                // serial from that record, so search, asset counts and export can see them. If the
                // target is absent, the fields stay as they were; if more than one record matches,
                // SingleOrDefault throws.
                if(table=="location_assignments"&&Get("target_kind")is "SCAN" or "MANUAL"){
                    var end=Get("target_kind")=="SCAN"?"evidence_records":"manual_events";
                    var asset=db.Query("SELECT gtin,serial_number FROM "+end+" WHERE record_id IS "+DataIntegrity.Literal(Req("target_id"))).SingleOrDefault();
                    if(asset is not null){f["gtin"]=asset[0];f["serial_number"]=asset[1];}
                }
                // A missing id, operator_id or timestamp column aborts the whole read.
                rows.Add(new(table,Req(idKey),Req("operator_id"),long.Parse(Req(timeKey),Inv),code,label,Get("gtin"),Get("serial_number"),Get("operator_first_name"),Get("operator_last_name"),note,f));
            }
        }
        // Newest first. Equal times are ordered by table and then by id, both ordinal, so the
        // order is deterministic.
        return rows.OrderByDescending(x=>x.At).ThenBy(x=>x.Table,StringComparer.Ordinal).ThenBy(x=>x.Id,StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Date bounds are inclusive UTC calendar days. Code and Origin must match exactly. Search is a
    /// trimmed, case-insensitive substring test.
    /// </summary>
    internal static UserHistoryRow[] Filter(IEnumerable<UserHistoryRow> rows,UserHistoryFilter f)
    {
        // A reversed date range is rejected instead of silently giving no rows.
        if(f.From!=null&&f.To!=null&&f.From>f.To)throw new InvalidOperationException("Datum OD musí být nejvýše DO.");
        return rows.Where(r=>{
            // The timestamp is reduced to its UTC day, so the time of day never affects the date
            // bounds.
            var d=DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(r.At).UtcDateTime);
            if(!((f.From is null||d>=f.From.Value)&&(f.To is null||d<=f.To.Value)&&(f.Code is null||r.Code==f.Code)&&(f.Origin is null||r.Origin==f.Origin)))return false;
            // A blank search applies no text filter.
            if(string.IsNullOrWhiteSpace(f.Search))return true;
            var audit=r.Table=="operator_audit";
            // Audit rows can also be found through their unmasked diff text.
            var text=new[]{r.Gtin,r.Sn,r.Note,r.Id,r.Label,r.Origin,audit?AuditDiff(r,false).Changes:null,audit?AuditDiff(r,false).Before:null,audit?AuditDiff(r,false).After:null};
            return text.Any(s=>s?.Contains(f.Search.Trim(),StringComparison.OrdinalIgnoreCase)==true);
        }).ToArray();
    }
    /// <summary>
    /// Pages are zero-based, so page 2 skips 200 rows. The checked multiplication throws
    /// OverflowException for very large page numbers.
    /// </summary>
    internal static UserHistoryRow[] Page(UserHistoryRow[] rows,int page)=>rows.Skip(checked(page*PageSize)).Take(PageSize).ToArray();
    /// <summary>
    /// Assets counts distinct GTIN and serial pairs, and only rows where both values are present.
    /// </summary>
    internal static (int Events,int Assets,int Sessions,int Interventions) Counts(IEnumerable<UserHistoryRow> rows)
    {
        var a=rows.ToArray();
        return(a.Count(r=>r.Event),a.Where(r=>r.Gtin!=null&&r.Sn!=null).Select(r=>(r.Gtin!,r.Sn!)).Distinct().Count(),a.Count(r=>r.Session),a.Count(r=>r.Intervention));
    }
    /// <summary>
    /// An unknown action is returned unchanged.
    /// </summary>
    internal static string AuditLabel(string action)=>action switch{
        "CREATE"=>"Založení uživatele","UPDATE"=>"Úprava profilu","ACTIVATE"=>"Aktivace","DEACTIVATE"=>"Deaktivace",
        "PERMISSIONS"=>"Změna oprávnění","PHOTO_SET"=>"Vložení / změna fotografie","PHOTO_REMOVE"=>"Odstranění fotografie",_=>action
    };
    /// <summary>
    /// Keys are the dotted paths produced by Flatten. An unmapped key is shown as it is.
    /// </summary>
    private static string FieldLabel(string key)=>key switch{
        "Id"=>"NUMER ID","FirstName" or "Fields.FirstName"=>"Jméno","LastName" or "Fields.LastName"=>"Příjmení","Active" or "Fields.Active"=>"Aktivní",
        "Fields.Email"=>"E-mail","Fields.Phone"=>"Telefon","Fields.Note"=>"Poznámka ADMINA","Revision"=>"Revize","UpdatedAt"=>"Čas aktualizace (ms UTC)",
        "Mask"=>"Oprávnění","photo_sha256"=>"SHA-256 fotografie","profile_revision"=>"Revize profilu",_=>key
    };
    /// <summary>
    /// Nested objects become dotted keys, so {"Fields":{"Email":"x"}} gives "Fields.Email". Arrays
    /// and scalars stay leaf values, cloned so they stay usable after the document is disposed.
    /// </summary>
    private static Dictionary<string,JsonElement> Flatten(string? json)
    {
        var d=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
        void Walk(JsonElement e,string prefix)
        {
            foreach(var p in e.EnumerateObject()){
                var key=prefix+p.Name;
                // A literal key such as "Fields.Email" next to a nested Fields object maps to the
                // same path and throws JsonException.
                if(p.Value.ValueKind==JsonValueKind.Object)Walk(p.Value,key+".");
                else if(!d.TryAdd(key,p.Value.Clone()))throw new JsonException("Duplicitní auditní klíč.");
            }
        }
        // A null snapshot gives an empty map, so every key from the other side appears as
        // unavailable.
        if(json==null)return d;
        using var doc=JsonDocument.Parse(json);
        // Callers catch this JsonException and show fixed fallback text.
        if(doc.RootElement.ValueKind!=JsonValueKind.Object)throw new JsonException("Auditní snapshot není objekt.");
        Walk(doc.RootElement,"");return d;
    }
    /// <summary>
    /// Only these keys have their values written in export mode; any other changed key appears as a
    /// placeholder without values.
    /// </summary>
    private static bool Exportable(string k)=>k is "Id" or "FirstName" or "UpdatedAt" or "LastName" or "Revision" or "Active" or "Fields.FirstName" or "profile_revision" or "Fields.LastName" or "Fields.Active" or "Mask" or "photo_sha256";
    private static string Display(string key,JsonElement value)
    {
        // A valid integer mask is shown as its summary, its number and the code and label of each
        // allowed bit among bits 0–8. Null, a non-integer or an invalid mask gets fixed text or
        // raw JSON instead.
        if(key=="Mask"){
            if(value.ValueKind==JsonValueKind.Null)return"Nenastaveno";
            if(value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var m)&&PermissionBits.Valid(m))
                return PermissionBits.Summary(m)+" ["+m.ToString(Inv)+"] "+string.Join(", ",Enumerable.Range(0,9).Where(i=>PermissionBits.Allowed(m,i)).Select(i=>PermissionBits.Code(i)+" "+PermissionBits.Label(i)));
            return"Neplatná maska: "+value.GetRawText();
        }
        // Strings are shown unquoted and booleans as words; numbers, arrays and objects are shown
        // as raw JSON.
        return value.ValueKind switch{
            JsonValueKind.Null=>"NULL",JsonValueKind.True=>"Ano",JsonValueKind.False=>"Ne",JsonValueKind.String=>value.GetString()??"",_=>value.GetRawText()
        };
    }
    /// <summary>
    /// Walks the sorted union of keys from both flattened snapshots and skips keys whose raw JSON
    /// is identical. It returns newline-joined before and after lines and a comma-joined list of
    /// changed names. In export mode, values are dropped for non-exportable keys and for object or
    /// array values; e-mail, phone and note keep their label, and every other such key adds a
    /// generic entry.
    /// </summary>
    internal static (string Before,string After,string Changes) AuditDiff(UserHistoryRow row,bool export)
    {
        try{
            // Without after_json there is nothing to compare, so fixed text is returned.
            if(row.Get("after_json")==null)return("Nedostupné","Nedostupné","Chybí nový auditní stav – viz zdrojový detail");
            var before=Flatten(row.Get("before_json"));
            var after=Flatten(row.Get("after_json"));
            var a=new List<string>();var b=new List<string>();var names=new List<string>();
            foreach(var key in before.Keys.Union(after.Keys,StringComparer.Ordinal).OrderBy(k=>k,StringComparer.Ordinal))
            {
                var hasOld=before.TryGetValue(key,out var o);var hasNew=after.TryGetValue(key,out var n);
                // The comparison uses raw text, so 1 and 1.0 count as a change.
                if(hasOld&&hasNew&&o.GetRawText()==n.GetRawText())continue;
                // Revision is labelled by action: permission revision for PERMISSIONS, profile
                // revision otherwise.
                var label=key=="Revision"?(row.Origin=="PERMISSIONS"?"Revize oprávnění":"Revize profilu"):FieldLabel(key);
                if(export&&(!Exportable(key)||hasOld&&o.ValueKind is JsonValueKind.Object or JsonValueKind.Array||hasNew&&n.ValueKind is JsonValueKind.Object or JsonValueKind.Array))
                    names.Add(key is "Fields.Email" or "Fields.Phone" or "Fields.Note"?label+" (hodnoty vynechány)":"Další pole (hodnoty vynechány)");
                else{
                    a.Add(label+": "+(hasOld?Display(key,o):"Nedostupné"));
                    b.Add(label+": "+(hasNew?Display(key,n):"Nedostupné"));
                    names.Add(label);
                }
            }
            // If every key was skipped, the change list shows a fixed no-change text.
            return(string.Join("\n",a),string.Join("\n",b),names.Count==0?"Bez rozpoznané změny":string.Join(", ",names));
        }catch(JsonException)
        { return("Nedostupné","Nedostupné","Nečitelný auditní JSON – viz zdrojový detail"); }
    }
    /// <summary>
    /// Builds multi-line text: label, category, operator and time, then the unmasked diff for audit
    /// rows, then every raw column. NUL and U+001D characters are escaped as visible sequences.
    /// </summary>
    internal static string Detail(UserHistoryRow r)
    {
        var b=new System.Text.StringBuilder();b.AppendLine(r.Label).AppendLine(r.Category).AppendLine("NUMER ID: "+r.OperatorId).AppendLine("Čas UTC: "+r.Time);
        if(r.Table=="operator_audit")
        {
            var d=AuditDiff(r,false);
            b.AppendLine("ZMĚNY: "+d.Changes).AppendLine("PŘED:").AppendLine(d.Before).AppendLine("PO:").AppendLine(d.After);
        }
        // Columns ending in _at_ms are shown as UTC time. A non-numeric value there makes Utc
        // throw.
        foreach(var x in r.Fields)b.AppendLine(x.Key+": "+((x.Key.EndsWith("_at_ms",StringComparison.Ordinal)?Utc(x.Value):x.Value)??"Nedostupné (NULL)"));
        return b.ToString().Replace("\0","\\u0000").Replace("\u001D","\\u001D");
    }
    /// <summary>
    /// Takes the revision from a snapshot, trying "Revision" before "profile_revision". Only
    /// integer numbers count, and unreadable JSON gives null.
    /// </summary>
    private static string? AuditRevision(string? json)
    {
        try{
            var s=Flatten(json);
            foreach(var key in new[]{"Revision","profile_revision"})
                if(s.TryGetValue(key,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var n))return n.ToString(Inv);
            return null;
        }catch(JsonException){return null;}
    }
    internal static string[] Cells(UserHistoryRow r,bool audit)
    {
        // Audit cells use the export-mode diff, so values of non-exportable fields stay out of the
        // CSV.
        if(audit){
            var diff=AuditDiff(r,true);
            return[r.Time,r.OperatorId,r.Origin,diff.Changes,r.Get("source"),AuditRevision(r.Get("before_json")),AuditRevision(r.Get("after_json")),diff.Before,diff.After,r.Id];
        }
        // Correction columns take precedence over the location-assignment columns, and the scan
        // time zone over the event time zone. An inventory session fills the session column with
        // its own id.
        return[r.Time,r.OperatorId,r.First,r.Last,r.Category,r.Code,r.Label,r.Gtin,r.Sn,r.Origin,r.Note,r.Id,r.Table,Utc(r.Get("created_at_ms")),r.Get("scan_time_zone_id")??r.Get("event_time_zone_id"),r.Get("location_status"),r.Get("latitude"),r.Get("longitude"),r.Get("accuracy_m"),Utc(r.Get("location_at_ms")),r.Get("location_provider"),r.Get("precise_permission"),r.Session?r.Id:r.Get("inventory_session_id"),Utc(r.Get("finished_at_ms")),r.Get("inventory_status"),r.Get("registry_revision"),r.Get("correction_target_kind")??r.Get("target_kind"),r.Get("correction_target_id")??r.Get("target_id"),r.Get("correction_reason")??r.Get("reason"),r.Get("supersedes_id"),r.Get("location_id"),r.Get("location_name"),r.Get("location_address")];
    }
    /// <summary>
    /// Quotes every value and doubles inner quotes; null becomes an empty unquoted field. A
    /// non-numeric value that starts with tab, CR or LF, or whose text after leading whitespace,
    /// BOM and zero-width space starts with = + - @ or their full-width forms, gets a leading
    /// apostrophe, so "-5" becomes "'-5". The numeric flag skips this, so negative coordinates stay
    /// numbers.
    /// </summary>
    internal static string CsvField(string? s,bool numeric=false)
    {
        // A NUL character aborts the whole export.
        if(s==null)return"";if(s.Contains('\0'))throw new InvalidOperationException("CSV obsahuje nepřenosný znak NUL.");
        var x=s;
        if(!numeric){var t=s.TrimStart().TrimStart('\uFEFF','\u200B').TrimStart();if(s.Length>0&&(s[0]is '\t' or '\n' or '\r'||(t.Length>0&&"=+-@＝＋－＠".Contains(t[0]))))x="'"+s;}
        return"\""+x.Replace("\"","\"\"")+"\"";
    }
    /// <summary>
    /// Requires a .csv path. Writes to a uniquely named temp file in the same directory, opened
    /// with CreateNew, then moves it onto the target. With overwrite false, File.Move throws if the
    /// target exists. The finally block removes the temp file whenever it was not moved.
    /// </summary>
    internal static void Export(string path,IEnumerable<UserHistoryRow> rows,bool audit,bool overwrite)
    {
        if(!Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Zvol soubor CSV.");
        path=Path.GetFullPath(path);var temp=Path.Combine(Path.GetDirectoryName(path)!,".evidence-"+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                // UTF-8 with a BOM, strict encoding and CRLF line ends. leaveOpen lets the
                // FileStream be flushed to disk after the writer closes.
                using(var w=new StreamWriter(s,new UTF8Encoding(true,true),4096,true){NewLine="\r\n"})
                {
                    w.WriteLine(string.Join(";",(audit?AuditHeaders:ActivityHeaders).Select(h=>CsvField(h))));
                    foreach(var r in rows)
                    {
                        // A row of the other kind aborts the export, and the temp file is then
                        // deleted.
                        if((r.Table=="operator_audit")!=audit)throw new InvalidOperationException("Nesprávný typ exportu.");
                        // Only cells 16–18 that parse as finite invariant-culture doubles skip the
                        // apostrophe prefix.
                        w.WriteLine(string.Join(";",Cells(r,audit).Select((v,i)=>CsvField(v,!audit&&i>=16&&i<=18&&double.TryParse(v,NumberStyles.Float,Inv,out var d)&&double.IsFinite(d)))));
                    }
                    w.Flush();
                }
                // Flush(true) forces the data to storage before the move.
                s.Flush(true);
            }
            File.Move(temp,path,overwrite);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
