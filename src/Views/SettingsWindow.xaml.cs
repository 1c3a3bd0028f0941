using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TimeToStart.Core;
using TimeToStart.Licensing;
using TimeToStart.Models;
using TimeToStart.Services;

namespace TimeToStart.Views;

/// <summary>
/// Settings, one page at a time. The controls are bound straight to the controller's settings,
/// and the controller re-applies the clock and saves on each change, so the clock shown while
/// this window is open previews every edit as it is made.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>A color box, the swatch beside it, and the setting (by property name) it edits.</summary>
    private sealed record ColorField(string Name, TextBox Box, Border Swatch, Func<string> Get);

    private readonly AppController _controller;
    private readonly List<ColorField> _colors = new();
    private readonly Dictionary<HotkeyAction, (TextBox Box, TextBlock Status)> _hotkeys = new();
    /// <summary>Set while a color box is filled from the settings, so that fill isn't written back.</summary>
    private bool _refreshingColors;

    private AppSettings Settings => _controller.Settings;

    public SettingsWindow(AppController controller)
    {
        InitializeComponent();
        _controller = controller;
        DisplaySettings display = controller.Settings.Display;

        // The stored font joins the installed ones, so a font this PC lacks still shows as
        // selected instead of the binding clearing it.
        FontCombo.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).Append(display.FontFamily)
            .Distinct().OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();

        AddColor(nameof(DisplaySettings.TextColor), TextColorBox, TextColorSwatch,
            () => display.TextColor, v => display.TextColor = v);
        AddColor(nameof(DisplaySettings.OutlineColor), OutlineColorBox, OutlineColorSwatch,
            () => display.OutlineColor, v => display.OutlineColor = v);
        AddColor(nameof(DisplaySettings.OvertimeColor), OvertimeColorBox, OvertimeColorSwatch,
            () => display.OvertimeColor, v => display.OvertimeColor = v);
        AddColor(nameof(AppSettings.StreamingBackground), StreamingColorBox, StreamingColorSwatch,
            () => Settings.StreamingBackground, v => Settings.StreamingBackground = v);
        foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>()) AddHotkeyRow(action);

        SettingsPathBox.Text = controller.SettingsPath;
        BuyButton.Content = "Buy – " + ProductLicensing.PriceText;
        UpgradeText.Text = "Upgrading from an earlier license: " + ProductLicensing.UpgradePriceText;
        MachineCodeBox.Text = MachineIdentity.Current.M1;
        KeyBox.Text = Settings.LicenseKey ?? "";

        DataContext = Settings;
        RefreshColors(null);
        RefreshHotkeys();
        RefreshScreens();
        RefreshLicense();

        Settings.PropertyChanged += OnSettingChanged;
        display.PropertyChanged += OnSettingChanged;
        controller.License.Changed += OnLicenseChanged;
        // The settings and the license service outlive this window, so their handlers are removed
        // on close.
        Closed += (_, _) =>
        {
            Settings.PropertyChanged -= OnSettingChanged;
            display.PropertyChanged -= OnSettingChanged;
            controller.License.Changed -= OnLicenseChanged;
        };
    }

    /// <summary>Selects a page by its key, such as "license". An unknown key changes nothing.</summary>
    public void ShowPage(string page)
    {
        foreach (TabItem tab in Tabs.Items)
            if ((string)tab.Tag == page) Tabs.SelectedItem = tab;
    }

    /// <summary>The manual's chapter for the page that is showing.</summary>
    private string Chapter => (Tabs.SelectedItem as TabItem)?.Tag switch
    {
        "appearance" => Help.Appearance,
        "motion" => Help.Motion,
        "time-up" => Help.TimeUp,
        "screens" => Help.Screens,
        "hotkeys" => Help.Hotkeys,
        "license" => Help.License,
        _ => Help.Troubleshooting,
    };

    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open(Chapter);
    private void Troubleshooting_Click(object sender, RoutedEventArgs e) => Help.Open(Help.Troubleshooting);
    private void Unlock_Click(object sender, RoutedEventArgs e) => ShowPage("license");

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.F1) { Help.Open(Chapter); e.Handled = true; }
        base.OnKeyDown(e);
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshColors(e.PropertyName);
        // The controller subscribed first, so it has already re-applied the hotkeys.
        if (e.PropertyName == nameof(AppSettings.HotkeysEnabled)) RefreshHotkeys();
    }

    /// <summary>
    /// The license may change from another thread, so the refresh is sent back to the window's
    /// dispatcher. The controller re-applies the hotkeys on a license change, so their statuses
    /// are read again too.
    /// </summary>
    private void OnLicenseChanged() => Dispatcher.BeginInvoke(() => { RefreshLicense(); RefreshHotkeys(); });

    // ---------------------------------------------------------------- Colors

    private void AddColor(string name, TextBox box, Border swatch, Func<string> get, Action<string> set)
    {
        _colors.Add(new ColorField(name, box, swatch, get));
        // Only an entry that reads as a color is written, normalized. A half-typed or mistyped one
        // stays in the box as typed, and the setting keeps its last color.
        box.TextChanged += (_, _) =>
        {
            if (!_refreshingColors && ColorUtil.TryNormalize(box.Text, out string hex)) set(hex);
        };
        // The box shows the normalized form only once it is left, so typing "fff" on to "ffffff"
        // isn't rewritten half-way.
        box.LostKeyboardFocus += (_, _) =>
        {
            if (ColorUtil.TryNormalize(box.Text, out string hex)) box.Text = hex;
        };
    }

    /// <summary>Shows the stored colors; <paramref name="property"/> null means all of them.</summary>
    private void RefreshColors(string? property)
    {
        _refreshingColors = true;
        foreach (ColorField c in _colors.Where(c => property is null || c.Name == property))
        {
            string value = c.Get();
            c.Swatch.Background = ColorUtil.ToBrush(value, Colors.Transparent);
            // The box being typed in caused the change, so it keeps the text as typed.
            if (!c.Box.IsKeyboardFocused) c.Box.Text = value;
        }
        _refreshingColors = false;
    }

    // --------------------------------------------------------------- Hotkeys

    private void AddHotkeyRow(HotkeyAction action)
    {
        var box = new TextBox { Width = 150, IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0) };
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock { Text = AppSettings.Describe(action), Width = 170, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(box);
        row.Children.Add(status);
        HotkeyRows.Children.Add(row);
        _hotkeys[action] = (box, status);

        // While a box has focus the hotkeys are off, or pressing the combo to capture it would
        // fire its action instead.
        box.GotKeyboardFocus += (_, _) => _controller.SuspendHotkeys();
        box.LostKeyboardFocus += (_, _) =>
        {
            _controller.ApplyHotkeys();
            RefreshHotkeys();
        };
        box.PreviewKeyDown += (_, e) => CaptureHotkey(action, e);
    }

    private void CaptureHotkey(HotkeyAction action, KeyEventArgs e)
    {
        // Combinations with Alt arrive as Key.System, with the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys modifiers = Keyboard.Modifiers;
        string combo;
        if (key is Key.Delete or Key.Back) combo = "";
        // A modifier on its own waits for the rest of the combo; a key with none keeps its
        // ordinary meaning, so Tab and F1 still work here.
        else if (modifiers == ModifierKeys.None || HotkeyService.IsModifier(key)) return;
        else combo = HotkeyService.Format(modifiers, key);

        e.Handled = true;
        Settings.Hotkeys[action] = combo;
        _hotkeys[action].Box.Text = combo;
        // Hotkeys is a plain dictionary that reports no change, so the save is asked for here.
        _controller.SaveSoon();
    }

    private void RefreshHotkeys()
    {
        IReadOnlyDictionary<HotkeyAction, string> status = _controller.HotkeyStatus;
        foreach (var (action, row) in _hotkeys)
        {
            row.Box.Text = Settings.Hotkeys.GetValueOrDefault(action, "");
            row.Status.Text = status.GetValueOrDefault(action, "");
        }
    }

    // --------------------------------------------------------------- Screens

    private void RefreshScreens()
    {
        int current = _controller.CurrentScreenIndex();
        ScreenList.ItemsSource = _controller.GetScreens()
            .Select(s => s.Index == current ? s with { Label = s.Label + "  (the clock is here)" } : s)
            .ToList();
        ScreenList.SelectedValue = current;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes in the pages' lists and combo boxes bubble up here as well. The clock
        // may have been dragged to another screen since the list was filled.
        if (e.Source == Tabs && Tabs.SelectedItem == ScreensTab) RefreshScreens();
    }

    private void MoveToScreen_Click(object sender, RoutedEventArgs e)
    {
        if (ScreenList.SelectedValue is int index && _controller.MoveToMonitor(index)) RefreshScreens();
    }

    // --------------------------------------------------------------- General

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Put the look, motion, time-up, general and hotkey settings back to their defaults? " +
                "Presets and the license are kept.",
                "Reset settings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _controller.ResetSettings();
        // The bound controls and color boxes follow the change notifications; the hotkeys were
        // replaced as a whole and raise none.
        RefreshHotkeys();
    }

    // --------------------------------------------------------------- License

    private void RefreshLicense()
    {
        LicenseService license = _controller.License;
        bool unlocked = license.IsUnlocked;
        ColorPanel.IsEnabled = OvertimePanel.IsEnabled = StreamingPanel.IsEnabled = HotkeyPanel.IsEnabled = unlocked;
        ColorLockNote.Visibility = OvertimeLockNote.Visibility = StreamingLockNote.Visibility = HotkeyLockNote.Visibility =
            unlocked ? Visibility.Collapsed : Visibility.Visible;

        int days = license.TrialDaysLeft;
        LicenseStateText.Text = license.IsLicensed ? "TimeToStart is licensed on this PC. Thank you!"
            : unlocked ? $"Trial version: {days} {(days == 1 ? "day" : "days")} left."
            : "The trial is over. The clock keeps working; a license unlocks custom colors, streaming mode, hotkeys and presets.";
        DeactivateThisButton.Visibility = license.IsLicensed ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyBox.Text;
        ActivationResult result = await RunAsync(() => _controller.License.ActivateAsync(key));
        ShowActivations(key, result.Success ? [] : result.Server?.Activations ?? []);
    }

    private async void DeactivateThis_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _controller.License.DeactivateAsync(Settings.LicenseKey, null));
    }

    private async void ActivateOffline_Click(object sender, RoutedEventArgs e)
    {
        string text = OfflineBox.Text;
        await RunAsync(() => Task.FromResult(_controller.License.ActivateOffline(text)));
    }

    /// <summary>Lists the machines a refused activation named, each with its own Deactivate.</summary>
    private void ShowActivations(string key, IReadOnlyList<RemoteActivation> activations)
    {
        ActivationList.Children.Clear();
        foreach (RemoteActivation a in activations)
        {
            var button = new Button { Content = "Deactivate", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            DockPanel.SetDock(button, Dock.Right);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            row.Children.Add(button);
            row.Children.Add(new TextBlock
            {
                Text = $"{a.MachineName}, last seen {a.LastSeenUtc.ToLocalTime():g}",
                VerticalAlignment = VerticalAlignment.Center,
            });
            ActivationList.Children.Add(row);
            button.Click += async (_, _) =>
            {
                ActivationResult result = await RunAsync(() => _controller.License.DeactivateAsync(key, a.Aid));
                if (result.Success) ActivationList.Children.Remove(row);
            };
        }
    }

    /// <summary>Runs one license request with the page's request buttons disabled, and shows its message.</summary>
    private async Task<ActivationResult> RunAsync(Func<Task<ActivationResult>> request)
    {
        SetBusy(true);
        try
        {
            ActivationResult result = await request();
            LicenseMessageText.Text = result.Message;
            return result;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy) =>
        ActivateButton.IsEnabled = DeactivateThisButton.IsEnabled = OfflineButton.IsEnabled = ActivationList.IsEnabled = !busy;

    private void Buy_Click(object sender, RoutedEventArgs e) => OpenPage(ProductLicensing.TimeToStart.BuyPage);
    private void Manage_Click(object sender, RoutedEventArgs e) => OpenPage(ProductLicensing.TimeToStart.ManagePage);
    private void Offline_Click(object sender, RoutedEventArgs e) => OpenPage(ProductLicensing.TimeToStart.OfflinePage);

    /// <summary>Opens a web page in the default browser.</summary>
    private static void OpenPage(Uri page) =>
        Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true })?.Dispose();
}
