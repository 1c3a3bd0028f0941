using System.Windows;

namespace TimeToStart.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(AppController controller) => InitializeComponent();
    public void ShowPage(string page) { }
}
