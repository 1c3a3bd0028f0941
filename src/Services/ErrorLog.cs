using System.IO;

namespace TimeToStart.Services;

/// <summary>
/// The error log beside the settings, where failures that the user only sees as a short message
/// are kept in full.
/// </summary>
public static class ErrorLog
{
    public static string FilePath => Path.Combine(SettingsStore.AppDataFolder, "error.log");

    /// <summary>Never throws: a log that can't be written must not add a second failure.</summary>
    public static void Write(string context, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.AppDataFolder);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {context}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Nowhere left to report it.
        }
    }
}
