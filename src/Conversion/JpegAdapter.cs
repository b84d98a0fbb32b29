using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CreativeTools.Conversion
{
  /// <summary>
  /// JPEG has no alpha, so transparent areas are flattened onto white. Without a Quality the
  /// GDI+ default quality is used.
  /// </summary>
  public sealed class JpegAdapter : IFormatAdapter
  {
    public string Ext => "jpg";

    public Bitmap Decode(string filePath) => GdiImageIO.Decode(filePath);

    public byte[] Encode(Bitmap bitmap, EncodeOptions opts)
    {
      using var flat = GdiImageIO.FlattenOntoWhite(bitmap);
      if (opts.Quality is not { } quality)
      {
        return GdiImageIO.EncodeToBytes(flat, ImageFormat.Jpeg);
      }

      var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
      using var parameters = new EncoderParameters(1);
      parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
      using var stream = new MemoryStream();
      flat.Save(stream, codec, parameters);
      return stream.ToArray();
    }
  }
}
