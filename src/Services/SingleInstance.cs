using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TimeToStart.Services;

/// <summary>
/// Keeps one running copy per user session: the first copy claims a named mutex and listens on a
/// named pipe, and later copies hand their command line to it through that pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // A "Local\" mutex is per session, while pipe names are machine-wide on Windows, so the session
    // goes into the name too; otherwise a second session of the same user would reach the first one.
    private static readonly string BaseName =
        $"TimeToStart-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";
    private static readonly string MutexName = @"Local\" + BaseName;
    private static readonly string PipeName = BaseName;

    private const byte Ack = 1;

    /// <summary>How long a sender waits for the running copy to accept the connection, and again for its reply.</summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(3);

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();
    private Task? _listener;

    public SingleInstance()
    {
        _mutex = new Mutex(false, MutexName);
        IsPrimary = TryAcquire(_mutex, TimeSpan.Zero);
    }

    /// <summary>True for the copy that holds the mutex, which is the one that should keep running.</summary>
    public bool IsPrimary { get; }

    /// <summary>Raised once for each command line another copy sends, on the listening thread.</summary>
    public event Action<string[]>? ArgumentsReceived;

    /// <summary>
    /// Hands the arguments to the running copy; false when it doesn't accept and acknowledge them
    /// within a few seconds.
    /// </summary>
    public bool TrySend(string[] args) => Send(args);

    /// <summary>Serves other copies in the background, one after another, until Dispose.</summary>
    public void StartListening() => _listener = Task.Run(() => ListenAsync(_stop.Token));

    /// <summary>
    /// Asks the running copy to quit and waits up to <paramref name="timeout"/> for it to let go of
    /// its mutex; true at once when no copy runs. Meant for processes that aren't the primary.
    /// </summary>
    public static bool TryCloseRunning(TimeSpan timeout)
    {
        var elapsed = Stopwatch.StartNew();
        using var mutex = new Mutex(false, MutexName);
        if (TryAcquire(mutex, TimeSpan.Zero, release: true))
            return true;

        // HandleCommand exits on --quit even when the app is locked. A copy that doesn't answer
        // is still waited for, since the user may close it by hand meanwhile.
        Send(["--quit"]);
        var remaining = timeout - elapsed.Elapsed;
        return TryAcquire(mutex, remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, release: true);
    }

    /// <summary>Stops listening and releases the mutex; call it on the thread that created this instance.</summary>
    public void Dispose()
    {
        ArgumentsReceived = null;
        _stop.Cancel();
        // Every wait in the loop observes the token, so this returns promptly, and once it has the
        // pipe name is free and no more messages are raised.
        _listener?.Wait();
        if (IsPrimary)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
        _stop.Dispose();
    }

    private static bool TryAcquire(Mutex mutex, TimeSpan timeout, bool release = false)
    {
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing it; it's gone all the same, and the
            // mutex now belongs to this thread.
            acquired = true;
        }
        if (acquired && release)
            mutex.ReleaseMutex();
        return acquired;
    }

    // A message is the byte length of its body followed by the body: the argument count and each
    // argument as a length-prefixed UTF-8 string, so empty strings, spaces and quotes arrive as sent.
    private static bool Send(string[] args)
    {
        var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(args.Length);
            foreach (var arg in args)
                writer.Write(arg);
        }

        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            client.Connect(SendTimeout);
            client.Write(BitConverter.GetBytes((int)body.Length));
            client.Write(body.GetBuffer(), 0, (int)body.Length);

            using var timeout = new CancellationTokenSource(SendTimeout);
            var reply = new byte[1];
            var read = client.ReadAsync(reply, timeout.Token).AsTask().GetAwaiter().GetResult();
            return read == 1 && reply[0] == Ack;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            return false;
        }
    }

    private async Task ListenAsync(CancellationToken token)
    {
        var next = CreateServer();
        try
        {
            while (true)
            {
                // The next instance exists before this one is served and closed: on Unix a sender
                // arriving in between would otherwise connect to a socket that is about to close.
                await using var server = next;
                next = CreateServer();
                string[] args;
                try
                {
                    await server.WaitForConnectionAsync(token);
                    args = await ReadMessageAsync(server, token);
                    await server.WriteAsync(new[] { Ack }, token);
                    // The pipe stays open until the sender has read the acknowledgement and hung up,
                    // so closing this end can't discard the reply before it's read.
                    _ = await server.ReadAsync(new byte[1], token);
                }
                catch (IOException)
                {
                    // A sender that broke off mid-message is dropped; the next one is served as usual.
                    continue;
                }
                ArgumentsReceived?.Invoke(args);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other copies can no longer reach this one; the log says why.
            ErrorLog.Write("Listening for other copies", ex);
        }
        finally
        {
            await next.DisposeAsync();
        }
    }

    private static NamedPipeServerStream CreateServer() =>
        new(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private static async Task<string[]> ReadMessageAsync(Stream pipe, CancellationToken token)
    {
        var length = new byte[4];
        await pipe.ReadExactlyAsync(length, token);
        var body = new byte[BitConverter.ToInt32(length)];
        await pipe.ReadExactlyAsync(body, token);

        using var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
        var args = new string[reader.ReadInt32()];
        for (var i = 0; i < args.Length; i++)
            args[i] = reader.ReadString();
        return args;
    }
}
