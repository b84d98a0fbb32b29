/*
 * Main window of an image batch converter. Dropped files and folders are expanded into a pending
 * list of image paths, capped at five in this trial build. The Convert button reads the combo
 * boxes and checkboxes into resize, save and crop options and sends one job per pending path to
 * ConversionPipeline.ConvertBatchAsync. Progress callbacks are marshalled back to the UI thread.
 * When the batch finishes, the window shows a success/failure summary, logs and lists each
 * failure, and can open the folder of the first successful output.
 */
using CreativeTools.Conversion;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Diagnostics;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfForms = System.Windows.Forms;

namespace CreativeTools;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the image paths for the next conversion. A drop replaces it rather than appending,
    /// Clear empties it, and the Convert handler reads it.
    /// </summary>
    private List<string> _pendingFiles = new();
    /// <summary>
    /// Set only when the folder dialog returns OK, and read by BuildSaveOptions only while the
    /// "custom" destination is selected. It keeps the last chosen folder even after the combo moves
    /// away from "custom".
    /// </summary>
    private string? _customFolder = null;
    /// <summary>
    /// True while RefreshContextMenuToggle sets IsChecked from code, so the Checked/Unchecked
    /// handler can tell that change apart from a user click.
    /// </summary>
    private bool _isUpdatingContextMenuToggle = false;

    public MainWindow()
    {
        InitializeComponent();

        // Trial mode UI
        Title = "Creative Support Tool (体験版)";
        TrialBanner.Visibility = Visibility.Visible;
        // In trial mode the Explorer context-menu toggle is disabled, and the note text says the
        // feature needs the full version.
        ContextMenuToggle.IsEnabled = false;
        ContextMenuNoteText.Text = "この機能は製品版でご利用いただけます";
    }

    private void OnDragOver(object sender, WpfDragEventArgs e)
    {
        // Offers Copy only when the drag carries files; anything else is shown as not droppable.
        e.Effects = e.Data.GetDataPresent(WpfDataFormats.FileDrop) ? WpfDragDropEffects.Copy : WpfDragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, WpfDragEventArgs e)
    {
        if (e.Data.GetData(WpfDataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        // A drop of, say, 8 images gives total = 8. The list is then cut to the first 5, and the
        // label reports both counts.
        _pendingFiles = FileWalker.ExpandToImageFiles(paths);
        var total = _pendingFiles.Count;
        // Trial limit: 5 files per convert
        const int TrialMaxFiles = 5;
        bool trialLimited = total > TrialMaxFiles;
        if (trialLimited)
            _pendingFiles = _pendingFiles.Take(TrialMaxFiles).ToList();

        FileCountText.Text = _pendingFiles.Count == 0
            ? ""
            : trialLimited
                ? $"{total}件中 {_pendingFiles.Count}件を処理対象にしました（体験版は{TrialMaxFiles}件まで）"
                : $"{_pendingFiles.Count} 件の画像を検出";
        // Convert and Clear are only usable when at least one image was found. A drop that yields
        // no images leaves the label empty and both disabled or hidden.
        ConvertButton.IsEnabled = _pendingFiles.Count > 0;
        ClearFilesButton.Visibility = _pendingFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // 前回の結果/進捗/エラー表示をリセット
        ResultPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ErrorListBox.Items.Clear();
        OpenFolderButton.Visibility = Visibility.Collapsed;
    }

    private void OnClearFilesClick(object sender, RoutedEventArgs e)
    {
        _pendingFiles = new List<string>();
        FileCountText.Text = "";
        ConvertButton.IsEnabled = false;
        ClearFilesButton.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        ErrorListBox.Items.Clear();
        OpenFolderButton.Visibility = Visibility.Collapsed;
    }

    // Toggle pixel fields visibility
    private void OnSizeModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the XAML, before
        // this panel field is assigned.
        if (PixelFieldsPanel is null) return;
        var tag = (SizeModeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        PixelFieldsPanel.Visibility = tag == "pixels" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSaveDestChanged(object sender, SelectionChangedEventArgs e)
    {
        var tag = (SaveDestCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        if (tag == "custom")
        {
            // Opening the dialog as soon as "custom" is picked means a later conversion never sees
            // "custom" without a folder chosen in this session.
            using var dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog() == WpfForms.DialogResult.OK)
            {
                _customFolder = dlg.SelectedPath;
            }
            else
            {
                SaveDestCombo.SelectedIndex = 0; // revert to original
            }
        }
    }

    private void OnUseSuffixChanged(object sender, RoutedEventArgs e)
    {
        SuffixTextBox.IsEnabled = UseSuffixCheck.IsChecked == true;
    }

    private async void OnContextMenuToggleChanged(object sender, RoutedEventArgs e)
    {
        // This handler is registered on Checked/Unchecked, only fires on user action
        if (_isUpdatingContextMenuToggle) return;
    }

    private async void RefreshContextMenuToggle(object sender, RoutedEventArgs e)
    {
        _isUpdatingContextMenuToggle = true;
        // The registration check runs on a worker thread. The flag stays set until IsChecked is
        // assigned back on the UI thread.
        var registered = await Task.Run(() => ExplorerContextMenu.IsRegistered());
        ContextMenuToggle.IsChecked = registered;
        _isUpdatingContextMenuToggle = false;
    }

    private ResizeOptions BuildResizeOptions()
    {
        // A missing selection falls back to "100", which takes the percent path below as 100%.
        var tag = (SizeModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "100";
        if (tag == "original")
            return new ResizeOptions { Mode = ImageResizeMode.Original, KeepAspect = true };
        if (tag == "pixels")
        {
            var opts = new ResizeOptions { Mode = ImageResizeMode.Pixels };
            // An empty or non-numeric width or height box becomes null rather than zero.
            opts.TargetWidth = int.TryParse(PxWidthBox.Text, out var w) ? w : null;
            opts.TargetHeight = int.TryParse(PxHeightBox.Text, out var h) ? h : null;
            opts.KeepAspect = KeepAspectCheck.IsChecked == true;
            return opts;
        }
        // percent
        var pct = double.Parse(tag);
        return new ResizeOptions { Mode = ImageResizeMode.Percent, Percent = pct, KeepAspect = true };
    }

    private SaveOptions BuildSaveOptions()
    {
        var tag = (SaveDestCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "original";
        var dest = tag == "custom" ? SaveDestination.Custom : SaveDestination.Original;
        string? customDir = tag == "custom" ? _customFolder : null;
        return new SaveOptions
        {
            Destination = dest,
            CustomDir = customDir,
            PreventOverwrite = PreventOverwriteCheck.IsChecked == true,
            Suffix = UseSuffixCheck.IsChecked == true ? SuffixTextBox.Text : null
        };
    }

    private AspectRatio? BuildCropRatio()
    {
        // An empty or missing tag means no crop. A tag such as "16:9" is split into
        // AspectRatio(16, 9).
        var tag = (CropRatioCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (string.IsNullOrEmpty(tag)) return null;
        var parts = tag.Split(':');
        return new AspectRatio(int.Parse(parts[0]), int.Parse(parts[1]));
    }

    private void OnProgressUpdate(int done, int total, ConvertResult result)
    {
        // The pipeline may report progress from a background thread, so UI updates go through the
        // Dispatcher. For example, done = 3 and total = 5 gives a bar value of 60.
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Value = (double)done / total * 100;
            ProgressLabel.Text = $"{done} / {total}";
        });
    }

    private async void OnConvertClick(object sender, RoutedEventArgs e)
    {
        if (_pendingFiles.Count == 0) return;

        // Disabling Convert for the whole run stops a second batch from starting while this one is
        // awaited.
        ConvertButton.IsEnabled = false;
        ResultPanel.Visibility = Visibility.Collapsed;
        ErrorListBox.Items.Clear();
        OpenFolderButton.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;
        ProgressLabel.Text = $"0 / {_pendingFiles.Count}";

        // Format, resize, save and crop settings are all read once before the batch starts, so
        // changes made during the run do not affect it.
        var outExt = (OutFormatCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "png";
        var resize = BuildResizeOptions();
        var save = BuildSaveOptions();
        var cropRatio = BuildCropRatio();

        var request = new ConvertRequest
        {
            OutExt = outExt,
            Resize = resize,
            Save = save,
            CropRatio = cropRatio
        };

        var jobs = _pendingFiles.Select(p => new ConvertJob { SourcePath = p }).ToList();

        Logger.Info("変換開始", $"count={jobs.Count}");

        // OnProgressUpdate is called back during the batch. Each returned result carries Success,
        // SourcePath, Error and OutputPath.
        var results = await ConversionPipeline.ConvertBatchAsync(jobs, request, OnProgressUpdate);

        var successCount = results.Count(r => r.Success);
        var failCount = results.Count(r => !r.Success);
        Logger.Info("変換完了", $"success={successCount} failed={failCount}");

        ProgressPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;

        var succeeded = results.Where(r => r.Success).ToList();
        var failed = results.Where(r => !r.Success).ToList();

        ResultSummaryText.Text = failed.Count == 0
            ? $"{succeeded.Count}件を変換しました"
            : $"{succeeded.Count}件成功 / {failed.Count}件失敗";

        // 失敗時は原因（結果オブジェクト）をユーザー向けに表示
        foreach (var f in failed)
        {
            // Each failure is both logged and listed as "path: error" so the user can see which
            // file failed and why.
            Logger.Error("変換失敗", $"sourcePath={f.SourcePath} error={f.Error}");
            ErrorListBox.Items.Add($"{f.SourcePath}: {f.Error}");
        }

        // Show "open folder" button if any output exists
        if (succeeded.Count > 0)
        {
            // Only the first successful result decides the folder. With a custom destination all
            // outputs presumably share it, but with the original-folder destination they may be
            // spread across several folders.
            var firstOutput = succeeded[0].OutputPath;
            if (firstOutput is not null)
            {
                OpenFolderButton.Visibility = Visibility.Visible;
                OpenFolderButton.Tag = Path.GetDirectoryName(firstOutput)!;
            }
        }

        // The pending list is kept after conversion, so the same files can be converted again with
        // different settings.
        ConvertButton.IsEnabled = _pendingFiles.Count > 0;
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        if (OpenFolderButton.Tag is string folder)
        {
            // UseShellExecute must be true for a folder path to open in Explorer; Process.Start
            // cannot run a directory directly.
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }
}
