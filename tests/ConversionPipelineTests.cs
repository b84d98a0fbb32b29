/*
 * Runs ConversionPipeline.ConvertBatchAsync end to end on real files in fresh temp folders and
 * checks the written images with TestImages.SizeOf; the last test calls the JPEG and PNG adapters
 * directly. The first test mixes readable and broken sources to show that a batch goes on past a
 * failure. The second gives two jobs the same output name. The third compares how the two GDI+
 * encoders treat alpha.
 */
using System.Collections.Concurrent;
using System.Drawing;
using CreativeTools.Conversion;
using Xunit;

namespace CreativeTools.Tests;

/// <summary>The window's batch: ConvertBatchAsync with the options MainWindow builds.</summary>
public class ConversionPipelineTests
{
    [Fact]
    public async Task WindowBatchCropsResizesAndSavesWithSuffixAndReportsUnreadableFilesAsFailed()
    {
        var sourceFolder = TestImages.NewFolder();
        var outputFolder = TestImages.NewFolder();
        // Both broken files hold plain text under image extensions, so decoding fails for both
        // kinds of reader. The batch is expected to go on and report both as failed, each with an
        // Error.
        var broken = Path.Combine(sourceFolder, "broken.png");
        var brokenWebp = Path.Combine(sourceFolder, "broken.webp");
        File.WriteAllText(broken, "not an image");
        File.WriteAllText(brokenWebp, "not an image");
        string[] paths =
        [
            TestImages.Save(Path.Combine(sourceFolder, "a.png"), 400, 200),
            broken,
            TestImages.Save(Path.Combine(sourceFolder, "b.bmp"), 200, 400),
            brokenWebp,
        ];
        // As MainWindow.BuildResizeOptions fills the pixel fields after construction.
        var resize = new ResizeOptions { Mode = ImageResizeMode.Pixels };
        resize.TargetWidth = 100;
        resize.TargetHeight = null;
        resize.KeepAspect = true;
        // Crop comes before resize. a.png 400x200 is cut to its centre 200x200, then width 100
        // with KeepAspect gives 100x100, and b.bmp 200x400 ends the same. Resizing first would
        // give 100x50 and then a 50x50 crop.
        var request = new ConvertRequest
        {
            OutExt = "jpg",
            Resize = resize,
            Save = new SaveOptions
            {
                Destination = SaveDestination.Custom,
                CustomDir = outputFolder,
                PreventOverwrite = true,
                Suffix = "_web",
            },
            CropRatio = new AspectRatio(1, 1),
        };
        // Progress reports are collected in a thread-safe bag, and their order is not checked
        // until they are sorted by Done.
        var progress = new ConcurrentBag<(int Done, int Total)>();

        var results = await ConversionPipeline.ConvertBatchAsync(
            paths.Select(path => new ConvertJob { SourcePath = path }).ToList(),
            request,
            (done, total, _) => progress.Add((done, total)));

        // Results keep the input order and count, failed jobs included, even though progress order
        // is left open.
        Assert.Equal(paths, results.Select(result => result.SourcePath));
        Assert.Equal([true, false, true, false], results.Select(result => result.Success));
        Assert.False(string.IsNullOrEmpty(results[1].Error));
        Assert.False(string.IsNullOrEmpty(results[3].Error));
        Assert.Equal(Path.Combine(outputFolder, "a_web.jpg"), results[0].OutputPath);
        Assert.Equal("100x100", TestImages.SizeOf(results[0].OutputPath!));
        Assert.Equal("100x100", TestImages.SizeOf(results[2].OutputPath!));
        // Done counts every job once from 1 to 4, failed ones too, each with Total 4.
        Assert.Equal([(1, 4), (2, 4), (3, 4), (4, 4)], progress.OrderBy(report => report.Done));
    }

    [Fact]
    public async Task JobsThatWantOneOutputNameAtOnceGetOneFileEach()
    {
        var folder = TestImages.NewFolder();
        string[] paths =
        [
            TestImages.Save(Path.Combine(folder, "a.png"), 30, 20),
            TestImages.Save(Path.Combine(folder, "a.jpg"), 30, 20),
        ];
        // a.png and a.jpg both resolve to a.webp in their own folder. With PreventOverwrite one of
        // them must get a (1).webp. Which job gets which name is not fixed, so the paths are
        // sorted before comparing.
        var request = new ConvertRequest
        {
            OutExt = "webp",
            Resize = new ResizeOptions(),
            Save = new SaveOptions { PreventOverwrite = true },
        };

        var results = await ConversionPipeline.ConvertBatchAsync(
            paths.Select(path => new ConvertJob { SourcePath = path }).ToList(), request);

        Assert.Equal(
            [Path.Combine(folder, "a (1).webp"), Path.Combine(folder, "a.webp")],
            results.Select(result => result.OutputPath!).OrderBy(path => path));
        // Default ResizeOptions mean Original mode, so both images stay 30x20.
        Assert.All(results, result => Assert.Equal("30x20", TestImages.SizeOf(result.OutputPath!)));
    }

    [Fact]
    public void JpegFlattensTransparencyOntoWhiteWhilePngKeepsIt()
    {
        // The right half of clear.png is fully transparent, and pixel (15,10) lies in that half.
        var source = TestImages.Save(Path.Combine(TestImages.NewFolder(), "clear.png"), 20, 20, transparent: true);
        using var bitmap = new PngAdapter().Decode(source);

        using var png = new Bitmap(new MemoryStream(new PngAdapter().Encode(bitmap, new EncodeOptions())));
        using var jpeg = new Bitmap(new MemoryStream(new JpegAdapter().Encode(bitmap, new EncodeOptions())));

        // PNG keeps alpha 0 there. JPEG has no alpha, so the flattened pixel must be near white,
        // with some room left for compression error.
        Assert.Equal(0, png.GetPixel(15, 10).A);
        Assert.True(jpeg.GetPixel(15, 10) is { R: > 240, G: > 240, B: > 240 });
    }
}
