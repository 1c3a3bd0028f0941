/*
 * Holds the persisted application settings: a root AppSettings with display look, license data,
 * clock position, presets, last countdown inputs, streaming and hotkey options, plus the
 * DisplaySettings, Preset and enum types they use. Properties written through ObservableObject's
 * Set raise change notifications, while plain auto-properties don't. EnsureDefaults repairs an
 * instance that may hold nulls or out-of-range values by replacing null members, filling missing
 * hotkeys and clamping display values. DisplaySettings copies itself by reflection, and a Preset
 * may carry its own DisplaySettings or null.
 */
using System.Collections.ObjectModel;

namespace TimeToStart.Models;

/// <summary>The complete settings object.</summary>
public sealed class AppSettings : ObservableObject
{
    public int SettingsVersion { get; set; } = 1;

    public DisplaySettings Display
    {
        get => _display;
        // Assigning null stores a fresh DisplaySettings, so Display stays non-null.
        set => Set(ref _display, value ?? new DisplaySettings());
    }

    public bool InstallPromptDisabled { get; set; }

    /// <summary>
    /// Has no initializer, so it is null on a fresh instance, and EnsureDefaults leaves it that
    /// way; the same holds for LicenseKey and Usage.
    /// </summary>
    public string License { get; set; }

    public string LicenseKey { get; set; }

    public DateTime? LastLicenseCheck { get; set; }

    public string Usage { get; set; }

    /// <summary>
    /// Null until a horizontal position is stored, and likewise for ClockCenterY.
    /// </summary>
    public int? ClockCenterX
    {
        get => _centerX;
        set => Set(ref _centerX, value);
    }

    public int? ClockCenterY
    {
        get => _centerY;
        set => Set(ref _centerY, value);
    }

    /// <summary>
    /// Replacing the collection raises no notification, although the ObservableCollection reports
    /// its own item changes.
    /// </summary>
    public ObservableCollection<Preset> Presets { get; set; } = new();

    public TimingMode LastMode { get; set; } = TimingMode.ClockTime;
    /// <summary>
    /// EnsureDefaults resets this to 5 when it is zero, negative or NaN.
    /// </summary>
    public double LastMinutes { get; set; } = 5;
    public string LastCaption { get; set; } = "";

    public bool ClickThrough
    {
        get => _clickThrough;
        set => Set(ref _clickThrough, value);
    }

    public bool StreamingMode
    {
        get => _streamingMode;
        set => Set(ref _streamingMode, value);
    }

    public string StreamingBackground
    {
        get => _streamingBackground;
        set => Set(ref _streamingBackground, value);
    }

    public bool ExitWhenIdle
    {
        get => _exitWhenIdle;
        set => Set(ref _exitWhenIdle, value);
    }

    public bool HotkeysEnabled
    {
        get => _hotkeysEnabled;
        set => Set(ref _hotkeysEnabled, value);
    }

    /// <summary>
    /// Each instance gets its own dictionary, because DefaultHotkeys builds a new one on every
    /// call.
    /// </summary>
    public Dictionary<HotkeyAction, string> Hotkeys { get; set; } = DefaultHotkeys();

    /// <summary>
    /// Covers all seven HotkeyAction values, with combinations stored as text.
    /// </summary>
    public static Dictionary<HotkeyAction, string> DefaultHotkeys() => new()
    {
        [HotkeyAction.NewCountdown]       = "Ctrl+Alt+N",
        [HotkeyAction.AddMinute]          = "Ctrl+Alt+Up",
        [HotkeyAction.SubtractMinute]     = "Ctrl+Alt+Down",
        [HotkeyAction.TogglePause]        = "Ctrl+Alt+P",
        [HotkeyAction.ToggleClock]        = "Ctrl+Alt+H",
        [HotkeyAction.ToggleClickThrough] = "Ctrl+Alt+T",
        [HotkeyAction.ToggleDrift]        = "Ctrl+Alt+D",
    };

