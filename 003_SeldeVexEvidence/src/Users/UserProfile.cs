/*
 * Builds the JSON carried by a worker's QR code and renders it as a PNG. Payload checks the
 * operator id, that the permission state matches and that the fields are already in normalized
 * form, then serializes them. ActivationPayload reuses that JSON, sets version 2 and adds the
 * activation key. Png encodes the UTF-8 bytes into a QR code and draws it at 8 pixels per module.
 */
using System.Text;
using System.Text.Json;
using SeldeVex.Evidence.Contracts;
using SeldeVex.Evidence.Dashboard;
using Net.Codecrete.QrCodeGenerator;
namespace SeldeVex.Evidence.Users;
internal sealed record UserFields(string FirstName,string LastName,string Email,string Phone,string Note,bool Active);
internal sealed record UserProfile(string Id,UserFields Fields,long Revision);
internal static class UserQr {
 internal static string Payload(UserProfile profile,UserPermissionState permissions) {
  if(!DataContract.OperatorId(profile.Id) || profile.Id!=permissions.Id || !PermissionBits.Valid(permissions.Mask))throw new InvalidOperationException("Neplatná identita nebo oprávnění pracovníka.");
  // Note is nulled, so it never enters the QR. A stored profile that differs from its validated
  // form is rejected rather than silently changed.
  var fields=profile.Fields;var normalized=UserRegistry.ValidateFields(fields with{Note=null});
  if(normalized!=fields with{Note=null})throw new InvalidOperationException("Neplatný profil. Nejprve oprav údaje pracovníka.");
  // A null phone or email is emitted as an empty string.
  return JsonSerializer.Serialize(new {type="HIAI_USER",version=1,id=profile.Id,first=fields.FirstName,last=fields.LastName,phone=fields.Phone??"",email=fields.Email??"",active=fields.Active,permission_mask=permissions.Mask});
 }
 internal static string ActivationPayload(UserProfile profile,UserPermissionState permissions,string key) {
  // The KeyHash result is discarded.
  if(!profile.Fields.Active)throw new InvalidOperationException("Neaktivního pracovníka nelze aktivovat.");UserSyncFormat.KeyHash(key);
  // Values are cloned because the JsonDocument is disposed before serialization. Setting version
  // replaces the existing entry.
  using var document=JsonDocument.Parse(Payload(profile,permissions));var result=document.RootElement.EnumerateObject().ToDictionary(p=>p.Name,p=>(object)p.Value.Clone());result["version"]=2;result["activation_key"]=key;return JsonSerializer.Serialize(result);
 }
 internal static byte[] Png(string payload) {
  if(Encoding.UTF8.GetByteCount(payload)>2300)throw new InvalidOperationException("Údaje pracovníka jsou pro QR příliš dlouhé. Zkrať je v profilu; nic nebylo vynecháno.");
  // A 4-module white border surrounds the code. For a size-21 code, pixels = (21+8)×8 = 232.
  var code=QrCode.EncodeSegments(DataSegment.FromBinaryData(Encoding.UTF8.GetBytes(payload),ECI.UTF8),QrCode.Ecc.Medium,1,40,false);int pixels=(code.Size+8)*8;using var bitmap=new Bitmap(pixels,pixels,System.Drawing.Imaging.PixelFormat.Format24bppRgb);using(var graphics=Graphics.FromImage(bitmap)) {graphics.Clear(System.Drawing.Color.White);for(int y=0;y<code.Size;y++)for(int x=0;x<code.Size;x++)if(code.GetModule(x,y))graphics.FillRectangle(System.Drawing.Brushes.Black,(x+4)*8,(y+4)*8,8,8);}using var stream=new MemoryStream();bitmap.Save(stream,System.Drawing.Imaging.ImageFormat.Png);return stream.ToArray();
 }
}
