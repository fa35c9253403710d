/*
 * Turns approved or cancelled plans from a database snapshot into task packets and sends them.
 * Snapshot merges inventory and maintenance plans, keeps eligible ones, sorts them by id and
 * rejects duplicate ids. Encode validates one plan and serializes it to size-limited JSON with a
 * hash. Publish checks the endpoint, then sends each plan and returns a receipt of counts and a
 * short error code.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Inventory;
using SeldeVex.Evidence.ZipCsv;
namespace SeldeVex.Evidence.Dashboard;
internal static class TaskPublisher
{
    /// <summary>
    /// The `or` pattern applies only to Status, so a plan needs an approval value and a status of
    /// APPROVED or CANCELLED.
    /// </summary>
    internal static bool Eligible(PlanHeader h)=>h.Approved is not null && h.Status is "APPROVED" or "CANCELLED";
    internal static string Kind(string kind)=>kind switch{"BTK"=>"BTK","SERVICE"=>"SERVIS",_=>throw new InvalidDataException("TASK_KIND")};
    internal static TaskPublication[] Snapshot(string path)
    {
        using var db=Database.Database.OpenReadSnapshot(path);
        // Kind runs on every maintenance plan before the eligibility filter, so an unknown kind on
        // an ineligible plan still aborts the snapshot.
        var rows=InventoryPlanner.Read(db).Select(p=>new TaskPublication(p.Header,"INVENTURA",p.Items))
            .Concat(MaintenancePlanner.Read(db).Select(p=>new TaskPublication(p.Header.AsInventory(),Kind(p.Header.Kind),p.Items)))
            .Where(p=>Eligible(p.Header)).OrderBy(p=>p.Header.Id,StringComparer.Ordinal).ToArray();
        // Ids must be unique across both plan sources.
        Workspace.Need(rows.Select(p=>p.Header.Id).Distinct(StringComparer.Ordinal).Count()==rows.Length,"TASK_DUPLICATE_ID");return rows;
    }
    internal static TaskPacket Encode(TaskPublication p)
    {
        var h=p.Header;Workspace.Need(Eligible(h)&&DataContract.Uuid(h.Id)&&DataContract.OperatorId(h.OperatorId)&&h.Revision>0,"TASK_HEADER");
        // An approved task must have no cancel reason; a cancelled one needs a non-blank reason.
        Workspace.Need(p.Kind is "INVENTURA" or "BTK" or "SERVIS","TASK_KIND");Workspace.Need(h.Status=="APPROVED"?h.CancelReason is null:!string.IsNullOrWhiteSpace(h.CancelReason),"TASK_STATUS");
        // Allows 1 to 100000 items, each with a valid GTIN and serial, and no repeated (GTIN,
        // serial) pair.
        var n=p.Items.Length;Workspace.Need(n>0&&n<=100000&&p.Items.All(i=>Gs1Parser.ValidGtin(i.Gtin)&&Gs1Parser.ValidSerial(i.Serial))
            &&p.Items.Select(i=>(i.Gtin,i.Serial)).Distinct().Count()==p.Items.Length,"TASK_ITEMS");
        // Items are sorted ordinally by GTIN then serial, so the same item set gives the same
        // bytes and hash in any input order.
        var json=JsonSerializer.SerializeToUtf8Bytes(new{type="HIAI_TASK",version=1,task_id=h.Id,task_revision=h.Revision,operator_id=h.OperatorId,kind=p.Kind,status=h.Status,title=h.Title,date=h.Date,note=h.Note,cancellation_reason=h.CancelReason,
            items=p.Items.OrderBy(i=>i.Gtin,StringComparer.Ordinal).ThenBy(i=>i.Serial,StringComparer.Ordinal).Select(i=>new{gtin=i.Gtin,serial_number=i.Serial}).ToArray()});
        Workspace.Need(json.Length<=1048576,"TASK_TRANSPORT_LIMIT");
        return new TaskPacket(h.Id,h.Revision,h.OperatorId,ZipCsvReader.Hash(json),json);
    }
    /// <summary>
    /// A message shaped like a code, such as TASK_ITEMS, is kept; any other message becomes the
    /// exception's type name.
    /// </summary>
    private static string Code(Exception e)=>Regex.IsMatch(e.Message,@"\A[A-Z0-9_]{1,100}\z")?e.Message:e.GetType().Name;
    internal static async Task<TaskSyncReceipt> Publish(TaskPublication[] plans,PostmanClient client,CancellationToken ct)
    {
        // An empty batch returns a zero receipt without contacting the endpoint.
        if(plans.Length==0)return new TaskSyncReceipt(0,0,null);ct.ThrowIfCancellationRequested();
        // If the capability check fails, nothing is sent. The filter lets exceptions raised after
        // cancellation propagate.
        try{await client.RequireTaskCapability(ct);}catch(Exception e)when(!ct.IsCancellationRequested){return new TaskSyncReceipt(plans.Length,0,"TASK_ENDPOINT_"+Code(e));}
        var stored=0;string? error=null;
        foreach(var p in plans){ct.ThrowIfCancellationRequested();
            // A failure does not stop the loop and only the first code is kept: 5 plans with 2
            // failures give 5, 3 and that code.
            try{await client.PublishTask(Encode(p),ct);stored++;}catch(Exception e)when(!ct.IsCancellationRequested){error??=Code(e);}}
        return new TaskSyncReceipt(plans.Length,stored,error);
    }
}
internal sealed record Observation(string gtin,string serial_number,string record_id,string raw_text,string raw_hex,long scanned_at_ms,
        string scan_time_zone_id,string observation_note);
internal sealed record ResultData(string type,int version,string result_id,string plan_id,long plan_revision,string operator_id,string app_instance_id,string kind,string status,
    long started_at_ms,long finished_at_ms,string inventory_session_id,string note,Observation[] items);
