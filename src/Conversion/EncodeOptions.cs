/*
 * Carries the encode quality setting and whether the image has transparent pixels.
 */
namespace CreativeTools.Conversion
{
  public sealed class EncodeOptions
  {
    public int? Quality { get; init; }
    public bool HasAlpha { get; init; }
  }
}
