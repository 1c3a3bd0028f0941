/*
 * Runs the application's startup and picks one mode from the parsed command line: a help or error
 * message, an elevated install or uninstall worker, a user-started uninstall, or the normal tray
 * app. A portable copy with no arguments may first show an install prompt that can end the
 * process. In normal mode only one copy keeps running: a later copy forwards its arguments to the
 * first and exits. The first copy builds the controller, queues forwarded arguments onto the UI
 * thread and then runs its own command. Unhandled UI-thread exceptions are logged and shown
 * instead of ending the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using TimeToStart.Core;
using TimeToStart.Services;

namespace TimeToStart;

public partial class App : Application
{
    /// <summary>
    /// Both stay null on every path that exits before the single-instance check, so OnExit must
    /// tolerate null.
    /// </summary>
    private SingleInstance? _instance;
    private AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked first so that even failures during startup are logged and reported through
        // OnUnhandledException.
        DispatcherUnhandledException += OnUnhandledException;

        if (!CommandLine.TryParse(e.Args, out var options, out var error))
        {
            MessageBox.Show(error + "\n\n" + CommandLine.HelpText,
                "TimeToStart", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Exit code 2 marks bad arguments, kept apart from the install worker's 1 for failure.
            Shutdown(2);
            return;
        }

        if (options.ShowHelp)
        {
            MessageBox.Show(CommandLine.HelpText, "TimeToStart – command line",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Elevated one-shot workers spawned by the installer or the uninstaller.
        if (options.InstallWorker is { } scope)
        {
            // The worker's result becomes the process exit code, 0 on success and 1 on failure, so
            // the process that spawned it can read it.
            Shutdown(RunInstallWorker(scope, desktop: !options.NoDesktop));
            return;
        }

        if (options.UninstallWorker is { } uninstallScope)
        {
            RunUninstallWorker(uninstallScope, options.ParentPid, options.Quiet);
            Shutdown();
            return;
        }

        if (options.Uninstall)
        {
            StartUninstall(options.Quiet);
            Shutdown();
            return;
        }

        // A portable copy run from somewhere else may offer to install itself.
        if (options.Install || ShouldOfferInstall(options))
        {
            // On a false return OfferInstall has already called Shutdown, so this only stops
            // further startup.
            if (!OfferInstall())
                return;
        }

        // This check runs after the worker and uninstall branches, so those modes run even while
        // another copy is open.
        _instance = new SingleInstance();
        if (!_instance.IsPrimary)
        {
            // Another copy is running — hand it the request and go away.
            if (!_instance.TrySend(e.Args))
            {
                MessageBox.Show(
                    "TimeToStart is already running but isn't responding. Close it from the notification area and try again.",
                    "TimeToStart", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Shutdown();
            return;
        }

        System.Windows.Forms.Application.EnableVisualStyles();

        _controller = new AppController();
        _controller.Initialize();

        // BeginInvoke queues the call on the UI dispatcher, so the controller handles forwarded
        // arguments on the UI thread whatever thread raises the event.
        _instance.ArgumentsReceived += args =>
            Dispatcher.BeginInvoke(new Action(() => _controller.HandleForwardedArgs(args)));
        // The handler is attached before listening starts, so no forwarded request arrives while
        // nothing is subscribed.
        _instance.StartListening();

        // firstLaunch: true separates this copy's own command from later requests forwarded
        // through HandleForwardedArgs.
        _controller.HandleCommand(options, firstLaunch: true);
    }

    /// <summary>A portable copy that has never been installed.</summary>
    private static bool ShouldOfferInstall(CommandOptions options)
    {
        // If there's work to do, just do it: the user asked for that copy specifically.
        if (!options.IsEmpty) return false;
        // The prompt appears only when all four tests pass: no options, not the installed copy,
        // not a development build, and the prompt not disabled.
        if (Installer.IsRunningInstalledCopy) return false;
        if (Installer.IsDevelopmentBuild) return false; // developers work from the checkout

        var settings = new SettingsStore().Load();
        return !settings.InstallPromptDisabled;
    }

    /// <summary>Offer install / update / run-once. Returns false if the app should exit.</summary>
    private bool OfferInstall()
    {
        var window = new Views.InstallWindow();
        window.ShowDialog();

        // "Don't ask again" is saved only together with Run this copy; with any other choice the
        // prompt returns next time.
        if (window.Choice == Views.InstallChoice.RunThisCopy && window.DontAskAgain)
        {
            var store = new SettingsStore();
            var settings = store.Load();
            settings.InstallPromptDisabled = true;
            store.Save(settings);
        }

        switch (window.Choice)
        {
            case Views.InstallChoice.RunThisCopy:
                return true;

            case Views.InstallChoice.LaunchInstalled:
                if (window.LaunchPath is { } path)
                {
                    try
                    {
                        // The Process handle is disposed at once; that does not stop the started
                        // copy. Start may return null, hence ?.
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write("Starting installed copy", ex);
                        MessageBox.Show("TimeToStart was installed, but couldn't be started: " + ex.Message,
                            "TimeToStart");
                    }
                }
                // The portable copy exits whether or not the installed copy started.
                Shutdown();
                return false;

            default: // Quit
                Shutdown();
                return false;
        }
    }

    /// <summary>Runs elevated; does the per-machine work the installer needs.</summary>
    private static int RunInstallWorker(InstallScope scope, bool desktop)
    {
        try
        {
            Installer.Install(scope, desktop);
            return 0;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Install worker", ex);
            return 1;
        }
    }

    /// <summary>User-initiated uninstall. Spawns an elevated worker and quits, because the
    /// executable has to be deleted from outside the process running out of it.</summary>
    private static void StartUninstall(bool quiet)
    {
        var installed = Installer.FindInstalled();
        if (installed is null)
        {
            if (!quiet)
                MessageBox.Show("TimeToStart isn't installed on this PC.",
                    "Uninstall TimeToStart");
            return;
        }

        if (!quiet)
        {
            if (MessageBox.Show("Remove TimeToStart from this PC?", "Uninstall TimeToStart",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }
        // Quiet mode short-circuits before the prompt, so a quiet uninstall never deletes
        // settings. The prompt's default button is No.
        var deleteSettings = !quiet && MessageBox.Show(
            "Also delete your TimeToStart settings and presets?\n\n" +
            "Choose No to keep them in case you install TimeToStart again.",
            "Uninstall TimeToStart",
            MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;

        // Any running copy is asked to close, waiting at most 8 seconds, before the worker starts
        // removing files.
        SingleInstance.TryCloseRunning(TimeSpan.FromSeconds(8));

        // A false return is reported as a cancellation and leaves settings untouched.
        if (!Installer.StartUninstallWorker(installed.Scope, quiet))
        {
            if (!quiet)
                MessageBox.Show("Uninstall was cancelled.", "Uninstall TimeToStart");
            return;
        }

        if (deleteSettings)
        {
            // Settings are removed by this process after the worker has started; a failure is only
            // logged.
            try { Directory.Delete(SettingsStore.AppDataFolder, recursive: true); }
            catch (Exception ex) { ErrorLog.Write("Removing settings", ex); }
        }
    }

    /// <param name="parentPid">The copy that asked for the uninstall; we wait for it to close
    /// before deleting its files.</param>
    private static void RunUninstallWorker(InstallScope scope, int? parentPid,
        bool quiet)
    {
        try
        {
            if (parentPid is { } pid)
            {
                // The wait ends after 15 seconds even if the parent is still running, and
                // uninstalling goes ahead. ArgumentException means no process has that id.
                try { Process.GetProcessById(pid).WaitForExit(15000); }
                catch (ArgumentException) { /* already gone */ }
            }

            Installer.Uninstall(scope);

            if (!quiet)
                MessageBox.Show("TimeToStart has been removed from this PC.",
                    "Uninstall TimeToStart",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Uninstall worker", ex);
            if (!quiet)
                MessageBox.Show("Uninstall didn't finish: " + ex.Message,
                    "Uninstall TimeToStart");
        }
        finally
        {
            // Runs after success and after failure alike, so self-deletion is always requested
            // once the worker has run.
            Installer.DeleteSelfAfterExit();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLog.Write("Unhandled", e.Exception);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
        MessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message +
            "\n\nDetails were saved to " + ErrorLog.FilePath,
            "TimeToStart", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
