/*
 * Runs a full-screen overlay where the user drags out a rectangle, then closes and leaves the
 * chosen area in Result as a ScreenRegion. Pressing the pointer stores the anchor in _start and
 * sets _dragging. Each move rebuilds the normalized DIP rectangle, places the four chrome-colored
 * edge bars, and, when a frozen still exists, recuts the dimmer around it. On release the
 * rectangle is resolved against the still's pixel grid or the virtual screen. Escape, an unusable
 * selection, or a failed cover check close the window with Result left null.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia;
using Avalonia.Threading;
using ClipFrog.Desktop.Services;
using ClippingTool.Geometry;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Views;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Null when no frozen still was taken; the still layer and the per-move dimmer update are
    /// skipped then.
    /// </summary>
    private readonly FreezeCapture? _freeze;
    /// <summary>
    /// Drag anchor in RootCanvas coordinates, written only on pointer press.
    /// </summary>
    private Point _start;
    /// <summary>
    /// Gates move and release handling, and stops the 700 ms cover check from closing the window
    /// mid-drag.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Stays empty until the Opened handler reads the monitors.
    /// </summary>
    public IReadOnlyList<(int X, int Y, int Width, int Height)> MonitorBounds { get; private set; }
        = Array.Empty<(int, int, int, int)>();

    public OverlayWindow(ToolCaptureMode mode, ClippingTool.Geometry.RgbColor chrome, FreezeCapture? freeze)
    {
        InitializeComponent();
        Mode = mode;
        _freeze = freeze;
        HintText.Text = OverlaySelectPolicy.Hint(mode, freeze is not null);

        var brush = new SolidColorBrush(Color.FromRgb(chrome.R, chrome.G, chrome.B));
        SelEdgeTop.Fill = brush;
        SelEdgeRight.Fill = brush;
        SelEdgeBottom.Fill = brush;
        SelEdgeLeft.Fill = brush;
        HintPill.BorderBrush = brush;

        if (freeze is not null)
            FreezeImage.Source = freeze.Bitmap;

        LinuxDisplay.CoverVirtualScreen(this);
        LinuxDisplay.MarkCaptureSurface(this);
        LinuxDisplay.SkipCloseAnimation(this);

        Opened += (_, _) =>
        {
            // The cover and close-animation calls from the constructor run again here, now that
            // the window has opened.
            MonitorBounds = LinuxDisplay.Monitors(this);
            LinuxDisplay.CoverVirtualScreen(this);
            LinuxDisplay.SkipCloseAnimation(this);
            LinuxDisplay.RaiseCaptureSurface(this);
            SizeFreezeLayer();
            // Draws the dimmer for an empty selection before any press happens.
            ApplyDimmer(DipRect.Empty);

            // After 250 ms, a window that still does not cover the virtual screen is moved to its
            // origin; its size is left as is.
            DispatcherTimer.RunOnce(() =>
            {
                if (!IsVisible) return;
                if (!LinuxDisplay.CoversVirtualScreen(this))
                {
                    var virtualScreen = LinuxDisplay.Virtual(this);
                    Position = new Avalonia.PixelPoint(virtualScreen.X, virtualScreen.Y);
                }
            }, TimeSpan.FromMilliseconds(250));

            // After 700 ms, a window that still fails to cover, with no drag in progress, closes
            // with CoverFailed set and Result null.
            DispatcherTimer.RunOnce(() =>
            {
                if (!IsVisible || _dragging || LinuxDisplay.CoversVirtualScreen(this)) return;
                CoverFailed = true;
                Close();
            }, TimeSpan.FromMilliseconds(700));

            // Skip the user input for the hook test
            if (TestHooks.Selection is { } selection)
            {
                // The hook's selection is resolved after 1200 ms with no pointer input, unless the
                // window has already closed.
                DispatcherTimer.RunOnce(() =>
                {
                    if (!IsVisible) return;
                    Result = ResolveRegion(selection);
                    Close();
                }, TimeSpan.FromMilliseconds(1200));
            }
        };

        // Keeps the still matched to the host whenever the window is resized.
        SizeChanged += (_, _) => SizeFreezeLayer();
    }

    public ToolCaptureMode Mode { get; }

    public ScreenRegion? Result { get; private set; }

    public bool CoverFailed { get; private set; }

    /// <summary>
    /// Lays the frozen still over the whole host at the DIP size
    /// <see cref="FreezeRevealMapping"/> gives for it, writing the size only
    /// when it has changed.
    /// </summary>
    private void SizeFreezeLayer()
    {
        if (_freeze is null) return;
        Size host = HostSize();
        DipSize still = FreezeRevealMapping.StillDipSize(host.Width, host.Height);
        // The still is pinned to the canvas origin on every call, even when its size is not
        // rewritten.
        Canvas.SetLeft(FreezeImage, 0);
        Canvas.SetTop(FreezeImage, 0);
        if (FreezeRevealMapping.NeedsStillSizeWrite(
            FreezeImage.Width, FreezeImage.Height, still, 0.5))
        {
            FreezeImage.Width = still.Width;
            FreezeImage.Height = still.Height;
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _dragging = true;
        _start = e.GetPosition(RootCanvas);
        HintPill.IsVisible = false;
        ShowSelection(true);
        // Start and current point are the same here, so the rectangle is 0×0 and Place hides every
        // edge until the pointer moves.
        ApplySelection(CurrentSelection(_start));
        // Capture keeps move and release events flowing to RootCanvas when the pointer leaves it.
        e.Pointer.Capture(RootCanvas);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        ApplySelection(CurrentSelection(e.GetPosition(RootCanvas)));
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        var rect = CurrentSelection(e.GetPosition(RootCanvas));
        ApplySelection(rect);

        // A rejected rectangle closes the window with Result still null, which is the same outcome
        // as Escape.
        if (!OverlaySelectionLayout.IsUsableSelection(rect))
        {
            Close();
            return;
        }

        Result = ResolveRegion(rect);
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so the key goes no further once the window closes.
            e.Handled = true;
            Close();
        }
    }

    private void ApplySelection(DipRect rect)
    {
        OverlaySelectionLayout.EdgeRects(rect, out var top, out var right, out var bottom, out var left);
        Place(SelEdgeTop, top);
        Place(SelEdgeRight, right);
        Place(SelEdgeBottom, bottom);
        Place(SelEdgeLeft, left);
        if (_freeze is not null)
            ApplyDimmer(rect);
    }

    private void ApplyDimmer(DipRect selection)
    {
        Size host = HostSize();
        DipRect hole = OverlayFreezeLayout.DimmerHole(selection, host.Width, host.Height, 1);
        // EvenOdd leaves the overlap of the full-host rectangle and the hole unpainted, so the
        // selection shows undimmed. For example, a hole at (100,100,200,50) leaves that 200×50
        // area clear.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(new RectangleGeometry(new Rect(0, 0, host.Width, host.Height)));
        if (!hole.IsEmpty)
            group.Children.Add(new RectangleGeometry(new Rect(hole.X, hole.Y, hole.Width, hole.Height)));
        Dimmer.Data = group;
    }

    private static void Place(Rectangle edge, DipRect rect)
    {
        // Zero-width or zero-height bars are hidden rather than drawn at size zero.
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            edge.IsVisible = false;
            return;
        }

        Canvas.SetLeft(edge, rect.X);
        Canvas.SetTop(edge, rect.Y);
        edge.Width = rect.Width;
        edge.Height = rect.Height;
        edge.IsVisible = true;
    }

    private void ShowSelection(bool visible)
    {
        SelEdgeTop.IsVisible = visible;
        SelEdgeRight.IsVisible = visible;
        SelEdgeBottom.IsVisible = visible;
        SelEdgeLeft.IsVisible = visible;
    }

    /// <summary>
    /// Normalizes a drag in any direction. For example, start (300,200) and current (100,250) give
    /// x=100, y=200, width 200 and height 50.
    /// </summary>
    private DipRect CurrentSelection(Point current)
    {
        double x = Math.Min(_start.X, current.X);
        double y = Math.Min(_start.Y, current.Y);
        return new DipRect(x, y, Math.Abs(current.X - _start.X), Math.Abs(current.Y - _start.Y));
    }

    private ScreenRegion ResolveRegion(DipRect dip)
    {
        // The pixels-per-DIP ratio comes from the still's pixel size against the host DIP size,
        // together with the display's read scale.
        if (_freeze is not null)
        {
            // The still holds the captured pixels, so the selection resolves
            // onto its own pixel grid, scaled from the host size.
            Size host = HostSize();
            DisplaySpace space = DisplaySpace.FromPhysical(
                _freeze.OriginX,
                _freeze.OriginY,
                _freeze.PixelWidth,
                _freeze.PixelHeight,
                FreezeScale.PixelsPerDip(
                    _freeze.PixelWidth,
                    _freeze.PixelHeight,
                    host.Width,
                    host.Height,
                    LinuxDisplay.ReadScale(this)));
            return space.ToRegion(dip, _freeze.PixelWidth, _freeze.PixelHeight);
        }

        // Direct path: resolve against the virtual screen.
        return LinuxDisplay.VirtualSpace(this).ToRegion(dip);
    }

    /// <summary>
    /// Host size in DIPs comes from ResolveHostDip, which is given both the laid-out Bounds and the
    /// requested Width and Height.
    /// </summary>
    private Size HostSize()
    {
        DisplaySpace space = LinuxDisplay.VirtualSpace(this);
        DipSize size = space.ResolveHostDip(
            Bounds.Width, Bounds.Height, Width, Height);
        return new Size(size.Width, size.Height);
    }
}
