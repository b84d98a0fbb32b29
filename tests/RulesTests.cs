/*
 * Unit checks of the rules under the jobs. Some touch only values; others use the file system, an
 * EXIF-tagged JPEG and the current user's registry. Every row of the first theory must fail all
 * three CliArgs parsers, partly because each parser finds no flag of its own. The other tests
 * compare fixed inputs with worked results for file walking, crop, resize, naming, orientation and
 * menu registration.
 */
using System.Drawing;
using System.Drawing.Imaging;
using CreativeTools.Conversion;
using Microsoft.Win32;
using Xunit;

namespace CreativeTools.Tests;

/// <summary>The rules the jobs rest on: arguments, file lists, crop, resize, naming, EXIF, registry.</summary>
public class RulesTests
{
    /// <summary>
    /// The rows cover an unsupported format, no path at all, a path starting with -- that counts as
    /// a flag, a ratio with three parts, a non-number, a zero ratio side, and a resize that is not
    /// a number or is zero.
    /// </summary>
    [Theory]
    [InlineData("--convert-to=gif", "a.png")]
    [InlineData("--convert-to=png")]
    [InlineData("--convert-to=png", "--a.png")]
    [InlineData("--crop-to=16:9:1", "a.png")]
    [InlineData("--crop-to=16:x", "a.png")]
    [InlineData("--crop-to=0:9", "a.png")]
    [InlineData("--resize-to=abc", "a.png")]
    [InlineData("--resize-to=0", "a.png")]
    public void CliArgsRejectBadFlagsAndMissingPaths(params string[] args)
    {
        Assert.Null(CliArgs.ParseQuickConvert(args));
        Assert.Null(CliArgs.ParseQuickCrop(args));
        Assert.Null(CliArgs.ParseQuickResize(args));
    }

    [Fact]
    public void CliArgsTakeTheFirstFlagAndEveryArgumentThatIsNoFlag()
    {
        // Only the first --convert-to counts, and its value is lowercased. The second one and
        // --other are dropped, and both plain arguments are kept in order.
        var request = CliArgs.ParseQuickConvert(["a.png", "--convert-to=WEBP", "--convert-to=jpg", "--other", "b"])!;

        Assert.Equal("webp", request.TargetFormat);
        Assert.Equal(["a.png", "b"], request.RawPaths);
    }

    [Fact]
    public void FileWalkerFindsSupportedImagesInEveryFolderAndSkipsTheRest()
    {
        var folder = TestImages.NewFolder();
        var nested = Path.Combine(folder, "sub", "deeper");
        Directory.CreateDirectory(nested);
        var deep = TestImages.Save(Path.Combine(nested, "deep.png"), 2, 2);
        var upper = TestImages.Save(Path.Combine(folder, "UPPER.JPG"), 2, 2);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

        // The folder is walked down into sub\deeper, and UPPER.JPG matches despite its case.
        // notes.txt and the missing path are dropped. upper comes back twice because it is found
        // in the folder and is also named on its own.
        var files = FileWalker.ExpandToImageFiles([folder, Path.Combine(folder, "missing.png"), upper]);

        // Order is not part of the rule, so both sides are sorted.
        Assert.Equal(new[] { deep, upper, upper }.OrderBy(path => path), files.OrderBy(path => path));
    }

    [Theory]
    [InlineData(1920, 1080, 1, 1, 420, 0, 1080, 1080)]
    [InlineData(100, 300, 16, 9, 0, 122, 100, 56)]
    public void CropIsTheLargestCentredAreaOfTheRatio(int width, int height, int ratioWidth, int ratioHeight, int x, int y, int cropWidth, int cropHeight)
    {
        // 1920x1080 at 1:1 keeps the full height, 1080, centred at x = (1920-1080)/2 = 420.
        // 100x300 at 16:9 keeps the width, and 100*9/16 = 56.25 rounds to 56, at y = (300-56)/2 =
        // 122.
        var rect = CropCalculator.CalculateCropRect(new ImageSize(width, height), new AspectRatio(ratioWidth, ratioHeight));

        Assert.Equal(new Rectangle(x, y, cropWidth, cropHeight), rect);
    }

