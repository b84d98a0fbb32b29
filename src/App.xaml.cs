/*
 * Starts the app in one of two modes chosen from the command line. If any quick-action flag parses
 * into a request, the matching convert, crop or resize work runs without a window and the process
 * shuts down. Otherwise a named mutex lets only the first instance open the main window. CliArgs
 * turns raw arguments into the request objects, and Logger records exceptions left uncaught on the
 * UI or other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CreativeTools;

public partial class App : Application
{
    // プロセス全体でたった1つの名前付きミューテックス。第2インスタンスが
    // 立ち上がった時はそのまま終了する。アプリ終了まで握り続ける(GCで解放しない)。
    private Mutex? _singleInstanceMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Marking UI exceptions handled keeps the dispatcher running after they are logged, so one
        // failing handler does not end the app.
        DispatcherUnhandledException += (_, args) =>
        {
            Logger.Error("未捕捉の例外(UI)", args.Exception.ToString());
            args.Handled = true;
        };
        // Exceptions from other threads cannot be marked handled here; they are only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Logger.Error("未捕捉の例外", args.ExceptionObject.ToString());
        };

        // 右クリック経由の即時変換 — ウィンドウを開かずに実行して終了する
        var quickConvert = CliArgs.ParseQuickConvert(e.Args);
        var quickCrop = CliArgs.ParseQuickCrop(e.Args);
        var quickResize = CliArgs.ParseQuickResize(e.Args);
        // Each flag is parsed on its own, so one command line may yield several requests, run in
        // the order convert, crop, resize. If all three parsers return null, including for a
        // malformed flag, startup falls through to window mode.
        if (quickConvert != null || quickCrop != null || quickResize != null)
        {
            // One try covers all three runs, so an exception in one skips those after it; it is
            // logged and the process still shuts down.
            try
            {
                if (quickConvert != null) await QuickConvert.RunAsync(quickConvert);
                if (quickCrop != null) await QuickConvert.RunCropAsync(quickCrop);
                if (quickResize != null) await QuickConvert.RunResizeAsync(quickResize);
            }
            catch (Exception ex)
            {
                Logger.Error("即時アクションで例外", ex.ToString());
            }
            Shutdown();
            return;
        }

        // 2重起動防止: ウィンドウを開く前にミューテックス取得を確定させる
        _singleInstanceMutex = new Mutex(initiallyOwned: true, "CreativeSupportTool-SingleInstance-Mutex", out bool createdNew);
        if (!createdNew)
        {
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }
}

/// <summary>右クリックメニューから渡される、即時変換モードのリクエスト。</summary>
public sealed class QuickConvertRequest
{
    public required string TargetFormat { get; init; }
    public required IReadOnlyList<string> RawPaths { get; init; }
}

/// <summary>右クリックメニューから渡される、即時クロップモードのリクエスト。</summary>
public sealed class QuickCropRequest
{
    public required Conversion.AspectRatio Ratio { get; init; }
    public required IReadOnlyList<string> RawPaths { get; init; }
}

/// <summary>右クリックメニューから渡される、即時リサイズモードのリクエスト。</summary>
public sealed class QuickResizeRequest
{
    public required double Percent { get; init; }
    public required IReadOnlyList<string> RawPaths { get; init; }
}

public static class CliArgs
{
    private const string ConvertToFlag = "--convert-to=";
    private const string CropToFlag = "--crop-to=";
    private const string ResizeToFlag = "--resize-to=";

    public static QuickConvertRequest? ParseQuickConvert(string[] args)
    {
        var flag = args.FirstOrDefault(a => a.StartsWith(ConvertToFlag, StringComparison.Ordinal));
        if (flag is null) return null;

        // Only the first argument with the prefix is used, matched ordinally. The extension after
        // it is lowercased, so "--convert-to=PNG" becomes "png" before the registry check.
        var ext = flag[ConvertToFlag.Length..].ToLowerInvariant();
        if (!Conversion.FormatRegistry.IsSupportedExtension(ext)) return null;

        var paths = RawPathsExcluding(args, flag);
        if (paths.Count == 0) return null;

        return new QuickConvertRequest { TargetFormat = ext, RawPaths = paths };
    }

    public static QuickCropRequest? ParseQuickCrop(string[] args)
    {
        var flag = args.FirstOrDefault(a => a.StartsWith(CropToFlag, StringComparison.Ordinal));
        if (flag is null) return null;

        // The value must be exactly two positive integers joined by a colon: "16:9" gives 16 and
        // 9, while "16:9:1", "16x9" or "0:9" yield null.
        var parts = flag[CropToFlag.Length..].Split(':');
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var w)
            || !int.TryParse(parts[1], out var h)
            || w <= 0 || h <= 0)
        {
            return null;
        }

        var paths = RawPathsExcluding(args, flag);
        if (paths.Count == 0) return null;
        return new QuickCropRequest { Ratio = new Conversion.AspectRatio(w, h), RawPaths = paths };
    }

    public static QuickResizeRequest? ParseQuickResize(string[] args)
    {
        var flag = args.FirstOrDefault(a => a.StartsWith(ResizeToFlag, StringComparison.Ordinal));
        if (flag is null) return null;

        if (!double.TryParse(flag[ResizeToFlag.Length..], out var pct) || pct <= 0)
        {
            return null;
        }

        var paths = RawPathsExcluding(args, flag);
        if (paths.Count == 0) return null;
        return new QuickResizeRequest { Percent = pct, RawPaths = paths };
    }

    /// <summary>
    /// Every argument that is not the flag itself and does not start with "--" counts as a path, so
    /// other flags are dropped too. For example, ["--crop-to=16:9", "a.png", "--x", "dir"] gives
    /// ["a.png", "dir"].
    /// </summary>
    private static List<string> RawPathsExcluding(string[] args, string flagArg) =>
        args.Where(a => a != flagArg && !a.StartsWith("--", StringComparison.Ordinal)).ToList();
}
