/*
 * Runs the main window of a two-file binary comparison. File paths come from the pickers, drag and
 * drop or LoadFiles, and a complete pair starts RunDiffAsync. That method loads both files and
 * computes the diff on background threads, then gives the finished DiffModel to HexView. Every new
 * run cancels the previous one through _cts, so only the latest run updates the view. Navigation,
 * the status labels and the subtitle read _model and _currentRow, which each run resets before
 * computing. Keyboard accelerators call the same handlers as the buttons, and closing the window
 * cancels any run in progress.
 */
using System.Globalization;
using System.Reflection;
using TheHexDiff.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace TheHexDiff;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Paths for the two slots, where empty means not chosen yet. LoadFile and Reload_Click start a
    /// diff only when both are non-empty.
    /// </summary>
    private string _filepathA = string.Empty;
    private string _filepathB = string.Empty;
    /// <summary>
    /// Bytes of the last pair that loaded fully. They are set only after both loads of a run
    /// succeed, and that run's diff and model steps read them.
    /// </summary>
    private byte[]? _dataA;
    private byte[]? _dataB;
    /// <summary>
    /// Model for the current run. It is replaced when each run starts, so navigation and stats
    /// refer to the new model even before it is computed.
    /// </summary>
    private DiffModel _model = new();
    /// <summary>
    /// Row last reached by next or previous navigation. It is reset to 0 whenever a new model is
    /// created.
    /// </summary>
    private int _currentRow;
    /// <summary>
    /// Cancels the run in progress. Each RunDiffAsync call replaces it, and Closed cancels and
    /// disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainWindow()
    {
        InitializeComponent();
        Title = "TheHexDiff";
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 700));
        AppWindow.SetIcon("Assets/TheHexDiff.ico");
        SubtitleText.Text = "Binary File Comparison";
        SetupKeyboardShortcuts();
        Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // The field is cleared before cancelling, so a later RunDiffAsync call finds nothing to
        // cancel or dispose a second time.
        var cts = _cts;
        _cts = null;
        cts?.Cancel();
        cts?.Dispose();
    }

    private void SetupKeyboardShortcuts()
    {
        var ctrlO = new KeyboardAccelerator { Key = Windows.System.VirtualKey.O, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        // The accelerators pass a null sender and null args, and every handler they call ignores
        // both.
        ctrlO.Invoked += (s, e) => { OpenFileA_Click(null!, null!); };
        RootGrid.KeyboardAccelerators.Add(ctrlO);

        var ctrlShiftO = new KeyboardAccelerator { Key = Windows.System.VirtualKey.O, Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift };
        ctrlShiftO.Invoked += (s, e) => { OpenFileB_Click(null!, null!); };
        RootGrid.KeyboardAccelerators.Add(ctrlShiftO);

        var ctrlD = new KeyboardAccelerator { Key = Windows.System.VirtualKey.D, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        ctrlD.Invoked += (s, e) => { NextDiff_Click(null!, null!); };
        RootGrid.KeyboardAccelerators.Add(ctrlD);

        var ctrlShiftD = new KeyboardAccelerator { Key = Windows.System.VirtualKey.D, Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift };
        ctrlShiftD.Invoked += (s, e) => { PrevDiff_Click(null!, null!); };
        RootGrid.KeyboardAccelerators.Add(ctrlShiftD);

        var f5 = new KeyboardAccelerator { Key = Windows.System.VirtualKey.F5 };
        f5.Invoked += (s, e) => { Reload_Click(null!, null!); };
        RootGrid.KeyboardAccelerators.Add(f5);
    }

    /// <summary>
    /// Sets both paths together and starts a run without checking either for emptiness. The run
    /// reports a file it cannot load through ShowFailure.
    /// </summary>
    public void LoadFiles(string fileA, string fileB)
    {
        _filepathA = fileA;
        _filepathB = fileB;
        UpdateStatus();
        RunDiffAsync();
    }

    private async void OpenFileA_Click(object sender, RoutedEventArgs e) => await OpenFileAsync(1);
    private async void OpenFileB_Click(object sender, RoutedEventArgs e) => await OpenFileAsync(2);

    /// <summary>
    /// Slot 1 is file A and any other value is file B. If the picker is cancelled, both paths stay
    /// unchanged.
    /// </summary>
    private async Task OpenFileAsync(int slot)
    {
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        picker.CommitButtonText = slot == 1 ? "Open File A" : "Open File B";
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // The picker is bound to this window's handle, which a desktop WinUI app needs before the
        // picker can be shown.
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file != null)
            LoadFile(slot, file.Path);
    }

    /// <summary>
    /// Stores one path, refreshes the labels, and starts a diff only once both slots hold a path.
    /// For example, choosing A first only updates the A button.
    /// </summary>
    private void LoadFile(int slot, string filepath)
    {
        if (slot == 1) _filepathA = filepath;
        else _filepathB = filepath;
        UpdateStatus();
        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
            RunDiffAsync();
    }

    private async Task RunDiffAsync()
    {
        // The previous run is cancelled first. Its captured token stays cancelled, so its
        // remaining awaits return or throw instead of updating the window.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Each run fills a model of its own, so an older run still computing on a background thread
        // never writes into this one; the view is detached until the new model is complete, so it
        // never renders a model that is halfway computed.
        var model = new DiffModel();
        _model = model;
        _currentRow = 0;
        HexView.SetModel(null);

        SetLoadingState(true, "Loading files…");

        try
        {
            // The paths are copied, so a path change during the awaits cannot switch files partway
            // through this run.
            var pathA = _filepathA;
            var pathB = _filepathB;

            byte[]? dataA;
            byte[]? dataB;

            dataA = await Task.Run(() =>
            {
                // Files over 256 MiB (268,435,456 bytes) yield null; the caller then hides the
                // overlay, names the file it could not load and returns without a diff.
                if (FileLoader.GetFileSize(pathA) > FileLoader.FileSizeMax) return null;
                // This check follows the size check, so a run cancelled in the meantime does not
                // read the whole file.
                ct.ThrowIfCancellationRequested();
                return FileLoader.LoadFile(pathA);
            }, ct);

            // Cancellation is tested before the null check, so a superseded run cannot replace the
            // newer run's overlay with a failure message.
            if (ct.IsCancellationRequested) return;
            // Null also means a missing or unreadable file.
            if (dataA == null)
            {
                ShowFailure($"Could not load file A: {pathA}");
                return;
            }

            SetLoadingState(true, "Loading file B…");

            dataB = await Task.Run(() =>
            {
                if (FileLoader.GetFileSize(pathB) > FileLoader.FileSizeMax) return null;
                ct.ThrowIfCancellationRequested();
                return FileLoader.LoadFile(pathB);
            }, ct);

            if (ct.IsCancellationRequested) return;
            if (dataB == null)
            {
                ShowFailure($"Could not load file B: {pathB}");
                return;
            }

            // The fields change only after both loads succeed, so a failed load keeps the bytes of
            // the previous pair.
            _dataA = dataA;
            _dataB = dataB;

            SetLoadingState(true, "Computing diff…");

            // The engine's default edit limit is handed on; when the engine reports Completed
            // false, the subtitle switches to the positional-comparison text below.
            var diffResult = await Task.Run(() =>
                DiffEngine.Compute(_dataA, _dataB, DiffEngine.DefaultMaxEditDistance, ct), ct);
            // The token is checked again after each background stage, so a run cancelled during
            // Compute stops before moving to the next stage.
            ct.ThrowIfCancellationRequested();

            SetLoadingState(true, "Building model…");

            await Task.Run(() => { model.Compute(_dataA, _dataB, diffResult.Ops, 16, ct); }, ct);
            ct.ThrowIfCancellationRequested();

            // _model is still this run's model here, because a newer run would have cancelled ct
            // and thrown above.
            _model.Stats.AlignmentCompleted = diffResult.Completed;
            HexView.SetModel(_model);
            SetLoadingState(false);
            // UpdateStatus runs after the model is attached, so the summary shows the new stats.
            // The too-different subtitle below then overwrites the summary it wrote.
            UpdateStatus();

            if (!diffResult.Completed)
                SubtitleText.Text = LocSubtitleFilesTooDifferent;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failure in a cancelled run is left alone, as the newer run owns the overlay. Any
            // other failure hides the overlay and is shown in the subtitle; the model stays
            // detached from the view.
            if (ct.IsCancellationRequested) return;
            ShowFailure($"Comparison failed: {ex.Message}");
        }
    }

    // A failed run leaves the view without a model, so the old summary is cleared rather than read
    // as the result for these files, and the subtitle says what failed.
    private void ShowFailure(string message)
    {
        SetLoadingState(false);
        StatsLabel.Text = string.Empty;
        SubtitleText.Text = message;
    }

    /// <summary>
    /// Shows or hides the overlay and disables both open buttons while loading. Drag and drop and
    /// the keyboard shortcuts are not disabled here.
    /// </summary>
    private void SetLoadingState(bool loading, string message = "")
    {
        LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        LoadingSpinner.IsActive = loading;
        LoadingText.Text = message;
        OpenABtn.IsEnabled = !loading;
        OpenBBtn.IsEnabled = !loading;
    }

    private void NextDiff_Click(object sender, RoutedEventArgs e)
    {
        // The search starts from the last row jumped to in this comparison; a result below zero
        // means there is no further difference, and the position stays put.
        int row = _model.FindNextDiff(_currentRow);
        if (row >= 0)
        {
            _currentRow = row;
            HexView.ScrollToRow(row);
        }
    }

    private void PrevDiff_Click(object sender, RoutedEventArgs e)
    {
        // Works like NextDiff_Click, but searches backwards from the current row.
        int row = _model.FindPrevDiff(_currentRow);
        if (row >= 0)
        {
            _currentRow = row;
            HexView.ScrollToRow(row);
        }
    }

    private async void Reload_Click(object sender, RoutedEventArgs e)
    {
        // A reload reruns the whole load and diff for the current paths, for example after either
        // file changed on disk.
        if (!string.IsNullOrEmpty(_filepathA) && !string.IsNullOrEmpty(_filepathB))
            await RunDiffAsync();
    }

    /// <summary>
    /// Refreshes the A and B buttons and the stats label. A slot with no path keeps its previous
    /// button content.
    /// </summary>
    private void UpdateStatus()
    {
        if (!string.IsNullOrEmpty(_filepathA))
        {
            string nameA = Path.GetFileName(_filepathA);
            long sizeA = FileLoader.GetFileSize(_filepathA);
            // A size of 0 or less drops the byte count. A 1234-byte file shows as "A: name (1,234
            // bytes)", with invariant-culture grouping.
            FileAButton.Content = sizeA > 0
                ? FormattableString.Invariant($"A: {nameA} ({sizeA:N0} bytes)")
                : $"A: {nameA}";
            ToolTipService.SetToolTip(FileAButton, _filepathA);
            FileAButton.IsEnabled = true;
        }
        if (!string.IsNullOrEmpty(_filepathB))
        {
            string nameB = Path.GetFileName(_filepathB);
            long sizeB = FileLoader.GetFileSize(_filepathB);
            FileBButton.Content = sizeB > 0
                ? FormattableString.Invariant($"B: {nameB} ({sizeB:N0} bytes)")
                : $"B: {nameB}";
            ToolTipService.SetToolTip(FileBButton, _filepathB);
            FileBButton.IsEnabled = true;
        }

        var stats = _model.Stats;
        // A summary appears only once the model counts at least one byte. An empty or uncomputed
        // model blanks the label and leaves the subtitle as it is.
        if (stats.TotalMatches + stats.TotalModified + stats.TotalInserted + stats.TotalDeleted > 0)
        {
            string summary = $"{stats.TotalModified} modified, {stats.TotalInserted} inserted, {stats.TotalDeleted} deleted";
            StatsLabel.Text = summary;
            SubtitleText.Text = summary;
        }
        else
        {
            StatsLabel.Text = string.Empty;
        }
    }

    private const string LocSubtitleFilesTooDifferent = "Positional comparison (files too different for alignment)";

    // Drag & drop
    private void ContentArea_DragOver(object sender, DragEventArgs e)
    {
        // Only file-system items are accepted, and only as a copy.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
            e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void ContentArea_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        // With two or more items, the first two become A and B and any others are ignored.
        if (items.Count >= 2)
        {
            _filepathA = items[0].Path;
            _filepathB = items[1].Path;
            UpdateStatus();
            RunDiffAsync();
        }
        else if (items.Count == 1)
        {
            var point = e.GetPosition(sender as Grid);
            var gridWidth = (sender as Grid)?.ActualWidth ?? 0;
            // A single item goes to A when dropped on the left half and to B otherwise. On a
            // 1000-pixel-wide grid, X = 400 picks A. If the sender is not a Grid the width is 0,
            // so the item goes to B.
            int slot = point.X < gridWidth / 2 ? 1 : 2;
            LoadFile(slot, items[0].Path);
        }
    }

    // About
    private async void About_Click(object sender, RoutedEventArgs e)
    {
        // Build details are gathered on a best-effort basis. Any exception while reading the file
        // time is swallowed and leaves "Unknown".
        var assembly = Assembly.GetExecutingAssembly();
        var framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
        string buildConfig = "Release";
        string builtAt = "Unknown";
        try
        {
            var location = assembly.Location;
            // If the assembly reports no location, the process executable's path is used for the
            // last-write time instead.
            if (string.IsNullOrEmpty(location)) location = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(location) && File.Exists(location))
            {
                var writeTime = File.GetLastWriteTimeUtc(location);
                builtAt = writeTime.ToString("yyyy-MM-dd HH:mm:ss UTC", CultureInfo.InvariantCulture);
            }
        }
        catch { }
        // Commit and branch come from AssemblyMetadata attributes keyed GitCommit and GitBranch.
        // Each falls back to "unknown" when its attribute is absent.
        var gitCommit = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GitCommit")?.Value ?? "unknown";
        var gitBranch = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GitBranch")?.Value ?? "unknown";
        var debugInfo = $"Git: {gitCommit} ({gitBranch})\nRuntime: {framework}\nBuild config: {buildConfig}\nBuilt: {builtAt}";

        var caption = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        // The dialog is given this window's XamlRoot, which a ContentDialog needs before ShowAsync
        // can place it.
        var dialog = new ContentDialog
        {
            Title = "About TheHexDiff",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TheHexDiff", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                    new TextBlock { Text = "Version 0.2.0" },
                    new TextBlock { Text = "Binary file comparison with aligned hex diff and ASCII representation." },
                    new TextBlock { Text = "Developer: Jane Doe <jane.doe@contoso.example>" },
                    new TextBlock { Text = "© 2026 Jane Doe", Foreground = caption },
                    new TextBlock { Text = "License: MIT" },
                    new TextBlock { Text = "Debug info", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) },
                    new TextBlock { Text = debugInfo, FontSize = 11, IsTextSelectionEnabled = true, Foreground = caption }
                }
            },
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
