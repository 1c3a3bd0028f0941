using TimeToStart.Models;

namespace TimeToStart.Services;

public sealed class HotkeyService : IDisposable
{
    public event Action<HotkeyAction>? Pressed;
    public IReadOnlyDictionary<HotkeyAction, string> Status => throw new NotImplementedException();
    public void Apply(bool enabled, Dictionary<HotkeyAction, string> hotkeys) => throw new NotImplementedException();
    public void Dispose() => Pressed = null;
}
