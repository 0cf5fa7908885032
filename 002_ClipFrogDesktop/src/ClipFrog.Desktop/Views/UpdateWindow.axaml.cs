/*
 * Starts downloading the update as soon as the window opens and shows progress while it runs. When
 * the download finishes, the AppImage is made executable and launched, RestartRequested is set,
 * and the window closes with true. Cancellation closes it with false. Any other error is shown in
 * the status text and the window stays open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Views;

public partial class UpdateWindow : Window
{
    private readonly UpdateFeed _feed;
    private readonly CancellationTokenSource _cts = new();
    public bool RestartRequested { get; private set; }

    public UpdateWindow(UpdateFeed feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        InitializeComponent();
        _feed = feed;
        NotesText.Text = string.IsNullOrWhiteSpace(feed.Notes)
            ? $"ClipFrog {feed.Version} is available. ClipFrog will download the new AppImage and restart."
            : feed.Notes;

        Opened += async (_, _) =>
        {
            try
            {
                // This is created in the Opened handler on the UI thread, so Progress<T> posts
                // each report back to that thread. A report without a Percent leaves the bar where
                // it was.
                var progress = new Progress<UpdateDownloadProgress>(p =>
                {
                    StatusText.Text = p.Message;
                    if (p.Percent is { } percent)
                    {
                        Progress.Value = percent;
                    }
                });
                var appImage = await UpdateService.DownloadAppImageAsync(_feed, progress, _cts.Token);
                FfmpegService.TryMakeExecutable(appImage);
                UpdateService.LaunchLinuxUpdate(appImage);
                RestartRequested = true;
                Close(true);
            }
            catch (OperationCanceledException)
            {
                Close(false);
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
        };
        // Closing the window by any means cancels a download that is still running.
        Closed += (_, _) => _cts.Cancel();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        _cts.Cancel();
        Close(false);
    }
}
