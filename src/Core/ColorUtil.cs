using System;
using System.Windows.Media;

namespace TimeToStart.Core;

/// <summary>
/// User input is text, so validate it here rather than trusting it into the view model.
/// </summary>
public static class ColorUtil
{
    /// <summary>
    /// Anything ColorConverter cannot read, including blank text, yields the fallback instead of
    /// throwing.
    /// </summary>
    public static Color ToColor(string text, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        try
        {
            return ColorConverter.ConvertFromString(text) is Color c ? c : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// A frozen solid brush.
    /// </summary>
    public static SolidColorBrush ToBrush(string text, Color fallback)
    {
        var brush = new SolidColorBrush(ToColor(text, fallback));
        // A frozen brush is read-only and can be used from threads other than the one that made
        // it.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An unparseable entry falls back to opaque white, so it reads as not transparent.
    /// </summary>
    public static bool IsTransparent(string text)
        => ToColor(text, Colors.White).A == 0;

    /// <summary>
    /// Alpha is written only when not fully opaque: (255,200,16,46) gives "#C8102E", (128,255,0,0)
    /// gives "#80FF0000".
    /// </summary>
    public static string ToHex(Color c)
        => c.A == 255 ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// Normalizes a user-typed color into canonical "#RRGGBB" (or "#AARRGGBB" when not opaque) — a bare
    /// "FF0000" gains its '#', and named colors ("Red") resolve to their hex. Returns false when the text
    /// isn't a recognizable color, letting the caller leave an unparseable entry untouched rather than
    /// guess. "Transparent" resolves to hex like any other name.
    /// </summary>
    public static bool TryNormalize(string text, out string hex)
    {
        hex = "";
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var s = text.Trim();
        // Only 3, 6 or 8 all-hex characters get a '#', so a name such as "Red" reaches the
        // converter as typed.
        if (!s.StartsWith('#') && s.Length is 3 or 6 or 8 && IsHex(s))
            s = "#" + s; // bare hex digits: FF0000 → #FF0000, C8102E → #C8102E
        try
        {
            if (ColorConverter.ConvertFromString(s) is Color c)
            {
                // Output is always re-formatted through ToHex, so "#f00" and "Red" both come back
                // as "#FF0000".
                hex = ToHex(c);
                return true;
            }
        }
        catch (FormatException)
        {
            // Not a color — leave the user's entry untouched.
        }
        return false;
    }

    static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!Uri.IsHexDigit(c))
                return false;
        return true;
    }
}
