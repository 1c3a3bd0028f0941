/*
 * Turns an argument list into a CommandOptions in one left-to-right pass and stops at the first
 * bad value with a readable error. Each argument may carry an inline value after '='. Leading
 * dashes or slashes are then stripped and the name is lowercased. A switch sends it to the
 * matching option property. Values come from the inline part or from the next argument, through
 * two local helpers that advance the shared loop index. A repeated option overwrites the earlier
 * one, except --add, which adds up.
 */
using TimeToStart.Models;
using TimeToStart.Services;

namespace TimeToStart.Core;

/// <summary>
/// Command-line options TimeToStart understands.
/// </summary>
public static class CommandLine
{
    /// <summary>
    /// The parser accepts more spellings and options than this text lists, such as --for, --at,
    /// --screen, --exit, --no-desktop, --install-worker, --uninstall-worker and --parent-pid.
    /// </summary>
    public const string HelpText =
        """
        TimeToStart.exe [options]

        Start a countdown
          -m, --minutes <value>    Count down for: 5, 2.5, 4:30 (m:ss), 1:15:00, 90s
          -u, --until <time>       Count down to a time of day: 10:30, 7:15pm, 19:15
          -c, --caption <text>     Caption shown with the clock ("" for none)
          -p, --preset <name>      Start a saved preset (other options override it)

        Control a running countdown
              --add <minutes>      Add minutes (use a minus sign to subtract)
              --pause, --resume, --toggle-pause
              --show, --hide       Show or hide the clock without stopping it
              --stop               Stop the countdown
              --quit               Exit TimeToStart

        Display
              --monitor <n>        Move the clock to screen n (numbered left to right)
              --drift <mode>       off, straight or curvy
              --click-through <on|off>
              --streaming <on|off> Streaming mode for OBS window capture

        Windows
              --new                Open the New countdown window
              --settings           Open Settings
          -h, --help               Show this help

        License
              --activate <key>     Activate a license key on this PC

        Installation
              --install            Install or update TimeToStart on this PC
              --uninstall          Remove it (add --quiet to skip questions)

        When TimeToStart is already running, these commands go to the running copy.

        Example:
          TimeToStart.exe --minutes 5 --caption "Service starts in"
        """;

