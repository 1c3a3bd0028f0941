using TimeToStart.Models;

namespace TimeToStart.Licensing;

public sealed record ActivationResult(bool Success, string Message, ApiResult? Server);

public sealed class LicenseService
{
    public LicenseService(AppSettings settings, Action save, string appVersion) => throw new NotImplementedException();
    public event Action? Changed;
    public bool IsUnlocked => throw new NotImplementedException();
    public DemoStage Stage => throw new NotImplementedException();
    public void RefreshTrial() => Changed?.Invoke();
    public Task RefreshIfDueAsync() => throw new NotImplementedException();
    public Task<ActivationResult> ActivateAsync(string key) => throw new NotImplementedException();
}
