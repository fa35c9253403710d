/*
 * Parses incoming photo proposals and builds outgoing profile publications for user sync. A
 * UserPublication serializes a profile, its permission mask and an optional photo into a versioned
 * JSON payload that carries the photo's hash. UserSyncFormat.Photo validates a raw packet's
 * device, identity, base revision and photo bytes, and returns a PhotoProposal. Decision then
 * compares that proposal against the current publication.
 */
using SeldeVex.Evidence.Contracts;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence;
using SeldeVex.Evidence.Users;
using SeldeVex.Evidence.ZipCsv;

namespace SeldeVex.Evidence.Dashboard;

sealed record UserSyncReceipt(int Profiles, int Photos, int Conflicts, string Error);
sealed record UserPublication(UserProfile Profile, UserPermissionState Permissions, byte[]? Photo){
 /// <summary>
 /// A profile without a photo has a null hash, so it matches a proposal that also carries no photo.
 /// </summary>
 internal string? PhotoHash=>Photo is null?null:UserPhotos.Hash(Photo);
 internal byte[] Payload()=>JsonSerializer.SerializeToUtf8Bytes(new{type="HIAI_USER_PROFILE",version=1,profile_id=Profile.Id,first_name=Profile.Fields.FirstName,last_name=Profile.Fields.LastName,phone=Profile.Fields.Phone??"",email=Profile.Fields.Email??"",active=Profile.Fields.Active,permission_mask=Permissions.Mask,profile_revision=Profile.Revision,permission_revision=Permissions.Revision,photo_base64=Photo is null?null:Convert.ToBase64String(Photo),photo_sha256=PhotoHash});
}
sealed record PhotoProposal(string Id,string Owner,long BaseRevision,string? BaseHash,byte[]? Photo,string? PhotoHash,string PacketHash,byte[] Packet);
sealed record PhotoDecision(string proposal_id,string operator_id,string status,string? sha256);
sealed record LocalPhotoDecision(PhotoDecision Decision,long ProfileRevision,string? PhotoHash);
static class UserSyncFormat{
 /// <summary>
 /// The 32 random bytes become a 64-character lowercase hex key.
 /// </summary>
 internal static string NewKey()=>Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
 /// <summary>
 /// The key must pass the same format check used for hashes; otherwise Workspace.Need fails with
 /// ACTIVATION_KEY_FORMAT.
 /// </summary>
 internal static string KeyHash(string key){Workspace.Need(TransferFormat.HashOk(key),"ACTIVATION_KEY_FORMAT");return ZipCsvReader.Hash(Encoding.UTF8.GetBytes(key));}
 /// <summary>
 /// The photo text and its hash must be both present or both absent. The size cap is checked on the
 /// base64 text before decoding. Re-encoding must reproduce the text exactly, and the decoded image
 /// is disposed at once because it only proves the bytes decode.
 /// </summary>
 internal static PhotoProposal Photo(byte[] bytes,string id,string owner){using var document=TransferFormat.Parse(bytes);var root=document.RootElement;TransferFormat.Fields(root,"device","proposal");Workspace.Need(PostmanClient.ValidDevice(TransferFormat.S(root,"device")),"PHOTO_DEVICE");var proposal=root.GetProperty("proposal");TransferFormat.Fields(proposal,"type","version","proposal_id","operator_id","base_profile_revision","base_photo_sha256","photo_base64","photo_sha256");Workspace.Need(TransferFormat.S(proposal,"type")=="HIAI_USER_PHOTO"&&TransferFormat.N(proposal,"version")==1&&DataContract.Uuid(id)&&DataContract.OperatorId(owner)&&TransferFormat.S(proposal,"proposal_id")==id&&TransferFormat.S(proposal,"operator_id")==owner,"PHOTO_IDENTITY");var revision=TransferFormat.N(proposal,"base_profile_revision");var baseHash=TransferFormat.Nullable(proposal,"base_photo_sha256");var photoHash=TransferFormat.Nullable(proposal,"photo_sha256");var payload=TransferFormat.Nullable(proposal,"photo_base64");Workspace.Need(revision>0&&(baseHash is null||TransferFormat.HashOk(baseHash))&&(payload is null)==(photoHash is null),"PHOTO_BASE");byte[]? photo=null;if(payload is not null){Workspace.Need(payload.Length<=174764&&TransferFormat.HashOk(photoHash),"PHOTO_SIZE");photo=Convert.FromBase64String(payload);Workspace.Need(Convert.ToBase64String(photo)==payload&&UserPhotos.Hash(photo)==photoHash,"PHOTO_HASH");UserRegistry.ValidatePhoto(photo);using var ignored=UserPhotos.Decode(photo);}
 // PacketHash covers the whole raw packet, not just the photo.
 return new PhotoProposal(id,owner,revision,baseHash,photo,photoHash,ZipCsvReader.Hash(bytes),bytes);}
 /// <summary>
 /// A proposal whose photo hash equals the current one is APPLIED whatever its base, so a resend
 /// succeeds. Otherwise both base values must match: if the current revision is 5 and the
 /// proposal's base is 4, the result is CONFLICT.
 /// </summary>
 internal static string Decision(UserPublication current,PhotoProposal p){Workspace.Need(current.Profile.Id==p.Owner,"PHOTO_OWNER");if(current.PhotoHash==p.PhotoHash)return"APPLIED";if(current.Profile.Revision!=p.BaseRevision||current.PhotoHash!=p.BaseHash)return"CONFLICT";return"APPLIED";}
}
sealed record BackupEntry(string name,long bytes,string sha256);