    /// <summary>
    /// On failure it returns false with error set, and options keeps whatever was parsed before the
    /// bad argument. An empty list returns true with default options.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out CommandOptions options, out string? error)
    {
        options = new CommandOptions();
        error = null;

        for (int i = 0; i < args.Count; i++)
        {
            string raw = args[i];
            string arg = raw;
            string? inlineValue = null;
            // Only arguments starting with '-' are split, and only at the first '='. So
            // "--caption=a=b" gives the value "a=b", while "/minutes=5" stays whole, becomes
            // "minutes=5" and is reported as unknown.
            if (raw.StartsWith('-') && raw.IndexOf('=') is > 0 and int eq)
            {
                arg = raw[..eq];
                inlineValue = raw[(eq + 1)..];
            }
            // Any number of leading dashes or slashes is removed, so "-m", "--M" and "/m" all
            // reach the switch as "m".
            arg = arg.TrimStart('-', '/').ToLowerInvariant();

            // Takes the next argument whatever it looks like, so "--add -1" works. The cost is
            // that "--caption --pause" makes "--pause" the caption. It returns null when nothing
            // follows.
            string? Value() => inlineValue ?? (i + 1 < args.Count ? args[++i] : null);
            bool? OptionalFlag()
            {
                string? v = inlineValue;
                // Unlike Value(), this leaves a following option alone, so "--click-through
                // --pause" or "/pause" reads as on and still sees the pause.
                if (v is null && i + 1 < args.Count && !args[i + 1].StartsWith('-') && !args[i + 1].StartsWith('/'))
                    v = args[++i];
                if (v is null) return true; // bare "--click-through" means on
                // Any other word gives null, which each caller turns into its own error message.
                return v.ToLowerInvariant() switch
                {
                    "on" or "true" or "yes" or "1" => true,
                    "off" or "false" or "no" or "0" => false,
                    _ => null,
                };
            }

            switch (arg)
            {
                case "minutes" or "for" or "m":
                {
                    string? v = Value();
                    // A missing value reaches TryParseDuration as null and fails, so the message
                    // then shows empty quotes.
                    if (!TimeMath.TryParseDuration(v, out var duration))
                    {
                        error = $"\"{v}\" isn't a duration TimeToStart understands. Try 5, 2.5 or 4:30.";
                        return false;
                    }
                    options.Minutes = duration;
                    break;
                }
                case "until" or "at" or "u":
                {
                    string? v = Value();
                    // Parsing against the current time only checks that the text is valid. Until
                    // stores the raw text, not the resolved instant.
                    if (!TimeMath.TryParseClock(v, DateTime.Now, out _))
                    {
                        error = $"\"{v}\" isn't a time of day TimeToStart understands. Try 10:30 or 7:15pm.";
                        return false;
                    }
                    options.Until = v;
                    break;
                }
                case "caption" or "c":
                    // A caption with nothing after it becomes empty rather than an error.
                    options.Caption = Value() ?? "";
                    break;
                case "preset" or "p":
                {
                    string? v = Value();
                    if (string.IsNullOrWhiteSpace(v)) { error = "--preset needs a preset name."; return false; }
                    options.Preset = v;
                    break;
                }
                case "monitor" or "screen":
                {
                    // A missing or non-numeric value fails TryParse. Zero and negative screen
                    // numbers are rejected too, because screens count from 1.
                    if (!int.TryParse(Value(), out int n) || n < 1)
                    {
                        error = "--monitor needs a screen number, starting at 1.";
                        return false;
                    }
                    options.Monitor = n;
                    break;
                }
                case "drift":
                {
                    // Each mode has two spellings. A missing value maps to null and is reported
                    // below.
                    string? v = Value()?.ToLowerInvariant();
                    options.Drift = v switch
                    {
                        "off" or "none" => DriftMode.Off,
                        "straight" or "on" => DriftMode.Straight,
                        "curvy" or "curve" => DriftMode.Curvy,
                        _ => null,
                    };
                    if (options.Drift is null) { error = "--drift must be off, straight or curvy."; return false; }
                    break;
                }
                case "click-through" or "clickthrough":
                    options.ClickThrough = OptionalFlag();
                    if (options.ClickThrough is null) { error = "--click-through must be on or off."; return false; }
                    break;
                case "streaming":
                    options.Streaming = OptionalFlag();
                    if (options.Streaming is null) { error = "--streaming must be on or off."; return false; }
                    break;
                case "add":
                {
                    // Invariant culture keeps "1.5" meaning one and a half on every locale. Float
                    // style allows the leading minus sign that subtracts.
                    if (!double.TryParse(Value(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double delta))
                    {
                        error = "--add needs a number of minutes, like 1 or -1.";
                        return false;
                    }
                    // "--add 1 --add -1" cancels out rather than overwriting.
                    options.AddMinutes = (options.AddMinutes ?? 0) + delta;
                    break;
                }
                // Bare switches only ever set true. Giving both --pause and --resume sets both,
                // and this parser doesn't reconcile them.
                case "pause": options.Pause = true; break;
                case "resume": options.Resume = true; break;
                case "toggle-pause": options.TogglePause = true; break;
                case "show": options.Show = true; break;
                case "hide": options.Hide = true; break;
                case "stop": options.Stop = true; break;
                case "quit" or "exit": options.Quit = true; break;
                case "settings": options.OpenSettings = true; break;
                case "new": options.OpenNew = true; break;
                case "help" or "?" or "h":
                    options.ShowHelp = true;
                    break;
                case "activate":
                {
                    string? v = Value();
                    if (string.IsNullOrWhiteSpace(v)) { error = "--activate needs a license key."; return false; }
                    options.ActivateKey = v;
                    break;
                }
                case "install": options.Install = true; break;
                case "uninstall": options.Uninstall = true; break;
                case "quiet": options.Quiet = true; break;
                case "no-desktop": options.NoDesktop = true; break;
                case "install-worker" or "uninstall-worker":
                {
                    // Any word other than machine or user, and a missing value, gives null.
                    var scope = Value()?.ToLowerInvariant() switch
                    {
                        "machine" => InstallScope.Machine,
                        "user" => InstallScope.User,
                        _ => (InstallScope?)null,
                    };
                    // The message uses raw so it repeats the option as the user typed it.
                    if (scope is null) { error = $"{raw} needs machine or user."; return false; }
                    // arg is already normalized here, so "--Install-Worker" also counts as the
                    // install case.
                    if (arg == "install-worker") options.InstallWorker = scope;
                    else options.UninstallWorker = scope;
                    break;
                }
                case "parent-pid":
                    // Any integer is accepted as the id. There is no range check beyond parsing.
                    if (!int.TryParse(Value(), out int pid))
                    {
                        error = "--parent-pid needs a process id.";
                        return false;
                    }
                    options.ParentPid = pid;
                    break;
                default:
                    // A stray value with no option before it, such as a lone "5", also lands here.
                    error = $"Unknown option \"{raw}\".";
                    return false;
            }
        }
        return true;
    }
}