    /// <summary>
    /// Gives the label shown for an action; values outside the listed cases fall back to the enum
    /// name.
    /// </summary>
    public static string Describe(HotkeyAction a) => a switch
    {
        HotkeyAction.NewCountdown       => "New countdown",
        HotkeyAction.AddMinute          => "Add 1 minute",
        HotkeyAction.SubtractMinute     => "Subtract 1 minute",
        HotkeyAction.TogglePause        => "Pause / resume",
        HotkeyAction.ToggleClock        => "Show / hide clock",
        HotkeyAction.ToggleClickThrough => "Click-through on / off",
        HotkeyAction.ToggleDrift        => "Drift on / off",
        _                               => a.ToString(),
    };

    private DisplaySettings _display = new();
    private string _streamingBackground = "#00B140";
    private bool _hotkeysEnabled = true;
    private bool _exitWhenIdle = true;
    private bool _clickThrough;
    private bool _streamingMode;
    private int? _centerX;
    private int? _centerY;

    /// <summary>
    /// Reassigning through the setters raises PropertyChanged only for values that actually change.
    /// </summary>
    public void EnsureDefaults()
    {
        Display ??= new DisplaySettings();
        Presets ??= new ObservableCollection<Preset>();
        Hotkeys ??= new Dictionary<HotkeyAction, string>();
        // TryAdd keeps the user's combinations and only fills gaps: a saved dictionary holding
        // just NewCountdown gains the other six defaults.
        foreach (var (a, combo) in DefaultHotkeys()) Hotkeys.TryAdd(a, combo);
        // NaN needs its own test because NaN <= 0 is false; a stored -2 or NaN both become 5.
        if (LastMinutes is <= 0 or double.NaN) LastMinutes = 5;
        LastCaption ??= "";
        if (string.IsNullOrWhiteSpace(StreamingBackground)) StreamingBackground = "#00B140";

        // Out-of-range values are pulled to the nearest bound, so 80 becomes 60 and 0 becomes 3.
        // EnsureDefaults treats 3–60 as the valid range.
        Display.SizePercent  = Math.Clamp(Display.SizePercent, 3, 60);
        Display.CaptionScale = Math.Clamp(Display.CaptionScale, 0.2, 1.0);
        Display.Opacity      = Math.Clamp(Display.Opacity, 0.1, 1.0);
        Display.OutlineThickness = Math.Clamp(Display.OutlineThickness, 0, 12);
        Display.DriftSpeed   = Math.Clamp(Display.DriftSpeed, 1, 10);
        // Keeps the message duration between 0 and 3600.
        Display.MessageSeconds = Math.Clamp(Display.MessageSeconds, 0, 3600);
        Display.EndMessage ??= "";
    }
}

