/*
 * Turns an uploaded JPEG or PNG into a 256×256 JPEG of at most 128 KiB. Load reads the file under
 * a size cap and hands the bytes to Normalize. Normalize first runs Inspect, a hand-written
 * structural parser that checks chunk or segment layout, dimensions, the pixel limit and EXIF
 * orientation before GDI+ ever decodes the data, and then requires GDI+ to agree on format and
 * size. The image is rotated per EXIF, centre-cropped, drawn on a white canvas and re-encoded at
 * falling quality until it fits. Decode checks stored bytes with UserRegistry.ValidatePhoto before
 * decoding them.
 */
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
namespace SeldeVex.Evidence.Users;
internal static class UserPhotos {
 internal const int MaxInput=20971520, MaxPixels=40000000, Size=256, MaxOutput=131072;
 static void Need(bool b,string message){if(!b)throw new InvalidDataException(message);}
 /// <summary>
 /// Lower-case hex of SHA-256, always 64 characters.
 /// </summary>
 internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
 internal static byte[] Load(string path) {
  using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
  Need(stream.Length>0 && stream.Length<=MaxInput,"Fotografie musí mít nejvýše 20 MiB.");
  // ReadExactly fills exactly the length seen at open; the extra ReadByte rejects a file that grew
  // in the meantime.
  var bytes=new byte[(int)stream.Length];stream.ReadExactly(bytes);Need(stream.ReadByte()==-1,"Soubor se změnil.");
  return Normalize(bytes);
 }
 static ushort U16(ReadOnlySpan<byte> b,bool little)=>little?BinaryPrimitives.ReadUInt16LittleEndian(b):BinaryPrimitives.ReadUInt16BigEndian(b);
 static uint U32(ReadOnlySpan<byte> b,bool little)=>little?BinaryPrimitives.ReadUInt32LittleEndian(b):BinaryPrimitives.ReadUInt32BigEndian(b);
 /// <summary>
 /// Parses a TIFF header ("II" = 73,73 little-endian or "MM" = 77,77 big-endian, magic 42) and
 /// scans only the first IFD for tag 274. That tag must be type SHORT (3) with count 1 and a value
 /// of 1–8. Returns 0 when the tag is absent, and a second occurrence throws.
 /// </summary>
 static int TiffOrientation(ReadOnlySpan<byte> b) {
  Need(b.Length>=8,"Neplatná EXIF hlavička.");bool little=b[0]is 73 && b[1]is 73;Need(little || b[0]is 77 && b[1]is 77,"Neplatná EXIF hlavička.");Need(U16(b[2..],little)==42,"Neplatný EXIF TIFF.");
  // The offset must leave room for the 2-byte entry count, and the count is capped so that every
  // 12-byte entry fits. For example, with 100 bytes and offset 8, p becomes 10 and at most 90/12 =
  // 7 entries are allowed.
  uint off=U32(b[4..],little);Need(off>=8 && off<=b.Length-2,"Neplatný EXIF offset.");int p=(int)off;int n=U16(b[p..],little);p+=2;Need(n<= (b.Length-p)/12,"Neúplný EXIF adresář.");int result=0;
  for(int i=0;i<n;i++,p+=12){if(U16(b[p..],little)==274){Need(result==0 && U16(b[(p+2)..],little)==3 && U32(b[(p+4)..],little)==1,"Neplatná EXIF orientace.");result=U16(b[(p+8)..],little);Need(result>=1 && result<=8,"Neplatná EXIF orientace.");}}
  return result;
 }
 /// <summary>
 /// A value of 0 means "no orientation found". Equal values from several EXIF blocks are accepted,
 /// but differing ones throw.
 /// </summary>
 static void MergeOrientation(ref int orientation,int candidate) {
  if(candidate==0)return;Need(orientation==0 || orientation==candidate,"Rozporná EXIF orientace.");orientation=candidate;
 }
 internal static (int Width,int Height,bool Png,int Orientation) Inspect(byte[] bytes) {
  // The 8-byte PNG signature decides the format; anything else must be JPEG.
  Need(bytes.Length>=8 && bytes.Length<=MaxInput,"Neplatná velikost fotografie (max. 20 MiB).");var data=bytes.AsSpan();int w=0,h=0,orientation=0;bool png=data[..8].SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});
  if(png) {
   // 33 bytes is the 8-byte signature plus a 25-byte IHDR chunk (4 length + 4 type + 13 data + 4
   // CRC). The loop runs only while a 12-byte chunk frame still fits.
   Need(data.Length>=33 && BinaryPrimitives.ReadUInt32BigEndian(data[8..])==13 && data[12..16].SequenceEqual("IHDR"u8),"Neplatná hlavička PNG.");uint pw=BinaryPrimitives.ReadUInt32BigEndian(data[16..]),ph=BinaryPrimitives.ReadUInt32BigEndian(data[20..]);Need(pw<=int.MaxValue && ph<=int.MaxValue,"Neplatné rozměry PNG.");w=(int)pw;h=(int)ph;int p=8;bool end=false;while(p<=data.Length-12) {
   // The data plus CRC must fit, and the CRC covers the type and data. IHDR may appear only at
   // offset 8, and APNG chunks are refused.
   uint n=BinaryPrimitives.ReadUInt32BigEndian(data[p..]);Need(n<=data.Length-p-12,"Poškozené PNG.");ReadOnlySpan<byte> type=data.Slice(p+4,4);Need(ZipCsv.ZipCsvReader.Crc32(data.Slice(p+4,4+(int)n).ToArray())==BinaryPrimitives.ReadUInt32BigEndian(data[(p+8+(int)n)..]),"Kontrolní součet PNG nesouhlasí.");Need(p==8 || !type.SequenceEqual("IHDR"u8),"Duplicitní PNG hlavička.");Need(!type.SequenceEqual("acTL"u8) && !type.SequenceEqual("fcTL"u8) && !type.SequenceEqual("fdAT"u8),"Animované PNG není podporováno.");
   if(type.SequenceEqual("eXIf"u8))MergeOrientation(ref orientation,TiffOrientation(data.Slice(p+8,(int)n)));p+=12+(int)n;
   // IEND must be empty and end exactly at the last byte, so trailing data is rejected.
   if(type.SequenceEqual("IEND"u8)){Need(n==0 && p==data.Length,"Neplatný konec PNG.");end=true;break;}
  }
  Need(end,"Neúplné PNG.");
  } else {
   // JPEG must start with SOI (FF D8).
   Need(data[0]==0xFF && data[1]==0xD8,"Podporovány jsou pouze JPG a PNG.");int p=2;bool scan=false,scanned=false,frame=false,end=false;
   while(p<data.Length) {
    // Inside entropy-coded scan data, skip ahead to the next 0xFF.
    if(scan) {while(p<data.Length && data[p] != 0xFF)p++;if(p==data.Length)break;}
    // Extra 0xFF fill bytes before a marker code are skipped.
    Need(data[p++]==0xFF,"Neplatný JPEG marker.");while(p<data.Length && data[p]==0xFF)p++;Need(p<data.Length,"Neúplný JPEG.");
    // Within a scan, FF00 stuffing and RST0–7 (208–215) belong to the data, so scan mode
    // continues.
    int marker=data[p++];if(scan && (marker is 0 || marker is >=208 and <=215))continue;scan=false;
    // EOI (217) must be the final byte.
    if(marker==217) {Need(p==data.Length,"Data za koncem JPEG.");end=true;break;}
    // Standalone markers (0, TEM, SOI, and RST outside a scan) are invalid here, and a 2-byte
    // length must follow.
    Need(marker is not 0 and not 1 and not 216 and not (>=208 and <=215) && p+2<=data.Length,"Neplatný JPEG marker.");
    // The segment length counts its own two bytes.
    int len=BinaryPrimitives.ReadUInt16BigEndian(data[p..]);Need(len>=2 && len<=data.Length-p,"Neplatný JPEG segment.");
    // C0–CF are SOF markers except DHT (196), JPG (200) and DAC (204).
    bool sof=marker is >=192 and <=207 && marker is not (196 or 200 or 204);
    // Only one baseline, extended or progressive Huffman frame is allowed. After the length (2)
    // and precision (1), height sits at p+3 and width at p+5, which len >= 8 covers.
    if(sof) {Need(!frame && marker is (192 or 193 or 194) && len>=8,"Nepodporovaný JPEG rámec.");h=BinaryPrimitives.ReadUInt16BigEndian(data[(p+3)..]);w=BinaryPrimitives.ReadUInt16BigEndian(data[(p+5)..]);frame=true;}
    // In APP1, the TIFF data starts after the 2-byte length and the 6-byte "Exif\0\0" header.
    if(marker==225 && len>=8 && data.Slice(p+2,6).SequenceEqual("Exif\0\0"u8))MergeOrientation(ref orientation,TiffOrientation(data.Slice(p+8,len-8)));
    // SOS needs a frame first. After its header is skipped, the parser enters scan mode.
    if(marker==218){Need(frame,"JPEG bez rozměrů.");scanned=true;scan=true;}
    p+=len;
   }
   // A valid JPEG needs a frame, at least one scan and EOI.
   Need(frame && scanned && end,"Neúplný JPEG.");
  }
  // The product is computed in long, so even int.MaxValue × int.MaxValue cannot overflow. A
  // missing orientation becomes 1.
  Need(w>0 && h>0 && (long)w*h<=MaxPixels,"Fotografie překračuje limit 40 megapixelů.");return (w,h,png,orientation==0?1:orientation);
 }
 /// <summary>
 /// EXIF orientations 2–8 map to GDI+ rotate/flip, and anything else maps to no change.
 /// </summary>
 internal static RotateFlipType Orientation(int value)=>value switch{2=>RotateFlipType.RotateNoneFlipX,3=>RotateFlipType.Rotate180FlipNone,4=>RotateFlipType.Rotate180FlipX,5=>RotateFlipType.Rotate90FlipX,6=>RotateFlipType.Rotate90FlipNone,7=>RotateFlipType.Rotate270FlipX,8=>RotateFlipType.Rotate270FlipNone,_=>RotateFlipType.RotateNoneFlipNone};
 internal static byte[] Normalize(byte[] input) {
  var info=Inspect(input);using var source=new MemoryStream(input,false);using var image=Image.FromStream(source,true,true);
  // Rotation comes after this check because orientations 5–8 swap width and height.
  Need(image.Width==info.Width && image.Height==info.Height && image.RawFormat.Guid==(info.Png?ImageFormat.Png.Guid:ImageFormat.Jpeg.Guid),"Formát nebo rozměry fotografie nesouhlasí.");
  if(info.Orientation!=1)image.RotateFlip(Orientation(info.Orientation));
  // A white clear means transparent PNG areas come out white in the 24-bit result.
  using var canvas=new Bitmap(Size,Size,PixelFormat.Format24bppRgb);using(var graphics=Graphics.FromImage(canvas)) {
   graphics.Clear(Color.White);graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.PixelOffsetMode=System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;graphics.CompositingQuality=System.Drawing.Drawing2D.CompositingQuality.HighQuality;
   // Centre square crop: for 400×300, side is 300 and the source is (50,0,300,300), scaled to
   // 256×256.
   int side=Math.Min(image.Width,image.Height);graphics.DrawImage(image,new Rectangle(0,0,Size,Size),new Rectangle((image.Width-side)/2,(image.Height-side)/2,side,side),GraphicsUnit.Pixel);
  }
  // Single throws unless exactly one JPEG encoder is installed.
  var encoder=ImageCodecInfo.GetImageEncoders().Single(c=>c.FormatID==ImageFormat.Jpeg.Guid);
  // Qualities are tried from high to low, and the first encoding of at most 131072 bytes is
  // validated and returned.
  foreach(long quality in new long[]{90,80,70,60,45,30,15}) {
   using MemoryStream output=new();using EncoderParameters parameters=new(1);parameters.Param[0]=new(System.Drawing.Imaging.Encoder.Quality,quality);canvas.Save(output,encoder,parameters);
   if(output.Length<=MaxOutput) {var result=output.ToArray();UserRegistry.ValidatePhoto(result);return result;}
  }
  throw new InvalidDataException("Fotografii nelze uložit v limitu 128 KiB.");
 }
 internal static Bitmap Decode(byte[] bytes) {
  // The Bitmap copy keeps the result usable after the source stream and image are disposed.
  UserRegistry.ValidatePhoto(bytes);using var source=new MemoryStream(bytes,false);using var image=Image.FromStream(source,true,true);return new Bitmap(image);
 }
}
