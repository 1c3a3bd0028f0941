using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace TimeToStart.Controls;

/// <summary>
/// Text drawn as a geometry: filled with <see cref="Fill"/> and outlined with
/// <see cref="Stroke"/>. The outline is drawn under the fill, so a thick outline grows outward
/// instead of eating into the glyphs, and the element's size includes it so nothing is clipped.
/// </summary>
public sealed class OutlinedText : FrameworkElement
{
    const FrameworkPropertyMetadataOptions Layout =
        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;
    const string Digits = "0123456789";

    public static readonly DependencyProperty TextProperty = Register<string?>(nameof(Text), null, Layout);
    public static readonly DependencyProperty FillProperty = Register<Brush?>(nameof(Fill), Brushes.White,
        FrameworkPropertyMetadataOptions.AffectsRender);
    public static readonly DependencyProperty StrokeProperty = Register<Brush?>(nameof(Stroke), Brushes.Black,
        FrameworkPropertyMetadataOptions.AffectsRender);
    public static readonly DependencyProperty StrokeThicknessProperty = Register(nameof(StrokeThickness), 0.0, Layout);
    public static readonly DependencyProperty FontSizeProperty =
        Register(nameof(FontSize), SystemFonts.MessageFontSize, Layout);
    public static readonly DependencyProperty FontFamilyProperty =
        Register(nameof(FontFamily), SystemFonts.MessageFontFamily, Layout);
    public static readonly DependencyProperty FontWeightProperty = Register(nameof(FontWeight), FontWeights.Normal, Layout);
    public static readonly DependencyProperty FontStyleProperty = Register(nameof(FontStyle), FontStyles.Normal, Layout);
    public static readonly DependencyProperty TabularDigitsProperty = Register(nameof(TabularDigits), false, Layout);
    public static readonly DependencyProperty TrimToDigitsProperty = Register(nameof(TrimToDigits), false, Layout);

    /// <summary>The text geometry, already offset so its box starts at (0, 0); null when there is nothing to draw.</summary>
    Geometry? _geometry;

    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }

    /// <summary>Every digit takes the widest digit's advance, so a counting clock keeps its width.</summary>
    public bool TabularDigits { get => (bool)GetValue(TabularDigitsProperty); set => SetValue(TabularDigitsProperty, value); }

    /// <summary>The height is the digits' ink height, without room for descenders or line gap.</summary>
    public bool TrimToDigits { get => (bool)GetValue(TrimToDigitsProperty); set => SetValue(TrimToDigitsProperty, value); }

    static DependencyProperty Register<T>(string name, T defaultValue, FrameworkPropertyMetadataOptions options) =>
        DependencyProperty.Register(name, typeof(T), typeof(OutlinedText),
            new FrameworkPropertyMetadata(defaultValue, options));

    protected override Size MeasureOverride(Size availableSize)
    {
        _geometry = null;
        string? text = Text;
        if (string.IsNullOrEmpty(text)) return new Size();

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal);
        FormattedText Format(string s) => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, FontSize, Brushes.Black, pixelsPerDip);

        bool tabular = TabularDigits;
        double cell = tabular ? Digits.Max(d => Format(d.ToString()).WidthIncludingTrailingWhitespace) : 0;
        // Digits are laid out one per cell, centred in it; everything between them is laid out as
        // one run so it keeps its kerning. Without tabular digits the whole text is one run.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        double x = 0;
        for (int i = 0; i < text.Length;)
        {
            bool digit = tabular && char.IsAsciiDigit(text[i]);
            int end = i + 1;
            if (!digit)
                while (end < text.Length && !(tabular && char.IsAsciiDigit(text[end]))) end++;
            var run = Format(text[i..end]);
            double width = run.WidthIncludingTrailingWhitespace;
            group.Children.Add(run.BuildGeometry(new Point(digit ? x + (cell - width) / 2 : x, 0)));
            x += digit ? cell : width;
            i = end;
        }

        Rect ink = group.Bounds;
        if (ink.IsEmpty) return new Size();   // only whitespace: nothing to draw
        // Tabular text spans its full advance, so a narrow "1" in an outer cell doesn't make the
        // time narrower than "0" would.
        double left = tabular ? Math.Min(0, ink.Left) : ink.Left;
        double right = tabular ? Math.Max(x, ink.Right) : ink.Right;
        double top = ink.Top, bottom = ink.Bottom;
        if (TrimToDigits)
        {
            // The digits' ink fixes the height, so it doesn't change as the digits do.
            Rect digits = Format(Digits).BuildGeometry(new Point()).Bounds;
            top = Math.Min(top, digits.Top);
            bottom = Math.Max(bottom, digits.Bottom);
        }
        else
        {
            // The full line box keeps the height independent of which letters the text has.
            top = Math.Min(top, 0);
            bottom = Math.Max(bottom, Format(text).Height);
        }

        // Half the stroke lies outside the outline.
        double half = Math.Max(0, StrokeThickness) / 2;
        group.Transform = new TranslateTransform(half - left, half - top);
        group.Freeze();
        _geometry = group;
        return new Size(right - left + 2 * half, bottom - top + 2 * half);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_geometry is null) return;
        if (Stroke is { } stroke && StrokeThickness > 0)
        {
            // Round joins keep sharp corners within half the thickness, which the measured size allows for.
            var pen = new Pen(stroke, StrokeThickness) { LineJoin = PenLineJoin.Round };
            drawingContext.DrawGeometry(null, pen, _geometry);
        }
        if (Fill is { } fill) drawingContext.DrawGeometry(fill, null, _geometry);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        // The glyph geometry depends on the DPI it was built at.
        InvalidateMeasure();
        InvalidateVisual();
    }
}