/// <summary>
/// Everything about how the clock face looks and behaves.
/// </summary>
public sealed class DisplaySettings : ObservableObject
{
    /// <summary>The digits' font family.</summary>
    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }

    /// <summary>The digits' weight — the <see cref="System.Windows.FontWeights"/> names.</summary>
    public string FontWeight { get => _fontWeight; set => Set(ref _fontWeight, value); }

    public bool Italic { get => _italic; set => Set(ref _italic, value); }

    /// <summary>The digits' color — a hex color (#RRGGBB or #AARRGGBB).</summary>
    public string TextColor { get => _textColor; set => Set(ref _textColor, value); }

    /// <summary>The outline's color — a hex color.</summary>
    public string OutlineColor { get => _outlineColor; set => Set(ref _outlineColor, value); }

    /// <summary>The outline's thickness. 0 = no outline.</summary>
    public double OutlineThickness { get => _outlineThickness; set => Set(ref _outlineThickness, value); }

    public bool Shadow { get => _shadow; set => Set(ref _shadow, value); }

    /// <summary>The digits' size as a percentage.</summary>
    public double SizePercent { get => _sizePercent; set => Set(ref _sizePercent, value); }

    /// <summary>The caption's size, up to 1.</summary>
    public double CaptionScale { get => _captionScale; set => Set(ref _captionScale, value); }

    public CaptionPosition CaptionPosition { get => _captionPosition; set => Set(ref _captionPosition, value); }

    /// <summary>0–1.</summary>
    public double Opacity { get => _opacity; set => Set(ref _opacity, value); }

    public DriftMode Drift { get => _drift; set => Set(ref _drift, value); }

    /// <summary>
    /// EnsureDefaults keeps this between 1 and 10.
    /// </summary>
    public double DriftSpeed { get => _driftSpeed; set => Set(ref _driftSpeed, value); }

    public EndAction EndAction { get => _endAction; set => Set(ref _endAction, value); }

    /// <summary>The phrase shown at the end of the countdown.</summary>
    public string EndMessage { get => _endMessage; set => Set(ref _endMessage, value); }
    public int MessageSeconds { get => _messageSeconds; set => Set(ref _messageSeconds, value); }

    /// <summary>The digits' color once the countdown passes zero.</summary>
    public string OvertimeColor { get => _overtimeColor; set => Set(ref _overtimeColor, value); }

    public bool PlaySound { get => _playSound; set => Set(ref _playSound, value); }

    /// <summary>
    /// The copy starts from the field defaults, and CopyFrom then overwrites every property.
    /// </summary>
    public DisplaySettings Clone()
    {
        var copy = new DisplaySettings();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>
    /// Walks every public read-write property; since all of them are strings, numbers, booleans or
    /// enums, the copy shares no mutable state with the source. Each setter fires PropertyChanged
    /// only where the value differs.
    /// </summary>
    public void CopyFrom(DisplaySettings other)
    {
        foreach (var p in typeof(DisplaySettings).GetProperties())
            if (p.CanRead && p.CanWrite) p.SetValue(this, p.GetValue(other));
    }

    // field storage
    private string _fontFamily = "Segoe UI";
    private string _fontWeight = "Bold";
    private bool _italic;
    private string _textColor = "#FFFFFF";
    private string _outlineColor = "#111111";
    private double _outlineThickness = 5;
    private bool _shadow = true;
    private double _sizePercent = 15;
    private double _captionScale = 0.4;
    /// <summary>
    /// Enum fields without an initializer start at their first member: caption Above, drift Off and
    /// end action ShowMessage.
    /// </summary>
    private CaptionPosition _captionPosition;
    private double _opacity = 1;
    private DriftMode _drift;
    private double _driftSpeed = 3;
    private EndAction _endAction;
    private string _endMessage = "Starting now!";
    private int _messageSeconds = 30;
    private string _overtimeColor = "#FF6B6B";
    private bool _playSound;
}

public enum DriftMode { Off, Straight, Curvy }

/// <summary>What happens when the countdown reaches zero.</summary>
public enum EndAction { ShowMessage, CountUp, CloseClock }

public enum CaptionPosition { Above, Below }

/// <summary>Whether a countdown runs to a time of day or for a number of minutes.</summary>
public enum TimingMode { ClockTime, Minutes }

/// <summary>
/// Each value has an entry in DefaultHotkeys and its own case in Describe.
/// </summary>
public enum HotkeyAction { NewCountdown, AddMinute, SubtractMinute, TogglePause, ToggleClock, ToggleClickThrough, ToggleDrift }

/// <summary>A saved countdown, started from the New countdown window, the tray or --preset.</summary>
public sealed class Preset
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to ClockTime, the first TimingMode member.
    /// </summary>
    public TimingMode Mode { get; set; }
    public double Minutes { get; set; }

    /// <summary>The time of day as it was typed, resolved against the clock when the preset starts.</summary>
    public string ClockTime { get; set; } = "";
    public string Caption { get; set; } = "";

    /// <summary>The look this preset brings, or null when it keeps the current one.</summary>
    public DisplaySettings? Display { get; set; }
}
