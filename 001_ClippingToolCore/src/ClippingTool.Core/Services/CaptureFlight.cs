namespace ClippingTool.Services;

/// <summary>
/// Pure state for a capture in flight, separated from the window so Esc/abort rules can be
/// unit-tested. The hotkey chord only aborts while <see cref="Phase"/> is Capturing.
/// </summary>
public sealed class CaptureFlight
{
  private CancellationTokenSource? _cts;

  public CaptureFlightPhase Phase { get; private set; }

  /// <summary>Esc still closes the window for this capture.</summary>
  public bool CancelKeyArmed { get; private set; }

  public bool IsCancelled => _cts?.IsCancellationRequested == true;

  public CancellationToken Begin()
  {
    if (Phase != CaptureFlightPhase.Idle)
    {
      throw new InvalidOperationException("A capture is already running.");
    }

    _cts?.Dispose();
    _cts = new CancellationTokenSource();
    Phase = CaptureFlightPhase.Capturing;
    // Esc is live from the start so it can abort acquisition before the window exists.
    CancelKeyArmed = true;
    return _cts.Token;
  }

  /// <summary>Capture window shown, unless the capture was already cancelled.</summary>
  public bool TryShow()
  {
    // A cancel that arrived during acquisition keeps the window hidden; the caller still has to
    // call End.
    if (Phase != CaptureFlightPhase.Capturing || IsCancelled)
    {
      return false;
    }

    Phase = CaptureFlightPhase.Shown;
    return true;
  }

  /// <summary>Stop treating Esc as a close request without aborting.</summary>
  public void DisarmCancelKey() => CancelKeyArmed = false;

  public void End()
  {
    // End may be called from any phase and returns to Idle so Begin can run again.
    Phase = CaptureFlightPhase.Idle;
    CancelKeyArmed = false;
    _cts?.Dispose();
    _cts = null;
  }

  /// <summary>
  /// Esc while a capture is in flight. Aborts acquisition while Capturing,
  /// closes the window while Shown, and is ignored when idle.
  /// </summary>
  public CaptureCancelResult OnCancelKey()
  {
    switch (Phase)
    {
      case CaptureFlightPhase.Capturing:
        Abort();
        return CaptureCancelResult.CaptureAborted;
      // Esc closes the window at most once per capture; later presses are ignored until the next
      // Begin.
      case CaptureFlightPhase.Shown when CancelKeyArmed:
        CancelKeyArmed = false;
        return CaptureCancelResult.CloseWindow;
      default:
        return CaptureCancelResult.Ignored;
    }
  }

  /// <summary>
  /// Capture hotkey pressed a second time while acquisition is mid-flight: same as Esc.
  /// </summary>
  public bool TryAbortFromHotkey()
  {
    if (Phase != CaptureFlightPhase.Capturing)
    {
      return false;
    }

    Abort();
    return true;
  }

  private void Abort()
  {
    // Disarming here means a late Esc after an abort is never read as a close request.
    CancelKeyArmed = false;
    try
    {
      // A source that is already disposed is tolerated; the abort still counts as done.
      _cts?.Cancel();
    }
    catch (ObjectDisposedException)
    {
    }
  }
}

public enum CaptureFlightPhase
{
  Idle,
  Capturing,
  Shown,
}

public enum CaptureCancelResult
{
  Ignored,
  CaptureAborted,
  CloseWindow,
}
