using System.Drawing;

namespace CreativeTools.Conversion
{
  /// <summary>
  /// An image format, keyed by its extension without the dot. FormatRegistry hands out one shared
  /// instance per format, so adapters keep no per-job state.
  /// </summary>
  public interface IAdapter
  {
    string Ext { get; }
  }

  /// <summary>
  /// A format that GDI+ reads and writes in memory.
  /// </summary>
  public interface IFormatAdapter : IAdapter
  {
    Bitmap Decode(string filePath);

    byte[] Encode(Bitmap bitmap, EncodeOptions opts);
  }

  /// <summary>
  /// A format handled by an external tool, which works on files and exchanges pixels through PNG.
  /// </summary>
  public interface IFileFormatAdapter : IAdapter
  {
    /// <summary>Returns the path of a temporary PNG, which the caller must delete.</summary>
    string DecodeToPng(string filePath);

    void EncodeFromPng(string pngPath, string outPath, EncodeOptions opts);
  }
}
