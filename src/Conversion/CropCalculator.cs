/*
 * Computes the largest centered rectangle with a given aspect ratio that fits inside an image, for
 * use as a crop region.
 */
using System.Drawing;

namespace CreativeTools.Conversion
{
  public readonly record struct AspectRatio(int Width, int Height)
  {
    public double Value => (double)Width / Height;
    public string Label => $"{Width}:{Height}";
  }

  public static class CropCalculator
  {
    /// <summary>
    /// 元画像サイズとアスペクト比から、最大中央のクロップ領域を算出する
    /// </summary>
    public static Rectangle CalculateCropRect(ImageSize original, AspectRatio ratio)
    {
      var originalRatio = (double)original.Width / original.Height;
      var targetRatio = ratio.Value;

      int cropWidth, cropHeight;
      // Example: 4000x3000 (1.333) cropped to 1:1 keeps height 3000, width becomes 3000, giving
      // x=500 and y=0.
      if (originalRatio > targetRatio)
      {
        cropHeight = original.Height;
        cropWidth = Math.Max(1, (int)Math.Round(original.Height * targetRatio));
      }
      else
      {
        cropWidth = original.Width;
        cropHeight = Math.Max(1, (int)Math.Round(original.Width / targetRatio));
      }

      var x = (original.Width - cropWidth) / 2;
      var y = (original.Height - cropHeight) / 2;
      return new Rectangle(x, y, cropWidth, cropHeight);
    }
  }
}
