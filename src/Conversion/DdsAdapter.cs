/*
 * Converts DDS files to and from PNG by running the external texconv.exe tool on temporary files.
 * Decoding returns a temporary PNG path that the caller deletes. Encoding chooses BC3 when the
 * image has alpha and BC1 otherwise, then copies the result over the output path.
 */
using System.IO;

namespace CreativeTools.Conversion
{
  public sealed class DdsAdapter : IFileFormatAdapter
  {
    public string Ext => "dds";

    public string DecodeToPng(string filePath)
    {
      return RunTexconvToTempDir(filePath, "png", ddsFormat: null);
    }

    public void EncodeFromPng(string pngPath, string outPath, EncodeOptions opts)
    {
      var format = opts.HasAlpha ? "BC3_UNORM" : "BC1_UNORM";
      var tempDds = RunTexconvToTempDir(pngPath, "dds", format);
      try
      {
        File.Copy(tempDds, outPath, overwrite: true);
      }
      finally
      {
        File.Delete(tempDds);
      }
    }

    private static string RunTexconvToTempDir(string inputPath, string fileType, string? ddsFormat)
    {
      // A fresh directory per run means the one file texconv writes can be found by listing it.
      var tempDir = Path.Combine(Path.GetTempPath(), $"creativetools-dds-{Guid.NewGuid():N}");
      Directory.CreateDirectory(tempDir);
      try
      {
        var args = new List<string> { "-y", "-nologo", "-o", tempDir, "-ft", fileType };
        if (ddsFormat is not null)
        {
          args.AddRange(["-f", ddsFormat]);
        }

        args.Add(inputPath);
        ToolRunner.Run("texconv.exe", [.. args]);

        var produced = Directory.GetFiles(tempDir);
        // Zero or several files mean the output cannot be identified, so the run fails.
        if (produced.Length != 1)
        {
          throw new InvalidOperationException($"texconvの出力ファイルを特定できませんでした（{produced.Length}件検出）");
        }

        // The file is moved out before finally deletes the directory, and the GUID name keeps
        // concurrent runs apart.
        var outsidePath = Path.Combine(
            Path.GetTempPath(),
            $"creativetools-{Guid.NewGuid():N}{Path.GetExtension(produced[0])}");
        File.Move(produced[0], outsidePath);
        return outsidePath;
      }
      finally
      {
        Directory.Delete(tempDir, recursive: true);
      }
    }
  }

}
