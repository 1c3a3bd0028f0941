using TimeToStart.Services;
using Xunit;

namespace TimeToStart.Tests;

// These use the app's own per-user names, so they assume no copy of the app runs in this session.
public class SingleInstanceTests
{
    [Fact]
    public void SecondCopyHandsItsArgumentsToTheFirstExactly()
    {
        string[]? received = null;
        using var arrived = new ManualResetEventSlim();
        using var first = new SingleInstance();
        first.ArgumentsReceived += args => { received = args; arrived.Set(); };
        first.StartListening();

        string[] sent = ["--minutes", "5", "--caption", "Back at \"ten\" past", "", " "];
        var (secondIsPrimary, delivered) = OnOtherThread(() =>
        {
            using var second = new SingleInstance();
            return (second.IsPrimary, second.TrySend(sent));
        });

        Assert.True(first.IsPrimary);
        Assert.False(secondIsPrimary);
        Assert.True(delivered);
        Assert.True(arrived.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(sent, received);
    }

    [Fact]
    public void TrySendFailsWhenTheFirstCopyDoesNotListen()
    {
        using var first = new SingleInstance();

        var delivered = OnOtherThread(() =>
        {
            using var second = new SingleInstance();
            return second.TrySend(["--quit"]);
        });

        Assert.False(delivered);
    }

    [Fact]
    public void TryCloseRunningSucceedsAtOnceWhenNoCopyRuns()
    {
        Assert.True(SingleInstance.TryCloseRunning(TimeSpan.FromSeconds(5)));
    }

    // A mutex is re-entrant on the thread that owns it, so a second copy has to run on another
    // thread; a dedicated one, because waiting on a Task may run it inline on the waiting thread.
    private static T OnOtherThread<T>(Func<T> work)
    {
        T result = default!;
        var thread = new Thread(() => result = work());
        thread.Start();
        thread.Join();
        return result;
    }
}
