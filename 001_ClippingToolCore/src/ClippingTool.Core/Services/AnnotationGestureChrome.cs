namespace ClippingTool.Services;

/// <summary>
/// Keeps frame chrome full-size during a move/resize gesture and reconciles once
/// when the gesture ends so Avalonia layout cannot permanently clip rails to 1×1.
/// </summary>
/// <remarks>
/// Frame chrome is not remapped layout-side during gestures — only RenderTransform runs.
/// Geometry reconcile happens at <see cref="End"/> when <see cref="ChromeHidden"/> is true.
/// Chrome hit controls stay collapsed during the gesture while drawings remain interactive.
/// </remarks>
public sealed class AnnotationGestureChrome
{
    /// <summary>No PlaceChrome/layout work for ticks-only chrome while a gesture is active.</summary>
    public const bool RemapsRegionDuringGesture = false;

    public const bool KeepsLayoutSizeWhileHidden = true;
    public const bool HidesHandlesByOpacity = true;
    public const bool LaysOutChromeDuringGesture = false;
    public const bool UpdatesSizeReadoutDuringGesture = false;

    /// <summary>True while the user is moving or resizing the frame.</summary>
    public bool GestureActive { get; private set; }

    /// <summary>True after the first frame change in the current gesture.</summary>
    public bool ChromeHidden { get; private set; }

    public void Begin()
    {
        // Begin does not clear ChromeHidden; only End resets both flags.
        GestureActive = true;
    }

    /// <summary>Returns true when chrome should be hidden immediately on first frame change.</summary>
    public bool OnFrameChanged()
    {
        // Only the first frame change inside a gesture returns true. Changes outside a gesture
        // never hide chrome.
        if (!GestureActive || ChromeHidden)
        {
            return false;
        }

        ChromeHidden = true;
        return true;
    }

    /// <summary>Returns true when chrome should be remapped back to the new frame.</summary>
    public bool End()
    {
        // A gesture that never changed the frame needs no reconcile.
        var needsReconcile = ChromeHidden;
        GestureActive = false;
        ChromeHidden = false;
        return needsReconcile;
    }
}
