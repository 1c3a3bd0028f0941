using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TimeToStart.Services;

namespace TimeToStart.Views;

/// <summary>What the user asked to happen once this window closed.</summary>
public enum InstallChoice
{
    /// <summary>Run the copy that's already open.</summary>
    RunThisCopy,
    /// <summary>Close this copy and launch <see cref="InstallWindow.LaunchPath"/> instead.</summary>
    LaunchInstalled,
}

/// <summary>
/// The first-run prompt that makes TimeToStart feel like a real app: it serves fresh
/// installs, upgrades from an older version, and "you're already installed – here, take
/// the installed copy" launches. The window always appears, because the alternative (a
/// shortcut that silently does whatever) is what the taskbar was doing before.
/// </summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Fresh when nothing is installed, Upgrade when this copy is newer than the installed one,
    /// AlreadyInstalled when the installed one is the same version or newer.
    /// </summary>
    private enum Mode { Fresh, Upgrade, AlreadyInstalled }

    private readonly Installer.InstalledInfo? _installed;
    private readonly Mode _mode;
    private bool _busy;

    public InstallChoice Choice { get; private set; }
    public string? LaunchPath { get; private set; }
    public bool DontAskAgain => DontAskCheck.IsChecked == true;

    public InstallWindow()
    {
        InitializeComponent();
        _installed = Installer.FindInstalled();
        var current = Installer.CurrentVersion;
        VersionText.Text = "Version " + Installer.FormatVersion(current);

        if (_installed is null)
        {
            _mode = Mode.Fresh;
            HeaderText.Text = "Install TimeToStart";
            BodyText.Text = "Add TimeToStart to the Start menu so it's always ready. It installs in seconds, "
                          + "and you can remove it any time from Windows Settings → Apps.";
            PrimaryButton.Content = "Install";
            SecondaryButton.Content = "Run without installing";
        }
        else if (current > _installed.Version)
        {
            _mode = Mode.Upgrade;
            HeaderText.Text = "Update TimeToStart";
            BodyText.Text = $"Version {Installer.FormatVersion(_installed.Version)} is installed on this PC. "
                          + $"Replace it with version {Installer.FormatVersion(current)}? Your settings and presets are kept.";
            // An upgrade reuses the installed scope, so the scope choice is hidden and the
            // checkbox margin is dropped to fill the gap.
            ScopePanel.Visibility = Visibility.Collapsed;        // stays wherever it's installed
            DesktopCheck.Margin = new Thickness(0);
            DesktopCheck.IsChecked = Installer.HasDesktopShortcut(_installed.Scope);
            PrimaryButton.Content = "Update";
            SecondaryButton.Content = "Run without updating";
        }
        else
        {
            _mode = Mode.AlreadyInstalled;
            HeaderText.Text = "TimeToStart is installed";
            BodyText.Text = _installed.Version > current
                ? $"A newer version ({Installer.FormatVersion(_installed.Version)}) is already installed on this PC."
                : "This version is already installed on this PC.";
            // There is nothing to install in this mode, so the options and "don't ask again" are
            // hidden.
            OptionsCard.Visibility = Visibility.Collapsed;
            DontAskCheck.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "Open TimeToStart";
            SecondaryButton.Content = "Run this copy";
        }

        // Cancels every close request, Escape included, while an install is running; _busy must be
        // cleared before any Close().
        Closing += (_, e) => e.Cancel = _busy;   // don't leave mid-install
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Choice = InstallChoice.RunThisCopy;
        Close();
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.AlreadyInstalled)
        {
            Choice = InstallChoice.LaunchInstalled;
            // Set only in AlreadyInstalled mode, where the constructor found an installed copy, so
            // _installed is not null here.
            LaunchPath = _installed!.ExePath;
            Close();
            return;
        }

        await InstallAsync();
    }

    private async Task InstallAsync()
    {
        // Read the controls before going async, because SetBusy disables the options card.
        var scope = _mode == Mode.Upgrade
            ? _installed!.Scope
            : (MachineRadio.IsChecked == true ? InstallScope.Machine : InstallScope.User);
        var desktop = DesktopCheck.IsChecked == true;

        SetBusy(true, _mode == Mode.Upgrade ? "Updating…" : "Installing…");
        try
        {
            // The copy that's running was launched from the very files we're about to
            // replace, and Windows won't overwrite a locked exe.
            var closed = await Task.Run(() => SingleInstance.TryCloseRunning(TimeSpan.FromSeconds(8)));
            // After eight seconds without the running copy exiting, the install is abandoned
            // before any files are touched.
            if (!closed)
            {
                SetBusy(false, "TimeToStart is still running. Exit it from the notification area and try again.", error: true);
                return;
            }

            if (scope == InstallScope.User)
            {
                await Task.Run(() => Installer.Install(InstallScope.User, desktop));
            }
            else
            {
                // A machine-wide install needs a separate elevated process, and its exit code is
                // the only result that comes back.
                var exit = await Installer.RunElevatedAsync(
                    Installer.InstallWorkerArgs(InstallScope.Machine, desktop));
                if (exit == -Installer.ElevationDeclined)   // the permission prompt was cancelled
                {
                    SetBusy(false, "Windows permission was declined. Choose “Just for me” to install without it.", error: true);
                    // Switching to the per-user option lets the next click install without a
                    // permission prompt.
                    UserRadio.IsChecked = true;
                    return;
                }
                if (exit != 0)
                {
                    SetBusy(false, $"Installation didn't finish (code {exit}). Details were written to {ErrorLog.FilePath}.", error: true);
                    return;
                }

                // A stray per-user copy would make the next launch ask about *that* install
                // instead of showing the real state.
                var other = Installer.FindInstalled();
                // Runs only when the lookup now reports the machine install and a per-user exe is
                // still on disk.
                if (other is not null && other.Scope == InstallScope.Machine
                    && File.Exists(Installer.ExePathFor(InstallScope.User)))
                {
                    await Task.Run(() => Installer.Uninstall(InstallScope.User));
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, the elevated launch included, is logged and shown, and the window stays
            // open so the user can retry.
            ErrorLog.Write("Installing", ex);
            SetBusy(false, "Installation failed: " + ex.Message, error: true);
            return;
        }

        // Cleared directly instead of through SetBusy, because the Closing handler would otherwise
        // cancel the Close below.
        _busy = false;
        Choice = InstallChoice.LaunchInstalled;
        // Launch from the scope just installed, not from the path this copy was started from.
        LaunchPath = Installer.ExePathFor(scope);
        Close();
    }

    private void SetBusy(bool busy, string message, bool error = false)
    {
        _busy = busy;
        PrimaryButton.IsEnabled = !busy;
        SecondaryButton.IsEnabled = !busy;
        OptionsCard.IsEnabled = !busy;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = message;
        if (error)
            StatusText.Foreground = ErrorBrush;
        else
            StatusText.ClearValue(Control.ForegroundProperty);   // back to the theme brush
    }

    /// <summary>
    /// A fixed red is used for error text, and a non-error message clears it again.
    /// </summary>
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));
}
