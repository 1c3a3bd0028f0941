using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TimeToStart.Models;

namespace TimeToStart.Services;

/// <summary>Reads and writes settings.json in the user's roaming application data.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TimeToStart");

    /// <summary>Settable so the tests work on a file of their own and never on the user's.</summary>
    public string FilePath { get; init; } = Path.Combine(AppDataFolder, "settings.json");

    /// <summary>A missing file gives defaults; an unreadable one gives defaults and a log entry.</summary>
    public AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Loading settings", ex);
        }
        settings ??= new AppSettings();
        settings.EnsureDefaults();
        return settings;
    }

    /// <summary>
    /// Written to a temp file first and then moved over the old one, so a crash never leaves half
    /// a file. A failure is logged, never thrown into the dispatcher.
    /// </summary>
    public void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Saving settings", ex);
        }
    }
}
