/*
 * Wraps System.Drawing for loading, cropping, resizing, encoding and alpha inspection of bitmaps.
 * Decode turns the EXIF orientation into real pixel rotation and returns a copy, so the bitmap
 * holding the file can be disposed at once. Resize always produces 32bpp ARGB, which
 * HasRealTransparency then scans pixel by pixel to tell real transparency from a format that
 * merely allows it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace CreativeTools.Conversion
{
  internal static class GdiImageIO
  {
    private const int OrientationPropertyId = 0x0112;

    public static Bitmap Decode(string filePath)
    {
      try
      {
        using var loaded = new Bitmap(filePath);
        // The copy made below carries no EXIF tags, so the orientation is applied before it.
        ApplyExifOrientation(loaded);
        return new Bitmap(loaded);
      }
      catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException or System.IO.FileNotFoundException)
      {
        // Load failures surface as InvalidDataException with the file name, keeping the original
        // exception as inner.
        throw new System.IO.InvalidDataException(
          $"画像として読み込めませんでした: {System.IO.Path.GetFileName(filePath)}", ex);
      }
    }

    private static void ApplyExifOrientation(Bitmap bitmap)
    {
      if (!bitmap.PropertyIdList.Contains(OrientationPropertyId))
        return;

      // Only the first byte of the tag value is read; values outside 2..8 leave the image
      // unchanged.
      var value = bitmap.GetPropertyItem(OrientationPropertyId)!.Value![0];
      // Example: orientation 6 rotates the pixels 90 degrees clockwise, swapping width and height.
      var rotation = value switch
      {
        2 => RotateFlipType.RotateNoneFlipX,
        3 => RotateFlipType.Rotate180FlipNone,
        4 => RotateFlipType.Rotate180FlipX,
        5 => RotateFlipType.Rotate90FlipX,
        6 => RotateFlipType.Rotate90FlipNone,
        7 => RotateFlipType.Rotate270FlipX,
        8 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
      };
      if (rotation != RotateFlipType.RotateNoneFlipNone)
        bitmap.RotateFlip(rotation);
      // Removing the tag keeps the now-upright bitmap from reporting the old orientation.
      bitmap.RemovePropertyItem(OrientationPropertyId);
    }

    public static Bitmap Resize(Bitmap source, int width, int height)
    {
      var resized = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using var graphics = Graphics.FromImage(resized);
      graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
      graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
      graphics.CompositingQuality = CompositingQuality.HighQuality;
      graphics.DrawImage(source, 0, 0, width, height);
      return resized;
    }

    public static Bitmap Crop(Bitmap source, Rectangle rect)
    {
      // The rectangle must lie within the source bounds; the copy keeps the source pixel format.
      return source.Clone(rect, source.PixelFormat);
    }

    public static byte[] EncodeToBytes(Bitmap bitmap, System.Drawing.Imaging.ImageFormat format)
    {
      using var stream = new MemoryStream();
      bitmap.Save(stream, format);
      return stream.ToArray();
    }

    public static Bitmap FlattenOntoWhite(Bitmap source)
    {
      // Drawing onto an opaque white 24bpp canvas turns transparent areas white.
      var flat = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
      using var graphics = Graphics.FromImage(flat);
      graphics.Clear(Color.White);
      graphics.DrawImage(source, 0, 0, source.Width, source.Height);
      return flat;
    }

    public static bool HasRealTransparency(Bitmap bitmap)
    {
      // Formats without an alpha channel return false without scanning any pixels.
      if (!Image.IsAlphaPixelFormat(bitmap.PixelFormat))
      {
        return false;
      }

      var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
      // Requesting Format32bppArgb makes GDI+ present every row in the same 4-byte layout,
      // whatever the stored format.
      var data = bitmap.LockBits(rect,
          System.Drawing.Imaging.ImageLockMode.ReadOnly,
          System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      try
      {
        var stride = data.Stride;
        // System.Drawing.Image.IsAlphaPixelFormat is true for ARGB and PARGB whatever values
        // end up in the alpha channel, element 3 of each 4-byte pixel.
        var buffer = new byte[stride];
        for (var y = 0; y < bitmap.Height; y++)
        {
          // Rows are copied one at a time by stride, which can exceed Width*4; only the first
          // Width pixels are checked.
          System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + (y * stride), buffer, 0, stride);
          for (var x = 0; x < bitmap.Width; x++)
          {
            // Stops at the first pixel that is not fully opaque; even alpha 0xFE counts as
            // transparency.
            if (buffer[(x * 4) + 3] != 0xFF)
            {
              return true;
            }
          }
        }

        return false;
      }
      finally
      {
        // Unlocked in finally, so the early return also releases the bits.
        bitmap.UnlockBits(data);
      }
    }
  }
}
