/*
 * Shows a recording window with an elapsed-time readout, placed above the recorded region's
 * top-right corner. A 200 ms timer refreshes the text and, at a positive limit, raises
 * StopRequested once. The stop button raises the same event, so subscribers handle both paths.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ClipFrog.Desktop.Services;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Views;

public partial class RecordingHudWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly DateTime _started = DateTime.UtcNow;
    private readonly int _maxDurationSeconds;
    private bool _autoStopped;
    public event Action? StopRequested;
    public RecordingHudWindow(ScreenRegion region, int maxDurationSeconds = 0)
    {
        InitializeComponent();
        // Negative limits become zero, which picks the hint without "wait".
        _maxDurationSeconds = Math.Max(0, maxDurationSeconds);
        HintText.Text = _maxDurationSeconds > 0 ? "Stop, hotkey, or wait" : "Stop or hotkey";
        PositionNear(region);
        // Filled now so the text shows before the first tick.
        UpdateTimer();
        _timer.Tick += (_, _) => UpdateTimer();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void OnStop(object? sender, RoutedEventArgs e) => StopRequested?.Invoke();

    private void UpdateTimer()
    {
        var elapsed = DateTime.UtcNow - _started;
        TimerText.Text = RecordingHudText.FormatTimer(elapsed, _maxDurationSeconds);
        if (_autoStopped || !RecordingHudText.ShouldAutoStop(elapsed, _maxDurationSeconds))
            return;
        // Set before raising so later ticks never raise StopRequested again.
        _autoStopped = true;
        StopRequested?.Invoke();
    }

    private void PositionNear(ScreenRegion region)
    {
        var display = LinuxDisplay.Virtual(this);
        // The HUD's size and margins are DIPs, the region and display pixels: scale as the overlay that framed the region did.
        var scale = region.OverlayDip.Width > 0 ? region.PhysicalWidth / region.OverlayDip.Width : 1;
        // Aligns the HUD's right edge with the region's right edge, kept 16 DIPs from the
        // display's left.
        var x = Math.Clamp(region.PhysicalX + region.PhysicalWidth - (int)(360 * scale), display.X + (int)(16 * scale), display.X + display.Width - (int)(360 * scale));
        var y = Math.Clamp(region.PhysicalY - (int)(64 * scale), display.Y + (int)(16 * scale), display.Y + display.Height - (int)(72 * scale));
        Position = new Avalonia.PixelPoint(x, y);
    }
}
