namespace CreativeTools.Conversion
{
  public readonly record struct ImageSize(int Width, int Height);

  public enum ImageResizeMode
  {
    Original,
    Percent,
    Pixels,
  }

  /// <summary>
  /// Percent is used in Percent mode, TargetWidth and TargetHeight in Pixels mode; a side left
  /// null is unset.
  /// </summary>
  public sealed class ResizeOptions
  {
    public ImageResizeMode Mode { get; set; } = ImageResizeMode.Original;
    public double Percent { get; set; } = 100;
    public int? TargetWidth { get; set; }
    public int? TargetHeight { get; set; }
    public bool KeepAspect { get; set; } = true;
  }

  public static class ResizeCalculator
  {
    /// <summary>
    /// With KeepAspect a side left unset follows the other by the image's ratio, and two sides
    /// fit the image inside that box; without it an unset side keeps its length. No side goes
    /// below one pixel. For example, 400x200 at 50% gives 200x100, and into 100x100 with
    /// KeepAspect gives 100x50.
    /// </summary>
    public static ImageSize CalculateTargetSize(ImageSize original, ResizeOptions options)
    {
      double width = original.Width;
      double height = original.Height;

      if (options.Mode == ImageResizeMode.Percent)
      {
        width = original.Width * options.Percent / 100;
        height = original.Height * options.Percent / 100;
      }
      else if (options.Mode == ImageResizeMode.Pixels && !options.KeepAspect)
      {
        width = options.TargetWidth ?? original.Width;
        height = options.TargetHeight ?? original.Height;
      }
      else if (options.Mode == ImageResizeMode.Pixels && (options.TargetWidth is not null || options.TargetHeight is not null))
      {
        // An unset side sets no bound, so the scale comes from the side or sides that are set.
        var scale = Math.Min(
            options.TargetWidth is { } w ? (double)w / original.Width : double.MaxValue,
            options.TargetHeight is { } h ? (double)h / original.Height : double.MaxValue);
        width = original.Width * scale;
        height = original.Height * scale;
      }

      return new ImageSize(
          Math.Max(1, (int)Math.Round(width)),
          Math.Max(1, (int)Math.Round(height)));
    }
  }
}
