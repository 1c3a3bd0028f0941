using System.Windows;
using System.Windows.Media;

namespace TimeToStart.Controls;

public sealed class OutlinedText : FrameworkElement
{
    public string? Text { get; set; }
    public Brush? Fill { get; set; }
    public Brush? Stroke { get; set; }
    public double StrokeThickness { get; set; }
    public double FontSize { get; set; }
    public FontFamily? FontFamily { get; set; }
    public FontWeight FontWeight { get; set; }
    public FontStyle FontStyle { get; set; }
    public bool TabularDigits { get; set; }
    public bool TrimToDigits { get; set; }
}
