/*
 * A full-screen window over a frozen screen capture lets the user drag out a region when none is
 * supplied, then annotate inside that frame, move or resize the frame, and export the cropped,
 * annotated image by copying it or saving it. Pointer presses on the stage drive selection and
 * text moves, presses on the frame area start a frame move or a drawing, and presses on the
 * handles start a resize. The frame is kept twice: _frameDip in window DIPs for layout, and
 * _region in physical pixels, which SyncRegion rebuilds from it. Finished annotations sit in
 * DrawLayer and in _history for undo. FinishWithAsync renders them over the cropped still, runs
 * the export and closes the window on success.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ClipFrog.Desktop.Services;
using ClippingTool.Geometry;
using ClippingTool.Models;
using ClippingTool.Services;
using TestHooks = ClipFrog.Desktop.Services.TestHooks;

namespace ClipFrog.Desktop.Views;

public partial class AnnotationWindow : Window
{
    /// <summary>
    /// The frozen capture: its bitmap backs both images, and its pixel origin and size feed
    /// SyncRegion and RenderResult.
    /// </summary>
    private readonly FreezeCapture _freeze;
    private readonly string _saveFolder;
    private readonly Color _chrome;
    /// <summary>
    /// Finished annotations in creation order, each also a child of DrawLayer; undo removes the
    /// last one, and an arrow is stored as a single Canvas holding its line and head.
    /// </summary>
    private readonly List<Control> _history = [];
    /// <summary>
    /// Tracks whether the toolbars were hidden by a live move or resize: Begin on press,
    /// OnFrameChanged while the frame changes, and End on release, which reports whether to show
    /// them again.
    /// </summary>
    private readonly AnnotationGestureChrome _gestureChrome = new();
    /// <summary>
    /// The eight resize handles, clockwise from the top-left corner, filled once in the
    /// constructor.
    /// </summary>
    private readonly Rectangle[] _handles;
    /// <summary>
    /// The physical-pixel region matching _frameDip; it stays default until a selection finishes
    /// and is recomputed by SyncRegion.
    /// </summary>
    private ScreenRegion _region;
    /// <summary>
    /// The frame in window DIPs; it is DipRect.Empty while the user is still selecting.
    /// </summary>
    private DipRect _frameDip;
    private AnnotationDrawTool _tool;
    private Color _color = Color.Parse("#EF4444");
    private Point _start;
    private bool _drawing;
    private bool _moving;
    /// <summary>
    /// None when no resize is running; any other flags mean a handle drag is live, and Stage move
    /// and release events are then routed to the resize code.
    /// </summary>
    private FrameResizeEdges _resizeEdges;
    /// <summary>
    /// The frame and pointer position captured when a move or resize starts; both gestures derive
    /// each new frame from the total delta against these rather than adding small steps.
    /// </summary>
    private DipRect _frameAtMoveStart;
    private Point _moveOrigin;
    /// <summary>
    /// In-progress shapes of the current drawing gesture; OnFrameDown creates at most one kind of
    /// them and OnFrameUp clears them all.
    /// </summary>
    private Polyline? _stroke;
    private Line? _arrow;
    private Polygon? _arrowHead;
    private Rectangle? _box;
    private TextBox? _activeText;
    private Border? _textHost;
    /// <summary>
    /// Text drag state: _textDragPending holds until the pointer passes the drag threshold, then
    /// _textMoving takes over.
    /// </summary>
    private bool _textMoving;
    private bool _textDragPending;
    private Point _textMovePointer;
    private Point _textOriginAtMoveStart;
    /// <summary>
    /// The previous toolbar placement, passed back into AnnotationChromeLayout.Place on the next
    /// call.
    /// </summary>
    private ChromePlacement? _lastChrome;
    /// <summary>
    /// The last measured toolbar sizes; they are kept when a later measurement is 1 DIP or less.
    /// </summary>
    private DipSize _toolSize;
    private DipSize _actionSize;
    /// <summary>
    /// Transforms and clip geometries are created once and attached in the constructor; later
    /// layout code changes their values in place.
    /// </summary>
    private readonly TranslateTransform _revealHostTranslate = new();
    private readonly TranslateTransform _revealImageTranslate = new();
    private readonly TranslateTransform _drawHostTranslate = new();
    private readonly TranslateTransform _drawOffsetTranslate = new();
    private readonly RectangleGeometry _strokeGeom = new();
    private readonly RectangleGeometry _revealClip = new();
    private readonly RectangleGeometry _drawClip = new();
    /// <summary>
    /// True until a region exists; while true, exports are refused and presses start a selection
    /// drag.
    /// </summary>
    private bool _selecting;
    private bool _selectDragging;
    private Point _selectStart;
    /// <summary>
    /// Set while an export runs so that a second copy or save request is ignored.
    /// </summary>
    private bool _finishing;

    public AnnotationWindow(FreezeCapture freeze, ScreenRegion? region, string saveFolder, RgbColor chrome)
    {
        ArgumentNullException.ThrowIfNull(freeze);
        InitializeComponent();
        _freeze = freeze;
        // A null region means the user must drag out a selection first, so the frame starts empty
        // and _region stays default until EndSelection.
        _selecting = region is null;
        _region = region ?? default;
        _frameDip = region is null ? DipRect.Empty : region.Value.OverlayDip;
        _saveFolder = saveFolder;
        _chrome = Color.FromRgb(chrome.R, chrome.G, chrome.B);
        _handles = [HandleNW, HandleN, HandleNE, HandleE, HandleSE, HandleS, HandleSW, HandleW];
        // One bitmap backs both images, so the part shown inside the clipped reveal host lines up
        // with the full-screen still.
        CaptureImage.Source = freeze.Bitmap;
        RevealImage.Source = freeze.Bitmap;
        RevealHost.RenderTransform = _revealHostTranslate;
        RevealImage.RenderTransform = _revealImageTranslate;
        RevealHost.Clip = _revealClip;
        DrawHost.RenderTransform = _drawHostTranslate;
        DrawOffset.RenderTransform = _drawOffsetTranslate;
        DrawHost.Clip = _drawClip;
        FrameStroke.Data = _strokeGeom;
        // One brush in the chrome colour is shared by the frame, the stroke, the toolbars, the
        // handles and the hint.
        ImageFrame.BorderBrush = new SolidColorBrush(_chrome);
        FrameStroke.Stroke = ImageFrame.BorderBrush;
        ToolRail.BorderBrush = ImageFrame.BorderBrush;
        ActionBar.BorderBrush = ImageFrame.BorderBrush;
        foreach (var handle in _handles) handle.Fill = ImageFrame.BorderBrush;
        HintPill.BorderBrush = ImageFrame.BorderBrush;
        HintText.Text = OverlaySelectPolicy.Hint(ToolCaptureMode.Rectangle, true);
        HintPill.IsVisible = _selecting;
        // Tunnel routing with handled events included lets the window see shortcut keys before a
        // focused TextBox can consume them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, true);
        // Losing pointer capture mid-drag abandons that selection drag and shows the hint again.
        Stage.PointerCaptureLost += OnStageCaptureLost;
        LinuxDisplay.CoverVirtualScreen(this);
        LinuxDisplay.MarkCaptureSurface(this);
        LinuxDisplay.SkipCloseAnimation(this);
        Opened += (_, _) =>
        {
            // Monitor bounds are read only once the window is open; covering the virtual screen is
            // applied again at this point.
            MonitorBounds = LinuxDisplay.Monitors(this);
            LinuxDisplay.CoverVirtualScreen(this);
            LinuxDisplay.SkipCloseAnimation(this);
            // Wayland raises client layers after async window activation; keep
            // the capture surface above them so selection hints stay visible.
            LinuxDisplay.RaiseCaptureSurface(this);
            PlaceAll();
            if (_selecting)
            {
                WatchCover();
                // Test hook: after 1200 ms, if the window is still visible and selecting, the
                // preset rectangle is taken as the selection.
                if (TestHooks.Selection is { } select)
                    DispatcherTimer.RunOnce(() =>
                    {
                        if (IsVisible && _selecting) EndSelection(select);
                    }, TimeSpan.FromMilliseconds(1200));
            }
            else
            {
                BeginEditing();
            }
        };
        // Any window resize re-lays out every layer; a resized ActionBar only re-places the
        // toolbars, since their placement depends on its measured size.
        SizeChanged += (_, _) => PlaceAll();
        ActionBar.SizeChanged += (_, _) => { if (!_selecting) PlaceChrome(); };
    }

    public event EventHandler? SelectionFinished;
    /// <summary>
    /// Filled when the window opens; empty until then.
    /// </summary>
    public IReadOnlyList<(int X, int Y, int Width, int Height)> MonitorBounds { get; private set; } = [];

    // Set when the surface still did not cover the whole virtual screen while
    // selecting, and the window closed itself.
    public bool CoverFailed { get; private set; }

    /// <summary>
    /// Two one-shot checks: at 250 ms the window is moved to the virtual screen origin if it does
    /// not cover it, and at 700 ms a selecting window that still does not cover it, and is not
    /// mid-drag, sets CoverFailed and closes.
    /// </summary>
    private void WatchCover()
    {
        // Move the surface back to the virtual screen origin once if it was
        // placed elsewhere.
        DispatcherTimer.RunOnce(() =>
        {
            if (IsVisible && !LinuxDisplay.CoversVirtualScreen(this))
            {
                var virtualScreen = LinuxDisplay.Virtual(this);
                Position = new Avalonia.PixelPoint(virtualScreen.X, virtualScreen.Y);
            }
        }, TimeSpan.FromMilliseconds(250));
        // A surface the compositor will not make cover the desktop is closed
        // rather than left stranded in a corner.
        DispatcherTimer.RunOnce(() =>
        {
            if (!IsVisible || !_selecting || _selectDragging || LinuxDisplay.CoversVirtualScreen(this)) return;
            CoverFailed = true;
            Close();
        }, TimeSpan.FromMilliseconds(700));
    }

    /// <summary>
    /// Starts a selection drag: the hint is hidden, the frame layers appear with a zero-size frame
    /// at the press point, and the pointer is captured to Stage so later moves and the release
    /// arrive through the stage handlers.
    /// </summary>
    private void OnSelectPressed(PointerPressedEventArgs e)
    {
        _selectDragging = true;
        _selectStart = e.GetPosition(Stage);
        HintPill.IsVisible = false;
        ShowSelectionLayers(true);
        ApplySelectionDrag(_selectStart);
        e.Pointer.Capture(Stage);
        e.Handled = true;
    }

    private void OnStageCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_selectDragging) return;
        _selectDragging = false;
        ShowSelectionLayers(false);
        HintPill.IsVisible = true;
    }

    /// <summary>
    /// Normalize orders the two corners, so dragging up or left still yields a rectangle with
    /// positive width and height.
    /// </summary>
    private void ApplySelectionDrag(Point current)
    {
        var frame = OverlaySelectionLayout.Normalize(_selectStart.ToDip(), current.ToDip());
        PlaceLiveFrame(frame, DipRect.Empty);
    }

    /// <summary>
    /// The final frame comes from the release position; if it is not a usable selection, the whole
    /// window closes instead of entering editing.
    /// </summary>
    private void OnSelectReleased(PointerReleasedEventArgs e)
    {
        _selectDragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        var frame = OverlaySelectionLayout.Normalize(_selectStart.ToDip(), e.GetPosition(Stage).ToDip());
        if (!OverlaySelectionLayout.IsUsableSelection(frame))
        {
            Close();
            return;
        }
        EndSelection(frame);
    }

    /// <summary>
    /// Order matters here: the frame is stored and SyncRegion computes _region before PlaceAll,
    /// whose UpdateSize reads it. SelectionFinished is raised last, once editing has begun.
    /// </summary>
    private void EndSelection(DipRect rect)
    {
        TestHooks.Trace($"selection finished {rect.X:0},{rect.Y:0} {rect.Width:0}x{rect.Height:0}");
        _selecting = false;
        HintPill.IsVisible = false;
        _frameDip = rect;
        SyncRegion();
        ShowSelectionLayers(true);
        PlaceAll();
        BeginEditing();
        SelectionFinished?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The reveal image, the drawing host, the frame stroke and the frame hit area are always shown
    /// or hidden together.
    /// </summary>
    private void ShowSelectionLayers(bool visible)
    {
        RevealHost.IsVisible = visible;
        DrawHost.IsVisible = visible;
        FrameStroke.IsVisible = visible;
        ImageFrame.IsVisible = visible;
    }

    /// <summary>
    /// Activating and focusing the window lets keyboard shortcuts reach OnKeyDown as soon as
    /// editing starts.
    /// </summary>
    private void BeginEditing()
    {
        Activate();
        Focus();
        if (TestHooks.AnnotateAction is { } action)
            DispatcherTimer.RunOnce(() =>
            {
                // Test hook: "copy" in any case triggers a copy, and any other value saves; both
                // handlers ignore their sender.
                if (string.Equals(action, "copy", StringComparison.OrdinalIgnoreCase)) OnCopy(null!, new RoutedEventArgs());
                else OnSave(null!, new RoutedEventArgs());
            }, TimeSpan.FromMilliseconds(1200));
    }

    /// <summary>
    /// Lays every full-screen layer at the window origin and sizes it to the host. The still images
    /// are resized only when NeedsStillSizeWrite reports a difference. While selecting, the
    /// toolbars stay hidden and the frame layers stay hidden unless a drag is running; otherwise
    /// the frame, hit area, handles, toolbars, tool buttons and size readout are all placed.
    /// </summary>
    private void PlaceAll()
    {
        var host = HostSize();
        var still = FreezeRevealMapping.StillDipSize(host.Width, host.Height);
        Canvas.SetLeft(CaptureImage, 0);
        Canvas.SetTop(CaptureImage, 0);
        if (FreezeRevealMapping.NeedsStillSizeWrite(CaptureImage.Width, CaptureImage.Height, still))
        {
            CaptureImage.Width = still.Width;
            CaptureImage.Height = still.Height;
        }
        Canvas.SetLeft(Shade, 0);
        Canvas.SetTop(Shade, 0);
        Shade.Width = host.Width; Shade.Height = host.Height;
        Canvas.SetLeft(RevealHost, 0);
        Canvas.SetTop(RevealHost, 0);
        Canvas.SetLeft(RevealImage, 0);
        Canvas.SetTop(RevealImage, 0);
        if (FreezeRevealMapping.NeedsStillSizeWrite(RevealImage.Width, RevealImage.Height, still))
        {
            RevealImage.Width = still.Width;
            RevealImage.Height = still.Height;
        }
        Canvas.SetLeft(DrawHost, 0);
        Canvas.SetTop(DrawHost, 0);
        Canvas.SetLeft(DrawOffset, 0);
        Canvas.SetTop(DrawOffset, 0);
        DrawOffset.Width = host.Width;
        DrawOffset.Height = host.Height;
        DrawLayer.Width = host.Width; DrawLayer.Height = host.Height;
        if (_selecting)
        {
            HideChrome();
            if (!_selectDragging) ShowSelectionLayers(false);
            return;
        }
        // DipRect.Empty as the previous frame means this is never treated as a pure translation,
        // so the hole hosts are sized too.
        PlaceLiveFrame(_frameDip, DipRect.Empty);
        PlaceHitChrome(_frameDip);
        PlaceHandles(_frameDip);
        PlaceChrome();
        RefreshTools();
        UpdateSize();
    }

    /// <summary>
    /// ImageFrame is the pointer target for the frame interior; its width and height are floored at
    /// 1 DIP so a degenerate frame still has a size.
    /// </summary>
    private void PlaceHitChrome(DipRect frame)
    {
        Canvas.SetLeft(ImageFrame, frame.X);
        Canvas.SetTop(ImageFrame, frame.Y);
        ImageFrame.Width = Math.Max(1, frame.Width);
        ImageFrame.Height = Math.Max(1, frame.Height);
    }

    /// <summary>
    /// Uses the current _frameDip as the previous frame, so it must be called before _frameDip is
    /// replaced.
    /// </summary>
    private void PlaceLiveFrame(DipRect frame) => PlaceLiveFrame(frame, _frameDip);

    /// <summary>
    /// Snaps the frame to a hole within the host at scale 1.0 and always updates the translate
    /// transforms. The hosts and clips are resized only when AnnotationFrameGesture says the change
    /// is not a pure translation. The frame stroke always follows the hole.
    /// </summary>
    private void PlaceLiveFrame(DipRect frame, DipRect previous)
    {
        var host = HostSize();
        var hole = AnnotationFrameGesture.SnappedHole(frame, host.Width, host.Height, 1.0);
        ApplyHoleTransforms(hole);
        if (!AnnotationFrameGesture.IsTranslateOnly(previous, frame))
            SizeHoleHosts(hole);
        _strokeGeom.Rect = new Rect(hole.X, hole.Y, hole.Width, hole.Height);
    }

    /// <summary>
    /// One host/content translate pair drives both the reveal layer and the drawing layer, which
    /// keeps the revealed image and the annotations aligned as the hole moves.
    /// </summary>
    private void ApplyHoleTransforms(DipRect hole)
    {
        var host = AnnotationFrameGesture.HostTranslate(hole);
        var content = AnnotationFrameGesture.ContentTranslate(hole);
        _revealHostTranslate.X = host.X;
        _revealHostTranslate.Y = host.Y;
        _revealImageTranslate.X = content.X;
        _revealImageTranslate.Y = content.Y;
        _drawHostTranslate.X = host.X;
        _drawHostTranslate.Y = host.Y;
        _drawOffsetTranslate.X = content.X;
        _drawOffsetTranslate.Y = content.Y;
    }

    /// <summary>
    /// Host sizes and clip rectangles are written only when they differ from the current ones; both
    /// clips share one local rectangle.
    /// </summary>
    private void SizeHoleHosts(DipRect hole)
    {
        var size = AnnotationFrameGesture.HoleSize(hole);
        if (AnnotationFrameGesture.NeedsHoleSizeWrite(RevealHost.Width, RevealHost.Height, hole))
        {
            RevealHost.Width = size.Width;
            RevealHost.Height = size.Height;
        }
        if (AnnotationFrameGesture.NeedsHoleSizeWrite(DrawHost.Width, DrawHost.Height, hole))
        {
            DrawHost.Width = size.Width;
            DrawHost.Height = size.Height;
        }
        var local = AnnotationFrameGesture.LocalHoleClip(hole);
        var clipRect = new Rect(local.X, local.Y, local.Width, local.Height);
        if (_revealClip.Rect != clipRect) _revealClip.Rect = clipRect;
        if (_drawClip.Rect != clipRect) _drawClip.Rect = clipRect;
    }

    /// <summary>
    /// Toolbars stay hidden while a gesture has hidden them. Otherwise they are placed inside the
    /// host inset by 8 DIP on each side, for example host 1920×1080 gives bounds (8, 8, 1904,
    /// 1064), with the size floored at 1 for tiny hosts.
    /// </summary>
    private void PlaceChrome()
    {
        if (_gestureChrome.ChromeHidden) { HideChrome(); return; }
        CacheChromeSize();
        var host = HostSize();
        var bounds = new DipRect(8, 8, Math.Max(1, host.Width - 16), Math.Max(1, host.Height - 16));
        var placement = AnnotationChromeLayout.Place(_frameDip, _toolSize, _actionSize, bounds, _lastChrome);
        _lastChrome = placement;
        Canvas.SetLeft(ToolRail, placement.Tool.X); Canvas.SetTop(ToolRail, placement.Tool.Y);
        Canvas.SetLeft(ActionBar, placement.Action.X); Canvas.SetTop(ActionBar, placement.Action.Y);
        ShowChrome();
        PlaceHandles(_frameDip);
    }

    /// <summary>
    /// Opacity and hit testing are used instead of IsVisible, so the toolbars stay in layout and
    /// keep Bounds that CacheChromeSize can read.
    /// </summary>
    private void HideChrome()
    {
        CacheChromeSize();
        ToolRail.Opacity = 0; ToolRail.IsHitTestVisible = false;
        ActionBar.Opacity = 0; ActionBar.IsHitTestVisible = false;
        SetHandlesVisible(false);
    }

    private void ShowChrome()
    {
        ToolRail.Opacity = 1; ToolRail.IsHitTestVisible = true;
        ActionBar.Opacity = 1; ActionBar.IsHitTestVisible = true;
        SetHandlesVisible(true);
    }

    /// <summary>
    /// Measurements of 1 DIP or less, as before the first layout pass, leave the previously cached
    /// size in place.
    /// </summary>
    private void CacheChromeSize()
    {
        if (ToolRail.Bounds.Width > 1 && ToolRail.Bounds.Height > 1)
            _toolSize = new DipSize(ToolRail.Bounds.Width, ToolRail.Bounds.Height);
        if (ActionBar.Bounds.Width > 1 && ActionBar.Bounds.Height > 1)
            _actionSize = new DipSize(ActionBar.Bounds.Width, ActionBar.Bounds.Height);
    }

    private void UpdateSize()
    {
        // The readout shows the physical pixel size of _region, not the DIP size of the frame.
        SizeReadout.Text = $"{_region.PhysicalWidth} × {_region.PhysicalHeight}";
    }

    private void OnTool(object? sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag or with an unknown tag are ignored; the new tool comes from
        // AnnotationToolSelection.Toggle, and any open note is committed afterwards.
        if (sender is not Button { Tag: string text } || !AnnotationToolSelection.TryParseTag(text, out var tool)) return;
        _tool = AnnotationToolSelection.Toggle(_tool, tool);
        RefreshTools();
        CommitText();
    }

    private void OnColor(object? sender, RoutedEventArgs e)
    {
        // An unparsable colour tag leaves the current colour; the colour only affects annotations
        // started later.
        if (sender is Button { Tag: string text } && Color.TryParse(text, out var color)) _color = color;
    }

    /// <summary>
    /// Stage-level moves serve a selection drag, or a resize while OnHandleDown has captured the
    /// pointer to Stage.
    /// </summary>
    private void OnStageMove(object sender, PointerEventArgs e)
    {
        if (_selectDragging)
        {
            ApplySelectionDrag(e.GetPosition(Stage));
            return;
        }
        if (_resizeEdges != FrameResizeEdges.None) UpdateResize(e);
    }

    /// <summary>
    /// Releases on the stage finish a selection drag or a handle resize; other releases are ignored
    /// here.
    /// </summary>
    private void OnStageUp(object sender, PointerReleasedEventArgs e)
    {
        if (_selectDragging)
        {
            OnSelectReleased(e);
            return;
        }
        if (_resizeEdges != FrameResizeEdges.None) OnHandleUp(sender, e);
    }

    /// <summary>
    /// While selecting, a press starts the selection drag. With a note open, a press that
    /// ShouldCommitOnPointer keeps for the note starts moving it; any other press commits the note.
    /// </summary>
    private void OnStagePressed(object? sender, PointerPressedEventArgs e)
    {
        if (_selecting)
        {
            OnSelectPressed(e);
            return;
        }
        if (_textHost is not null &&
            !AnnotationTextEdit.ShouldCommitOnPointer(ActiveTextBounds(), e.GetPosition(Stage).ToDip()))
        {
            BeginTextMove(e.GetPosition(Stage));
            e.Pointer.Capture(_textHost);
            return;
        }
        CommitText();
    }

    /// <summary>
    /// Same note check as on the stage, then any open note is committed. The current tool decides
    /// whether an interior drag moves the frame or draws. Either way the pointer is captured to
    /// ImageFrame so moves and the release keep coming here.
    /// </summary>
    private void OnFrameDown(object? sender, PointerPressedEventArgs e)
    {
        if (_textHost is not null &&
            !AnnotationTextEdit.ShouldCommitOnPointer(ActiveTextBounds(), e.GetPosition(Stage).ToDip()))
        {
            BeginTextMove(e.GetPosition(Stage));
            e.Pointer.Capture(_textHost);
            return;
        }
        CommitText();
        if (AnnotationToolSelection.InteriorDragMovesFrame(_tool))
        {
            _moving = true;
            _moveOrigin = e.GetPosition(Stage);
            _frameAtMoveStart = _frameDip;
            _gestureChrome.Begin();
            e.Pointer.Capture(ImageFrame);
        }
        else
        {
            _drawing = true;
            _start = e.GetPosition(Stage);
            e.Pointer.Capture(ImageFrame);
            // Pen draws 3 DIP opaque lines; highlighter draws 16 DIP lines at 35% opacity, both
            // with round caps and joins.
            if (_tool is AnnotationDrawTool.Pen or AnnotationDrawTool.Highlighter)
            {
                _stroke = new Polyline
                {
                    Stroke = new SolidColorBrush(_color),
                    StrokeThickness = _tool == AnnotationDrawTool.Highlighter ? 16 : 3,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    Opacity = _tool == AnnotationDrawTool.Highlighter ? .35 : 1,
                    Points = [_start]
                };
                DrawLayer.Children.Add(_stroke);
            }
            else if (_tool == AnnotationDrawTool.Arrow)
            {
                // The arrow line and its filled head share one brush; the head starts as a single
                // point and gets its real shape on the first move.
                var brush = new SolidColorBrush(_color);
                _arrow = new Line
                {
                    Stroke = brush,
                    StrokeThickness = 3,
                    StrokeLineCap = PenLineCap.Round,
                    StartPoint = _start,
                    EndPoint = _start,
                };
                _arrowHead = new Polygon { Fill = brush, Points = [_start] };
                DrawLayer.Children.Add(_arrow);
                DrawLayer.Children.Add(_arrowHead);
            }
            else if (_tool == AnnotationDrawTool.Rectangle)
            {
                _box = new Rectangle
                {
                    Stroke = new SolidColorBrush(_color),
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent,
                };
                // The rectangle starts at the press point with no size; OnFrameMove sizes it.
                Canvas.SetLeft(_box, _start.X); Canvas.SetTop(_box, _start.Y);
                DrawLayer.Children.Add(_box);
            }
            else if (_tool == AnnotationDrawTool.Text)
            {
                // The text tool does not drag: the drawing flag and capture are dropped and an
                // editor opens at the press point.
                _drawing = false;
                e.Pointer.Capture(null);
                BeginText(_start);
            }
        }
    }

    /// <summary>
    /// An active or pending note drag takes priority over frame moves and drawing.
    /// </summary>
    private void OnFrameMove(object sender, PointerEventArgs e)
    {
        var point = e.GetPosition(Stage);
        if (_textMoving || _textDragPending)
        {
            UpdateTextMove(point);
            return;
        }
        if (_moving)
        {
            var f = _frameAtMoveStart;
            // New frame equals the start frame plus the total pointer delta, for example a frame
            // at (100, 100) with the pointer moved from (150, 150) to (170, 140) goes to (120,
            // 90), then is clamped into the host.
            f = new DipRect(f.X + (point.X - _moveOrigin.X), f.Y + (point.Y - _moveOrigin.Y), f.Width, f.Height);
            ApplyFrame(AnnotationChromeLayout.ClampFrame(f, MoveBounds()));
        }
        else if (_drawing)
        {
            // Each move assigns a new point list made of the earlier points plus this one.
            if (_stroke is not null) _stroke.Points = [.. _stroke.Points, point];
            else if (_arrow is not null && _arrowHead is not null)
            {
                _arrow.EndPoint = point;
                _arrowHead.Points = ArrowHeadPoints(_start, point);
            }
            else if (_box is not null)
            {
                // The box is normalised against the start point: start (200, 200) and pointer
                // (150, 260) give left 150, top 200, width 50 and height 60.
                var left = Math.Min(_start.X, point.X);
                var top = Math.Min(_start.Y, point.Y);
                Canvas.SetLeft(_box, left);
                Canvas.SetTop(_box, top);
                _box.Width = Math.Abs(point.X - _start.X);
                _box.Height = Math.Abs(point.Y - _start.Y);
            }
        }
    }

    /// <summary>
    /// Ending a frame move re-places the hit area and handles, shows the toolbars again if the
    /// gesture hid them, and re-syncs the physical region and readout. Ending a drawing records the
    /// finished shape in _history, even one of zero length.
    /// </summary>
    private void OnFrameUp(object? sender, PointerReleasedEventArgs e)
    {
        if (_textMoving || _textDragPending)
        {
            EndTextMove();
            e.Pointer.Capture(null);
            return;
        }
        e.Pointer.Capture(null);
        if (_moving)
        {
            _moving = false;
            PlaceHitChrome(_frameDip);
            PlaceHandles(_frameDip);
            if (_gestureChrome.End()) { ShowChrome(); PlaceChrome(); }
            SyncRegion();
            UpdateSize();
            return;
        }
        if (_drawing)
        {
            if (_stroke is not null) _history.Add(_stroke);
            else if (_arrow is not null && _arrowHead is not null)
            {
                // Group line and head so Undo removes the whole arrow.
                var group = new Canvas();
                // Line and head are moved out of DrawLayer into one Canvas, so DrawLayer holds one
                // child per history entry.
                DrawLayer.Children.Remove(_arrow);
                DrawLayer.Children.Remove(_arrowHead);
                group.Children.Add(_arrow);
                group.Children.Add(_arrowHead);
                DrawLayer.Children.Add(group);
                _history.Add(group);
            }
            else if (_box is not null) _history.Add(_box);
            // All in-progress references are cleared, so the next press starts fresh.
            _stroke = null;
            _arrow = null;
            _arrowHead = null;
            _box = null;
            _drawing = false;
        }
    }

    /// <summary>
    /// Any earlier note is committed first, so only one editor exists at a time. The TextBox sits
    /// inside a bordered host on Stage rather than DrawLayer, so it is not part of the export until
    /// CommitText turns it into a label. Enter commits through the key handler attached here.
    /// </summary>
    private void BeginText(Point point)
    {
        CommitText();
        _activeText = new TextBox
        {
            MinWidth = AnnotationTextEdit.MinWidth,
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(_color),
            CaretBrush = new SolidColorBrush(_color),
            BorderThickness = default,
            Padding = default,
        };
        _textHost = new Border
        {
            Child = _activeText,
            MinWidth = AnnotationTextEdit.MinWidth,
            BorderBrush = new SolidColorBrush(_color),
            BorderThickness = new Avalonia.Thickness(1),
            Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
            Padding = new Avalonia.Thickness(6, 2, 4, 2),
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        Canvas.SetLeft(_textHost, point.X);
        Canvas.SetTop(_textHost, point.Y);
        Stage.Children.Add(_textHost);
        // Inside the frame, as a moved note is: the saved image is cut at the frame.
        ApplyTextOrigin(point);
        _textHost.PointerPressed += OnTextEditorDown;
        _textHost.PointerMoved += OnTextEditorDrag;
        _textHost.PointerReleased += OnTextEditorUp;
        _activeText.Focus();
        _activeText.KeyDown += (_, e) =>
        {
            if (!AnnotationTextEdit.ShouldCommitOnKey(MapHotkey(e.Key))) return;
            e.Handled = true;
            CommitText();
        };
    }

    /// <summary>
    /// A press on the editor's border starts a pending move and is marked handled, so the stage
    /// does not also commit the note.
    /// </summary>
    private void OnTextEditorDown(object? sender, PointerPressedEventArgs e)
    {
        BeginTextMove(e.GetPosition(Stage));
        e.Pointer.Capture(_textHost);
        e.Handled = true;
    }

    private void OnTextEditorDrag(object? sender, PointerEventArgs e)
    {
        if (_textMoving || _textDragPending)
        {
            UpdateTextMove(e.GetPosition(Stage));
            e.Handled = true;
        }
    }

    private void OnTextEditorUp(object? sender, PointerReleasedEventArgs e)
    {
        if (!_textMoving && !_textDragPending) return;
        EndTextMove();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Ignored while a drawing, frame move or resize is running; otherwise it records the pointer
    /// and the host's current origin for UpdateTextMove.
    /// </summary>
    private void BeginTextMove(Point pointer)
    {
        if (_textHost is null || _drawing || _moving || _resizeEdges != FrameResizeEdges.None) return;
        _textDragPending = true;
        _textMovePointer = pointer;
        _textOriginAtMoveStart = new Point(Canvas.GetLeft(_textHost), Canvas.GetTop(_textHost));
    }

    private void UpdateTextMove(Point current)
    {
        if (_textHost is null) return;
        if (_textDragPending)
        {
            // Small jitter below the drag threshold leaves the note in place; once it is passed,
            // the note moves and the pending state ends.
            if (!AnnotationTextEdit.PassedDragThreshold(_textMovePointer.ToDip(), current.ToDip())) return;
            _textDragPending = false;
            _textMoving = true;
        }
        if (!_textMoving) return;
        ApplyTextOrigin(AnnotationTextEdit
            .Move(_textOriginAtMoveStart.ToDip(), _textMovePointer.ToDip(), current.ToDip()).ToAv());
    }

    /// <summary>
    /// Before the host has been measured, MinWidth and FallbackHeight stand in for its size; the
    /// origin is then clamped so the note stays inside the frame.
    /// </summary>
    private void ApplyTextOrigin(Point origin)
    {
        if (_textHost is null) return;
        var size = new DipSize(_textHost.Bounds.Width > 1 ? _textHost.Bounds.Width : AnnotationTextEdit.MinWidth,
            _textHost.Bounds.Height > 1 ? _textHost.Bounds.Height : AnnotationTextEdit.FallbackHeight);
        var clamped = AnnotationTextEdit.ClampToFrame(origin.ToDip(), size, _frameDip);
        Canvas.SetLeft(_textHost, clamped.X);
        Canvas.SetTop(_textHost, clamped.Y);
    }

    /// <summary>
    /// Builds the note's current rectangle from its canvas position and measured size; without an
    /// open note it is empty.
    /// </summary>
    private DipRect ActiveTextBounds()
    {
        if (_textHost is null) return DipRect.Empty;
        var origin = new DipPoint(Canvas.GetLeft(_textHost), Canvas.GetTop(_textHost));
        return AnnotationTextEdit.Bounds(origin, new DipSize(_textHost.Bounds.Width, _textHost.Bounds.Height));
    }

    private void EndTextMove()
    {
        _textDragPending = false;
        _textMoving = false;
    }

    /// <summary>
    /// Clears the editor fields before anything else, so a nested call finds no active note. The
    /// label origin is the host origin plus its border and padding, here 1 + 6 = 7 DIP left and 1 +
    /// 2 = 3 DIP down, so the text stays where it was typed. Discarded, empty or whitespace-only
    /// notes leave nothing; other text is trimmed and added to DrawLayer and _history.
    /// </summary>
    private void CommitText(bool discard = false)
    {
        EndTextMove();
        if (_activeText is null) return;
        var box = _activeText;
        var host = _textHost;
        _activeText = null;
        _textHost = null;

        double labelLeft;
        double labelTop;
        if (host is not null)
        {
            var origin = AnnotationTextEdit.LabelOrigin(
                new DipPoint(Canvas.GetLeft(host), Canvas.GetTop(host)),
                host.BorderThickness.Left + host.Padding.Left,
                host.BorderThickness.Top + host.Padding.Top);
            labelLeft = origin.X;
            labelTop = origin.Y;
            host.PointerPressed -= OnTextEditorDown;
            host.PointerMoved -= OnTextEditorDrag;
            host.PointerReleased -= OnTextEditorUp;
            host.Child = null;
            Stage.Children.Remove(host);
        }
        else
        {
            labelLeft = Canvas.GetLeft(box);
            labelTop = Canvas.GetTop(box);
            Stage.Children.Remove(box);
        }

        if (discard || string.IsNullOrWhiteSpace(box.Text)) return;
        var label = new TextBlock
        {
            Text = box.Text.Trim(),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Foreground = box.Foreground,
            TextWrapping = TextWrapping.Wrap,
        };
        Canvas.SetLeft(label, labelLeft);
        Canvas.SetTop(label, labelTop);
        DrawLayer.Children.Add(label);
        _history.Add(label);
    }

    /// <summary>
    /// Identical frames are ignored. During a live move or resize, only the hole and stroke follow
    /// the pointer, and the toolbars may be hidden. Otherwise the hit area, handles, region,
    /// toolbars and readout are updated at once.
    /// </summary>
    private void ApplyFrame(DipRect frame)
    {
        if (AnnotationDrawSpace.SameRect(_frameDip, frame)) return;
        var oldFrame = _frameDip;
        _frameDip = frame;
        var liveGesture = _moving || _resizeEdges != FrameResizeEdges.None;
        if (liveGesture && _gestureChrome.OnFrameChanged()) HideChrome();
        PlaceLiveFrame(frame, oldFrame);
        if (liveGesture) return;
        PlaceHitChrome(frame);
        PlaceHandles(frame);
        SyncRegion();
        PlaceChrome();
        UpdateSize();
    }

    private void SyncRegion()
    {
        var host = HostSize();
        // Pixels per DIP come from the frozen capture's pixel size against the host's DIP size and
        // the display scale; the display space then maps the DIP frame to a physical region.
        var scale = FreezeScale.PixelsPerDip(_freeze.PixelWidth, _freeze.PixelHeight,
            host.Width, host.Height, LinuxDisplay.ReadScale(this));
        var space = DisplaySpace.FromPhysical(_freeze.OriginX, _freeze.OriginY,
            _freeze.PixelWidth, _freeze.PixelHeight, scale);
        _region = space.ToRegion(_frameDip, _freeze.PixelWidth, _freeze.PixelHeight);
    }

    /// <summary>
    /// Frame moves and resizes are bounded by the whole host area starting at the origin.
    /// </summary>
    private DipRect MoveBounds()
    {
        var host = HostSize();
        return new DipRect(0, 0, host.Width, host.Height);
    }

    /// <summary>
    /// Handles sit on the corners and edge midpoints; for a frame at (100, 50) sized 200×100,
    /// HandleN centres on (200, 50) and HandleSE on (300, 150).
    /// </summary>
    private void PlaceHandles(DipRect frame)
    {
        PlaceHandle(HandleNW, frame.X, frame.Y);
        PlaceHandle(HandleN, frame.X + frame.Width / 2, frame.Y);
        PlaceHandle(HandleNE, frame.Right, frame.Y);
        PlaceHandle(HandleE, frame.Right, frame.Y + frame.Height / 2);
        PlaceHandle(HandleSE, frame.Right, frame.Bottom);
        PlaceHandle(HandleS, frame.X + frame.Width / 2, frame.Bottom);
        PlaceHandle(HandleSW, frame.X, frame.Bottom);
        PlaceHandle(HandleW, frame.X, frame.Y + frame.Height / 2);
    }

    private static void PlaceHandle(Rectangle handle, double centerX, double centerY)
    {
        // The handle's top-left corner is set 4 DIP left of and above the given centre point.
        Canvas.SetLeft(handle, centerX - 4);
        Canvas.SetTop(handle, centerY - 4);
    }

    private void SetHandlesVisible(bool visible)
    {
        foreach (var handle in _handles) { handle.Opacity = visible ? 1 : 0; handle.IsHitTestVisible = visible; }
    }

    /// <summary>
    /// Commits any open note, then maps the handle's tag to edges; an unknown tag starts no resize.
    /// Capture goes to Stage, so moves and the release arrive through OnStageMove and OnStageUp.
    /// </summary>
    private void OnHandleDown(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Rectangle { Tag: string tag }) return;
        CommitText();
        _resizeEdges = ParseHandle(tag);
        if (_resizeEdges == FrameResizeEdges.None) return;
        _moveOrigin = e.GetPosition(Stage);
        _frameAtMoveStart = _frameDip;
        _gestureChrome.Begin();
        e.Pointer.Capture(Stage);
        e.Handled = true;
    }

    private void OnHandleMove(object? sender, PointerEventArgs e)
    {
        UpdateResize(e);
    }

    private void UpdateResize(PointerEventArgs e)
    {
        if (_resizeEdges == FrameResizeEdges.None) return;
        var point = e.GetPosition(Stage);
        // Each step resizes the start frame by the total pointer delta on the chosen edges,
        // bounded by the host and by MinFrameLength.
        var frame = AnnotationChromeLayout.ResizeFrame(_frameAtMoveStart,
            new DipPoint(_moveOrigin.X, _moveOrigin.Y),
            new DipPoint(point.X, point.Y),
            _resizeEdges, MoveBounds(), AnnotationChromeLayout.MinFrameLength);
        ApplyFrame(frame);
        e.Handled = true;
    }

    /// <summary>
    /// Ends a resize the same way OnFrameUp ends a move: edges reset, the hit area and handles are
    /// placed, the toolbars may return, and the region and readout are re-synced.
    /// </summary>
    private void OnHandleUp(object? sender, PointerReleasedEventArgs e)
    {
        if (_resizeEdges == FrameResizeEdges.None) return;
        e.Pointer.Capture(null);
        _resizeEdges = FrameResizeEdges.None;
        PlaceHitChrome(_frameDip);
        PlaceHandles(_frameDip);
        if (_gestureChrome.End()) { ShowChrome(); PlaceChrome(); }
        SyncRegion();
        UpdateSize();
        e.Handled = true;
    }

    /// <summary>
    /// Corner tags combine two edges; any unknown tag gives None.
    /// </summary>
    private static FrameResizeEdges ParseHandle(string tag) => tag switch
    {
        "NW" => FrameResizeEdges.Left | FrameResizeEdges.Top,
        "N" => FrameResizeEdges.Top,
        "NE" => FrameResizeEdges.Right | FrameResizeEdges.Top,
        "E" => FrameResizeEdges.Right,
        "SE" => FrameResizeEdges.Right | FrameResizeEdges.Bottom,
        "S" => FrameResizeEdges.Bottom,
        "SW" => FrameResizeEdges.Left | FrameResizeEdges.Bottom,
        "W" => FrameResizeEdges.Left,
        _ => FrameResizeEdges.None,
    };

    private void RefreshTools()
    {
        MarkTool(PenButton, _tool == AnnotationDrawTool.Pen);
        MarkTool(HighButton, _tool == AnnotationDrawTool.Highlighter);
        MarkTool(ArrowButton, _tool == AnnotationDrawTool.Arrow);
        MarkTool(BoxButton, _tool == AnnotationDrawTool.Rectangle);
        MarkTool(TextButton, _tool == AnnotationDrawTool.Text);
    }

    /// <summary>
    /// The active tool button gets the chrome colour with dark text; the others get a fixed dark
    /// background with white text.
    /// </summary>
    private void MarkTool(Button button, bool on)
    {
        button.Background = on ? new SolidColorBrush(_chrome) : new SolidColorBrush(Color.FromRgb(27, 42, 50));
        button.Foreground = on ? new SolidColorBrush(Color.FromRgb(7, 17, 28)) : Brushes.White;
    }

    private void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Fire-and-forget: the PNG goes into the clips directory and is then copied to the
        // clipboard. Any failure is reported by FinishWithAsync, which keeps the window open.
        _ = FinishWithAsync(async image =>
        {
            var path = LinuxClipboardService.SavePng(image, SettingsStore.ClipsDirectory, "clip");
            await LinuxClipboardService.CopyImageAsync(image, path, RestoreForX11CopyAsync);
        }, "Could not copy the capture to the clipboard.");
    }

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        _ = FinishWithAsync(async image =>
        {
            // Saving happens before the copy, so a failed save is reported and the window stays
            // open, while a failed copy after a successful save is ignored.
            var path = LinuxClipboardService.SavePng(image, _saveFolder, "ClipFrog");
            try { await LinuxClipboardService.CopyImageAsync(image, path, RestoreForX11CopyAsync); }
            catch (Exception) { /* the PNG is already saved; the copy is a bonus */ }
        }, "Could not save the capture to " + _saveFolder + ".");
    }

    /// <summary>
    /// Passed to the clipboard copy as a callback: when the window is hidden, it is shown, made to
    /// cover the virtual screen, activated and given 200 ms before the copy continues.
    /// </summary>
    private async Task RestoreForX11CopyAsync()
    {
        if (IsVisible)
        {
            return;
        }
        Show();
        LinuxDisplay.CoverVirtualScreen(this);
        Activate();
        Focus();
        await Task.Delay(200);
    }

    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        // Committing first means an open note with text becomes the last history entry, so Undo
        // removes it. With an empty history, nothing happens.
        CommitText();
        if (_history.Count == 0) return;
        var item = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        DrawLayer.Children.Remove(item);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The action depends on the logical key, the physical key, each modifier, whether a note
        // is open and whether selection is still running; keys that resolve to no listed action
        // are left unhandled.
        var action = AnnotationShortcuts.Resolve(e.Key.ToString(), e.PhysicalKey.ToString(),
            e.KeyModifiers.HasFlag(KeyModifiers.Control), e.KeyModifiers.HasFlag(KeyModifiers.Shift),
            e.KeyModifiers.HasFlag(KeyModifiers.Alt), e.KeyModifiers.HasFlag(KeyModifiers.Meta),
            _activeText is not null, _selecting);
        switch (action)
        {
            case AnnotationShortcut.Cancel:
                e.Handled = true;
                // While a note is being typed, Esc ends the note instead of
                // discarding the whole capture behind it.
                if (_activeText is not null) CommitText(discard: true);
                else
                {
                    TestHooks.Trace("frozen screen closed by Esc");
                    Close();
                }
                break;
            case AnnotationShortcut.Copy:
                e.Handled = true;
                OnCopy(sender, e);
                break;
            case AnnotationShortcut.Save:
                e.Handled = true;
                OnSave(sender, e);
                break;
            case AnnotationShortcut.Undo:
                e.Handled = true;
                OnUndo(sender, e);
                break;
        }
    }

    /// <summary>
    /// Refuses to run while selecting or while another export runs. A render failure clears the
    /// guard and shows the message with the window still open. When the Wayland-first clipboard
    /// path is active, the window is hidden during the export. An export failure shows the window
    /// again, re-checks that it covers the screen and reports the error, so the user can retry. The
    /// rendered image is disposed after the export, and the window closes only on success.
    /// </summary>
    private async Task FinishWithAsync(Func<Bitmap, Task> export, string failureMessage)
    {
        if (_finishing || _selecting) return;
        _finishing = true;
        CommitText();
        Bitmap image;
        try
        {
            image = RenderResult();
        }
        catch (Exception exception)
        {
            _finishing = false;
            await MessageWindow.ShowAsync("ClipFrog", failureMessage + "\n\n" + exception.Message, this);
            return;
        }
        // wayland-tool-first exports run while this editing window is hidden:
        // hide, hand over the image, then close. An export that fails restores
        // the window.
        if (LinuxClipboardService.WaylandToolFirst) Hide();
        try
        {
            using (image)
                await export(image);
        }
        catch (Exception exception)
        {
            // Export failures stay reviewable and retryable with the image intact.
            _finishing = false;
            if (!IsVisible)
            {
                Show();
                LinuxDisplay.CoverVirtualScreen(this);
                WatchCover();
            }
            Activate();
            await MessageWindow.ShowAsync("ClipFrog", failureMessage + "\n\n" + exception.Message, this);
            return;
        }
        Close();
    }

    private Bitmap RenderResult()
    {
        // Export only the selected region.
        SyncRegion();
        var crop = VirtualScreenGeometry.GetVirtualScreenCrop(_region,
            _freeze.OriginX, _freeze.OriginY, _freeze.PixelWidth, _freeze.PixelHeight);
        var renderWidth = Math.Max(1, crop.Width);
        var renderHeight = Math.Max(1, crop.Height);
        var bitmap = new RenderTargetBitmap(new PixelSize(renderWidth, renderHeight));
        using var context = bitmap.CreateDrawingContext();
        var cropRect = new Rect(crop.X, crop.Y, crop.Width, crop.Height);
        var cropBounds = new Rect(0, 0, crop.Width, crop.Height);
        // The frozen capture's crop rectangle is drawn at the bitmap's origin, at its pixel size.
        context.DrawImage(_freeze.Bitmap, cropRect, cropBounds);
        var frame = AnnotationDrawSpace.ExportViewbox(_frameDip);
        // Annotations are stored in window DIPs, so they are shifted by the export viewbox origin
        // and scaled to the crop. For example, a viewbox at (50, 40) sized 200×100 with a 400×200
        // crop scales by 2, and a point at (60, 50) lands at (20, 20).
        var transform = Matrix.CreateTranslation(-frame.X, -frame.Y)
            * Matrix.CreateScale(crop.Width / Math.Max(1, frame.Width), crop.Height / Math.Max(1, frame.Height));
        using (context.PushClip(cropBounds))
        using (context.PushTransform(transform))
        {
            foreach (Control child in DrawLayer.Children)
            {
                DrawVisual(context, child);
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Canvas groups, which hold arrows, are drawn child by child. Shapes and text blocks are drawn
    /// directly, text in a fixed semibold 18-point typeface at its canvas position. Any other
    /// control type is skipped.
    /// </summary>
    private static void DrawVisual(DrawingContext ctx, Control child)
    {
        switch (child)
        {
            case Canvas group:
                foreach (Control nested in group.Children) if (nested is not null) DrawVisual(ctx, nested);
                break;
            case Shape shape:
                DrawShape(ctx, shape);
                break;
            case TextBlock text:
                var formatted = new FormattedText(
                    text.Text ?? "", System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal),
                    18, text.Foreground!);
                ctx.DrawText(formatted, new Point(Canvas.GetLeft(text), Canvas.GetTop(text)));
                break;
        }
    }

    private static void DrawShape(DrawingContext ctx, Shape shape)
    {
        // The shape's opacity is applied, so highlighter strokes export at 35%.
        using var opacity = ctx.PushOpacity(shape.Opacity);
        // Rectangles have no geometry in canvas coordinates, so they are drawn from their canvas
        // position and explicit size; other shapes use their defining geometry.
        if (shape is Rectangle rect)
        {
            ctx.DrawRectangle(rect.Fill, StrokePen(rect),
                new Rect(Canvas.GetLeft(rect), Canvas.GetTop(rect), rect.Width, rect.Height));
            return;
        }
        var geometry = shape.DefiningGeometry;
        if (geometry is null) return;
        ctx.DrawGeometry(shape.Fill, StrokePen(shape), geometry);
    }

    /// <summary>
    /// A shape without a stroke brush draws with no pen; otherwise the pen has round caps and
    /// joins.
    /// </summary>
    private static Pen? StrokePen(Shape shape) =>
        shape.Stroke is null ? null : new Pen(shape.Stroke, shape.StrokeThickness,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

    private Size HostSize()
    {
        // The host size in DIPs is resolved from the window's bounds and its set size through the
        // virtual-space mapping.
        var size = LinuxDisplay.VirtualSpace(this).ResolveHostDip(Bounds.Width, Bounds.Height, Width, Height);
        return new Size(size.Width, size.Height);
    }

    private static Points ArrowHeadPoints(Point start, Point end)
    {
        // The head polygon runs through the two barbs and then the tip.
        AnnotationArrow.Head(start.ToDip(), end.ToDip(), out var barbA, out var barbB, out var tip);
        return [barbA.ToAv(), barbB.ToAv(), tip.ToAv()];
    }

    /// <summary>
    /// Only Enter is passed on as a hotkey; every other key maps to None.
    /// </summary>
    private static HotkeyKey MapHotkey(Key key) => key == Key.Enter ? HotkeyKey.Enter : HotkeyKey.None;
}
