using System.IO;

namespace CreativeTools.Conversion
{
  public enum SaveDestination
  {
    Original,
    Custom,
  }

  /// <summary>
  /// CustomDir is used only with SaveDestination.Custom. Suffix, when set, goes after the file
  /// name and before the extension.
  /// </summary>
  public sealed class SaveOptions
  {
    public SaveDestination Destination { get; init; }
    public string? CustomDir { get; init; }
    public bool PreventOverwrite { get; init; }
    public string? Suffix { get; init; }
  }

  public static class SaveResolver
  {
    /// <summary>
    /// "C:\img\a.png" to webp with Suffix "_s" gives "C:\img\a_s.webp". With PreventOverwrite an
    /// existing file is never named: "a_s (1).webp", "a_s (2).webp" and so on are tried instead.
    /// </summary>
    public static string ResolveOutputPath(string sourcePath, string outExt, SaveOptions options)
    {
      var directory = (options.Destination == SaveDestination.Custom ? options.CustomDir : null)
          ?? Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
      var baseName = Path.GetFileNameWithoutExtension(sourcePath) + options.Suffix;
      var extension = "." + outExt.TrimStart('.');

      var outPath = Path.Combine(directory, baseName + extension);
      for (var n = 1; options.PreventOverwrite && File.Exists(outPath); n++)
      {
        outPath = Path.Combine(directory, $"{baseName} ({n}){extension}");
      }

      return outPath;
    }
  }
}
