/*
 * Loads the two embedded Open Sans fonts into unmanaged memory once, when the type is first used,
 * and registers them with GDI and with a private font collection. Any failure falls back to Arial.
 * Font builds sizes and weights from the family it loaded, and Logo returns the embedded PNG.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
namespace AlnoRio.Inventario;
internal static class Brand
{
 private static readonly PrivateFontCollection Fonts=new();
 /// <summary>
 /// Keeps the font buffers referenced, since the collection reads the fonts from that memory.
 /// </summary>
 private static readonly List<IntPtr> FontMemory=[];
 [DllImport("gdi32.dll")][DefaultDllImportSearchPaths(DllImportSearchPath.System32)]private static extern IntPtr AddFontMemResourceEx(IntPtr font,uint size,IntPtr reserved,ref uint count);
 private static FontFamily LoadFonts(){try{foreach(string file in new[]{"OpenSans-Regular.ttf","OpenSans-Bold.ttf"}){using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Brand."+file)!;using var ms=new MemoryStream();stream.CopyTo(ms);var bytes=ms.ToArray();var pointer=Marshal.AllocCoTaskMem(bytes.Length);Marshal.Copy(bytes,0,pointer,bytes.Length);FontMemory.Add(pointer);uint installed=0;AddFontMemResourceEx(pointer,(uint)bytes.Length,IntPtr.Zero,ref installed);Fonts.AddMemoryFont(pointer,bytes.Length);}return Fonts.Families.First();}catch{return new FontFamily("Arial");}}
 /// <summary>
 /// Static initializers run in textual order, so Fonts and FontMemory must stay declared above this
 /// line.
 /// </summary>
 private static readonly FontFamily Family=LoadFonts();
internal static Font Font(float size,bool bold=false)=>new(Family,size,bold?FontStyle.Bold:FontStyle.Regular);
 /// <summary>
 /// The copy into a new Bitmap lets both the stream and the decoded image be disposed, because
 /// Image.FromStream needs its stream to stay open.
 /// </summary>
 internal static Image Logo(){using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Brand.logo.png")!;using var image=Image.FromStream(stream);return new Bitmap(image);}
}
