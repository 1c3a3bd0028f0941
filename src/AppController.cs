using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TimeToStart.Core;
using TimeToStart.Licensing;
using TimeToStart.Models;
using TimeToStart.Services;
using TimeToStart.Views;
using WForms = System.Windows.Forms;

namespace TimeToStart;

/// <summary>
/// The background brain of the app. It owns the running countdown, the floating clock, the
/// tray icon, the hotkeys and the saved settings, and the two small dialogs ask it for one.
/// </summary>
public sealed class AppController : IDisposable
{
    private const string FreeOvertimeColor = "#FF6B6B";

    /// <summary>Where the running session is: counting down, showing the end message, or past zero.</summary>
    private enum Phase { Idle, CountingDown, Message, Overtime }

    private readonly SettingsStore _store = new();
    private readonly Countdown _countdown = new();
    /// <summary>
    /// Send priority keeps the 100 ms tick ahead of ordinary dispatcher work. Twenty ticks make the
    /// roughly two-second topmost cycle in Tick.
    /// </summary>
    private readonly DispatcherTimer _tick = new(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// SaveSoon restarts this timer, so a burst of changes less than 700 ms apart ends in a single
    /// write, 700 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };

    private AppSettings _settings = new();
    private CountdownWindow? _clock;
    private TrayIcon? _tray;
    private HotkeyService? _hotkeys;
    private DriftEngine? _drift;
    private LicenseService? _license;
    private string _caption = "";
    private Phase _phase = Phase.Idle;
    private DateTime _messageUntilUtc;
    private StartWindow? _startWindow;
    private SettingsWindow? _settingsWindow;
    private bool _preview;
    private bool _exiting;
    private bool _disposed;
    private int _topmostCounter;
    private DriftMode _lastDrift = DriftMode.Curvy;

    public AppSettings Settings => _settings;

    /// <summary>Where the settings are written to.</summary>
    public string SettingsPath => _store.FilePath;

    /// <summary>What each global hotkey ended up bound to.</summary>
    public IReadOnlyDictionary<HotkeyAction, string> HotkeyStatus => _hotkeys!.Status;

    /// <summary>The license service.</summary>
    public LicenseService License => _license!;

    /// <summary>Whether the full version's features are available.</summary>
    public bool IsUnlocked => _license!.IsUnlocked;

    public void Initialize()
    {
        _settings = _store.Load();

        // The license service saves through the same settings store.
        _license = new LicenseService(
            _settings,
            () => _store.Save(_settings),
            Installer.FormatVersion(Installer.CurrentVersion));
        _license.Changed += OnLicenseChanged;

        _settings.PropertyChanged += OnAppSettingChanged;
        _settings.Display.PropertyChanged += OnDisplayChanged;
        // Seeds the drift toggle with the stored mode. When the app starts with drift off, the
        // toggle falls back to Curvy.
        if (_settings.Display.Drift != DriftMode.Off) _lastDrift = _settings.Display.Drift;

        _clock = new CountdownWindow();
        _clock.ToolbarAction += OnClockAction;
        _clock.MenuRequested += () => _tray?.ShowMenuAtCursor();
        _clock.Moved += OnClockMoved;
        _clock.SettingsRequested += ShowSettings;   // the clock itself, not just its right-click menu, opens Settings
        _clock.HoverChanged += hovering => _drift!.Suspended = hovering;   // let go while it's being read
        _clock.ResizeTo += percent => _settings.Display.SizePercent = percent;
        _clock.DisplaysChanged += () => _drift!.Resync();          // a monitor was plugged in or out: re-centre the drift path
        _drift = new DriftEngine(_clock);
        _drift.Stopped += SaveClockPosition;

        _tray = new TrayIcon();
        _tray.MenuOpening += BuildMenu;
        _tray.DoubleClicked += () =>
        {
            if (_countdown.IsRunning) ShowSettings();
            else ShowStartDialog();
        };

        _hotkeys = new HotkeyService();
        _hotkeys.Pressed += OnHotkey;
        ApplyHotkeys();

        ApplyClockSettings();

        _tick.Tick += (_, _) => Tick();
        _tick.Start();
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            _store.Save(_settings);
        };

        UpdateTray();

        // Shortly after start, let the license service refresh from the server if it's due.
        // The trial is re-checked every half hour.
        var licenseRefresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The handler stops its own timer first, so the refresh runs only once. Any exception is
        // logged and not rethrown into the dispatcher.
        licenseRefresh.Tick += async (_, _) =>
        {
            licenseRefresh.Stop();
            try { await _license.RefreshIfDueAsync(); }
            catch (Exception ex) { ErrorLog.Write("License refresh", ex); }
        };
        licenseRefresh.Start();
        var trialTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        trialTimer.Tick += (_, _) => _license.RefreshTrial();
        trialTimer.Start();
    }

