namespace TimeToStart.Services;

public enum InstallScope { Machine, User }

public static class Installer
{
    public sealed record InstalledInfo(InstallScope Scope, Version Version, string ExePath);

    public static Version CurrentVersion => throw new NotImplementedException();
    public static string FormatVersion(Version v) => throw new NotImplementedException();
    public static string ExePathFor(InstallScope scope) => throw new NotImplementedException();
    public static InstalledInfo? FindInstalled() => throw new NotImplementedException();
    public static bool IsRunningInstalledCopy => throw new NotImplementedException();
    public static bool IsDevelopmentBuild => throw new NotImplementedException();
    public static void Install(InstallScope scope, bool desktop) => throw new NotImplementedException();
    public static bool HasDesktopShortcut(InstallScope scope) => throw new NotImplementedException();
    public static void Uninstall(InstallScope scope) => throw new NotImplementedException();
    public static string InstallWorkerArgs(InstallScope scope, bool desktop) => throw new NotImplementedException();
    public static Task<int> RunElevatedAsync(string args) => throw new NotImplementedException();
    public static bool StartUninstallWorker(InstallScope scope, bool quiet) => throw new NotImplementedException();
    public static void DeleteSelfAfterExit() => throw new NotImplementedException();
}
