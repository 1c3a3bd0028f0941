/*
 * Round-trips settings through SettingsStore using a file in a new temp folder; xUnit builds a new
 * class instance for each test, so each test gets its own folder. The tests cover a full save and
 * load, the repair of nulls and out-of-range values on load, and defaults when the file isn't
 * JSON.
 */
using System.Text.Json;
using TimeToStart.Models;
using TimeToStart.Services;
using Xunit;

namespace TimeToStart.Tests;

public class SettingsTests
{
    private readonly SettingsStore _store = new()
    {
        FilePath = Path.Combine(Directory.CreateTempSubdirectory("tts-settings-").FullName, "settings.json"),
    };

    [Fact]
    public void SavesAndLoadsBackPresetsHotkeysAndDisplay()
    {
        var settings = _store.Load();
        settings.Presets.Add(new Preset
        {
            Name = "Sunday service", Mode = TimingMode.ClockTime, ClockTime = "10:30", Caption = "Starting soon",
            Display = new DisplaySettings { Drift = DriftMode.Curvy, TextColor = "#FFCC00" },
        });
        settings.Hotkeys[HotkeyAction.TogglePause] = "Ctrl+Shift+F9";
        settings.Display.EndAction = EndAction.CountUp;
        settings.Display.CaptionPosition = CaptionPosition.Below;
        _store.Save(settings);

        // Enums are written by name, as the raw file text shows, and a second store on the same
        // path proves the values come back from disk.
        Assert.Contains("\"CountUp\"", File.ReadAllText(_store.FilePath));
        var loaded = new SettingsStore { FilePath = _store.FilePath }.Load();
        var preset = Assert.Single(loaded.Presets);
        Assert.Equal("10:30", preset.ClockTime);
        Assert.Equal(TimingMode.ClockTime, preset.Mode);
        Assert.Equal(DriftMode.Curvy, preset.Display!.Drift);
        Assert.Equal("#FFCC00", preset.Display.TextColor);
        Assert.Equal("Ctrl+Shift+F9", loaded.Hotkeys[HotkeyAction.TogglePause]);
        Assert.Equal(EndAction.CountUp, loaded.Display.EndAction);
        Assert.Equal(CaptionPosition.Below, loaded.Display.CaptionPosition);
    }

    [Fact]
    public void LoadRepairsNullsAndOutOfRangeValues()
    {
        // Load clamps values into range: SizePercent 80 down to 60, Opacity 0 up to 0.1,
        // DriftSpeed 50 down to 10 and MessageSeconds −5 up to 0. Null strings become empty, a
        // null Presets list becomes an empty one, and a blank background falls back to its
        // default.
        File.WriteAllText(_store.FilePath, JsonSerializer.Serialize(new
        {
            Display = new { SizePercent = 80, Opacity = 0, DriftSpeed = 50, MessageSeconds = -5, EndMessage = (string?)null },
            Presets = (object?)null,
            Hotkeys = new Dictionary<string, string> { ["AddMinute"] = "Ctrl+Shift+Up" },
            LastMinutes = -1,
            LastCaption = (string?)null,
            StreamingBackground = " ",
        }));

        var s = _store.Load();
        Assert.Equal(60, s.Display.SizePercent);
        Assert.Equal(0.1, s.Display.Opacity);
        Assert.Equal(10, s.Display.DriftSpeed);
        Assert.Equal(0, s.Display.MessageSeconds);
        Assert.Equal("", s.Display.EndMessage);
        Assert.Empty(s.Presets);
        // Only AddMinute was in the file; the hotkeys it leaves out, such as NewCountdown, still
        // get their defaults.
        Assert.Equal("Ctrl+Shift+Up", s.Hotkeys[HotkeyAction.AddMinute]);
        Assert.Equal("Ctrl+Alt+N", s.Hotkeys[HotkeyAction.NewCountdown]);
        // A negative LastMinutes is replaced by 5 rather than clamped to a bound.
        Assert.Equal(5, s.LastMinutes);
        Assert.Equal("", s.LastCaption);
        Assert.Equal("#00B140", s.StreamingBackground);
    }

    [Fact]
    public void AnUnreadableFileGivesDefaultsAndALogEntry()
    {
        File.WriteAllText(_store.FilePath, "{ not json");

        // Load catches the parse failure, returns defaults with SizePercent 15, and writes an
        // entry to ErrorLog's file instead of throwing.
        var s = _store.Load();
        Assert.Equal(15, s.Display.SizePercent);
        Assert.Contains("Loading settings", File.ReadAllText(ErrorLog.FilePath));
    }
}
