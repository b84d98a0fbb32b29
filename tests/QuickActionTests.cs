/*
 * Runs the quick actions, including a DDS round trip, the way the right-click menu starts them: an
 * argument array is parsed by CliArgs and the result goes to QuickConvert. The tests then check
 * the files left in a temp folder. Folders given as arguments are expanded to their images.
 * Outputs land beside their sources under the next free name, as the (1) names show.
 */
using System.Text;
using Xunit;

namespace CreativeTools.Tests;

/// <summary>
/// The right-click actions as App.OnStartup runs them: the argument array through CliArgs, then
/// QuickConvert, which reports in a tray balloon.
/// </summary>
public class QuickActionTests
{
    [Theory]
    [InlineData("png")]
    [InlineData("jpg")]
    [InlineData("bmp")]
    [InlineData("webp")]
    public async Task ConvertToWritesEveryImageInTheTargetFormatAndKeepsTheOriginals(string format)
    {
        var folder = TestImages.NewFolder();
        string[] sources =
        [
            TestImages.Save(Path.Combine(folder, "a.png"), 30, 20, transparent: true),
            TestImages.Save(Path.Combine(folder, "b.jpg"), 30, 20),
            TestImages.Save(Path.Combine(folder, "c.bmp"), 30, 20),
            TestImages.Save(Path.Combine(folder, "d.webp"), 30, 20),
        ];
        // The bytes of every source are kept so the end of the test can prove no original was
        // changed, including the one already in the target format.
        var before = sources.ToDictionary(path => path, File.ReadAllBytes);

        // The format is passed in upper case, and CliArgs lowercases it.
        await QuickConvert.RunAsync(CliArgs.ParseQuickConvert([$"--convert-to={format.ToUpperInvariant()}", folder])!);

        // Anything new in the folder counts as an output. One is expected per source, including
        // the source already in the target format, which gets a second file.
        var outputs = Directory.GetFiles(folder).Except(sources).ToList();
        Assert.Equal(4, outputs.Count);
        Assert.All(outputs, output =>
        {
            Assert.EndsWith("." + format, output);
            Assert.Equal("30x20", TestImages.SizeOf(output));
        });
        Assert.All(sources, source => Assert.Equal(before[source], File.ReadAllBytes(source)));
    }

    [Fact]
    public async Task CropToCutsTheCentreOfEachImageAndKeepsItsFormat()
    {
        var folder = TestImages.NewFolder();
        var wide = TestImages.Save(Path.Combine(folder, "wide.png"), 320, 320);
        var tall = TestImages.Save(Path.Combine(folder, "tall.jpg"), 90, 160);

        // wide.png is square, so 16:9 keeps the full width of 320 and 180 rows. tall.jpg keeps its
        // 90 columns and 90*9/16 = 50.625 rows, rounded to 51. Both outputs take a (1) name
        // because the plain name is the source itself.
        await QuickConvert.RunCropAsync(CliArgs.ParseQuickCrop(["--crop-to=16:9", wide, tall])!);

        Assert.Equal("320x180", TestImages.SizeOf(Path.Combine(folder, "wide (1).png")));
        Assert.Equal("90x51", TestImages.SizeOf(Path.Combine(folder, "tall (1).jpg")));
        Assert.Equal("320x320", TestImages.SizeOf(wide));
    }

    [Fact]
    public async Task ResizeToScalesOnlyTheFirstFiveImagesOfTheTrial()
    {
        var folder = TestImages.NewFolder();
        for (var i = 0; i < 7; i++)
        {
            TestImages.Save(Path.Combine(folder, $"{i}.png"), 40, 20);
        }

        // Seven images go in, but only five outputs are expected, each at 50%: 40x20 becomes
        // 20x10.
        await QuickConvert.RunResizeAsync(CliArgs.ParseQuickResize(["--resize-to=50", folder])!);

        // The pattern matches only outputs, since the sources are named 0.png to 6.png.
        var outputs = Directory.GetFiles(folder, "* (1).png");
        Assert.Equal(5, outputs.Length);
        Assert.All(outputs, output => Assert.Equal("20x10", TestImages.SizeOf(output)));
    }

    [Fact]
    public async Task ConvertToDdsUsesBc1WhenOpaqueAndBc3WithTransparencyAndReadsBack()
    {
        var folder = TestImages.NewFolder();
        // At 64x32 both sides are multiples of four, the block size of BC1 and BC3.
        TestImages.Save(Path.Combine(folder, "opaque.png"), 64, 32);
        TestImages.Save(Path.Combine(folder, "clear.png"), 64, 32, transparent: true);

        await QuickConvert.RunAsync(CliArgs.ParseQuickConvert(["--convert-to=dds", folder])!);

        // The FourCC shows which block format was chosen: DXT1 for the opaque image and DXT5 for
        // the one with transparent pixels.
        Assert.Equal("DXT1", FourCc(Path.Combine(folder, "opaque.dds")));
        Assert.Equal("DXT5", FourCc(Path.Combine(folder, "clear.dds")));

        // This reads the DDS back. clear.png already exists, so the output is clear (1).png.
        await QuickConvert.RunAsync(CliArgs.ParseQuickConvert(["--convert-to=png", Path.Combine(folder, "clear.dds")])!);

        Assert.Equal("64x32", TestImages.SizeOf(Path.Combine(folder, "clear (1).png")));
    }

    // The pixel format's FourCC stands at byte 84 of a DDS header.
    private static string FourCc(string ddsPath) => Encoding.ASCII.GetString(File.ReadAllBytes(ddsPath), 84, 4);
}
