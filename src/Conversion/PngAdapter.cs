using System.Drawing;
using System.Drawing.Imaging;

namespace CreativeTools.Conversion
{
  /// <summary>
  /// EncodeOptions are ignored; PNG keeps the alpha channel as it is.
  /// </summary>
  public sealed class PngAdapter : IFormatAdapter
  {
    public string Ext => "png";

    public Bitmap Decode(string filePath) => GdiImageIO.Decode(filePath);

    public byte[] Encode(Bitmap bitmap, EncodeOptions opts)
        => GdiImageIO.EncodeToBytes(bitmap, ImageFormat.Png);
  }
}
