/*
 * Maps a file extension to one shared adapter instance per format, accepting a leading dot and any
 * letter case.
 */
namespace CreativeTools.Conversion
{
  public static class FormatRegistry
  {
    private static readonly PngAdapter Png = new();
    private static readonly JpegAdapter Jpeg = new();
    private static readonly BmpAdapter Bmp = new();
    private static readonly WebpAdapter Webp = new();
    private static readonly DdsAdapter Dds = new();

    public static readonly string[] SupportedExtensions = ["png", "jpg", "jpeg", "webp", "bmp", "dds"];

    /// <summary>
    /// Both jpg and jpeg map to the same adapter; any other extension throws NotSupportedException,
    /// which ConvertOne turns into a failed result.
    /// </summary>
    public static IAdapter GetAdapter(string ext) => Normalize(ext) switch
    {
      "png" => Png,
      "jpg" or "jpeg" => Jpeg,
      "bmp" => Bmp,
      "webp" => Webp,
      "dds" => Dds,
      var other => throw new NotSupportedException($"未対応の画像形式です: .{other}"),
    };

    public static bool IsSupportedExtension(string ext) => SupportedExtensions.Contains(Normalize(ext));

    private static string Normalize(string ext) => ext.TrimStart('.').ToLowerInvariant();
  }
}
