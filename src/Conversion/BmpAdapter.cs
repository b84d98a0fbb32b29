/*
 * Decodes BMP files through the shared GDI+ loader and encodes bitmaps as BMP bytes, ignoring the
 * encode options.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace CreativeTools.Conversion
{
  public sealed class BmpAdapter : IFormatAdapter
  {
    public string Ext => "bmp";

    public Bitmap Decode(string filePath) => GdiImageIO.Decode(filePath);

    public byte[] Encode(Bitmap bitmap, EncodeOptions opts)
        => GdiImageIO.EncodeToBytes(bitmap, ImageFormat.Bmp);
  }
}
