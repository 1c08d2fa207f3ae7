/*
 * Runs the main window of a batch video optimiser: files come in through dialogs or drag-and-drop,
 * are probed for metadata, and are then encoded one at a time. Encoding uses the ffmpeg service
 * with settings read from the controls at the start of each batch. The hardware encoder is
 * detected once when the window loads, and that result is passed into every batch's settings. Log
 * lines and progress events from the ffmpeg service are marshalled onto the UI thread.
 * `_isProcessing` keeps a second batch from starting while one is running.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using VideoOptimiser.Models;
using VideoOptimiser.Services;

namespace VideoOptimiser;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<VideoFile> _files = new();
    private readonly FfprobeService _ffprobe = new();
    private readonly FfmpegService _ffmpeg = new();
    private HardwareEncoderDetector _hwDetector;
    /// <summary>
    /// Stays null until hardware detection in the Loaded handler finishes; BuildSettings copies
    /// whatever value it holds at that point.
    /// </summary>
    private DetectedEncoder _detectedEncoder;
    private bool _isProcessing;
    private DateTime _fileStartTime;

    public MainWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = _files;

        Version? v    = Assembly.GetExecutingAssembly().GetName().Version;
        TxtVersion.Text = $"v{v!.Major}.{v.Minor}";

        _hwDetector = new HardwareEncoderDetector(_ffprobe);
        // Both handlers marshal through the Dispatcher before touching controls, so these events
        // can be raised from any thread.
        _ffmpeg.LogLineReceived  += OnLogLine;
        _ffmpeg.ProgressUpdated  += OnProgressUpdated;
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        AppendLog("Detecting hardware encoders…");
        // The GPU checkbox stays in its XAML state until this await completes; after that it is
        // enabled and checked only if an encoder was found.
        _detectedEncoder = await _hwDetector.DetectAsync();

        if (_detectedEncoder.Encoder != HardwareEncoder.None)
        {
            ChkGpu.IsEnabled = true;
            ChkGpu.IsChecked = true;
            GpuBadgeText.Text       = _detectedEncoder.DisplayName;
            GpuBadgeText.Foreground = Brushes.LimeGreen;
            GpuHint.Text = $"Using {_detectedEncoder.H265Codec} · falls back to software if encode fails";
            AppendLog($"GPU encoder found: {_detectedEncoder.DisplayName}");
        }
        else
        {
            ChkGpu.IsEnabled   = false;
            ChkGpu.IsChecked   = false;
            GpuBadgeText.Text  = "Not available";
            GpuHint.Text       = "No compatible GPU encoder found — using software encoding";
            AppendLog("No hardware encoder detected — software encoding only");
        }
    }

    // ── File management ───────────────────────────────────────────────────────

    private async void BtnAddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.flv;*.m4v;*.ts|All files|*.*",
            Title  = "Select video files"
        };
        if (dlg.ShowDialog() == true) await AddFilesAsync(dlg.FileNames);
    }

    private async void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select folder containing videos" };
        if (dlg.ShowDialog() == true)
        {
            var extensions = new[] { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".ts" };
            var files = Directory.GetFiles(dlg.FolderName)
                .Where(f => extensions.Contains(Path.GetExtension(f).ToLower())).ToArray();
            await AddFilesAsync(files);
        }
    }

    private async Task AddFilesAsync(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Paths are compared with exact, case-sensitive string equality.
            if (_files.Any(f => f.FilePath == path)) continue; // skip duplicates

            var video = new VideoFile { FilePath = path };
            // The entry is added before probing so it shows up at once; probes run one file at a
            // time, in order.
            _files.Add(video);
            AppendLog($"Probing: {Path.GetFileName(path)}");

            bool probed = await _ffprobe.PopulateMetadataAsync(video);
            if (!probed)
            {
                // A file whose probe failed stays in the list marked Error, and Process All will
                // still pick it up because only Done files are skipped.
                video.Status     = VideoStatus.Error;
                video.StatusText = "Error";
                AppendLog($"Could not read metadata: {Path.GetFileName(path)}");
            }
            else
            {
                AppendLog($"  {video.Resolution} · {video.Codec} · {video.FileSize} · {video.Duration}");
            }
        }
        UpdateStatusBar();
    }

    private void FileList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void FileList_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var paths      = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        var extensions = new[] { ".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".flv", ".m4v", ".ts" };
        // Dropped folders expand to their top-level video files, and dropped files pass through
        // the same extension filter, so "notes.txt" is dropped silently.
        var files = paths.SelectMany(p => Directory.Exists(p)
            ? Directory.GetFiles(p).Where(f => extensions.Contains(Path.GetExtension(f).ToLower()))
            : new[] { p }.Where(f => extensions.Contains(Path.GetExtension(f).ToLower()))
        ).ToArray();
        await AddFilesAsync(files);
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first because removing items from the bound collection changes
        // the live SelectedItems being enumerated.
        foreach (var f in FileList.SelectedItems.Cast<VideoFile>().ToList())
            _files.Remove(f);
        UpdateStatusBar();
    }

    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        UpdateStatusBar();
    }

    // ── Processing ────────────────────────────────────────────────────────────

    private async void BtnProcessAll_Click(object sender, RoutedEventArgs e)
    {
        // Skip already-done files
        var pending = _files.Where(f => f.Status != VideoStatus.Done).ToList();
        // Errored and never-processed files are both pending, so a failed file is retried on the
        // next run.
        await RunBatchAsync(pending);
    }

    private async void BtnProcessSelected_Click(object sender, RoutedEventArgs e)
    {
        var selected = FileList.SelectedItems.Cast<VideoFile>()
            .Where(f => f.Status != VideoStatus.Done).ToList();
        // Selected files that are all already Done leave nothing to do, which gets a message here
        // rather than a silent return.
        if (!selected.Any())
        {
            MessageBox.Show("No pending files selected.", "Nothing to process",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        await RunBatchAsync(selected);
    }

    private async Task RunBatchAsync(List<VideoFile> files)
    {
        if (!files.Any()) return;
        // A click that arrives while a batch is running is ignored rather than queued.
        if (_isProcessing) return;
        _isProcessing = true;
        // Clears any earlier cancel request; otherwise a previous Cancel would stop the new batch
        // before its first file.
        _ffmpeg.ResetCancel();
        SetProcessingUi(true);

        // Settings are captured once, so control changes made mid-batch don't affect files still
        // to run.
        var settings = BuildSettings();
        int total = files.Count, done = 0;

        foreach (var video in files)
        {
            // Cancellation is checked only between files, and any files after that point keep
            // their previous status.
            if (_ffmpeg.IsCancelled) break;
            video.Status     = VideoStatus.Processing;
            video.StatusText = "Processing…";
            video.Progress   = 0;
            _fileStartTime   = DateTime.Now;
            UpdateStatusBar($"Processing: {video.FileName}");
            // For 3 files the batch bar reads 0% before the first file and 33% after it.
            UpdateBatchProgress(done, total);

            bool success;
            // "none" picks the plain encode; any other value, including a custom size typed by the
            // user, uses the size-target path.
            if (settings.FitToSize != "none")
                success = await _ffmpeg.ProcessVideoWithSizeTargetAsync(video, settings);
            else
                success = await _ffmpeg.ProcessVideoAsync(video, settings);

            if (success)
            {
                video.Status     = VideoStatus.Done;
                video.StatusText = "Done";
                video.Progress   = 100;
            }
            else
            {
                video.Status     = VideoStatus.Error;
                video.StatusText = "Error";
            }

            done++;
            UpdateBatchProgress(done, total);
        }

        _isProcessing = false;
        SetProcessingUi(false);
        UpdateStatusBar();
        AppendLog($"Batch complete.");
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        _ffmpeg.Cancel();
        AppendLog("Cancelling…");
    }

    private EncodingSettings BuildSettings()
    {
        string fit = GetTag(CmbFitToSize);
        // The custom textbox text replaces the "custom" tag, so the service receives the typed
        // value itself.
        if (fit == "custom") fit = TxtCustomSize.Text.Trim();

        return new EncodingSettings
        {
            OutputFormat       = GetTag(CmbFormat),
            Compression        = GetTag(CmbCompression),
            FitToSize          = fit,
            Resize             = GetTag(CmbResize),
            RemoveAudio        = ChkRemoveAudio.IsChecked == true,
            UseHardwareEncoding = ChkGpu.IsChecked == true,
            HardwareEncoder    = _detectedEncoder,
            SaveLocation       = RbSameFolder.IsChecked == true ? "source" : TxtCustomFolder.Text,
            Suffix             = TxtSuffix.Text,
        };
    }

    // ── Settings events ───────────────────────────────────────────────────────

    private string GetTag(ComboBox cmb)
        => (cmb.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    private void CmbFitToSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while XAML is still initialising, before the textbox exists.
        if (TxtCustomSize is null) return;
        string tag = GetTag(CmbFitToSize);
        TxtCustomSize.Visibility = tag == "custom" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RbSameFolder_Checked(object sender, RoutedEventArgs e)
    {
        if (CustomFolderPanel is not null)
            CustomFolderPanel.Visibility = Visibility.Collapsed;
    }

    private void RbCustomFolder_Checked(object sender, RoutedEventArgs e)
    {
        if (CustomFolderPanel is not null)
            CustomFolderPanel.Visibility = Visibility.Visible;
    }

    private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select output folder" };
        if (dlg.ShowDialog() == true)
            TxtCustomFolder.Text = dlg.FolderName;
    }

    private void ChkGpu_Changed(object sender, RoutedEventArgs e)
    {
        // GPU detect already on load; nothing extra needed
    }

    // ── Progress callback ─────────────────────────────────────────────────────

    private void OnProgressUpdated(double pct)
    {
        // Invoke blocks the caller until the UI update has run.
        Dispatcher.Invoke(() =>
        {
            ProgressCurrent.Value = pct;
            TxtProgressPct.Text   = $"{pct:F0}%";

            var elapsed = (DateTime.Now - _fileStartTime).TotalSeconds;
            if (pct > 0)
            {
                // Remaining time assumes a constant rate: 30 s elapsed at 25% gives 30/0.25 − 30 =
                // 90 s, shown as "~01:30 left".
                var etaSecs = elapsed / (pct / 100.0) - elapsed;
                // Whole minutes, so an ETA past an hour reads 90:00 rather than 30:00.
                TxtEta.Text = etaSecs > 0 ? $"~{(int)(etaSecs / 60):00}:{(int)etaSecs % 60:00} left" : "";
            }

            // Only one file is marked Processing at a time in the batch loop, so this finds the
            // file being encoded.
            var current = _files.FirstOrDefault(f => f.Status == VideoStatus.Processing);
            if (current is not null) current.Progress = pct;
        });
    }

    // ── Log ───────────────────────────────────────────────────────────────────

    private void AppendLog(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private void OnLogLine(string line)
    {
        // Lines from the ffmpeg service go through the same AppendLog as the window's own
        // messages, so both share one scrolling log.
        Dispatcher.Invoke(() => AppendLog(line));
    }

    private async void BtnLogCopy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(LogBox.Text)) return;
        Clipboard.SetText(LogBox.Text);
        var btn = (Button)sender;
        btn.Content = "Copied!";
        // The button label is restored after 1.5 s; the async void handler lets the UI stay
        // responsive meanwhile.
        await Task.Delay(1500);
        btn.Content = "Copy all";
    }

    private void BtnLogClear_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default browser on .NET Core and
        // later.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    // ── UI state ──────────────────────────────────────────────────────────────

    private void SetProcessingUi(bool processing)
    {
        BtnProcessAll.IsEnabled      = !processing;
        BtnProcessSelected.IsEnabled = !processing;
        BtnAddFiles.IsEnabled        = !processing;
        BtnAddFolder.IsEnabled       = !processing;
        // The Cancel button appears only while a batch runs; the Remove and Clear buttons stay
        // enabled.
        BtnCancel.Visibility         = processing ? Visibility.Visible : Visibility.Collapsed;

        if (!processing)
        {
            ProgressCurrent.Value = 0;
            TxtProgressPct.Text   = "0%";
            TxtEta.Text           = "";
        }
    }

    private void UpdateBatchProgress(int done, int total)
    {
        // An empty batch shows 0% instead of dividing by zero.
        double pct = total > 0 ? (double)done / total * 100 : 0;
        ProgressBatch.Value    = pct;
        TxtBatchPct.Text       = $"{pct:F0}%";
        TxtBatchStatus.Text    = $"{done} of {total}";
    }

    private void UpdateStatusBar(string rightText = "")
    {
        int    count = _files.Count;
        long   sum   = _files.Sum(f => f.FileSizeBytes);
        // Totals under 1 GiB show as whole MB (524288000 bytes → "500 MB"); larger totals show one
        // decimal in GB (1610612736 bytes → "1.5 GB").
        string size  = sum < 1024 * 1024 * 1024
            ? $"{sum / 1048576.0:F0} MB"
            : $"{sum / 1073741824.0:F1} GB";

        TxtStatusLeft.Text  = count == 0 ? "No files added" : $"{count} file{(count == 1 ? "" : "s")} · {size} total";
        TxtStatusRight.Text = rightText;
    }
}