    [Theory]
    [InlineData(ImageResizeMode.Original, 50, 100, 100, true, 400, 200)]
    [InlineData(ImageResizeMode.Percent, 50, null, null, true, 200, 100)]
    [InlineData(ImageResizeMode.Percent, 0.1, null, null, true, 1, 1)]
    [InlineData(ImageResizeMode.Pixels, 100, null, 100, true, 200, 100)]
    [InlineData(ImageResizeMode.Pixels, 100, 100, 100, true, 100, 50)]
    [InlineData(ImageResizeMode.Pixels, 100, null, null, true, 400, 200)]
    [InlineData(ImageResizeMode.Pixels, 100, 100, null, false, 100, 200)]
    public void ResizeFollowsModeAndAspect(ImageResizeMode mode, double percent, int? width, int? height, bool keepAspect, int expectedWidth, int expectedHeight)
    {
        var options = new ResizeOptions { Mode = mode, Percent = percent, TargetWidth = width, TargetHeight = height, KeepAspect = keepAspect };

        // From 400x200, Original ignores Percent and the targets. 0.1% gives 0.4x0.2, which rounds
        // to zero and is raised to 1x1. A height of 100 alone scales by 0.5 to 200x100. A 100x100
        // box takes the smaller scale, 0.25, for 100x50. With no side set the size stays 400x200.
        // Without KeepAspect the unset height stays 200.
        var size = ResizeCalculator.CalculateTargetSize(new ImageSize(400, 200), options);

        Assert.Equal(new ImageSize(expectedWidth, expectedHeight), size);
    }

    [Fact]
    public void SaveNamesTakeTheNextFreeNameOnlyWhenOverwriteIsPrevented()
    {
        var folder = TestImages.NewFolder();
        var source = Path.Combine(folder, "photo.jpg");
        File.WriteAllText(Path.Combine(folder, "photo.webp"), "");
        File.WriteAllText(Path.Combine(folder, "photo (1).webp"), "");

        // photo.webp and photo (1).webp both exist, so the search stops at photo (2).webp; the
        // source file itself need not exist.
        var kept = SaveResolver.ResolveOutputPath(source, "webp", new SaveOptions { PreventOverwrite = true });
        var overwritten = SaveResolver.ResolveOutputPath(source, "webp", new SaveOptions());

        Assert.Equal(Path.Combine(folder, "photo (2).webp"), kept);
        // Without PreventOverwrite the plain name comes back even though a file already has it.
        Assert.Equal(Path.Combine(folder, "photo.webp"), overwritten);
    }

    [Fact]
    public void ExifOrientationTurnsThePixelsUpright()
    {
        var path = TestImages.Save(Path.Combine(TestImages.NewFolder(), "turned.jpg"), 40, 20);
        // An EXIF segment holding only Orientation = 6 (turn 90 degrees clockwise), after the JPEG's SOI.
        byte[] exif =
        [
            0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0, 1, 0,
            0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0,
        ];
        var jpeg = File.ReadAllBytes(path);
        // The segment goes in after the first two bytes, so the file is still a JPEG and its first
        // segment carries the orientation.
        File.WriteAllBytes(path, [.. jpeg.Take(2), .. exif, .. jpeg.Skip(2)]);

        using var bitmap = new JpegAdapter().Decode(path);

        // Turned upright, the 40x20 image becomes 20x40, and pixel (10,5) near the top must be
        // red. Property 0x0112, the EXIF Orientation tag, must also be gone from the decoded
        // bitmap.
        Assert.Equal(new Size(20, 40), bitmap.Size);
        Assert.True(bitmap.GetPixel(10, 5) is { R: > 200, B: < 60 }, "the red left half is now on top");
        Assert.DoesNotContain(0x0112, bitmap.PropertyIdList);
    }

    [Fact]
    public void ContextMenuIsRegisteredOnlyWhenEveryKeyIsThereAndTheTrialCannotRegister()
    {
        // These are ten keys under HKEY_CURRENT_USER\Software\Classes: the same five under *
        // (every file) and under Directory. keys[0] is the shell verb for all files.
        var keys = (from root in new[] { "*", "Directory" }
                    from key in new[] { @"shell\CreativeSupportTool", @"ContextMenus\CreativeSupportTool", @"ContextMenus\CreativeSupportToolConvert", @"ContextMenus\CreativeSupportToolCrop", @"ContextMenus\CreativeSupportToolResize" }
                    select $@"Software\Classes\{root}\{key}").ToList();
        try
        {
            // Every key but the first is created, so IsRegistered must stay false until that last
            // key is added.
            foreach (var key in keys.Skip(1))
            {
                Registry.CurrentUser.CreateSubKey(key)!.Dispose();
            }

            Assert.False(ExplorerContextMenu.IsRegistered());
            Registry.CurrentUser.CreateSubKey(keys[0])!.Dispose();
            Assert.True(ExplorerContextMenu.IsRegistered());
            // Register must throw even though every key now exists.
            Assert.Throws<InvalidOperationException>(ExplorerContextMenu.Register);
        }
        finally
        {
            // The test changes the real user registry, so every key is removed again. The false
            // argument keeps DeleteSubKeyTree from throwing when a key is absent.
            keys.ForEach(key => Registry.CurrentUser.DeleteSubKeyTree(key, false));
        }
    }
}
