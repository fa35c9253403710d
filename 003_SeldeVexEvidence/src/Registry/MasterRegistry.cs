/*
 * Reads the master registry and lists evidence keys that are not registered yet as candidates. It
 * also merges an approved batch of assets into the registry through BackupGuard.Execute. Inside
 * that callback, Merge loads the current rows and metadata, inserts or updates each asset by its
 * gtin and serial number, and raises the revision only when something changed. It then checks the
 * result by reading it back and writes a pending JSON snapshot. That snapshot is renamed to its
 * revision file only after Execute returns. Values go into SQL as literals from
 * DataIntegrity.Literal, and columns come back hex-encoded and are decoded as strict UTF-8.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using SeldeVex.Evidence.Backup;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Database;
using SeldeVex.Evidence.Integrity;

namespace SeldeVex.Evidence.Registry;

internal sealed record Candidate(string Gtin,string SerialNumber,string[]? Dates,long Events,bool Archived=false);
internal sealed record RegistrySnapshot(RegistryMeta Metadata,RegistryAsset[] Assets);
internal sealed record MergeResult(int Inserted,int Updated,int Skipped,long Retained,long Total,RegistryMeta Metadata,BackupReceipt Backup,string? Snapshot,string? SnapshotSha256);

internal static class MasterRegistry
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input, so Decode rejects malformed bytes and
    /// GetByteCount rejects unpaired surrogates.
    /// </summary>
    private static readonly UTF8Encoding Utf=new(false,true);
    private static readonly CultureInfo Inv=CultureInfo.InvariantCulture;

    private static void Need(bool ok,string code){if(!ok)throw new InvalidOperationException(code);}
    private static string Lit(object? v)=>DataIntegrity.Literal(v);
    private static string? Decode(string? v)=>v==null?null:Utf.GetString(Convert.FromHexString(v));
    /// <summary>
    /// Returns each column's raw bytes as hex while keeping NULL as NULL, so text round-trips
    /// exactly: 'AB' reads as '4142' and decodes back to "AB".
    /// </summary>
    private static string Hex(string c)=>$"CASE WHEN {c} IS NULL THEN NULL ELSE hex(CAST({c} AS BLOB)) END";
    private static string Fields=>string.Join(",",DataContract.RegistryColumns.Select(Hex));
    /// <summary>
    /// The first three positions must be non-null, and the last two may be null.
    /// </summary>
    private static RegistryAsset From(string[] r)=>new(Decode(r[0])!,Decode(r[1])!,Decode(r[2])!,Decode(r[3]),Decode(r[4]));
    /// <summary>
    /// Uses IS rather than = so that a NULL literal still matches.
    /// </summary>
    private static string Key(RegistryAsset a)=>"gtin IS "+Lit(a.Gtin)+" AND serial_number IS "+Lit(a.SerialNumber);
    private static object?[] Values(RegistryAsset a)=>[a.Gtin,a.SerialNumber,a.ProductionDate,a.AssetId,a.ProductName];

    internal static RegistryAsset[] Read(SeldeVex.Evidence.Database.Database db)=>
        db.Query("SELECT "+Fields+" FROM master_registry ORDER BY gtin COLLATE BINARY,serial_number COLLATE BINARY").Select(From).ToArray();

    private static RegistryAsset? Find(SeldeVex.Evidence.Database.Database db,RegistryAsset a)=>
        db.Query("SELECT "+Fields+" FROM master_registry WHERE "+Key(a)).Select(From).SingleOrDefault();

    internal static RegistryMeta? Metadata(SeldeVex.Evidence.Database.Database db)
    {
        var r=db.Query("SELECT revision,last_import_id,imported_at_ms FROM registry_metadata WHERE id=1").SingleOrDefault();
        if(r==null)return null;
        var meta=new RegistryMeta(long.Parse(r[0],Inv),r[1],long.Parse(r[2],Inv));
        // Metadata is a single row with id 1, and its revision and timestamp must both be
        // positive.
        Need(meta.Revision>0&&meta.ImportedAtMs>0&&DataContract.Uuid(meta.LastImportId),"METADATA_INVALID");
        return meta;
    }
    internal static void Validate(RegistryAsset a)
    {
        Need(a.Gtin!=null&&a.SerialNumber!=null&&a.ProductionDate!=null&&DataContract.RegistryIdentity(a.Gtin,a.SerialNumber,a.ProductionDate),"REGISTRY_IDENTITY_INVALID");
        // The byte count is thrown away; the call exists only to fail on strings that cannot be
        // encoded.
        foreach(var x in Values(a)){ if(x is string s) Utf.GetByteCount(s); }
    }

    internal static Candidate[] Candidates(SeldeVex.Evidence.Database.Database db)
    {
        Need(db.Version()>=2,"V2_REQUIRED");
        // Groups the unregistered rows by gtin and serial, with one Dates entry per distinct
        // production date. From schema version 12, rows with a rejected movement are left out. For
        // example, two records dated A and one dated B give Dates [A,B] and Events 3.
        return db.Query("SELECT e.gtin,e.serial_number,e.production_date_iso,count(*) FROM evidence_records e WHERE NOT EXISTS(SELECT 1 FROM master_registry m WHERE m.gtin=e.gtin AND m.serial_number=e.serial_number)"+(db.Version()>=12?" AND NOT EXISTS(SELECT 1 FROM sp_rejected_movements s WHERE s.record_id=e.record_id)":"")+" GROUP BY e.gtin,e.serial_number,e.production_date_iso ORDER BY e.gtin,e.serial_number,e.production_date_iso").GroupBy(r=>(r[0],r[1]))
            .Select(g=>new Candidate(g.Key.Item1,g.Key.Item2,g.Select(r=>r[2]).ToArray(),g.Sum(r=>long.Parse(r[3],Inv)))).ToArray();
    }

    internal static RegistryAsset[] SelectCandidates(SeldeVex.Evidence.Database.Database db,IReadOnlyList<(string Gtin,string SerialNumber)> approved)
    {
        var candidates=Candidates(db).ToDictionary(c=>(c.Gtin,c.SerialNumber));
        // The approved keys must be non-empty and free of duplicates.
        Need(approved.Count>0&&approved.Distinct().Count()==approved.Count,"APPROVAL_KEYS_INVALID");
        // A key whose records disagree on production date is refused. AssetId and ProductName
        // start as null.
        return approved.Select(k=>{Need(candidates.TryGetValue(k,out var c)&&c.Dates!.Length==1,"CANDIDATE_MISSING_OR_DATE_CONFLICT");var a=new RegistryAsset(c!.Gtin,c.SerialNumber,c.Dates![0],null,null);Validate(a);return a;}).ToArray();
    }

    internal static MergeResult Merge(
        string path,string backups,string snapshots,IReadOnlyList<RegistryAsset> approved,string importId,long importedAtMs,
        Action<SeldeVex.Evidence.Database.Database>? beforeMerge=null,Action<SeldeVex.Evidence.Database.Database>? afterMerge=null)
    {
        var batch=approved.ToArray();Need(batch.Length>0,"EMPTY_BATCH");
        foreach(var a in batch)Validate(a);
        Need(batch.Select(a=>(a.Gtin,a.SerialNumber)).Distinct().Count()==batch.Length,"DUPLICATE_INPUT");
        Need(DataContract.Uuid(importId)&&importedAtMs>0,"IMPORT_META_INVALID");
        Need(Directory.Exists(snapshots),"SNAPSHOT_DIRECTORY_REQUIRED");
        // These locals are assigned inside the callback so that its results are available after
        // Execute returns.
        int inserted=0,updated=0,skipped=0;long retained=0,total=0;RegistryMeta? next=null;string? pending=null,final=null,sha=null;
        var receipt=BackupGuard.Execute(path,backups,db=>{
            Need(db.Version()>=2,"V2_REQUIRED");
            // An empty registry must have no metadata row, and a non-empty one must have one.
            var before=Read(db);var meta=Metadata(db);Need((before.Length==0)==(meta==null),"REGISTRY_METADATA_INCONSISTENT");
            foreach(var a in before)Validate(a);
            beforeMerge?.Invoke(db);
            foreach(var a in batch){
                var existing=Find(db,a);
                if(existing==null){db.Execute("INSERT INTO master_registry ("+string.Join(",",DataContract.RegistryColumns)+") VALUES ("+string.Join(",",Values(a).Select(Lit))+")");inserted++;}
                else if(existing==a)skipped++;
                else{db.Execute("UPDATE master_registry SET production_date="+Lit(a.ProductionDate)+",asset_id="+Lit(a.AssetId)+",product_name="+Lit(a.ProductName)+" WHERE "+Key(a));updated++;}
            }
            next=meta;
            if(inserted+updated>0)
            {
                // The revision grows by one per changed merge, for example 4 to 5, and starts at 1
                // for an empty registry.
                Need(meta==null||meta.Revision<long.MaxValue,"REVISION_OVERFLOW");
                next=new((meta?.Revision??0)+1,importId,importedAtMs);
                var p=string.Join(",",new object?[]{next.Revision,next.LastImportId,next.ImportedAtMs}.Select(Lit));
                if(meta==null)db.Execute("INSERT INTO registry_metadata VALUES(1,"+p+")");
                else db.Execute("UPDATE registry_metadata SET revision="+Lit(next.Revision)+",last_import_id="+Lit(next.LastImportId)+",imported_at_ms="+Lit(next.ImportedAtMs)+" WHERE id=1");
            }
            // The readback requires every batch row to be stored as given, the metadata to equal
            // next, and the row count to grow by exactly the number inserted.
            var after=Read(db);Need(batch.All(a=>Find(db,a)==a)&&Metadata(db)==next&&after.Length==before.Length+inserted,"READBACK_MISMATCH");
            var incoming=batch.Select(a=>(a.Gtin,a.SerialNumber)).ToHashSet();
            // Rows outside the batch must be unchanged.
            Need(before.Where(a=>!incoming.Contains((a.Gtin,a.SerialNumber))).All(a=>Find(db,a)==a),"KEEP_MISMATCH");
            // Before 10, updated 2, skipped 1 gives retained 7.
            retained=before.Length-updated-skipped;total=after.Length;
            afterMerge?.Invoke(db);
            if(inserted+updated>0)
            {
                // Zero-padding to 19 digits makes file names sort in revision order. An existing
                // file for the same revision stops the merge.
                final=Path.Combine(snapshots,$"revision-{next!.Revision:D19}.json");Need(!File.Exists(final),"SNAPSHOT_REVISION_EXISTS");
                pending=Path.Combine(snapshots,$"pending-{Guid.NewGuid():N}.json");
                var bytes=JsonSerializer.SerializeToUtf8Bytes(new RegistrySnapshot(next!,after));
                // CreateNew refuses to overwrite, and Flush(true) pushes the bytes to disk before
                // the hash check.
                using(var stream=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
                sha=BackupGuard.Hash(pending);Need(sha==Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),"SNAPSHOT_HASH_MISMATCH");
            }
        });
        if(pending!=null)
        {
            // The move does not overwrite. A failure here is reported with the pending path so the
            // snapshot can be found.
            try{File.Move(pending,final!,false);Need(BackupGuard.Hash(final!)==sha,"SNAPSHOT_PUBLISHED_HASH");}
            catch(Exception ex){throw new IOException("COMMIT_SUCCEEDED_SNAPSHOT_PUBLICATION_FAILED: "+pending,ex);} 
        }
        return new(inserted,updated,skipped,retained,total,next!,receipt,final,sha);
    }
}
