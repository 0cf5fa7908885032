/*
 * Runs FfmpegService.EnsureAsync once the window opens, shows its messages and percent in the UI,
 * and closes with true on success or false on cancellation. The Cancel button and the Closed
 * handler share one token source, so closing the window any way cancels pending work.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Views;

public partial class FfmpegSetupWindow : Window
{
    private readonly FfmpegService _ffmpeg;
    private readonly CancellationTokenSource _cts = new();

    public FfmpegSetupWindow(FfmpegService ffmpeg)
    {
        ArgumentNullException.ThrowIfNull(ffmpeg);
        InitializeComponent();
        _ffmpeg = ffmpeg;
        Opened += async (_, _) =>
        {
            try
            {
                var progress = new Progress<FfmpegProgress>(p =>
                {
                    StatusText.Text = p.Message;
                    if (p.Percent is { } pct) Progress.Value = pct;
                });
                await _ffmpeg.EnsureAsync(progress, _cts.Token);
                Close(true);
            }
            catch (OperationCanceledException)
            {
                Close(false);
            }
            catch (Exception ex)
            {
                // Other errors keep the window open and show the message, so the user must cancel
                // or close it.
                StatusText.Text = ex.Message;
            }
        };
        Closed += (_, _) => _cts.Cancel();
    }

    private void OnCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _cts.Cancel();
        Close(false);
    }
}