    private void OnLicenseChanged()
    {
        ApplyClockSettings();
        ApplyHotkeys();
        UpdateTray();
    }

    private void NotifyLocked(string feature)
    {
        _tray?.Notify("TimeToStart free version",
            feature + " is part of the full version. Open Settings → License to unlock it.");
    }

    // ---------------------------------------------------------------- Settings

    private void OnDisplayChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Remember the last drift mode the user picked, so the menu's "Drift on/off" toggle can
        // bring it back instead of guessing.
        if (e.PropertyName == nameof(DisplaySettings.Drift) && _settings.Display.Drift != DriftMode.Off)
            _lastDrift = _settings.Display.Drift;
        ApplyClockSettings();
        SaveSoon();
    }

    private void OnAppSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppSettings.ClickThrough):
            case nameof(AppSettings.StreamingMode):
            case nameof(AppSettings.StreamingBackground):
                ApplyClockSettings();
                break;
            case nameof(AppSettings.HotkeysEnabled):
                ApplyHotkeys();
                break;
        }
        SaveSoon();
    }

    /// <summary>Writes the settings a moment from now, as one batched disk write.</summary>
    public void SaveSoon()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private void ApplyClockSettings()
    {
        // Appearance depends on the license as well as the settings, so OnLicenseChanged runs this
        // again.
        _clock!.ApplyAppearance(_settings.Display, IsUnlocked, _license!.Stage);
        _clock.SetClickThrough(_settings.ClickThrough);
        // Streaming mode only takes effect in the full version, even when the stored setting is
        // on.
        _clock.SetStreaming(_settings.StreamingMode && IsUnlocked, _settings.StreamingBackground);
        Render();
        UpdateDrift();
    }

    public void ApplyHotkeys()
    {
        _hotkeys!.Apply(_settings.HotkeysEnabled && IsUnlocked, _settings.Hotkeys);
    }

    /// <summary>
    /// The settings window's hotkey text boxes capture keys raw, so it switches the hotkeys
    /// off while you type – otherwise pressing the key you mean to change would fire the
    /// action and start a countdown instead. The settings are applied again on close, which
    /// puts the bindings back.
    /// </summary>
    public void SuspendHotkeys() => _hotkeys!.Apply(false, _settings.Hotkeys);

    public void ResetSettings()
    {
        // Presets, the last-used countdown and the license data are kept. Only display, behaviour
        // and hotkey settings go back to their defaults.
        _settings.Display.CopyFrom(new DisplaySettings());
        _settings.ClickThrough = false;
        _settings.StreamingMode = false;
        _settings.StreamingBackground = "#00B140";
        _settings.ExitWhenIdle = true;
        _settings.HotkeysEnabled = true;
        _settings.Hotkeys = AppSettings.DefaultHotkeys();
        ApplyHotkeys();
        SaveSoon();
    }

    // ------------------------------------------------------------- Presets

    public void SavePreset(Preset preset)
    {
        // Names match without regard to case, so saving "Break" replaces "break". The replacement
        // goes to the end of the list.
        var existing = _settings.Presets.FirstOrDefault(p =>
            string.Equals(p.Name, preset.Name, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null) _settings.Presets.Remove(existing);
        _settings.Presets.Add(preset);
        SaveSoon();
    }

    public void DeletePreset(Preset preset)
    {
        _settings.Presets.Remove(preset);
        SaveSoon();
    }

    /// <summary>
    /// Starts a saved preset the same way the Start window does. Returns false (and reports
    /// why) if the preset can't be turned into a valid countdown, so callers never silently
    /// start nothing.
    /// </summary>
    public bool TryStartPreset(Preset p)
    {
        if (!IsUnlocked) { NotifyLocked("Presets"); return false; }

        TimeSpan? duration = null;
        DateTime? until = null;
        if (p.Mode == TimingMode.Minutes)
        {
            // A zero or negative minute count is reported to the user rather than starting a
            // countdown that has already ended.
            if (p.Minutes <= 0) { ShowError($"The preset \"{p.Name}\" has no duration."); return false; }
            duration = TimeSpan.FromMinutes(p.Minutes);
        }
        else if (TimeMath.TryParseClock(p.ClockTime, DateTime.Now, out var target))
        {
            until = target;
        }
        else
        {
            ShowError($"The preset \"{p.Name}\" has a time TimeToStart can't read: \"{p.ClockTime}\".");
            return false;
        }

        Start(new StartRequest(p.Mode, duration, until, p.Caption, p));
        return true;
    }

    // -------------------------------------------------------------- Countdown

    public void Start(StartRequest r)
    {
        // Apply the display settings that were stored with the preset, in the full version only.
        if (r.Preset?.Display is { } presetDisplay && IsUnlocked)
            _settings.Display.CopyFrom(presetDisplay);
        _license!.RefreshTrial();       // never start counting time on a stale “trial over”

        // Remember this as the last-used countdown so a fresh start window and the preview
        // both reflect it the next time around.
        _settings.LastMode = r.Mode;
        // Only duration-based starts update LastMinutes. An "until" start keeps the previous value
        // for the preview.
        if (r.Duration is { } d) _settings.LastMinutes = d.TotalMinutes;
        _settings.LastCaption = r.Caption;
        SaveSoon();

        _caption = r.Caption ?? "";
        if (r.Duration is { } duration) _countdown.Start(duration);
        else if (r.Until is { } until) _countdown.StartUntil(until);
        else return;

        _phase = Phase.CountingDown;
        _preview = false;
        ShowClock();
        Render();
        UpdateTray();
        UpdateDrift();
    }

    private void Tick()
    {
        if (!_countdown.IsRunning) return;

        // The phase returns to CountingDown when time is added back after zero, for example from
        // Overtime.
        if (_countdown.Remaining > TimeSpan.Zero)
        {
            if (_phase != Phase.CountingDown) _phase = Phase.CountingDown;
        }
        else if (_phase == Phase.CountingDown)
        {
            ReachedZero();
            // When the end action stops the session, ReachedZero has already stopped the countdown
            // and hidden the clock, so there is nothing left to render.
            if (!_countdown.IsRunning) return;   // "Close the clock" ended it already
        }

        // A MessageSeconds of zero or less leaves the end message up until the countdown is
        // stopped by hand.
        if (_phase == Phase.Message && _settings.Display.MessageSeconds > 0
            && DateTime.UtcNow >= _messageUntilUtc)
        {
            EndSession();
            return;
        }

        Render();
        UpdateTray();

        // Re-assert "always on top" roughly every two seconds, but only when the clock should
        // be visible and no dialog is open.
        if (++_topmostCounter >= 20)
        {
            _topmostCounter = 0;
            if (_clock!.IsVisible && _startWindow is null && _settingsWindow is null && !_dialogOpen)
                _clock.EnsureTopmost();
        }
    }

    private void ReachedZero()
    {
        if (_settings.Display.PlaySound) System.Media.SystemSounds.Asterisk.Play();
        switch (_settings.Display.EndAction)
        {
            case EndAction.ShowMessage:
                _phase = Phase.Message;
                // Negative seconds are clamped to zero. That only matters when MessageSeconds is
                // above zero, since zero or less never times out.
                _messageUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, _settings.Display.MessageSeconds));
                break;
            case EndAction.CountUp:
                _phase = Phase.Overtime;
                break;
            default:
                EndSession();
                break;
        }
    }

    /// <summary>Stops the countdown, hides the clock and makes sure it remembers where it was.</summary>
    private void EndSession()
    {
        _countdown.Stop();
        _phase = Phase.Idle;
        HideClock();
        UpdateTray();
        UpdateDrift();

        // While Settings is open, the clock goes back to showing the last-used countdown
        // as a preview.
        if (_settingsWindow is not null) StartPreview();

        CheckIdleExit();
    }

    private void Render()
    {
        string caption = _caption;
        string clock;
        bool showSeconds = true;
        string? overtimeColor = null;

        if (_countdown.IsRunning)
        {
            var remaining = _countdown.Remaining;
            switch (_phase)
            {
                case Phase.Message:
                    clock = _settings.Display.EndMessage ?? "";
                    caption = "";
                    showSeconds = false;
                    break;
                case Phase.Overtime:
                    // In overtime, Remaining is negative, so negating it gives the elapsed
                    // overrun. For example, -75 s shows as "+" followed by 75 seconds formatted.
                    clock = "+" + TimeMath.FormatElapsed(-remaining);
                    // The free version always uses the fixed overtime colour and ignores the
                    // user's choice.
                    overtimeColor = IsUnlocked ? _settings.Display.OvertimeColor : FreeOvertimeColor;
                    break;
                default:
                    // Between reaching zero and the next tick, Remaining can dip below zero. The
                    // clamp keeps the display from showing a negative time.
                    clock = TimeMath.FormatRemaining(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
                    break;
            }
        }
        else if (_preview)
        {
            // The preview shows at least one minute. For example, a LastMinutes of 2.5 gives 150
            // seconds, and 0 gives 60.
            clock = TimeMath.FormatSeconds((long)Math.Round(Math.Max(1, _settings.LastMinutes) * 60.0));
            caption = string.IsNullOrWhiteSpace(_settings.LastCaption) ? "Starting soon" : _settings.LastCaption;
        }
        else return;

        _clock!.SetContent(caption, clock, showSeconds, overtimeColor);
        _clock.SetPaused(_countdown.IsPaused);
    }

    private void UpdateTray()
    {
        if (!_countdown.IsRunning)
        {
            _tray!.SetIdle("TimeToStart – no countdown running");
            return;
        }

        var remaining = _countdown.Remaining;
        if (_countdown.IsPaused)
        {
            _tray!.SetBadge("⏸", BadgeStyle.Paused, "TimeToStart – paused with " +
                TimeMath.FormatRemaining(remaining) + " left");
            return;
        }

        switch (_phase)
        {
            case Phase.Message:
                _tray!.SetBadge("0", BadgeStyle.Overtime, "TimeToStart – time's up");
                break;
            case Phase.Overtime:
                // Overtime is given in whole minutes. For example, 125 s over gives 125 / 60 = 2,
                // shown as "+2".
                long overMinutes = (long)Math.Floor(-remaining.TotalSeconds) / 60;
                _tray!.SetBadge("+" + overMinutes, BadgeStyle.Overtime, "TimeToStart – over by " + TimeMath.FormatElapsed(-remaining));
                break;
            default:
                // The badge stays at two characters or fewer where it can. 45 s shows "45". 300 s
                // shows "5". 5999 s shows "99". 6000 s switches to hours, and 6000 / 3600 = 1
                // shows "1h".
                long seconds = Math.Max(0, TimeMath.CeilSeconds(remaining));
                string text = seconds < 60 ? seconds.ToString()
                    : seconds < 100 * 60 ? (seconds / 60).ToString()
                    : $"{seconds / 3600}h";
                _tray!.SetBadge(text, seconds < 60 ? BadgeStyle.Warning : BadgeStyle.Normal,
                    $"TimeToStart – {TimeMath.FormatRemaining(remaining)} left, ends at {_countdown.EndLocal:t}");
                break;
        }
    }

    public void AddMinutes(double minutes)
    {
        if (!_countdown.IsRunning) return;
        _countdown.Add(TimeSpan.FromMinutes(minutes));
        // Adding enough time brings Message or Overtime back to counting down. Subtracting past
        // zero leaves the phase as it is, so the next tick runs ReachedZero.
        if (_countdown.Remaining > TimeSpan.Zero) _phase = Phase.CountingDown;
        Render();
        UpdateTray();
    }

    public void TogglePause()
    {
        if (!_countdown.IsRunning) return;
        if (_countdown.IsPaused) _countdown.Resume(); else _countdown.Pause();
        Render();
        UpdateTray();
    }

    // Immediate (non-toggle) variants used by the --pause/--resume commands in
    // HandleCommand, so running it twice is safe (it won't re-toggle back).
    public void Pause() { if (_countdown.IsRunning && !_countdown.IsPaused) TogglePause(); }
    public void Resume() { if (_countdown.IsPaused) TogglePause(); }

    public void Stop()
    {
        if (_countdown.IsRunning) EndSession();
    }

    public void SetCaption(string caption)
    {
        _caption = caption;
        _settings.LastCaption = caption;
        SaveSoon();
        Render();
    }

    // ------------------------------------------------------------ Clock window

    private void ShowClock()
    {
        _clock!.ShowClock(_settings.ClockCenterX, _settings.ClockCenterY);
        RaiseDialogs();
        UpdateDrift();
    }

    /// <summary>
    /// Re-raises the open dialogs above the topmost countdown window. Settings and the
    /// New-countdown window are both Topmost already, and two same-level Topmost windows
    /// don't agree: showing the clock put it in front of the dialog the user was working
    /// with. Re-asserting Topmost on a dialog puts it above the clock again; the front one
    /// is raised last, so when both are open it still wins.
    /// </summary>
    private void RaiseDialogs()
    {
        var open = new List<Window>();
        if (_startWindow is { IsVisible: true } sw) open.Add(sw);
        if (_settingsWindow is { IsVisible: true } set) open.Add(set);
        // The dialog the user brought forward last goes in front, as long as it's still visible.
        // Otherwise the Settings window wins, because it was added last.
        var front = _frontWindow is not null && open.Contains(_frontWindow) ? _frontWindow : open.LastOrDefault();
        // The front dialog goes at the end of the list, so it is raised last. When no dialog is
        // open, the appended null is skipped below.
        foreach (var w in open.Where(w => w != front).Append(front!))
        {
            if (w is null) continue;
            // Setting Topmost from false back to true makes the window re-assert its topmost
            // position above the clock.
            w.Topmost = false;
            w.Topmost = true;
        }
    }

    private Window? _frontWindow;   // the dialog the user brought forward last

    private void TrackFront(Window w)
    {
        _frontWindow = w;
        // Each dialog instance is new, so each one gets its own handler. Nothing needs
        // unsubscribing once the window has closed.
        w.Activated += (_, _) => _frontWindow = w;   // covers clicks landing on an overlapping dialog
    }

    private void HideClock()
    {
        if (!_clock!.IsVisible) return;
        SaveClockPosition();
        _clock.Hide();
        UpdateDrift();
    }

    public void ToggleClockVisibility()
    {
        if (!_countdown.IsRunning) return;
        if (_clock!.IsVisible) HideClock(); else { ShowClock(); Render(); }
    }

    public void ToggleClickThrough() => _settings.ClickThrough = !_settings.ClickThrough;

    /// <summary>Turns motion off, or back to the last drift mode the user chose.</summary>
    public void ToggleDrift()
    {
        _settings.Display.Drift = _settings.Display.Drift == DriftMode.Off
            ? _lastDrift
            : DriftMode.Off;
    }

    private void UpdateDrift()
    {
        if (_drift is null) return;
        var d = _settings.Display;
        _drift.Mode = d.Drift;
        _drift.Speed = d.DriftSpeed;
        bool shouldDrift = _clock!.IsVisible && d.Drift != DriftMode.Off
                           && (_countdown.IsRunning || _preview);
        if (shouldDrift) _drift.Start(); else _drift.Stop();
    }

    /// <summary>The clock was dragged.</summary>
    private void OnClockMoved()
    {
        SaveClockPosition();
    }

    /// <summary>Remembers where the clock sits right now (in physical pixels).</summary>
    private void SaveClockPosition()
    {
        // A hidden clock, or one with no pixel bounds, keeps its last saved centre. Hiding would
        // otherwise overwrite the position with a stale one.
        if (!_clock!.IsVisible || !_clock.TryGetPixelRect(out var rect)) return;
        // The centre is stored rather than the corner, so a change in size keeps the clock in the
        // same place.
        _settings.ClockCenterX = rect.Left + rect.Width / 2;
        _settings.ClockCenterY = rect.Top + rect.Height / 2;
    }

    public IReadOnlyList<ScreenOption> GetScreens() => Screens.Options();

    /// <summary>The numbered screen the clock is currently on, or -1 if its screen is gone.</summary>
    public int CurrentScreenIndex()
    {
        var screen = _clock!.CurrentScreen;
        var ordered = Screens.Ordered();
        for (int i = 0; i < ordered.Count; i++)
            if (ordered[i].DeviceName == screen.DeviceName) return i;
        return -1;
    }

    public bool MoveToMonitor(int index)
    {
        var ordered = Screens.Ordered();
        if (index < 0 || index >= ordered.Count) return false;
        if (_clock!.IsVisible) _clock.CenterOn(ordered[index]);
        else _clock.PendingCenter = ordered[index];   // picked up when the clock appears
        return true;
    }

    // -------------------------------------------------------------- Preview

    private void StartPreview()
    {
        // The preview never replaces a running countdown. It also never reopens the clock during
        // shutdown.
        if (_countdown.IsRunning || _exiting) return;
        _preview = true;
        ShowClock();
        Render();
        UpdateDrift();
    }

    private void StopPreview()
    {
        if (!_preview) return;
        _preview = false;
        // The clock stays up when a real countdown took over during the preview.
        if (!_countdown.IsRunning) HideClock();
        UpdateDrift();
    }

    // -------------------------------------------------------------- Windows

    public void ShowStartDialog()
    {
        if (_exiting) return;
        if (_startWindow is not null) { _startWindow.Activate(); return; }

        var window = new StartWindow(this);
        _startWindow = window;
        TrackFront(window);
        // _startWindow is cleared before Start, so RaiseDialogs skips the closing window.
        // CheckIdleExit comes last, so a countdown that has just started keeps the app alive.
        window.Closed += (_, _) =>
        {
            _startWindow = null;
            var r = window.Result;
            if (r is not null) Start(r);
            CheckIdleExit();
        };
        window.Show();
        window.Activate();
    }

    public void ShowSettings() => ShowSettings(null);

    /// <summary>Opens Settings, optionally switching straight to one of its pages (e.g. "license").</summary>
    public void ShowSettings(string? page)
    {
        if (_exiting) return;
        if (_settingsWindow is not null)
        {
            if (_settingsWindow.WindowState == WindowState.Minimized) _settingsWindow.WindowState = WindowState.Normal;
            if (page is not null) _settingsWindow.ShowPage(page);
            _settingsWindow.Activate();
            return;
        }
        _license!.RefreshTrial();   // a window left open past the trial reads true
        var window = new SettingsWindow(this);
        if (page is not null) window.ShowPage(page);
        _settingsWindow = window;
        TrackFront(window);
        window.Closed += (_, _) =>
        {
            // The window reference is cleared first, so EndSession no longer previews and
            // CheckIdleExit can see that nothing is open.
            _settingsWindow = null;
            StopPreview();
            ApplyHotkeys();          // restores the hotkey bindings after settings capture them
            // This writes right away instead of through SaveSoon, so edits made in Settings are on
            // disk as soon as the window closes.
            _store.Save(_settings);
            CheckIdleExit();
        };
        window.Show();
        window.Activate();
        StartPreview();
    }

    private bool _dialogOpen;

    private void EditCaption()
    {
        if (_dialogOpen) return;   // a second right-click must not stack another prompt on the first
        _dialogOpen = true;
        try
        {
            if (InputDialog.Ask(null, "Caption", "Text shown with the clock (leave empty for none):",
                _caption, null, false, out var value, out _))
                SetCaption(value);
        }
        finally { _dialogOpen = false; }
    }

    private void CheckIdleExit()
    {
        // The app exits only when the idle-exit option is on, no countdown is running and neither
        // dialog is open.
        if (_exiting || !_settings.ExitWhenIdle || _countdown.IsRunning) return;
        if (_startWindow is not null || _settingsWindow is not null) return;
        Exit();
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "TimeToStart", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ------------------------------------------------------- Keys and clicks

    private void OnHotkey(HotkeyAction action)
    {
        switch (action)
        {
            case HotkeyAction.NewCountdown: ShowStartDialog(); break;
            case HotkeyAction.AddMinute: AddMinutes(1); break;
            case HotkeyAction.SubtractMinute: AddMinutes(-1); break;
            case HotkeyAction.TogglePause: TogglePause(); break;
            case HotkeyAction.ToggleClock: ToggleClockVisibility(); break;
            case HotkeyAction.ToggleClickThrough: ToggleClickThrough(); break;
            case HotkeyAction.ToggleDrift: ToggleDrift(); break;
        }
    }

    private void OnClockAction(ClockAction action)
    {
        switch (action)
        {
            case ClockAction.SubtractMinute: AddMinutes(-1); break;
            case ClockAction.AddMinute: AddMinutes(1); break;
            case ClockAction.TogglePause: TogglePause(); break;
            case ClockAction.Settings: ShowSettings(); break;
            case ClockAction.EditCaption: EditCaption(); break;
            case ClockAction.Stop:
                if (_countdown.IsRunning) Stop();
                else _settingsWindow?.Activate();   // the Settings page holds the clock: switch back to it
                break;
        }
    }

    // ----------------------------------------------------------- Command line

    /// <summary>Another instance was started: do what it asked, or bring this one up.</summary>
    public void HandleForwardedArgs(string[] args)
    {
        if (!CommandLine.TryParse(args, out var options, out var error))
        {
            ShowError(error ?? "Unrecognized command line.");
            return;
        }
        HandleCommand(options, firstLaunch: false);
    }

    /// <summary>
    /// Carries out one command line: starts a countdown, and/or controls or shows the clock.
    /// On the first launch, with nothing left to do, the New countdown window appears.
    /// </summary>
    public void HandleCommand(CommandOptions o, bool firstLaunch)
    {
        if (o.ActivateKey is not null)
        {
            // An activation is handled on its own, and any other options on the same command line
            // are ignored. The call is not awaited, so the command returns before the server has
            // answered.
            _ = ActivateFromCommandLineAsync(o.ActivateKey);
            return;
        }

        // A locked copy only runs the command lines that don't control the clock.
        if (!IsUnlocked && !o.IsEmpty && !IsAllowedWhenLocked(o))
        {
            // --quit still works in a locked copy.
            if (o.Quit) { Exit(); return; }

            NotifyLocked("Controlling TimeToStart from the command line");
            if (firstLaunch || o.OpenNew) ShowStartDialog();
            if (o.OpenSettings) ShowSettings();
            return;
        }

        // First, anything that doesn't need a countdown running.
        if (o.ClickThrough is { } ct) _settings.ClickThrough = ct;
        if (o.Streaming is { } st) _settings.StreamingMode = st;
        if (o.Drift is { } drift) _settings.Display.Drift = drift;

        if (o.Quit) { Exit(); return; }

        if (o.ShowHelp)
        {
            MessageBox.Show(CommandLine.HelpText, "TimeToStart – command line");
        }

        // Starting a countdown (replaces whatever is running).
        if (o.StartsCountdown)
        {
            Preset? preset = null;
            if (o.Preset is not null)
            {
                preset = _settings.Presets.FirstOrDefault(p =>
                    string.Equals(p.Name, o.Preset, StringComparison.CurrentCultureIgnoreCase));
                // An unknown preset is reported. An explicit --minutes or --until still starts,
                // just without the preset's display settings.
                if (preset is null) ShowError($"There is no preset named \"{o.Preset}\".");
            }

            // An explicit --caption wins over the preset's caption, and an empty caption wins over
            // none.
            string caption = o.Caption ?? preset?.Caption ?? "";
            if (o.Minutes is { } minutes)
            {
                Start(new StartRequest(TimingMode.Minutes, minutes, null, caption, preset));
            }
            else if (o.Until is not null)
            {
                if (TimeMath.TryParseClock(o.Until, DateTime.Now, out var target))
                    Start(new StartRequest(TimingMode.ClockTime, null, target, caption, preset));
                else ShowError($"\"{o.Until}\" isn't a time of day TimeToStart understands.");
            }
            else if (preset is not null)
            {
                // TryStartPreset uses the preset's caption, so a --caption override has to be
                // applied after it starts.
                if (TryStartPreset(preset) && o.Caption is not null) SetCaption(o.Caption);
            }
        }
        else if (o.Caption is not null && _countdown.IsRunning)
        {
            SetCaption(o.Caption);   // --caption alone re-captions the countdown that's running
        }

        if (o.Monitor is { } screenNumber)
        {
            // Screens are numbered from 1 on the command line and from 0 inside the app.
            if (!MoveToMonitor(screenNumber - 1))
                ShowError($"There is no screen {screenNumber}. This PC has {Screens.Ordered().Count}.");
        }
        if (o.AddMinutes is { } add) AddMinutes(add);
        if (o.Pause) Pause();
        if (o.Resume) Resume();
        if (o.TogglePause) TogglePause();

        // --show only brings back a hidden clock while a countdown is running. It never starts
        // one.
        if (o.Show && _countdown.IsRunning && !_clock!.IsVisible) ToggleClockVisibility();
        if (o.Hide && _clock!.IsVisible) HideClock();
        if (o.Stop) Stop();

        if (o.OpenSettings) ShowSettings();

        // On the first launch, and whenever --new is used or nothing else was asked, the
        // New countdown window appears afterwards. Settings opens alongside it, not instead.
        bool nothingToShow = !_countdown.IsRunning && _startWindow is null && _settingsWindow is null;
        // When nothing opens the New countdown window, a --stop or --hide may have left the app
        // with nothing to do, so the idle exit is checked.
        if (o.OpenNew || o.IsEmpty || (firstLaunch && nothingToShow)) ShowStartDialog();
        else if (o.Stop || o.Hide) CheckIdleExit();
    }

    /// <summary>
    /// The command lines a locked copy still runs: those that don't control the clock.
    /// </summary>
    private static bool IsAllowedWhenLocked(CommandOptions o) => !o.ControlsTheClock;

    private async Task ActivateFromCommandLineAsync(string key)
    {
        var result = await _license!.ActivateAsync(key);
        var text = result.Message;
        if (result.Server?.Activations is { Count: > 0 } activations)
            text += "\n\nIn use on: " + string.Join(", ", activations.Select(a => a.MachineName))
                                      + "\nOpen Settings → License to deactivate one of them.";
        MessageBox.Show(text, "TimeToStart", MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        CheckIdleExit();
    }

    // ------------------------------------------------------------ Tray menu

    private string? HotkeyText(HotkeyAction a)
    {
        // Shortcut text appears in the menu only when hotkeys are on and the action has a
        // non-empty binding.
        return _settings.HotkeysEnabled && _settings.Hotkeys.TryGetValue(a, out var k) && !string.IsNullOrEmpty(k)
            ? k : null;
    }

    private static WForms.ToolStripMenuItem Item(string text, Action onClick, bool enabled = true,
        bool isChecked = false, string? shortcut = null)
    {
        var item = new WForms.ToolStripMenuItem(text) { Enabled = enabled, Checked = isChecked };
        if (shortcut is not null) item.ShortcutKeyDisplayString = shortcut;
        item.Click += (_, _) => onClick();
        return item;
    }

    private void BuildMenu(WForms.ContextMenuStrip menu)
    {
        // The menu is rebuilt each time it opens, so labels, checks and presets always match the
        // current state.
        menu.Items.Clear();
        bool running = _countdown.IsRunning;

        if (running)
        {
            string status = _phase switch
            {
                Phase.Message => "Time's up",
                Phase.Overtime => "Over by " + TimeMath.FormatElapsed(-_countdown.Remaining),
                _ => (_countdown.IsPaused ? "Paused – " : "") + TimeMath.FormatRemaining(_countdown.Remaining) + " left",
            };
            menu.Items.Add(new WForms.ToolStripLabel(status) { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) });
            menu.Items.Add(new WForms.ToolStripSeparator());
        }

        menu.Items.Add(Item("New countdown…", ShowStartDialog, shortcut: HotkeyText(HotkeyAction.NewCountdown)));

        // Presets are shown only in the full version, because TryStartPreset refuses them when
        // locked.
        if (_settings.Presets.Count > 0 && IsUnlocked)
        {
            var presets = new WForms.ToolStripMenuItem("Start preset");
            foreach (var p in _settings.Presets.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
                presets.DropDownItems.Add(Item(p.Name, () => TryStartPreset(p)));
            menu.Items.Add(presets);
        }

        if (running)
        {
            menu.Items.Add(Item(_countdown.IsPaused ? "Resume" : "Pause", TogglePause,
                shortcut: HotkeyText(HotkeyAction.TogglePause)));
            menu.Items.Add(Item("Add 1 minute", () => AddMinutes(1), shortcut: HotkeyText(HotkeyAction.AddMinute)));
            menu.Items.Add(Item("Subtract 1 minute", () => AddMinutes(-1), shortcut: HotkeyText(HotkeyAction.SubtractMinute)));
            menu.Items.Add(Item("Edit caption…", EditCaption));
            menu.Items.Add(Item("Stop countdown", Stop));
        }

        menu.Items.Add(new WForms.ToolStripSeparator());
        menu.Items.Add(Item("Show clock", ToggleClockVisibility, enabled: running, isChecked: running && _clock!.IsVisible,
            shortcut: HotkeyText(HotkeyAction.ToggleClock)));
        menu.Items.Add(Item("Click-through", ToggleClickThrough, isChecked: _settings.ClickThrough,
            shortcut: HotkeyText(HotkeyAction.ToggleClickThrough)));

        var drift = new WForms.ToolStripMenuItem("Drift");
        drift.DropDownItems.Add(Item("Off", () => _settings.Display.Drift = DriftMode.Off, isChecked: _settings.Display.Drift == DriftMode.Off));
        drift.DropDownItems.Add(Item("Straight lines", () => _settings.Display.Drift = DriftMode.Straight, isChecked: _settings.Display.Drift == DriftMode.Straight));
        drift.DropDownItems.Add(Item("Gentle curves", () => _settings.Display.Drift = DriftMode.Curvy, isChecked: _settings.Display.Drift == DriftMode.Curvy));
        menu.Items.Add(drift);

        int currentScreen = CurrentScreenIndex();
        var screens = new WForms.ToolStripMenuItem("Move to screen");
        foreach (var option in GetScreens())
        {
            // The index is copied into a local, so each menu item's lambda keeps its own screen.
            int index = option.Index;
            screens.DropDownItems.Add(Item(option.Label, () => MoveToMonitor(index),
                isChecked: _clock!.IsVisible && index == currentScreen));
        }
        menu.Items.Add(screens);

        menu.Items.Add(IsUnlocked
            ? Item("Streaming mode", () => _settings.StreamingMode = !_settings.StreamingMode, isChecked: _settings.StreamingMode)
            : Item("Streaming mode (full version)", () => ShowSettings("license")));

        menu.Items.Add(new WForms.ToolStripSeparator());
        if (!IsUnlocked)
            menu.Items.Add(Item("Unlock TimeToStart…", () => ShowSettings("license")));
        menu.Items.Add(Item("Settings…", () => ShowSettings()));
        menu.Items.Add(Item("Help", () => Help.Open(Help.QuickStart)));
        menu.Items.Add(Item("Exit", Exit));
    }

    // ------------------------------------------------------------- Shutdown

    public void Exit()
    {
        // This guard stops the exit from running twice. Closing the dialogs below fires their
        // Closed handlers, and CheckIdleExit would call Exit again.
        if (_exiting) return;
        _exiting = true;

        SaveClockPosition();
        _tick.Stop();
        _drift!.Stop();
        _saveTimer.Stop();
        // The debounce timer was just stopped, so pending changes are written here synchronously.
        _store.Save(_settings);

        _startWindow?.Close();
        _settingsWindow?.Close();

        // Release the global hotkeys and the notification icon *before* the clock window: those
        // releases need the clock's window handle, so tearing the window down first would leave
        // them registered on a dead handle.
        Dispose();

        // AllowClose comes before Close, so the clock window actually closes and doesn't just
        // hide.
        _clock!.AllowClose();
        _clock.Close();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Exit calls Dispose, so it can also be called from outside. The flag makes the release
        // happen only once.
        if (_disposed) return;
        _disposed = true;
        _hotkeys?.Dispose();
        _tray?.Dispose();
    }
}
