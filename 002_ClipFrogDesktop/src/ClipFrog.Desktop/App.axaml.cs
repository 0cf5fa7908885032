using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using ClipFrog.Desktop.Services;
using ClipFrog.Desktop.Views;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop;

/// <summary>
/// App lifetime: tray icon, hotkeys, capture and record handoff.
/// </summary>
public partial class App : Application
{
    private Mutex? _mutex;
    private bool _ownsMutex;
    private readonly FfmpegService _ffmpeg = new();
    private LinuxShortcutManager? _shortcuts;
    private LinuxInstanceChannel? _channel;
    private string? _trayNotice;
    private bool _trayAvailable = true;
    private SettingsWindow? _settingsWindow;
    private Window? _dialogHost;
    private OverlayWindow? _overlay;
    private AnnotationWindow? _annotation;
    private RecordingHudWindow? _hud;
    private ExportClipWindow? _export;
    private CancellationTokenSource? _recordCts;
    private bool _isQuitting;
    private bool _busy;

    private IReadOnlyList<(int X, int Y, int Width, int Height)> _lastMonitors =
        Array.Empty<(int, int, int, int)>();

    private LinuxCancelKeyGrab? _cancelKey;

    // One capture per user action, end to end: begin, teardown, and the
    // Esc/hotkey cancel path coordinating among themselves.
    private readonly CaptureFlight _flight = new();
    private bool _shownTrayHint;
    private bool _updateAvailable;
    private bool _startupUpdateHandled;
    private int _updateUiGate;

