/*
 * Loads an AppSettings snapshot into the window's controls, records hotkeys from key presses, and
 * on save builds a new AppSettings from the controls and hands it to SaveRequested subscribers.
 * Closing the window normally only raises HideRequested and keeps it alive; ForceClose is the one
 * path that lets it close. Hotkeys live in two fields filled by RefreshFromSettings and by the key
 * handlers, and saving reads those fields, not the text boxes.
 */
using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ClippingTool.Models;
using ClippingTool.Services;

namespace ClipFrog.Desktop.Views;

public partial class SettingsWindow : Avalonia.Controls.Window
{
  /// <summary>
  /// OnSave writes ToDisplay of these fields, so what is saved comes from the last parse or
  /// recording rather than from the box text.
  /// </summary>
  private HotkeySpec _imageHotkey;
  private HotkeySpec _motionHotkey;

  public SettingsWindow()
  {
    InitializeComponent();
    // Ahead of the text box, whose own Ctrl+Z, Ctrl+A, Ctrl+C… would otherwise never reach the recorder.
    ImageHotkeyBox.AddHandler(KeyDownEvent, OnImageHotkey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    MotionHotkeyBox.AddHandler(KeyDownEvent, OnMotionHotkey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    // Unless ForceClose set the flag, the close is cancelled and HideRequested is raised, leaving
    // the owner to hide the window.
    Closing += (_, e) =>
    {
      if (_forceClose)
      {
        return;
      }

      e.Cancel = true;
      HideRequested?.Invoke();
    };
  }

  public event Action<AppSettings>? SaveRequested;
  public event Action? HideRequested;
  public event Action? CheckUpdatesRequested;
  public event Action? QuitRequested;

  /// <summary>
  /// Set only by ForceClose and never cleared.
  /// </summary>
  private bool _forceClose;

  /// <summary>
  /// Null shows as empty text, and empty or whitespace status hides the text block.
  /// </summary>
  public void SetHotkeyStatus(string? status)
  {
    HotkeyStatusText.Text = status ?? "";
    HotkeyStatusText.IsVisible = !string.IsNullOrWhiteSpace(status);
  }

  public void SetTrayNotice(string? notice)
  {
    TrayNoticeText.Text = notice ?? "";
    TrayNoticeText.IsVisible = !string.IsNullOrWhiteSpace(notice);
  }

  private void OnQuit(object? sender, RoutedEventArgs e) => QuitRequested?.Invoke();

  public void ForceClose()
  {
    _forceClose = true;
    Close();
  }

  public void RefreshFromSettings(AppSettings settings)
  {
    ArgumentNullException.ThrowIfNull(settings);
    // The bool results are ignored, so each field takes whatever TryParse writes out, while the
    // boxes below show the stored strings verbatim.
    HotkeySpec.TryParse(settings.ImageHotkey, out _imageHotkey);
    HotkeySpec.TryParse(settings.MotionHotkey, out _motionHotkey);

    ImageHotkeyBox.Text = settings.ImageHotkey;
    MotionHotkeyBox.Text = settings.MotionHotkey;
    OutputGif.IsChecked = settings.IsGifOutput;
    OutputMp4.IsChecked = !settings.IsGifOutput;
    DurStop.IsChecked = settings.RecordsUntilStopped;
    // A MaxDurationSeconds other than 5, 10 or 15 leaves all three of these unchecked.
    Dur5.IsChecked = settings.MaxDurationSeconds == 5;
    Dur10.IsChecked = settings.MaxDurationSeconds == 10;
    Dur15.IsChecked = settings.MaxDurationSeconds == 15;
    FpsBox.Text = settings.Fps.ToString();
    ScaleBox.Text = settings.ScaleWidth.ToString();
    CursorBox.IsChecked = settings.CaptureCursor;
    AutoDeleteBox.IsChecked = settings.AutoDeleteTempFiles;
    LoginBox.IsChecked = settings.StartAtLogin;
    StartupUpdateBox.IsChecked = settings.CheckForUpdatesOnStartup;
    AutoInstallBox.IsChecked = settings.AutoInstallUpdates;
    UpdatePopupBox.IsChecked = settings.ShowUpdatePopup;
    SaveFolderBox.Text = settings.SaveFolder;
    ChromeBox.Text = settings.ChromeColor;
    VersionText.Text = $"This PC is on ClipFrog {AppVersion.Build}.";
    var session = LinuxDesktopSession.FromEnvironment();
    SessionText.Text =
      $"Session: {session.CompositorLabel}. Still freeze uses grim or x11grab without the cursor, then gnome-screenshot or the screenshot portal. Motion uses x11grab on X11. Pure Wayland needs wf-recorder (the pointer stays visible). Timed recordings stop from the HUD. Global hotkeys need X11 or the tray menu.";

    // Runs last so the height is clamped once the content is filled.
    FitToWorkArea();
  }

  private void FitToWorkArea()
  {
    var work = Screens.Primary?.WorkingArea;
    if (work is not { } bounds)
    {
      return;
    }

    // WorkingArea is in physical pixels, so dividing by Scaling gives window units, less a 48
    // margin but never below MinHeight; 1080 at scaling 1.5 gives 720 - 48 = 672.
    var maxHeight = Math.Max(MinHeight, bounds.Height / Screens.Primary!.Scaling - 48);
    if (Height > maxHeight)
    {
      Height = maxHeight;
    }
  }

  private async void OnBrowse(object? sender, RoutedEventArgs e)
  {
    var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = "Save folder",
      AllowMultiple = false
    });

    // An empty list means the picker was dismissed.
    if (folders.Count == 0)
    {
      return;
    }

    // If the chosen folder has no local path, the box is left unchanged.
    var localPath = folders[0].TryGetLocalPath();
    if (!string.IsNullOrWhiteSpace(localPath))
    {
      SaveFolderBox.Text = localPath;
    }
  }

