using Screen = System.Windows.Forms.Screen;

namespace TimeToStart.Services;

public sealed record ScreenOption(int Index, string Label);

public static class Screens
{
    public static IReadOnlyList<Screen> Ordered() => throw new NotImplementedException();
    public static IReadOnlyList<ScreenOption> Options() => throw new NotImplementedException();
}
