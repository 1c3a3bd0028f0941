/*
 * The start dialog collects a countdown, given either as minutes or as a clock time, along with a
 * caption and an optional saved preset; on Start it stores a StartRequest in Result and closes.
 * Each input change, and a one-second timer, runs UpdateResult, which parses through TryRead,
 * shows either the end time or an error, and enables Start only when parsing succeeds. Presets are
 * read from and saved through the AppController, and RefreshPresets rebuilds the list under the
 * _loading flag. The timer and the license subscription are released when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TimeToStart.Core;
using TimeToStart.Models;
using TimeToStart.Services;

namespace TimeToStart.Views;

/// <summary>
/// Only one of the two times is set, depending on the mode: Duration in Minutes mode, Until in
/// ClockTime mode; the other stays null. Caption holds the trimmed text.
/// </summary>
public sealed record StartRequest(
    TimingMode Mode, TimeSpan? Duration, DateTime? Until, string Caption, Preset? Preset);

public partial class StartWindow : Window
{
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(209, 52, 56));

    private readonly AppController _controller;
    /// <summary>
    /// Ticks every second so that the "Ends at … from now" preview and the suggestion button stay
    /// current even while the user types nothing.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private Preset? _preset;
    /// <summary>
    /// Starts as true so that the control changes made during construction, and later inside
    /// RefreshPresets, do not reach PresetCombo_SelectionChanged and overwrite the inputs.
    /// </summary>
    private bool _loading = true;
    public StartRequest? Result { get; private set; }

    public StartWindow(AppController controller)
    {
        InitializeComponent();
        _controller = controller;
        AppSettings s = controller.Settings;

        // Each chip switches to minutes mode and fills in its own value; the foreach variable is
        // captured separately on each pass, so each chip keeps its own number.
        foreach (int m in new[] { 1, 2, 3, 5, 10, 15, 20, 30 })
        {
            MinuteChips.Children.Add(Chip(m.ToString(), () =>
            {
                MinutesRadio.IsChecked = true;
                MinutesBox.Text = m.ToString();
            }));
        }
        foreach (string text in new[] { "Starting soon", "Get ready!", "Service begins in", "We'll be back in" })
        {
            CaptionChips.Children.Add(Chip(text, () => CaptionBox.Text = text));
        }

        MinutesBox.Text = TimeMath.FormatMinutesValue(s.LastMinutes);
        ClockBox.Text = TimeMath.SuggestNextQuarterHour(DateTime.Now, 5).ToString("t");
        CaptionBox.Text = s.LastCaption;
        // Restores the mode used last time; any value other than Minutes falls back to clock time.
        if (s.LastMode == TimingMode.Minutes) MinutesRadio.IsChecked = true; else ClockRadio.IsChecked = true;

        RefreshPresets(null);
        _loading = false;
        _refresh.Tick += (_, _) => UpdateResult();
        _refresh.Start();
        controller.License.Changed += OnLicenseChanged;
        // Stopping the timer and unsubscribing here stops the controller's license object from
        // calling into a window that has already closed.
        Closed += (_, _) => { _refresh.Stop(); controller.License.Changed -= OnLicenseChanged; };
        Loaded += (_, _) =>
        {
            // Land where the typing is expected, with the time already selected so it can be
            // typed over at once.
            TextBox focus = MinutesRadio.IsChecked == true ? MinutesBox : ClockBox;
            focus.Focus();
            focus.SelectAll();
            UpdateResult();
        };
        UpdateResult();
    }

    /// <summary>
    /// The refresh is queued on the window's dispatcher and passes the current preset back in, so
    /// the selection survives a change in license state.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(() => RefreshPresets(_preset));

    private static Button Chip(string text, Action onClick)
    {
        Button b = new()
        {
            Content = text,
            Padding = new Thickness(12, 3, 12, 4),
            Margin = new Thickness(0, 0, 6, 6),
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 12.5,
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Setting ItemsSource to null first forces the combo to rebuild from a fresh list sorted by
    /// name, ignoring case. The combo is enabled only when the app is unlocked and at least one
    /// preset exists. The lock note shows only while the app is locked.
    /// </summary>
    private void RefreshPresets(Preset? select)
    {
        _loading = true;
        PresetCombo.ItemsSource = null;
        PresetCombo.ItemsSource = _controller.Settings.Presets
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        PresetCombo.SelectedItem = select;
        bool unlocked = _controller.IsUnlocked;
        PresetCombo.IsEnabled = unlocked && _controller.Settings.Presets.Count > 0;
        SavePresetButton.IsEnabled = unlocked;
        PresetLockNote.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        _preset = select;
        DeletePresetButton.IsEnabled = unlocked && select != null;
        PresetNote.Visibility = select?.Display != null ? Visibility.Visible : Visibility.Collapsed;
        _loading = false;
    }

    /// <summary>
    /// Choosing a preset copies its mode, time and caption into the inputs, which then drive the
    /// preview. A cleared selection only updates the buttons and leaves the inputs as they are.
    /// </summary>
    private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _preset = PresetCombo.SelectedItem as Preset;
        DeletePresetButton.IsEnabled = _preset != null;
        PresetNote.Visibility = _preset?.Display != null ? Visibility.Visible : Visibility.Collapsed;
        if (_preset == null) return;

        if (_preset.Mode == TimingMode.Minutes)
        {
            MinutesRadio.IsChecked = true;
            MinutesBox.Text = TimeMath.FormatMinutesValue(_preset.Minutes);
        }
        else
        {
            ClockRadio.IsChecked = true;
            ClockBox.Text = _preset.ClockTime;
        }
        CaptionBox.Text = _preset.Caption;
        UpdateResult();
    }

    private void Mode_Changed(object sender, RoutedEventArgs e) => UpdateResult();
    private void Input_Changed(object sender, TextChangedEventArgs e) => UpdateResult();

    /// <summary>
    /// Focusing a box selects its mode, so whatever is typed there is the value that gets used.
    /// </summary>
    private void MinutesBox_GotFocus(object sender, RoutedEventArgs e) => MinutesRadio.IsChecked = true;
    private void ClockBox_GotFocus(object sender, RoutedEventArgs e) => ClockRadio.IsChecked = true;

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        ClockRadio.IsChecked = true;
        ClockBox.Text = TimeMath.SuggestNextQuarterHour(DateTime.Now, 5).ToString("t");
    }

    /// <summary>
    /// Parses only the box for the selected mode and returns either a request with a preview line
    /// or null with a hint. When the parsed clock target falls on a later date than now, "
    /// tomorrow" is added to the end time.
    /// </summary>
    private bool TryRead(out StartRequest? request, out string message)
    {
        DateTime now = DateTime.Now;
        request = null;
        if (MinutesRadio.IsChecked == true)
        {
            if (!TimeMath.TryParseDuration(MinutesBox.Text, out TimeSpan duration))
            {
                message = "Enter minutes, such as 5, 2.5 or 4:30.";
                return false;
            }
            request = new StartRequest(TimingMode.Minutes, duration, null, CaptionBox.Text.Trim(), _preset);
            message = $"Ends at {now + duration:t}  ·  {TimeMath.Describe(duration)} from now";
            return true;
        }
        if (!TimeMath.TryParseClock(ClockBox.Text, now, out DateTime target))
        {
            message = "Enter a time of day, such as 10:30 or 7:15 PM.";
            return false;
        }
        request = new StartRequest(TimingMode.ClockTime, null, target, CaptionBox.Text.Trim(), _preset);
        message = $"Ends at {target:t}{(target.Date > now.Date ? " tomorrow" : "")}  ·  "
            + $"{TimeMath.Describe(target - now)} from now";
        return true;
    }

    private void UpdateResult()
    {
        // Handlers can fire during InitializeComponent, before these named elements have been
        // assigned, so the method exits until they exist.
        if (ResultText == null || StartButton == null) return;
        // The suggestion is recomputed on every call, so the button label follows the clock.
        SuggestButton.Content = "Next quarter hour  (" + TimeMath.SuggestNextQuarterHour(DateTime.Now, 5).ToString("t") + ")";
        bool ok = TryRead(out StartRequest? request, out string message);
        ResultText.Text = message;
        if (ok) ResultText.ClearValue(TextBlock.ForegroundProperty);
        else ResultText.Foreground = ErrorBrush;
        StartButton.IsEnabled = ok;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The input is parsed again here instead of trusting the button state, because the time
        // may have moved on since the last preview.
        if (!TryRead(out StartRequest? request, out _)) return;
        Result = request;
        Close();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => _controller.ShowSettings();
    private void Unlock_Click(object sender, RoutedEventArgs e) => _controller.ShowSettings("license");
    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open("#start");

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // F1 opens the manual at the same section as the Help button.
        if (e.Key == System.Windows.Input.Key.F1) { Help_Click(this, new RoutedEventArgs()); e.Handled = true; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Saving requires the current mode's input to parse. In clock mode the preset keeps the
    /// trimmed text rather than the parsed date, and its Minutes field falls back to LastMinutes.
    /// </summary>
    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        bool minutes = MinutesRadio.IsChecked == true;
        TimeSpan duration = default;
        if (minutes ? !TimeMath.TryParseDuration(MinutesBox.Text, out duration)
                    : !TimeMath.TryParseClock(ClockBox.Text, DateTime.Now, out DateTime _))
        {
            MessageBox.Show(this, "Fix the time first, then save the preset.", "Save preset",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The dialog proposes the current preset's name and ticks the display option if that
        // preset already carries a look. Cancelling, or entering an empty name, saves nothing.
        if (!InputDialog.Ask(this, "Save preset", "Name this preset, for example \"Sunday service\":",
                _preset?.Name ?? "",
                "Also save the current look: font, colors, size, motion and what happens at zero.",
                _preset?.Display != null,
                out string name, out bool alsoDisplay) || name.Length == 0)
        {
            return;
        }

        // Display is filled from Clone() only when the option was ticked; otherwise it stays null,
        // which keeps PresetNote hidden.
        Preset preset = new()
        {
            Name = name,
            Mode = minutes ? TimingMode.Minutes : TimingMode.ClockTime,
            Minutes = minutes ? duration.TotalMinutes
                              : _controller.Settings.LastMinutes,
            ClockTime = minutes ? "" : ClockBox.Text.Trim(),
            Caption = CaptionBox.Text.Trim(),
            Display = alsoDisplay ? _controller.Settings.Display.Clone() : null,
        };
        _controller.SavePreset(preset);
        // Reselects the new preset after the list is rebuilt.
        RefreshPresets(preset);
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        // Deleting requires a selected preset and a Yes answer, and leaves the combo with nothing
        // selected.
        if (_preset == null) return;
        if (MessageBox.Show(this, "Delete the preset \"" + _preset.Name + "\"?", "Delete preset",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _controller.DeletePreset(_preset);
        RefreshPresets(null);
    }
}
