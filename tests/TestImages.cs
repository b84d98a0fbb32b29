/*
 * Makes test images and measures outputs. NewFolder gives each test its own folder under the temp
 * path. Save draws a two-colour image and writes it in the format its extension names. SizeOf asks
 * ImageMagick rather than GDI+ for the size, so the check does not rest on the readers being
 * tested.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using CreativeTools.Conversion;

namespace CreativeTools.Tests;

/// <summary>Images that the tests make, and ImageMagick's reading of what the program wrote.</summary>
internal static class TestImages
{
    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"creativetools-test-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Left half red; right half blue, or fully transparent.</summary>
    public static string Save(string path, int width, int height, bool transparent = false)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(transparent ? Color.Transparent : Color.Blue))
        {
            graphics.Clear(Color.Red);
            // SourceCopy makes the transparent brush replace the red pixels; with the default
            // blending they would stay red.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            // width - width/2 covers the odd column: for width 5 the fill starts at 2 and is 3
            // wide.
            graphics.FillRectangle(brush, width / 2, 0, width - (width / 2), height);
        }

        switch (Path.GetExtension(path))
        {
            case ".webp":
                // WebP goes through a PNG written next to the target by this same method, which
                // cwebp then encodes. The PNG is deleted so it does not count as an extra file in
                // the folder.
                var png = Save(path + ".png", width, height, transparent);
                new WebpAdapter().EncodeFromPng(png, path, new EncodeOptions());
                File.Delete(png);
                break;
            case ".jpg":
                bitmap.Save(path, ImageFormat.Jpeg);
                break;
            case ".bmp":
                bitmap.Save(path, ImageFormat.Bmp);
                break;
            default:
                bitmap.Save(path, ImageFormat.Png);
                break;
        }

        return path;
    }

    /// <summary>"WIDTHxHEIGHT" as ImageMagick reads the file.</summary>
    public static string SizeOf(string path)
    {
        // The exit code is not checked: if identify fails, the returned text is empty or partial
        // and the size assertion fails. Output is read before WaitForExit so a full pipe cannot
        // stall the tool.
        var startInfo = new ProcessStartInfo("identify-im6.q16", $"-format %wx%h \"{path}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(startInfo)!;
        var size = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return size;
    }
}
