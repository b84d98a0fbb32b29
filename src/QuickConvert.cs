/*
 * Handles context-menu actions that crop to a ratio, resize by percent, or convert to a chosen
 * format, each on at most five image files expanded from the given paths. Crop and resize group
 * the files by lowercase extension and run one batch per group, using that extension as the output
 * format, so every file keeps its format. Plain conversion runs a single batch with the target
 * format. All three use the Original save destination with overwrite prevention, log each failure
 * and the totals, then show a balloon notification that blocks the calling thread for four
 * seconds.
 */
using CreativeTools.Conversion;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace CreativeTools
{
  public static class QuickConvert
  {
    public static async Task RunCropAsync(QuickCropRequest req)
    {
      Logger.Info(
          "右クリックメニューから即時切り抜き",
          $"ratio={req.Ratio.Label} paths={string.Join(",", req.RawPaths)}"
      );

      // An empty list only shows a notification; no batch runs.
      var files = ExpandWithTrialCap(req.RawPaths);
      if (files.Count == 0)
      {
        ShowNotification("対応する画像が見つかりませんでした");
        return;
      }

      var totalSuccess = 0;
      var totalFailed = 0;
      // Example: a.PNG and b.png form the group "png", and c.jpg forms "jpg"; the key becomes
      // OutExt.
      var groups = files.GroupBy(p => Path.GetExtension(p).TrimStart('.').ToLowerInvariant());

      foreach (var group in groups)
      {
        var convertRequest = new ConvertRequest
        {
          OutExt = group.Key,
          Resize = new ResizeOptions
          {
            Mode = ImageResizeMode.Original,
            KeepAspect = true,
          },
          Save = new SaveOptions
          {
            Destination = SaveDestination.Original,
            PreventOverwrite = true,
          },
          CropRatio = req.Ratio,
        };

        // Groups run one after another; jobs within a group run in parallel up to the pool size.
        var results = await ConversionPipeline.ConvertBatchAsync(
            group.Select(p => new ConvertJob { SourcePath = p }).ToList(),
            convertRequest);
        totalSuccess += results.Count(r => r.Success);
        totalFailed += results.Count(r => !r.Success);

        foreach (var failed in results.Where(x => !x.Success))
        {
          Logger.Error(
              "即時切り抜きに失敗",
              $"sourcePath={failed.SourcePath} error={failed.Error}"
          );
        }
      }

      Logger.Info("即時切り抜き完了", $"success={totalSuccess} failed={totalFailed}");
      // Only a run with no failures gets the ratio-specific message; any failure switches to the
      // success/failure counts.
      var body = totalFailed == 0 ? $"{totalSuccess}件を{req.Ratio.Label}に切り抜きました"
          : $"{totalSuccess}件成功 / {totalFailed}件失敗（詳細はログを確認してください）";
      ShowNotification(body);
    }

    public static async Task RunResizeAsync(QuickResizeRequest req)
    {
      Logger.Info(
          "右クリックメニューから即時縮小・拡大",
          $"percent={req.Percent} paths={string.Join(",", req.RawPaths)}"
      );

      var files = ExpandWithTrialCap(req.RawPaths);
      if (files.Count == 0)
      {
        ShowNotification("対応する画像が見つかりませんでした");
        return;
      }

      var totalSuccess = 0;
      var totalFailed = 0;
      var groups = files.GroupBy(p => Path.GetExtension(p).TrimStart('.').ToLowerInvariant());

      foreach (var group in groups)
      {
        // Same per-extension grouping as the crop action, but scaling by Percent instead of
        // cropping.
        var convertRequest = new ConvertRequest
        {
          OutExt = group.Key,
          Resize = new ResizeOptions
          {
            Mode = ImageResizeMode.Percent,
            Percent = req.Percent,
            KeepAspect = true,
          },
          Save = new SaveOptions
          {
            Destination = SaveDestination.Original,
            PreventOverwrite = true,
          },
        };

        var results = await ConversionPipeline.ConvertBatchAsync(
            group.Select(p => new ConvertJob { SourcePath = p }).ToList(),
            convertRequest);
        totalSuccess += results.Count(r => r.Success);
        totalFailed += results.Count(r => !r.Success);

        foreach (var failed in results.Where(x => !x.Success))
        {
          Logger.Error(
              "即時縮小・拡大に失敗",
              $"sourcePath={failed.SourcePath} error={failed.Error}"
          );
        }
      }

      Logger.Info("即時縮小・拡大完了", $"success={totalSuccess} failed={totalFailed}");
      // The 0.# format drops a trailing .0 and keeps one decimal: 50 shows as "50" and 12.5 as
      // "12.5".
      var body = totalFailed == 0 ? $"{totalSuccess}件を{req.Percent:0.#}%に変更しました"
          : $"{totalSuccess}件成功 / {totalFailed}件失敗（詳細はログを確認してください）";
      ShowNotification(body);
    }

    public static async Task RunAsync(QuickConvertRequest req)
    {
      // Built before the empty check; all files go to one batch with a single output format.
      var convertRequest = new ConvertRequest
      {
        OutExt = req.TargetFormat,
        Resize = new ResizeOptions
        {
          Mode = ImageResizeMode.Original,
          KeepAspect = true,
        },
        Save = new SaveOptions
        {
          Destination = SaveDestination.Original,
          PreventOverwrite = true,
        },
      };

      Logger.Info(
          "右クリックメニューから即時変換",
          $"format={req.TargetFormat} paths={string.Join(",", req.RawPaths)}"
      );

      var files = ExpandWithTrialCap(req.RawPaths);
      if (files.Count == 0)
      {
        ShowNotification("対応する画像が見つかりませんでした");
        return;
      }

      var results = await ConversionPipeline.ConvertBatchAsync(
          files.Select(p => new ConvertJob { SourcePath = p }).ToList(),
          convertRequest);

      var success = results.Count(r => r.Success);
      var failed = results.Count(r => !r.Success);
      foreach (var failedResult in results.Where(x => !x.Success))
      {
        Logger.Error(
            "即時変換に失敗",
            $"sourcePath={failedResult.SourcePath} error={failedResult.Error}"
        );
      }
      Logger.Info("即時変換完了", $"success={success} failed={failed}");
      var body = failed == 0
          ? $"{success}件を{req.TargetFormat.ToUpperInvariant()}に変換しました"
          : $"{success}件成功 / {failed}件失敗（詳細はログを確認してください）";
      ShowNotification(body);
    }

    private static List<string> ExpandWithTrialCap(IEnumerable<string> rawPaths)
    {
      // Files beyond the first five in walker order are dropped without notice; eight inputs yield
      // five jobs.
      return FileWalker.ExpandToImageFiles(rawPaths)
          .Take(5)
          .ToList();
    }

    private static void ShowNotification(string body)
    {
      // Disposing the icon removes it from the tray, so it must stay alive while the balloon is
      // shown.
      using var notifyIcon = new NotifyIcon
      {
        Icon = SystemIcons.Application,
        Visible = true,
      };
      notifyIcon.ShowBalloonTip(4000, "Creative Support Tool", body, ToolTipIcon.Info);
      // The sleep matches the balloon timeout and blocks whichever thread runs this, including
      // async continuations.
      Thread.Sleep(4000);
    }
  }
}
