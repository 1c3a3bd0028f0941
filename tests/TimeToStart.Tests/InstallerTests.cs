/*
 * The string from Installer.InstallWorkerArgs, split on spaces, must parse back through
 * CommandLine.TryParse to the same scope and to a NoDesktop that is the inverse of desktop.
 */
using TimeToStart.Core;
using TimeToStart.Services;
using Xunit;

namespace TimeToStart.Tests;

public class InstallerTests
{
    [Theory]
    [InlineData(InstallScope.Machine, true)]
    [InlineData(InstallScope.Machine, false)]
    [InlineData(InstallScope.User, true)]
    [InlineData(InstallScope.User, false)]
    public void InstallWorkerArgsParseBackToTheSameScopeAndDesktopChoice(InstallScope scope, bool desktop)
    {
        // Splitting on single spaces holds only while no argument in the string contains a space.
        var args = Installer.InstallWorkerArgs(scope, desktop).Split(' ');

        Assert.True(CommandLine.TryParse(args, out var options, out var error), error);
        Assert.Equal(scope, options.InstallWorker);
        Assert.Equal(!desktop, options.NoDesktop);
    }
}
