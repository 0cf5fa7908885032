/*
 * Lets the user trim a raw recording, re-encode it to GIF or MP4 through FfmpegService, preview
 * one frame, and then copy, quick-save or save the result elsewhere. When the window opens, it
 * probes the duration, selects the full range and encodes. Releasing a trim drag, resetting the
 * trim or switching format each start EncodeAsync again. EncodeAsync cancels the previous encode,
 * bumps a generation counter and keeps the action buttons disabled until it finishes. The copy and
 * save handlers reach the output through TryCurrentFile, which depends on that enabled state.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ClippingTool.Models;
using ClippingTool.Services;
using ClipFrog.Desktop.Services;
using System.IO;

namespace ClipFrog.Desktop.Views;

public partial class ExportClipWindow : Window
{
  private readonly FfmpegService _ffmpeg;
  private readonly string _rawPath;
  private readonly AppSettings _settings;
  /// <summary>
  /// Computed once per window, so every re-encode writes to the same clip path and all saved names
  /// share this stamp.
  /// </summary>
  private readonly string _stamp = ClipFileNames.Timestamp();
  private ClipTrimRange _trim;
  private TrimRangeInteraction.Thumb _thumb = TrimRangeInteraction.Thumb.None;
  /// <summary>
  /// Offset in seconds between the pointer and the trim start at press time, handed to Drag on
  /// every move.
  /// </summary>
  private double _spanGrab;
  private string? _gifPath;
  private string? _mp4Path;
  /// <summary>
  /// Each encode takes the next number. A finished or failed encode whose number is no longer
  /// current leaves the UI to the newer one.
  /// </summary>
  private int _encodeGeneration;
  private CancellationTokenSource? _encodeCts;

  public ExportClipWindow(FfmpegService ffmpeg, string rawPath, AppSettings settings)
  {
    ArgumentNullException.ThrowIfNull(ffmpeg);
    ArgumentNullException.ThrowIfNull(settings);

    InitializeComponent();
    _ffmpeg = ffmpeg;
    _rawPath = rawPath;
    _settings = settings;
    GifRadio.IsChecked = settings.IsGifOutput;
    Mp4Radio.IsChecked = !settings.IsGifOutput;
    QuickSaveButton.Tag = settings.ResolveSaveFolder();

    Opened += async (_, _) =>
    {
      var duration = await _ffmpeg.ProbeDurationAsync(rawPath);
      // A failed probe gives null, which becomes a range of 0 seconds.
      _trim = ClipTrimRange.Full(duration ?? 0);
      PlaceTrim();
      await EncodeAsync();
      // Test path: after the first encode completes, it quick-saves and closes the window one
      // second later.
      if (string.Equals(TestHooks.ExportAction, "quicksave", StringComparison.OrdinalIgnoreCase))
      {
        OnQuickSave(null, new RoutedEventArgs());
        Avalonia.Threading.DispatcherTimer.RunOnce(Close, TimeSpan.FromSeconds(1));
      }
    };
    Closed += (_, _) =>
    {
      // Cancels any encode still running so ffmpeg work stops with the window.
      _encodeCts?.Cancel();
      _encodeCts?.Dispose();
    };
    // Thumb positions are computed from the canvas width, so they must be placed again whenever
    // the window resizes.
    SizeChanged += (_, _) => PlaceTrim();

    // Changing the selection raises both radios' events. The second EncodeAsync call cancels the
    // one the first call started.
    GifRadio.IsCheckedChanged += async (_, _) => await EncodeAsync();
    Mp4Radio.IsCheckedChanged += async (_, _) => await EncodeAsync();
  }

  private bool IsGif => GifRadio.IsChecked == true;

  private async void OnCopy(object? sender, RoutedEventArgs e)
  {
    if (!TryCurrentFile(out var path))
      return;
    try
    {
      await LinuxClipboardService.CopyFileAsync(path);
      ActionStatus.Text = "Copied. Paste with Ctrl+V in any app that accepts a file.";
    }
    catch (Exception ex)
    {
      ActionStatus.Text = ex.Message;
    }
  }

  private void OnQuickSave(object? sender, RoutedEventArgs e)
  {
    if (!TryCurrentFile(out var path))
      return;
    try
    {
      var folder = _settings.ResolveSaveFolder();
      Directory.CreateDirectory(folder);
      // The extension comes from the current output, e.g. ".gif", and overwrite is true, so
      // repeated quick-saves replace the same file.
      var dest = Path.Combine(folder, ClipFileNames.SavedClip(_stamp, Path.GetExtension(path)));
      File.Copy(path, dest, overwrite: true);
      ActionStatus.Text = "Saved " + dest;
    }
    catch (Exception ex)
    {
      ActionStatus.Text = "Could not save: " + ex.Message;
    }
  }

  private async void OnSaveTo(object? sender, RoutedEventArgs e)
  {
    if (!TryCurrentFile(out var path))
      return;
    var ext = Path.GetExtension(path);
    // The picker offers only the current extension: ".gif" becomes type "GIF" with pattern
    // "*.gif".
    var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      SuggestedFileName = ClipFileNames.SavedClip(_stamp, ext),
      SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(_settings.ResolveSaveFolder()),
      FileTypeChoices =
      [
        new FilePickerFileType(ext.TrimStart('.').ToUpperInvariant())
        {
          Patterns = ["*" + ext],
        },
      ],
    });
    if (picked is null)
      return;
    try
    {
      await using var dest = await picked.OpenWriteAsync();
      await using var src = File.OpenRead(path);
      await src.CopyToAsync(dest);
      ActionStatus.Text = "Saved " + picked.Name;
    }
    catch (Exception ex)
    {
      ActionStatus.Text = "Could not save: " + ex.Message;
    }
  }

  private async void OnResetTrim(object? sender, RoutedEventArgs e)
  {
    _trim = ClipTrimRange.Full(_trim.SourceDurationSeconds);
    PlaceTrim();
    await EncodeAsync();
  }

  private void OnKeyDown(object? sender, KeyEventArgs e)
  {
    // Modifiers are compared for equality, so Ctrl+Shift+S never matches the plain Ctrl+S branch,
    // and extra modifiers such as Alt match nothing.
    if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.C)
      OnCopy(sender, e);
    else if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.S)
      OnSaveTo(sender, e);
    else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.S)
      OnQuickSave(sender, e);
  }

  private void OnTrimDown(object? sender, PointerPressedEventArgs e)
  {
    var x = e.GetPosition(TrimCanvas).X;
    var startX = TrimRangeInteraction.XAt(_trim.StartSeconds, TrimCanvas.Bounds.Width, _trim.SourceDurationSeconds);
    var endX = TrimRangeInteraction.XAt(_trim.EndSeconds, TrimCanvas.Bounds.Width, _trim.SourceDurationSeconds);
    // Decides from the press position which part is grabbed; None means later moves are ignored.
    _thumb = TrimRangeInteraction.HitTest(x, startX, endX);
    _spanGrab = TrimRangeInteraction.SecondsAt(x, TrimCanvas.Bounds.Width, _trim.SourceDurationSeconds) - _trim.StartSeconds;
    // Capture keeps move and release events coming to the canvas even when the pointer leaves it.
    e.Pointer.Capture(TrimCanvas);
  }

  private void OnTrimMove(object? sender, PointerEventArgs e)
  {
    if (_thumb == TrimRangeInteraction.Thumb.None)
      return;
    var seconds = TrimRangeInteraction.SecondsAt(
      e.GetPosition(TrimCanvas).X,
      TrimCanvas.Bounds.Width,
      _trim.SourceDurationSeconds);
    _trim = TrimRangeInteraction.Drag(_thumb, _trim, seconds, _spanGrab);
    PlaceTrim();
  }

  private async void OnTrimUp(object? sender, PointerReleasedEventArgs e)
  {
    // Capture is released on every release, but only a real drag triggers a new encode, and only
    // once rather than on each move.
    e.Pointer.Capture(null);
    if (_thumb == TrimRangeInteraction.Thumb.None)
      return;
    _thumb = TrimRangeInteraction.Thumb.None;
    await EncodeAsync();
  }

  private void PlaceTrim()
  {
    // Before layout the canvas width can be 0, so 420 is used instead to avoid placing everything
    // at x = 0.
    var width = TrimCanvas.Bounds.Width > 1 ? TrimCanvas.Bounds.Width : 420;
    var leftX = TrimRangeInteraction.XAt(_trim.StartSeconds, width, _trim.SourceDurationSeconds);
    var rightX = TrimRangeInteraction.XAt(_trim.EndSeconds, width, _trim.SourceDurationSeconds);
    Canvas.SetLeft(TrimStart, leftX - 4);
    Canvas.SetLeft(TrimEnd, rightX - 4);
    Canvas.SetLeft(TrimSpan, leftX);
    // Kept at least 1 pixel wide so the span stays visible when start and end coincide.
    TrimSpan.Width = Math.Max(1, rightX - leftX);
    TrimReadout.Text = ClipTrimRange.FormatClock(_trim.StartSeconds) + "  →  " + ClipTrimRange.FormatClock(_trim.EndSeconds);
  }

  private async Task EncodeAsync()
  {
    // Cancelling the previous token stops an encode that is now out of date before this one writes
    // the same file.
    _encodeCts?.Cancel();
    _encodeCts?.Dispose();
    _encodeCts = new CancellationTokenSource();
    var ct = _encodeCts.Token;
    var generation = Interlocked.Increment(ref _encodeGeneration);
    // TryCurrentFile checks CopyButton.IsEnabled, so disabling it here blocks copy and save while
    // the file is being rewritten.
    CopyButton.IsEnabled = false;
    QuickSaveButton.IsEnabled = false;
    SaveToButton.IsEnabled = false;
    EncodeProgress.IsVisible = true;
    ActionStatus.Text = "Encoding…";
    try
    {
      Directory.CreateDirectory(SettingsStore.ClipsDirectory);
      if (IsGif)
      {
        // Only the selected format's path is updated; the other format's path keeps whatever an
        // earlier encode set.
        _gifPath = Path.Combine(SettingsStore.ClipsDirectory, "clip-" + _stamp + ".gif");
        await _ffmpeg.ConvertToGifAsync(_rawPath, _gifPath, _settings, ct, _trim);
      }
      else
      {
        _mp4Path = Path.Combine(SettingsStore.ClipsDirectory, "clip-" + _stamp + ".mp4");
        await _ffmpeg.ConvertToMp4Async(_rawPath, _mp4Path, _settings, ct, _trim);
      }
      // A newer encode started while this one awaited, so this one leaves the buttons and status
      // to it.
      if (generation != _encodeGeneration)
        return;
      await RefreshPreviewAsync(ct);
      ActionStatus.Text = "Ready.";
      CopyButton.IsEnabled = true;
      QuickSaveButton.IsEnabled = true;
      SaveToButton.IsEnabled = true;
    }
    catch (OperationCanceledException)
    {
      // Cancellation of the current generation, as on close, leaves the buttons disabled.
      if (generation == _encodeGeneration)
        ActionStatus.Text = "Encoding…";
    }
    catch (Exception ex)
    {
      if (generation == _encodeGeneration)
        ActionStatus.Text = FfmpegService.ToUserMessage(ex);
    }
    finally
    {
      // Only the newest encode hides the progress bar, so an older one finishing late cannot hide
      // it mid-encode.
      if (generation == _encodeGeneration)
        EncodeProgress.IsVisible = false;
    }
  }

  private async Task RefreshPreviewAsync(CancellationToken cancellationToken)
  {
    var still = Path.Combine(SettingsStore.ClipsDirectory, "preview-" + _stamp + ".jpg");
    try
    {
      // The preview frame is taken from the raw file at the trim start, not from the encoded
      // output.
      await _ffmpeg.ExtractStillAsync(_rawPath, still, _trim.StartSeconds, cancellationToken);
      await using var stream = File.OpenRead(still);
      await using var memory = new MemoryStream();
      await stream.CopyToAsync(memory, cancellationToken);
      // The bytes are copied into memory first so the bitmap does not hold the temp file, which is
      // deleted below.
      memory.Position = 0;
      // The old bitmap is kept until the new one is assigned and then disposed.
      var previous = PreviewImage.Source;
      PreviewImage.Source = new Bitmap(memory);
      (previous as IDisposable)?.Dispose();
    }
    catch (OperationCanceledException)
    {
      // Rethrown so EncodeAsync treats a cancelled preview like a cancelled encode and does not
      // enable the buttons.
      throw;
    }
    catch (Exception)
    {
      // Preview is non-critical.
    }
    finally
    {
      // The temp still is deleted on success, failure and cancellation alike.
      FfmpegService.TryDelete(still);
    }
  }

  private bool TryCurrentFile(out string path)
  {
    // A format that has never been encoded gives an empty path, which fails the check below.
    path = (IsGif ? _gifPath : _mp4Path) ?? "";
    // The encode under way has truncated the file; its buttons are off until it is ready.
    return CopyButton.IsEnabled && !string.IsNullOrWhiteSpace(path) && File.Exists(path);
  }
}
