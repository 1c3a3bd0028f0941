using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace TimeToStart.Services;

public enum InstallScope { Machine, User }

/// <summary>
/// Installs the running copy for the machine or the current user, and removes it again. The
/// uninstall entry it writes is what Windows Settings → Apps uses to remove the app.
/// </summary>
public static class Installer
{
    /// <summary>An installed copy: where it is and which version its exe carries.</summary>
    public sealed record InstalledInfo(InstallScope Scope, Version Version, string ExePath);

    private const string AppName = "TimeToStart";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
    // Names the temp copy an uninstall worker runs from, so that copy can recognise itself.
    private const string TempCopyPrefix = AppName + "-uninstall-";
    // ERROR_CANCELLED, which Windows reports when the elevation prompt is declined.
    public const int ElevationDeclined = 1223;

    private static string RunningExePath =>
        Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppName + ".exe");

    public static Version CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>"1.0.0"-style text; the revision is left out.</summary>
    public static string FormatVersion(Version v) => v.ToString(v.Build >= 0 ? 3 : 2);

    /// <summary>Where the exe lives once installed for <paramref name="scope"/>.</summary>
    public static string ExePathFor(InstallScope scope)
    {
        var root = scope == InstallScope.Machine
            ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        return Path.Combine(root, AppName, Path.GetFileName(RunningExePath));
    }

    /// <summary>The installed copy, the machine-wide one first; null when neither exe exists.</summary>
    public static InstalledInfo? FindInstalled()
    {
        foreach (var scope in new[] { InstallScope.Machine, InstallScope.User })
        {
            var exe = ExePathFor(scope);
            if (!File.Exists(exe)) continue;
            var info = FileVersionInfo.GetVersionInfo(exe);
            return new InstalledInfo(scope,
                new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart), exe);
        }
        return null;
    }

    public static bool IsRunningInstalledCopy =>
        new[] { InstallScope.Machine, InstallScope.User }.Any(scope =>
            string.Equals(Path.GetFullPath(RunningExePath), ExePathFor(scope), StringComparison.OrdinalIgnoreCase));

    /// <summary>True in a Debug build, which runs from the checkout and is never installed.</summary>
    public static bool IsDevelopmentBuild
    {
        get
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }

    /// <summary>
    /// Copies the running app into the scope's folder, over any older version, then writes the
    /// shortcuts and the uninstall entry. Machine needs an elevated process.
    /// </summary>
    public static void Install(InstallScope scope, bool desktop)
    {
        var exe = ExePathFor(scope);
        var folder = Path.GetDirectoryName(exe)!;
        CopyAppTo(folder);

        CreateShortcut(StartMenuShortcut(scope), exe);
        if (desktop) CreateShortcut(DesktopShortcut(scope), exe);
        else File.Delete(DesktopShortcut(scope));

        using var key = RootKey(scope).CreateSubKey(UninstallKeyPath);
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", FormatVersion(CurrentVersion));
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", folder);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public static bool HasDesktopShortcut(InstallScope scope) => File.Exists(DesktopShortcut(scope));

    /// <summary>Removes the shortcuts, the uninstall entry and the install folder.</summary>
    public static void Uninstall(InstallScope scope)
    {
        File.Delete(StartMenuShortcut(scope));
        File.Delete(DesktopShortcut(scope));
        RootKey(scope).DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
        var folder = Path.GetDirectoryName(ExePathFor(scope))!;
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>The arguments that make a copy of this exe run <see cref="Install"/>.</summary>
    public static string InstallWorkerArgs(InstallScope scope, bool desktop) =>
        $"--install-worker {ScopeArg(scope)}" + (desktop ? "" : " --no-desktop");

    /// <summary>
    /// Runs this exe elevated with <paramref name="args"/> and returns its exit code, or -1223
    /// when the elevation prompt was declined.
    /// </summary>
    public static async Task<int> RunElevatedAsync(string args)
    {
        Process? process;
        try
        {
            process = Process.Start(new ProcessStartInfo(RunningExePath, args) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationDeclined)
        {
            return -ElevationDeclined;
        }
        using var started = process ?? throw new InvalidOperationException("The elevated installer didn't start.");
        await started.WaitForExitAsync();
        return started.ExitCode;
    }

    /// <summary>
    /// Starts the uninstall worker from a copy of the app in a new temp folder, since no process
    /// can delete the folder it runs from. False when it didn't start, as when the elevation
    /// prompt was declined.
    /// </summary>
    public static bool StartUninstallWorker(InstallScope scope, bool quiet)
    {
        var folder = Path.Combine(Path.GetTempPath(), TempCopyPrefix + Guid.NewGuid().ToString("N"));
        CopyAppTo(folder);

        var args = $"--uninstall-worker {ScopeArg(scope)} --parent-pid {Environment.ProcessId}"
                   + (quiet ? " --quiet" : "");
        var info = new ProcessStartInfo(Path.Combine(folder, Path.GetFileName(RunningExePath)), args)
        {
            UseShellExecute = true,
            Verb = scope == InstallScope.Machine ? "runas" : "",
        };
        try
        {
            using var process = Process.Start(info);
            if (process is not null) return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationDeclined)
        {
        }
        Directory.Delete(folder, recursive: true);
        return false;
    }

    /// <summary>
    /// When this process is an uninstall worker running from its temp copy, starts a hidden
    /// command that waits for it to exit and then deletes that copy.
    /// </summary>
    public static void DeleteSelfAfterExit()
    {
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!Path.GetFileName(folder).StartsWith(TempCopyPrefix, StringComparison.OrdinalIgnoreCase)) return;

        Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak > nul & rmdir /s /q \"{folder}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // A process's working folder can't be deleted, so the command must not start in it.
            WorkingDirectory = Path.GetTempPath(),
        })?.Dispose();
    }

    private static string ScopeArg(InstallScope scope) => scope == InstallScope.Machine ? "machine" : "user";

    private static RegistryKey RootKey(InstallScope scope) =>
        scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;

    private static string StartMenuShortcut(InstallScope scope) => Path.Combine(
        Environment.GetFolderPath(scope == InstallScope.Machine
            ? Environment.SpecialFolder.CommonPrograms
            : Environment.SpecialFolder.Programs),
        AppName + ".lnk");

    private static string DesktopShortcut(InstallScope scope) => Path.Combine(
        Environment.GetFolderPath(scope == InstallScope.Machine
            ? Environment.SpecialFolder.CommonDesktopDirectory
            : Environment.SpecialFolder.DesktopDirectory),
        AppName + ".lnk");

    /// <summary>Copies the running app's files into <paramref name="folder"/>, overwriting.</summary>
    private static void CopyAppTo(string folder)
    {
        var source = AppContext.BaseDirectory;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void CreateShortcut(string path, string exe)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("The Windows shell isn't available to create shortcuts.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        link.IconLocation = exe + ",0";
        link.Save();
    }
}
