using Screen = System.Windows.Forms.Screen;

namespace TimeToStart.Services;

/// <summary>A screen as offered in the menus: its index in <see cref="Screens.Ordered"/> and its label.</summary>
public sealed record ScreenOption(int Index, string Label);

/// <summary>
/// The screens in a fixed order, so that "screen 2" means the same monitor on the command line,
/// in the tray menu and in the settings.
/// </summary>
public static class Screens
{
    /// <summary>All screens numbered left to right, then top to bottom.</summary>
    public static IReadOnlyList<Screen> Ordered() =>
        Screen.AllScreens.OrderBy(s => s.Bounds.Left).ThenBy(s => s.Bounds.Top).ToArray();

    /// <summary>One option per screen in <see cref="Ordered"/> order, e.g. "Screen 1 – 1920 × 1080 (main)".</summary>
    public static IReadOnlyList<ScreenOption> Options() =>
        Ordered().Select((s, i) => new ScreenOption(i,
            $"Screen {i + 1} – {s.Bounds.Width} × {s.Bounds.Height}{(s.Primary ? " (main)" : "")}")).ToArray();
}
