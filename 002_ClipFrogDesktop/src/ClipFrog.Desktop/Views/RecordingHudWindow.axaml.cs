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
        _maxDurationSeconds = Math.Max(0, maxDurationSeconds);
        HintText.Text = _maxDurationSeconds > 0 ? "Stop, hotkey, or wait" : "Stop or hotkey";
        PositionNear(region);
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
        _autoStopped = true;
        StopRequested?.Invoke();
    }

    private void PositionNear(ScreenRegion region)
    {
        var display = LinuxDisplay.Virtual(this);
        var x = Math.Clamp(region.PhysicalX + region.PhysicalWidth - 360, display.X + 16, display.X + display.Width - 360);
        var y = Math.Clamp(region.PhysicalY - 64, display.Y + 16, display.Y + display.Height - 72);
        Position = new Avalonia.PixelPoint(x, y);
    }
}