  private void OnImageHotkey(object? sender, KeyEventArgs e)
  {
    if (TryReadHotkey(e, out var spec))
    {
      _imageHotkey = spec;
      ImageHotkeyBox.Text = spec.ToDisplay();
    }
  }

  private void OnMotionHotkey(object? sender, KeyEventArgs e)
  {
    if (TryReadHotkey(e, out var spec))
    {
      _motionHotkey = spec;
      MotionHotkeyBox.Text = spec.ToDisplay();
    }
  }

  private static bool TryReadHotkey(KeyEventArgs e, out HotkeySpec spec)
  {
    // Marked handled first, so every key press in the box is consumed even when it forms no valid
    // hotkey, such as a lone Shift.
    e.Handled = true;
    spec = default;
    var key = MapKey(e.Key);
    var modifiers = MapModifiers(e.KeyModifiers);
    // If TryFromKey fails, the callers leave their field and box unchanged.
    return HotkeySpec.TryFromKey(key, modifiers, out spec);
  }

  private static HotkeyKey MapKey(Key key)
  {
    // Both Avalonia print keys become the same hotkey key.
    if (key is Key.Print or Key.PrintScreen)
    {
      return HotkeyKey.PrintScreen;
    }

    // Key.Enter is Key.Return, whose name HotkeyKey lacks.
    if (key == Key.Enter)
    {
      return HotkeyKey.Enter;
    }

    // Other keys are matched by enum name, so Key.F9 becomes HotkeyKey.F9 if that name exists,
    // otherwise None.
    return Enum.TryParse<HotkeyKey>(key.ToString(), out var parsed) ? parsed : HotkeyKey.None;
  }

  private static HotkeyModifiers MapModifiers(KeyModifiers modifiers)
  {
    var result = HotkeyModifiers.None;
    if (modifiers.HasFlag(KeyModifiers.Control))
    {
      result |= HotkeyModifiers.Control;
    }

    if (modifiers.HasFlag(KeyModifiers.Shift))
    {
      result |= HotkeyModifiers.Shift;
    }

    if (modifiers.HasFlag(KeyModifiers.Alt))
    {
      result |= HotkeyModifiers.Alt;
    }

    // Avalonia's Meta modifier is stored as Super.
    if (modifiers.HasFlag(KeyModifiers.Meta))
    {
      result |= HotkeyModifiers.Super;
    }

    return result;
  }

  private void OnCheckUpdates(object? sender, RoutedEventArgs e)
  {
    CheckUpdatesRequested?.Invoke();
  }

  private void OnSave(object? sender, RoutedEventArgs e)
  {
    // Text that is not an integer falls back to 15 fps and a width of 720; range checks are left
    // to Normalize.
    if (!int.TryParse(FpsBox.Text, out var fps))
    {
      fps = 15;
    }

    if (!int.TryParse(ScaleBox.Text, out var width))
    {
      width = 720;
    }

    // DurStop maps to 0 seconds; when neither 5 nor 15 is checked the result is 10, which also
    // covers Dur10.
    var maxSeconds = DurStop.IsChecked == true ? 0
      : Dur5.IsChecked == true ? 5
      : Dur15.IsChecked == true ? 15
      : 10;

    var settings = new AppSettings
    {
      ImageHotkey = _imageHotkey.ToDisplay(),
      MotionHotkey = _motionHotkey.ToDisplay(),
      MotionOutput = OutputMp4.IsChecked == true ? "mp4" : "gif",
      MaxDurationSeconds = maxSeconds,
      Fps = fps,
      ScaleWidth = width,
      CaptureCursor = CursorBox.IsChecked == true,
      AutoDeleteTempFiles = AutoDeleteBox.IsChecked == true,
      StartAtLogin = LoginBox.IsChecked == true,
      CheckForUpdatesOnStartup = StartupUpdateBox.IsChecked == true,
      AutoInstallUpdates = AutoInstallBox.IsChecked == true,
      ShowUpdatePopup = UpdatePopupBox.IsChecked == true,
      SaveFolder = SaveFolderBox.Text?.Trim() ?? "",
      ChromeColor = ChromeAccent.Normalize(ChromeBox.Text)
    };
    // Normalized before the event, so subscribers receive the cleaned values.
    settings.Normalize();
    SaveRequested?.Invoke(settings);
  }

  private void OnResetChrome(object? sender, RoutedEventArgs e)
  {
    // Only the box is reset; the colour is stored when Save runs.
    ChromeBox.Text = ChromeAccent.Default;
  }
}
