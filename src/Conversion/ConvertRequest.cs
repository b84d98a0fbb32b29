namespace CreativeTools.Conversion;

/// <summary>
/// Settings shared by every job in one batch; CropRatio null when the crop tag is empty.
/// </summary>
public class ConvertRequest
{
    public string OutExt { get; set; } = "png";
    public ResizeOptions Resize { get; set; } = new ResizeOptions();
    public SaveOptions Save { get; set; } = new SaveOptions();
    public AspectRatio? CropRatio { get; set; }
}
