using System.Windows;

namespace TimeToStart.Views;

/// <summary>
/// A small modal prompt with an optional checkbox (e.g. preset name + "set as default").
/// The caption, prompt and checkbox label are explicit parameters – never hidden inside
/// the text being edited.
/// </summary>
public partial class InputDialog : Window
{
    private InputDialog() => InitializeComponent();

    /// <summary>
    /// Returns true only when OK closed the dialog; text and isChecked are filled either way, so
    /// callers must check the result before using them.
    /// </summary>
    public static bool Ask(Window? owner, string title, string prompt, string initial,
        string? option, bool optionChecked, out string text, out bool isChecked)
    {
        var d = new InputDialog { Title = title };
        d.PromptText.Text = prompt;
        d.InputBox.Text = initial;
        if (option is not null)
        {
            d.OptionCheck.Visibility = Visibility.Visible;
            d.OptionText.Text = option;
            d.OptionCheck.IsChecked = optionChecked;
        }
        // A hidden or missing owner can't centre the dialog, so it goes to the screen centre and
        // stays on top to avoid opening behind other windows.
        if (owner is not null && owner.IsVisible)
            d.Owner = owner;
        else
        {
            d.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            d.Topmost = true;
        }
        d.Loaded += (_, _) =>
        {
            d.InputBox.Focus();
            d.InputBox.SelectAll();
        };

        bool ok = d.ShowDialog() == true;
        // Trimmed, so whitespace-only input comes back as an empty string.
        text = d.InputBox.Text.Trim();
        isChecked = d.OptionCheck.IsChecked == true;
        return ok;
    }

    /// <summary>
    /// Cancel needs no handler because IsCancel closes the dialog with a false result.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
