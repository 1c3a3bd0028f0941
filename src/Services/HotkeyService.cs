using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using TimeToStart.Models;

namespace TimeToStart.Services;

/// <summary>
/// System-wide hotkeys. Each action's combo is registered with Windows on a message-only window of
/// this service's own, so WM_HOTKEY arrives on the UI thread and no visible window's handle is
/// involved.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    private static readonly nint HWND_MESSAGE = -3;

    private readonly HwndSource _window;
    private readonly List<HotkeyAction> _registered = new();
    private Dictionary<HotkeyAction, string> _status = new();

    public HotkeyService()
    {
        _window = new HwndSource(new HwndSourceParameters("Hotkeys") { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _window.AddHook(WndProc);
    }

    /// <summary>Raised on the UI thread when a registered hotkey is pressed.</summary>
    public event Action<HotkeyAction>? Pressed;

    /// <summary>
    /// What each action ended up bound to after the last Apply: its combo, the combo with the reason
    /// it couldn't be registered, or "" when hotkeys are off or the combo is empty.
    /// </summary>
    public IReadOnlyDictionary<HotkeyAction, string> Status => _status;

    /// <summary>Unregisters every hotkey, then, when enabled, registers each action's non-empty combo.</summary>
    public void Apply(bool enabled, Dictionary<HotkeyAction, string> hotkeys)
    {
        UnregisterAll();
        var status = new Dictionary<HotkeyAction, string>();
        foreach (var (action, combo) in hotkeys)
        {
            if (!enabled || string.IsNullOrWhiteSpace(combo))
                status[action] = "";
            else if (!TryParse(combo, out var modifiers, out var key))
                status[action] = combo + " (not a valid shortcut)";
            // ModifierKeys uses the same bit values as RegisterHotKey's MOD_ALT, MOD_CONTROL,
            // MOD_SHIFT and MOD_WIN. MOD_NOREPEAT keeps a held combo from repeating the action.
            else if (RegisterHotKey(_window.Handle, (int)action, (uint)modifiers | MOD_NOREPEAT,
                         (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                _registered.Add(action);
                status[action] = combo;
            }
            else
                status[action] = combo + " (in use by another program)";
        }
        _status = status;
    }

    /// <summary>
    /// Reads a combo such as "Ctrl+Alt+N": any of Ctrl, Alt, Shift and Win joined by '+', then a WPF
    /// Key name. False when a part isn't one of those, or the key is missing or a modifier itself.
    /// </summary>
    public static bool TryParse(string combo, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;
        var parts = combo.Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts[..^1])
        {
            var modifier = part.ToLowerInvariant() switch
            {
                "ctrl" => ModifierKeys.Control,
                "alt" => ModifierKeys.Alt,
                "shift" => ModifierKeys.Shift,
                "win" => ModifierKeys.Windows,
                _ => ModifierKeys.None,
            };
            if (modifier == ModifierKeys.None) return false;
            modifiers |= modifier;
        }

        // Enum.TryParse also accepts numbers and comma-separated lists, which aren't key names; every
        // Key name is letters and digits only.
        string name = parts[^1];
        if (name.Length == 0 || !name.All(char.IsAsciiLetterOrDigit) || !Enum.TryParse(name, true, out key))
            return false;
        return !IsModifier(key) && KeyInterop.VirtualKeyFromKey(key) != 0;
    }

    /// <summary>A modifier key, which can't be a combo's key on its own.</summary>
    public static bool IsModifier(Key key) => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
        or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System;

    /// <summary>Writes a combo in the form TryParse reads, for example "Ctrl+Alt+Up".</summary>
    public static string Format(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>Unregisters every hotkey and stops listening.</summary>
    public void Dispose()
    {
        UnregisterAll();
        _window.RemoveHook(WndProc);
        _window.Dispose();
        Pressed = null;
    }

    private void UnregisterAll()
    {
        foreach (var action in _registered) UnregisterHotKey(_window.Handle, (int)action);
        _registered.Clear();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The hotkey id is the action's number, so wParam says which action was pressed.
        if (msg == WM_HOTKEY && _registered.Contains((HotkeyAction)(int)wParam))
        {
            handled = true;
            Pressed?.Invoke((HotkeyAction)(int)wParam);
        }
        return 0;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
