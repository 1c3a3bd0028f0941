using System.Diagnostics;

namespace TimeToStart.Services;

/// <summary>
/// The user manual, opened from the Help buttons and from F1.
/// </summary>
public static class Help
{
    public const string ManualBase = "https://www.pridavel.com/timetostart/manual/";

    // One address per chapter, so a Help button lands on the part that explains what
    // the user is looking at rather than on the cover page.
    public const string QuickStart = "";
    public const string Appearance = "clock.html#appearance";
    public const string Motion = "clock.html#drift";
    public const string TimeUp = "clock.html#time-up";
    public const string Screens = "clock.html#screens";
    public const string Hotkeys = "advanced.html#hotkeys";
    public const string License = "license.html";
    public const string Troubleshooting = "help.html";

    public static void Open(string page = "")
    {
        try
        {
            // With UseShellExecute the address opens in the default browser; the returned process
            // handle is not needed, so it is disposed.
            Process.Start(new ProcessStartInfo(ManualBase + page) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            // If no browser can be launched, the user still sees the manual's address and the
            // error is recorded.
            ErrorLog.Write("Opening the user manual", ex);
            System.Windows.MessageBox.Show(
                "The user manual is at " + ManualBase, "TimeToStart");
        }
    }
}
