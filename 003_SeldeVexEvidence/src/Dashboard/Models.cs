/*
 * Holds the dashboard's export manifest and the mobile registration snapshot. Parse validates the
 * snapshot JSON against the expected generation status and builds the registration records, and
 * LabelFor turns them into per-operator status text.
 */
using System.Text.Json;
using SeldeVex.Evidence.Contracts;

namespace SeldeVex.Evidence.Dashboard;
internal sealed record ExportManifest(string contract_version,long registry_revision,int row_count,string csv_sha256,long csv_bytes,long exported_at_ms,string last_import_id,long registry_imported_at_ms,bool test_only,string[] columns);
internal sealed record MobileRegistration(string OperatorId,string? Device,bool InvitePending,int PendingDeactivations,int AcknowledgedDeactivations)
{
    internal string Label
    {
        get
        {
            // Precedence is invite pending, then device present, then pending deactivations; e.g.
            // no invite, device "X", 2 pending gives "AKTIVNÍ | X | čeká DEACTIVATE 2".
            string text = InvitePending ? "ČEKÁ NA AKTIVACI" : Device is not null ? "AKTIVNÍ" : PendingDeactivations > 0 ? "ČEKÁ NA DEAKTIVACI" : "NEAKTIVNÍ";
            if (Device is not null) text += " | " + Device;
            if (PendingDeactivations > 0) text += $" | čeká DEACTIVATE {PendingDeactivations}";
            if (AcknowledgedDeactivations > 0) text += $" | ACK {AcknowledgedDeactivations}";
            return text;
        }
    }
}
internal sealed record MobileRegistrationSnapshot(string DatabaseId,long ActivationSequence,MobileRegistration[] Users)
{
    internal static MobileRegistrationSnapshot Parse(JsonElement e,GenerationStatus expected)
    {
        GenerationWire.Validate(expected);
        TransferFormat.Fields(e,["contract","version","database_id","activation_sequence","registrations"]);
        // The snapshot must carry the expected contract and version 1, and must match the active
        // database id and activation sequence of the expected generation.
        Workspace.Need(TransferFormat.S(e,"contract")=="HIAI_MOBILE_REGISTRATION"&&TransferFormat.N(e,"version")==1&&TransferFormat.S(e,"database_id")==expected.active_database_id&&TransferFormat.N(e,"activation_sequence")==expected.activation_sequence,"MOBILE_REGISTRATION_SCOPE");
        var users=e.GetProperty("registrations").EnumerateArray().Select(row=>
        {
            TransferFormat.Fields(row,["operator_id","device","invite_pending","pending_deactivations","acknowledged_deactivations"]);
            string id=TransferFormat.S(row,"operator_id"),dev=TransferFormat.Nullable(row,"device");
            bool pending=row.GetProperty("invite_pending").GetBoolean();
            long p=TransferFormat.N(row,"pending_deactivations"),a=TransferFormat.N(row,"acknowledged_deactivations");
            // Both counts are capped at 999,999,999, so the int casts below cannot overflow.
            Workspace.Need(DataContract.OperatorId(id)&&(dev is null||PostmanClient.ValidDevice(dev))&&p>=0&&p<=999_999_999&&a>=0&&a<=999_999_999,"MOBILE_REGISTRATION_ROW");
            return new MobileRegistration(id,dev,pending,(int)p,(int)a);
        }).ToArray();
        // Operator ids must be unique, and devices must be unique among rows that have one;
        // several rows may have no device.
        Workspace.Need(users.Select(x=>x.OperatorId).Distinct(StringComparer.Ordinal).Count()==users.Length&&users.Where(x=>x.Device!=null).Select(x=>x.Device!).Distinct(StringComparer.Ordinal).Count()==users.Count(x=>x.Device!=null),"MOBILE_REGISTRATION_DUPLICATE");
        return new MobileRegistrationSnapshot(expected.active_database_id,expected.activation_sequence,users);
    }
    /// <summary>
    /// Parse guarantees at most one match; a null or unknown id gets the fallback text.
    /// </summary>
    internal string LabelFor(string? id) => Users.SingleOrDefault(x=>x.OperatorId==id)?.Label ?? "NEPOTVRZENO";
}