    public AppSettings Settings { get; private set; } = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        DataContext = new TrayCommands(this);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing or hiding Settings must not end the process. Only Quit or a forwarding
            // launch calls Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Startup += (_, e) =>
            {
                OnStarted(desktop, e.Args);
            };
            desktop.Exit += (_, _) => OnExiting();
        }

        base.OnFrameworkInitializationCompleted();
    }

    public void OnImageHotkey()
    {
        TestHooks.Trace("hotkey image");
        if (_recordCts != null)
        {
            return;
        }
        if (_overlay != null)
        {
            CancelInteractive();
            return;
        }
        // The capture has started but no window is up yet; this press cancels it rather than
        // starting another.
        if (_flight.TryAbortFromHotkey())
        {
            TestHooks.Trace("capture cancelled by hotkey");
            ReleaseCancelKey();
            return;
        }

        // Not awaited: BeginCaptureAsync catches and reports its own failures.
        _ = BeginCaptureAsync(ToolCaptureMode.Image);
    }

    public void OnMotionHotkey()
    {
        if (_recordCts != null)
        {
            CancelRecording();
            return;
        }
        if (_overlay != null || _annotation != null)
        {
            CancelInteractive();
            return;
        }
        if (_flight.TryAbortFromHotkey())
        {
            TestHooks.Trace("capture cancelled by hotkey");
            ReleaseCancelKey();
            return;
        }

        _ = BeginCaptureAsync(ToolCaptureMode.Motion);
    }

    public void ShowSettings()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Created on first use and then reused, so its event subscriptions are wired only
            // once.
            _settingsWindow ??= CreateSettingsWindow();
            if (_shortcuts is not null)
            {
                _settingsWindow.SetHotkeyStatus(_shortcuts.Status);
            }
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }
            _settingsWindow.Show();
            _settingsWindow.Activate();
            // Reapplied on every show so the window reflects the current Settings.
            _settingsWindow.RefreshFromSettings(Settings);
        });
    }

    public void OpenClipsFolder()
    {
        Directory.CreateDirectory(SettingsStore.ClipsDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = SettingsStore.ClipsDirectory,
            UseShellExecute = true,
        });
    }

    public void CheckForUpdates()
    {
        _ = CheckForUpdatesAsync(quiet: false);
    }

    /// <summary>
    /// _isQuitting is set first so that HideSettingsToTray and the update paths see it during
    /// teardown. desktop.Shutdown then raises Exit, so OnExiting repeats the cancel and dispose
    /// steps. _channel is nulled here so that second pass skips it.
    /// </summary>
    public void Quit()
    {
        _isQuitting = true;
        CancelRecording();
        _shortcuts?.Dispose();
        _channel?.Dispose();
        _channel = null;
        _annotation?.Close();
        _overlay?.Close();
        _hud?.Close();
        _export?.Close();
        // Settings is normally hidden rather than closed and reused across opens. Quit is the one
        // path that really closes it.
        _settingsWindow?.ForceClose();
        _dialogHost?.Close();
        _dialogHost = null;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    public void SaveAndApply(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings is replaced before Save. If Save throws, the in-memory settings are already the
        // new ones, and hotkeys, tray and window are not reapplied.
        Settings = settings;
        SettingsStore.Save(settings);
        try
        {
            LinuxStartupRegistration.SetEnabled(settings.StartAtLogin, LinuxLauncher.Command);
        }
        catch (Exception ex)
        {
            // Not awaited: a failed start-at-login update is reported, and the rest of the apply
            // continues.
            _ = MessageWindow.ShowAsync("ClipFrog", $"Could not update the start-at-login setting.\n\n{ex.Message}");
        }
        TryApplyHotkeys(showErrors: true);
        UpdateTrayTooltip();
        _settingsWindow?.RefreshFromSettings(Settings);
        HideSettingsToTray();
    }

    /// <summary>
    /// Run the single-instance gate, then either hand the launch action to the
    /// already-running instance or start up as the owner. Ownership needs both
    /// the global mutex and no other instance listening on the channel.
    /// </summary>
    private void OnStarted(IClassicDesktopStyleApplicationLifetime desktop, string[] args)
    {
        var mutexName = SingleInstanceName.MutexName(OperatingSystem.IsWindows());
        // initiallyOwned is true, but the mutex is held only when createdNew is true. A later
        // launch gets a handle it does not own, which is why _ownsMutex gates the release in
        // OnExiting.
        _mutex = new Mutex(true, mutexName, out var createdNew);
        _ownsMutex = createdNew;

        // Short-circuits, so the channel is probed only when the mutex was newly created. Either
        // check failing makes this launch a forwarder that never loads settings or registers
        // hotkeys.
        var ownsChannel = createdNew && !LinuxInstanceChannel.AnotherInstanceIsListening();
        if (!ownsChannel)
        {
            var forward = LaunchCommand.Parse(args);
            // A bare second launch, with no action and no hidden flag, asks the running instance
            // to show Settings. A hidden launch with no action forwards nothing.
            if (forward == LaunchAction.None && !LaunchCommand.StartsHidden(args))
            {
                forward = LaunchAction.ShowSettings;
            }
            if (forward != LaunchAction.None)
            {
                LinuxInstanceChannel.TrySend(forward, 1500);
            }
            // Posted so the shutdown runs after the Startup handler has returned.
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
            return;
        }

        // TryListen may return null. The app then runs normally but cannot receive actions from
        // later launches.
        _channel = LinuxInstanceChannel.TryListen();
        if (_channel != null)
        {
            _channel.Received += HandleLaunchAction;
        }

        Settings = SettingsStore.Load();
        LinuxStartupRegistration.RepairIfStale(LinuxLauncher.Command);
        LinuxLauncher.EnsureAppImageDesktopEntry();
        // Overwrites the stored flag with the real registration state, so Settings shows what the
        // desktop will actually do at login.
        Settings.StartAtLogin = LinuxStartupRegistration.IsEnabled();
        Directory.CreateDirectory(SettingsStore.ClipsDirectory);
        _ffmpeg.FindExisting();
        TryApplyHotkeys(showErrors: false);
        UpdateTrayTooltip();

        var startHidden = LaunchCommand.StartsHidden(args);
        if (!startHidden)
        {
            ShowSettings();
        }
        _ = CheckTrayAsync(startHidden);

        // Apply the launch action this instance owns. Deferred so the
        // environment is fully established first.
        var action = LaunchCommand.Parse(args);
        // Only capture actions are replayed here. ShowSettings is covered by the startHidden check
        // above, and a Quit argument to the first instance is not acted on.
        if (action is LaunchAction.CaptureImage or LaunchAction.CaptureMotion)
        {
            DispatcherTimer.RunOnce(
                () => HandleLaunchAction(action),
                TimeSpan.FromMilliseconds(400));
        }
        if (Settings.CheckForUpdatesOnStartup)
        {
            _ = CheckForUpdatesAsync(quiet: true);
        }
    }

    private void OnExiting()
    {
        _isQuitting = true;
        CancelRecording();
        _shortcuts?.Dispose();
        _channel?.Dispose();
        _channel = null;
        // ReleaseMutex throws ApplicationException when the calling thread does not hold the
        // mutex. That case is swallowed, and Dispose still runs.
        if (_ownsMutex)
        {
            try
            {
                _mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Already released.
            }
        }
        _mutex?.Dispose();
    }

    private SettingsWindow CreateSettingsWindow()
    {
        var window = new SettingsWindow();
        window.RefreshFromSettings(Settings);
        window.SaveRequested += SaveAndApply;
        window.HideRequested += HideSettingsToTray;
        window.CheckUpdatesRequested += () => _ = CheckForUpdatesAsync(quiet: false);
        window.QuitRequested += Quit;
        window.SetTrayNotice(_trayNotice);
        return window;
    }

    private void HandleLaunchAction(LaunchAction action)
    {
        switch (action)
        {
            case LaunchAction.CaptureImage:
                OnImageHotkey();
                break;
            case LaunchAction.CaptureMotion:
                OnMotionHotkey();
                break;
            case LaunchAction.ShowSettings:
                ShowSettings();
                break;
            case LaunchAction.Quit:
                Quit();
                break;
        }
    }

    /// <summary>
    /// Whether a tray host is visible. GNOME needs the AppIndicator extension;
    /// without it the tray icon silently does not exist.
    /// </summary>
    private async Task CheckTrayAsync(bool startHidden)
    {
        try
        {
            using var portal = await XdgPortal.ConnectAsync();
            _trayAvailable = await portal.NameHasOwnerAsync(
                "org.kde.StatusNotifierWatcher");
        }
        catch (Exception)
        {
            _trayAvailable = false;
        }
        if (_trayAvailable)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _trayNotice =
                "No system tray was found on this desktop, so ClipFrog stays in the "
                + "taskbar when you close Settings. GNOME: install the AppIndicator "
                + $"extension. Captures still work from your shortcuts or \"{LinuxLauncher.QuotedCommand} --capture-image\".";
            _settingsWindow?.SetTrayNotice(_trayNotice);
            if (startHidden)
            {
                // A window only stays open when it can be reopened; with no
                // tray the settings window becomes the app's main window.
                ShowSettings();
                // Queued after the Post inside ShowSettings, so the window is minimized only after
                // it has been shown.
                Dispatcher.UIThread.Post(() =>
                {
                    if (_settingsWindow != null)
                    {
                        _settingsWindow.WindowState = WindowState.Minimized;
                    }
                });
            }
        });
    }

    private void HideSettingsToTray()
    {
        // With no tray, a hidden window could not be reopened, so it is minimized instead. During
        // quit it is hidden normally.
        if (!_trayAvailable && !_isQuitting && _settingsWindow != null)
        {
            _settingsWindow.WindowState = WindowState.Minimized;
            return;
        }
        _settingsWindow?.Hide();
        if (!_shownTrayHint)
        {
            _shownTrayHint = true;
            UpdateTrayTooltip();
        }
    }

    private void TryApplyHotkeys(bool showErrors)
    {
        _ = ApplyHotkeysAsync(showErrors);
    }

    private async Task ApplyHotkeysAsync(bool showErrors)
    {
        // The manager is created and its events are subscribed once; later applies only
        // reconfigure it.
        if (_shortcuts == null)
        {
            _shortcuts = new LinuxShortcutManager();
            _shortcuts.ImagePressed += OnImageHotkey;
            _shortcuts.MotionPressed += OnMotionHotkey;
        }
        _shortcuts.Launcher = LinuxLauncher.QuotedCommand;

        string? error;
        try
        {
            error = await _shortcuts.ApplyAsync(Settings);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        _settingsWindow?.SetHotkeyStatus(_shortcuts.Status);
        // At startup errors are not shown, and the failure is visible only as the hotkey status in
        // Settings.
        if (error != null && showErrors)
        {
            await MessageWindow.ShowAsync(
                "ClipFrog",
                $"Could not register one of the hotkeys.\n\n{error}");
        }
    }

    private void UpdateTrayTooltip()
    {
        var icons = TrayIcon.GetIcons(this);
        // No tray icon declared, or none created, leaves nothing to update.
        if (icons is { Count: > 0 })
        {
            var baseTip = TrayTooltip.Build(Settings.ImageHotkey, Settings.MotionHotkey);
            icons[0].ToolTipText = _updateAvailable
                ? TrayTooltip.WithUpdateHint(baseTip)
                : baseTip;
        }
    }

    /// <summary>
    /// Single guard for starting a capture. The hotkey and tray paths used to
    /// guard themselves independently, which let a hotkey start a second
    /// capture (and a second freeze-frame) while the first overlay waited;
    /// with a frozen screen that means two full-screen windows and a grab
    /// that can freeze the desktop. Every entry point funnels through here.
    /// </summary>
    private async Task BeginCaptureAsync(ToolCaptureMode mode)
    {
        // A capture is already in flight with no annotation window up, so the request is dropped.
        // When an annotation window exists, it is brought forward even if _busy is still set.
        if (_busy && _annotation == null)
        {
            return;
        }
        // A second screenshot hotkey while the previous capture is still on
        // screen brings the existing one forward instead of starting over.
        if (_annotation != null)
        {
            _annotation.Activate();
            return;
        }
        // Everything up to here runs synchronously on the caller before the first await. The check
        // and the set of _busy therefore have no gap between them for a second hotkey.
        _busy = true;
        var cancel = _flight.Begin();
        var session = LinuxDesktopSession.FromEnvironment();
        TestHooks.Trace($"capture start {mode}");
        // Grab before the freeze-frame: the freeze pops up a full-screen window
        // (focus steal), and the key must be armed before that focus settles.
        _cancelKey = LinuxCancelKeyGrab.Start(session, OnCancelKey);
        try
        {
            FreezeCapture? freeze = null;
            if (OverlaySelectPolicy.CaptureFreezeBeforeOverlay(mode))
            {
                if (TestHooks.CaptureDelayMs > 0)
                {
                    await Task.Delay(TestHooks.CaptureDelayMs, cancel);
                }
                // Local function so the retry after the ffmpeg download freezes with exactly the
                // same session, token and display.
                Task<FreezeCapture> Freeze() => LinuxScreenCapture.CaptureVirtualScreenAsync(
                    session, cancel, _ffmpeg.CurrentPath, LinuxDisplay.Virtual(RequireDialogOwner()));
                try
                {
                    freeze = await Freeze();
                }
                catch (InvalidOperationException) when (!session.IsWayland && !_ffmpeg.IsReady && _ffmpeg.FindExisting() == null)
                {
                    // No other X11 still backend worked: offer the download the failure message names, then freeze with it.
                    if (await new FfmpegSetupWindow(_ffmpeg).ShowDialog<bool?>(RequireDialogOwner()) != true)
                    {
                        // Declining the download rethrows the original freeze failure, which the
                        // outer catch then shows as a message.
                        throw;
                    }
                    freeze = await Freeze();
                }
                TestHooks.Trace($"capture pixels {freeze.PixelWidth}x{freeze.PixelHeight}");
                // Cancelled after the freeze finished: no window will take the bitmap, so it is
                // disposed here.
                if (cancel.IsCancellationRequested)
                {
                    freeze.Bitmap.Dispose();
                    throw new OperationCanceledException(cancel);
                }
            }

            if (mode == ToolCaptureMode.Image)
            {
                if (freeze == null)
                {
                    // Image mode needs the freeze-frame. This only holds while the policy freezes
                    // before the overlay for Image.
                    throw new InvalidOperationException("The screen freeze-frame was not captured.");
                }
                await OpenAnnotationAsync(freeze);
                return;
            }

            var region = await SelectRegionAsync(mode, freeze);

            // Null means Esc in the overlay. Like an invalid region, it ends the capture without a
            // message.
            if (region is not { IsValid: true })
            {
                return;
            }
            if (OverlaySelectPolicy.DismissOverlayBeforeRecording(mode))
            {
                DismissOverlay();
            }
            // The delay is not tied to the cancellation token and runs whether or not the overlay
            // was dismissed.
            await Task.Delay(90);
            await RecordMotionAsync(region.Value);
        }
        catch (OperationCanceledException)
        {
            TestHooks.Trace("capture cancelled");
        }
        catch (Exception) when (_flight.IsCancelled)
        {
            // Esc/hotkey tore a window while the grabber or freeze was still
            // holding the desktop; that broken "capture" is the cancellation.
            TestHooks.Trace("capture cancelled");
        }
        catch (Exception ex)
        {
            // Not awaited: the cancel key and the busy state are let go while the message is read.
            _ = MessageWindow.ShowAsync("ClipFrog", ex.Message);
        }
        finally
        {
            // Every path out of a capture, completed, cancelled, or failed:
            // drop the cancel key, forget the flight, close any leftover
            // overlay, and end the busy window.
            ReleaseCancelKey();
            _flight.End();
            // OpenAnnotationAsync completes on SelectionFinished, so the annotation window can
            // outlive this call. _busy is cleared anyway, and later hotkeys reach the existing
            // window through the _annotation check at the top.
            if (_annotation == null)
            {
                DismissOverlay();
            }
            _busy = false;
        }
    }

    /// <summary>
    /// Completes null on Esc (cancel), with the chosen region, or with an
    /// exception when the desktop would not cover the whole virtual screen
    /// (typically a tiling WM rule keeping the window off one monitor): the
    /// coordinate mapping would be wrong, and failing loudly is better than
    /// cropping a quietly wrong region.
    /// </summary>
    private Task<ScreenRegion?> SelectRegionAsync(ToolCaptureMode mode, FreezeCapture? freeze)
    {
        // RunContinuationsAsynchronously keeps the rest of BeginCaptureAsync from running inline
        // inside the Closed handler.
        var tcs = new TaskCompletionSource<ScreenRegion?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            // The flight was cancelled before any window appeared. No window owns the freeze, so
            // it is disposed, and the awaiter sees OperationCanceledException.
            if (!_flight.TryShow())
            {
                freeze?.Bitmap.Dispose();
                tcs.TrySetCanceled();
                return;
            }
            var overlay = new OverlayWindow(
                mode,
                ChromeAccent.Parse(Settings.ChromeColor),
                freeze);

            _overlay = overlay;
            // Once the overlay has focus it handles Esc itself; drop the grab.
            overlay.Activated += (_, _) => ReleaseCancelKey();
            overlay.Closed += (_, _) =>
            {
                ReleaseCancelKey();
                // DismissOverlay clears _overlay before closing. Only an overlay that is still
                // current clears the field, so a newer one is never forgotten.
                if (ReferenceEquals(_overlay, overlay))
                {
                    _overlay = null;
                }
                // Kept for the next recording: RecordLiveAsync passes these bounds to the
                // recorder.
                _lastMonitors = overlay.MonitorBounds;
                if (overlay.CoverFailed)
                {
                    tcs.TrySetException(new InvalidOperationException(
                        "The window manager did not let ClipFrog cover the whole desktop, "
                        + "so the selection could not be mapped. This happens on tiling "
                        + "compositors (Sway, Hyprland, i3) with more than one monitor. "
                        + "Add a rule that floats the window titled \"ClipFrog\" across all "
                        + "outputs, or capture with one monitor enabled."));
                }
                else
                {
                    tcs.TrySetResult(overlay.Result);
                }
            };
            overlay.Show();
            overlay.Activate();
        });
        return tcs.Task;
    }

    private Task OpenAnnotationAsync(FreezeCapture freeze)
    {
        var selected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            if (!_flight.TryShow())
            {
                freeze.Bitmap.Dispose();
                selected.TrySetCanceled();
                return;
            }

            AnnotationWindow annotation;
            try
            {
                annotation = new AnnotationWindow(
                    freeze,
                    null,
                    Settings.ResolveSaveFolder(),
                    ChromeAccent.Parse(Settings.ChromeColor));
            }
            catch (Exception ex)
            {
                selected.TrySetException(ex);
                return;
            }

            _annotation = annotation;
            annotation.Activated += (_, _) => ReleaseCancelKey();
            annotation.Closed += (_, _) =>
            {
                ReleaseCancelKey();
                if (ReferenceEquals(_annotation, annotation))
                {
                    _annotation = null;
                }
                _lastMonitors = annotation.MonitorBounds;
                if (annotation.CoverFailed)
                {
                    selected.TrySetException(new InvalidOperationException(
                        "The window manager did not let ClipFrog cover the whole desktop, "
                        + "so the selection could not be mapped. This happens on tiling "
                        + "compositors (Sway, Hyprland, i3) with more than one monitor. "
                        + "Add a rule that floats the window titled \"ClipFrog\" across all "
                        + "outputs, or capture with one monitor enabled."));
                }
                else
                {
                    // Whichever of SelectionFinished and Closed fires first completes the task;
                    // the later TrySet is ignored. A cover failure only surfaces if Closed comes
                    // first.
                    selected.TrySetResult();
                }
            };
            annotation.SelectionFinished += (_, _) =>
            {
                ReleaseCancelKey();
                selected.TrySetResult();
            };
            try
            {
                annotation.Show();
                annotation.Activate();
                TestHooks.Trace("frozen screen shown");
            }
            catch (Exception ex)
            {
                // Cleared so a window that failed to show is not treated as open by
                // BeginCaptureAsync or the hotkeys.
                _annotation = null;
                selected.TrySetException(ex);
            }
        });
        return selected.Task;
    }

    private void DismissOverlay()
    {
        var overlay = _overlay;
        if (overlay == null)
        {
            return;
        }
        // Cleared before Close so the Closed handler's ReferenceEquals check finds nothing to
        // reset.
        _overlay = null;
        overlay.Close();
    }

    private async Task RecordMotionAsync(ScreenRegion region)
    {
        if (!_ffmpeg.IsReady && _ffmpeg.FindExisting() == null)
        {
            var ok = await Dispatcher.UIThread.InvokeAsync(async () =>
                await new FfmpegSetupWindow(_ffmpeg).ShowDialog<bool?>(RequireDialogOwner()));
            // Declining the download, or a download that left ffmpeg unusable, ends the recording
            // attempt silently.
            if (ok != true || !_ffmpeg.IsReady)
            {
                return;
            }
        }

        Directory.CreateDirectory(SettingsStore.ClipsDirectory);
        var rawPath = Path.Combine(
            SettingsStore.ClipsDirectory,
            $"raw-{ClipFileNames.Timestamp()}.mp4");

        // A non-null _recordCts marks "recording". From here the image hotkey is ignored and the
        // motion hotkey stops the recording.
        _recordCts = new CancellationTokenSource();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _hud = new RecordingHudWindow(region, Settings.MaxDurationSeconds);
            _hud.StopRequested += CancelRecording;
            _hud.Show();
        });

        try
        {
            await RecordLiveAsync(region, rawPath, _recordCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Stopping the recording is the normal exit.
            if (!File.Exists(rawPath) || new FileInfo(rawPath).Length < 64)
            {
                FfmpegService.TryDelete(rawPath);
                return;
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _hud?.Close();
                _hud = null;
            });
            // Nulled after disposal. A Cancel that races with this lands on a disposed source, and
            // CancelRecording swallows the resulting ObjectDisposedException.
            _recordCts?.Dispose();
            _recordCts = null;
        }

        // Reached when recording finished or was stopped. A missing or too-short file here becomes
        // the error message shown by BeginCaptureAsync.
        if (!File.Exists(rawPath) || new FileInfo(rawPath).Length < 64)
        {
            throw new InvalidOperationException("Recording did not produce a video file.");
        }

        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _export = new ExportClipWindow(_ffmpeg, rawPath, Settings);
            _export.Closed += (_, _) => _export = null;
            await _export.ShowDialog(RequireDialogOwner());
        });

        // The raw file is deleted once the export dialog closes, whatever the export did.
        FfmpegService.TryDelete(rawPath);
        if (Settings.AutoDeleteTempFiles)
        {
            FfmpegService.CleanupOldClips(SettingsStore.ClipsDirectory, 5);
        }
    }

    private Task RecordLiveAsync(ScreenRegion region, string rawPath, CancellationToken cancellationToken)
    {
        return LinuxMotionRecorder.RecordAsync(
            region, _lastMonitors, Settings, rawPath, _ffmpeg, cancellationToken);
    }

    /// <summary>
    /// Esc arrived through the background grab: cancels a capture still in
    /// flight, or closes a capture window that never got focus.
    /// </summary>
    private void OnCancelKey()
    {
        switch (_flight.OnCancelKey())
        {
            case CaptureCancelResult.CaptureAborted:
                TestHooks.Trace("capture cancelled by Esc");
                ReleaseCancelKey();
                break;
            case CaptureCancelResult.CloseWindow:
                TestHooks.Trace("frozen screen closed by Esc (before focus)");
                ReleaseCancelKey();
                CancelInteractive();
                break;
        }
    }

    /// <summary>
    /// Drop the key outright once the window that wanted it is visible, so
    /// another application's Esc is never eaten.
    /// </summary>
    private void ReleaseCancelKey()
    {
        // The flight is disarmed before the grab is disposed. The field is swapped out first, so
        // repeated calls from the Activated, Closed and finally paths dispose a grab once.
        _flight.DisarmCancelKey();
        var grab = _cancelKey;
        _cancelKey = null;
        grab?.Dispose();
    }

    /// <summary>
    /// Esc while a capture window holds compositor focus cancels it. This is
    /// the foolproof cancel path; the background grab is best-effort.
    /// </summary>
    private void CancelInteractive()
    {
        // Posted because this is reached from hotkey and key-grab callbacks as well as the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            _overlay?.Close();
            _annotation?.Close();
        });
    }

    private void CancelRecording()
    {
        try
        {
            _recordCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The session already finished; nothing to cancel.
        }
    }

    private Window RequireDialogOwner()
    {
        if (_dialogHost != null)
        {
            return _dialogHost;
        }

        // Hidden owner for modal dialogs when no other window exists: 1×1, transparent,
        // off-screen, not activated and not in the taskbar. It is created once, reused, and closed
        // only by Quit.
        _dialogHost = new Window
        {
            Width = 1,
            Height = 1,
            Opacity = 0,
            ShowInTaskbar = false,
            ShowActivated = false,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint(-32000, -32000),
            Title = "ClipFrog",
        };
        _dialogHost.Show();
        return _dialogHost;
    }

    private bool TryEnterUpdateUi()
    {
        // Succeeds only when moving the gate from 0 to 1. A second update dialog request while one
        // is open returns without showing anything.
        return Interlocked.CompareExchange(ref _updateUiGate, 1, 0) == 0;
    }

    private void ExitUpdateUi()
    {
        Interlocked.Exchange(ref _updateUiGate, 0);
    }

    private async Task CheckForUpdatesAsync(bool quiet)
    {
        try
        {
            if (quiet)
            {
                // Let the desktop and fixed windows settle before asking the
                // network (and before offering to pull in a new version).
                await Task.Delay(2500);
                // A manual check sets _startupUpdateHandled, which makes a pending quiet check
                // give up both before and after its network call.
                if (_isQuitting || _startupUpdateHandled)
                {
                    return;
                }
            }
            else
            {
                _startupUpdateHandled = true;
            }

            var result = await UpdateService.CheckAsync(CancellationToken.None);

            if (quiet)
            {
                if (_isQuitting || _startupUpdateHandled)
                {
                    return;
                }
                _startupUpdateHandled = true;

                _updateAvailable = result.UpdateAvailable;
                if (Dispatcher.UIThread.CheckAccess())
                {
                    UpdateTrayTooltip();
                }
                else
                {
                    await Dispatcher.UIThread.InvokeAsync(UpdateTrayTooltip);
                }

                if (!result.UpdateAvailable || result.Feed is null)
                {
                    return;
                }
                await OfferStartupUpdateAsync(result);
                return;
            }

            if (!TryEnterUpdateUi())
            {
                return;
            }
            try
            {
                if (!result.UpdateAvailable || result.Feed is null)
                {
                    await MessageWindow.ShowAsync("ClipFrog", result.Message);
                    return;
                }

                await ShowInstallerAsync(result.Feed);
            }
            finally
            {
                ExitUpdateUi();
            }
        }
        catch (Exception ex)
        {
            // Quiet startup checks fail silently. Only a manual check reports the error.
            if (!quiet)
            {
                await MessageWindow.ShowAsync(
                    "ClipFrog",
                    $"Could not check for updates.\n\n{ex.Message}\n\nThe latest build is on https://downloads.example");
            }
        }
    }

    private async Task OfferStartupUpdateAsync(UpdateCheckResult result)
    {
        if (result.Feed is null || _isQuitting)
        {
            return;
        }

        var action = StartupUpdatePolicy.Decide(
            updateAvailable: true,
            autoInstall: Settings.AutoInstallUpdates,
            showPopupWhenNotAuto: Settings.ShowUpdatePopup,
            quietInstallSupported: StartupUpdatePolicy.QuietInstallSupported);
        // Installing quits this copy: over a capture in progress (recording and export included), ask first.
        if (action == StartupUpdateAction.AutoInstall && (_busy || _annotation != null))
        {
            action = StartupUpdateAction.Prompt;
        }
        if (action == StartupUpdateAction.None)
        {
            return;
        }
        if (!TryEnterUpdateUi())
        {
            return;
        }
        try
        {
            if (action == StartupUpdateAction.AutoInstall)
            {
                await ShowInstallerAsync(result.Feed);
                return;
            }

            // Stack the prompt over Settings when it is up; otherwise it has
            // no owner.
            var owner = _settingsWindow is { IsVisible: true } settingsWindow
                ? settingsWindow
                : null;
            var install = await UpdatePromptWindow.ShowAsync(
                StartupUpdatePolicy.PromptMessage(result.Feed),
                owner);
            if (install && !_isQuitting)
            {
                await ShowInstallerAsync(result.Feed);
            }
        }
        finally
        {
            ExitUpdateUi();
        }
    }

    /// <summary>
    /// Linux installs cannot be replaced from inside a running AppImage or a
    /// managed package. Only the portable build gets the download-and-install
    /// flow; package installs get their update path and no stranded UI.
    /// </summary>
    private Task ShowInstallerAsync(UpdateFeed feed)
    {
        // A null AppImage path means a package install. It gets a message instead of the installer
        // window, and this copy keeps running.
        if (UpdateService.CurrentLinuxAppImage == null)
        {
            return MessageWindow.ShowAsync(
                "ClipFrog",
                $"ClipFrog {feed.Version} is available.\n\n"
                + "This copy was installed from a package, so update it the same way (for "
                + "example: makepkg -si with the new PKGBUILD, or your package manager). "
                + "The AppImage and packages are on https://downloads.example");
        }

        // Startup and Settings checks both enter on the UI thread; the marshal
        // is the safety net if a future caller asks from a worker thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            return ShowInstallerOnUiAsync(feed);
        }
        return Dispatcher.UIThread.InvokeAsync(() => ShowInstallerOnUiAsync(feed));
    }

    private async Task ShowInstallerOnUiAsync(UpdateFeed feed)
    {
        var window = new UpdateWindow(feed) { Topmost = true };
        // Only a visible Settings on this thread counts as an owner.
        if (_settingsWindow is { IsVisible: true } settingsWindow)
        {
            // ShowDialog blocks until the window closes; true means the user
            // started the installer and the running copy must be replaced.
            if (await window.ShowDialog<bool?>(settingsWindow) == true)
            {
                Quit();
            }
            return;
        }

        // Shown outside Settings (the startup prompt): quit once the installer
        // has been started, like the dialog branch above.
        var closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // RestartRequested is read when the window closes. True means the installer was started
        // and this copy must quit.
        window.Closed += (_, _) => closed.TrySetResult(window.RestartRequested);
        window.Show();
        window.Activate();
        if (await closed.Task && !_isQuitting)
        {
            Quit();
        }
    }
}
