using System.IO;

namespace CreativeTools.Conversion
{
  /// <summary>
  /// GDI+ has no WebP codec, so libwebp's own tools do the work: dwebp decodes and cwebp encodes.
  /// They are called by name, so Windows finds them beside the program and Linux on PATH.
  /// </summary>
  public sealed class WebpAdapter : IFileFormatAdapter
  {
    public string Ext => "webp";

    public string DecodeToPng(string filePath)
    {
      var tempPng = Path.Combine(Path.GetTempPath(), $"creativetools-webp-{Guid.NewGuid():N}.png");
      ToolRunner.Run("dwebp", filePath, "-o", tempPng);
      return tempPng;
    }

    public void EncodeFromPng(string pngPath, string outPath, EncodeOptions opts)
    {
      // cwebp keeps the alpha channel of the PNG; without a Quality its default (75) is used.
      var args = new List<string>();
      if (opts.Quality is { } quality)
      {
        args.AddRange(["-q", quality.ToString()]);
      }

      args.AddRange([pngPath, "-o", outPath]);
      ToolRunner.Run("cwebp", [.. args]);
    }
  }
}
