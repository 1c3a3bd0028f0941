namespace TimeToStart.Services;

public sealed class SingleInstance : IDisposable
{
    public bool IsPrimary => throw new NotImplementedException();
    public event Action<string[]>? ArgumentsReceived;
    public bool TrySend(string[] args) => throw new NotImplementedException();
    public void StartListening() => throw new NotImplementedException();
    public static bool TryCloseRunning(TimeSpan timeout) => throw new NotImplementedException();
    public void Dispose() => ArgumentsReceived = null;
}
