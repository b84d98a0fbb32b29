/*
 * Converts a batch of image files in parallel: each job is decoded, optionally cropped to an
 * aspect ratio, resized, and written to an output path. ConvertBatchAsync limits how many jobs run
 * at once and stores each result at its job's index, so the returned list follows input order
 * whatever the completion order. ConvertOne picks input and output adapters by extension: adapters
 * implementing IFileFormatAdapter exchange pixels through a temporary PNG on disk, and the others
 * work on bitmaps directly. Any exception inside a job becomes an unsuccessful result instead of
 * propagating.
 */
using System.Drawing;
using System.IO;

namespace CreativeTools.Conversion
{
  public sealed class ConvertJob
  {
    public required string SourcePath { get; init; }
  }

  public sealed class ConvertRequest
  {
    public required string OutExt { get; init; }
    public required ResizeOptions Resize { get; init; }
    public required SaveOptions Save { get; init; }
    public int? Quality { get; init; }
    public AspectRatio? CropRatio { get; init; }
  }

  public sealed class ConvertResult
  {
    public required string SourcePath { get; init; }
    public string? OutputPath { get; init; }
    public required bool Success { get; init; }
    public string? Error { get; init; }
  }

  /// <summary>
  /// Raised once per finished job; done counts the finished jobs so far.
  /// </summary>
  public delegate void ProgressCallback(int done, int total, ConvertResult result);

  public static class ConversionPipeline
  {
    /// <summary>
    /// Reads and writes the intermediate PNG files used with file-based adapters.
    /// </summary>
    private static readonly PngAdapter PngAdapterInstance = new();
    /// <summary>
    /// Serializes output-path resolution together with creating an empty file there, so each job's
    /// chosen path exists on disk before another job resolves its own.
    /// </summary>
    private static readonly object OutputPathLock = new();

    public static async Task<List<ConvertResult>> ConvertBatchAsync(
        IReadOnlyList<ConvertJob> jobs,
        ConvertRequest request,
        ProgressCallback? onProgress = null)
    {
      // Processor count clamped to 1..8; for example, 12 cores give 8 workers and 4 cores give 4.
      var poolSize = Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
      using var semaphore = new SemaphoreSlim(poolSize);
      // Each slot is written by exactly one task, which is what keeps the results in job order.
      var results = new ConvertResult[jobs.Count];
      var done = 0;

      var tasks = jobs.Select(async (job, index) =>
      {
        await semaphore.WaitAsync();
        try
        {
          var result = await Task.Run(() => ConvertOne(job, request));
          results[index] = result;
          // Interlocked keeps the count exact when jobs finish together; the callback can
          // therefore run from several threads at once.
          var finished = Interlocked.Increment(ref done);
          onProgress?.Invoke(finished, jobs.Count, result);
        }
        finally
        {
          // Released in finally so a slot is returned even if the progress callback throws.
          semaphore.Release();
        }
      });

      await Task.WhenAll(tasks);
      return [.. results];
    }

    private static ConvertResult ConvertOne(ConvertJob job, ConvertRequest request)
    {
      string? tempDecodedPng = null;
      string? createdOutPath = null;
      try
      {
        var ext = Path.GetExtension(job.SourcePath);
        // An unsupported extension throws here and is reported as a failed result by the catch
        // below.
        var inAdapter = FormatRegistry.GetAdapter(ext);
        var outAdapter = FormatRegistry.GetAdapter(request.OutExt);

        Bitmap source;
        if (inAdapter is IFileFormatAdapter fileInAdapter)
        {
          // The returned temporary PNG path is recorded first so the outer finally deletes it on
          // every path.
          tempDecodedPng = fileInAdapter.DecodeToPng(job.SourcePath);
          source = PngAdapterInstance.Decode(tempDecodedPng);
        }
        else
        {
          source = ((IFormatAdapter)inAdapter).Decode(job.SourcePath);
        }

        using (source)
        {
          // Both branches produce a separately owned bitmap; without a crop ratio it is a plain
          // copy of the source.
          using var cropped = request.CropRatio is { } ratio
              ? GdiImageIO.Crop(source, CropCalculator.CalculateCropRect(new ImageSize(source.Width, source.Height), ratio))
              : new Bitmap(source);

          var target = ResizeCalculator.CalculateTargetSize(new ImageSize(cropped.Width, cropped.Height), request.Resize);
          // Resampling is skipped when the size is unchanged, but a copy is still taken so every
          // bitmap here has a single owner.
          using var resized = (target.Width == cropped.Width && target.Height == cropped.Height)
              ? new Bitmap(cropped)
              : GdiImageIO.Resize(cropped, target.Width, target.Height);

          string outPath;
          lock (OutputPathLock)
          {
            outPath = SaveResolver.ResolveOutputPath(job.SourcePath, request.OutExt, request.Save);
            // The empty file reserves the name; createdOutPath is set only after creation, so the
            // catch deletes only a file this job made.
            File.Create(outPath).Dispose();
            createdOutPath = outPath;
          }

          // HasAlpha is decided from the actual alpha values, not just from the pixel format.
          var encodeOpts = new EncodeOptions
          {
            Quality = request.Quality,
            HasAlpha = GdiImageIO.HasRealTransparency(resized),
          };

          if (outAdapter is IFileFormatAdapter fileOutAdapter)
          {
            var pngBytes = PngAdapterInstance.Encode(resized, encodeOpts);
            // A GUID file name keeps the temporary files of concurrent jobs apart.
            var tempEncodePng = Path.Combine(Path.GetTempPath(), $"creativetools-encode-{Guid.NewGuid():N}.png");
            File.WriteAllBytes(tempEncodePng, pngBytes);
            try
            {
              fileOutAdapter.EncodeFromPng(tempEncodePng, outPath, encodeOpts);
            }
            finally
            {
              File.Delete(tempEncodePng);
            }
          }
          else
          {
            var bytes = ((IFormatAdapter)outAdapter).Encode(resized, encodeOpts);
            File.WriteAllBytes(outPath, bytes);
          }

          return new ConvertResult { SourcePath = job.SourcePath, OutputPath = outPath, Success = true };
        }
      }
      catch (Exception ex)
      {
        // A failed job leaves no output behind, and only the exception message is kept in the result.
        if (createdOutPath is not null)
        {
          File.Delete(createdOutPath);
        }

        return new ConvertResult { SourcePath = job.SourcePath, Success = false, Error = ex.Message };
      }
      finally
      {
        if (tempDecodedPng is not null)
        {
          File.Delete(tempDecodedPng);
        }
      }
    }
  }
}
