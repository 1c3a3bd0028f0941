using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TimeToStart.Models;

namespace TimeToStart.Licensing;

/// <summary>
/// The outcome of an activation or deactivation. <see cref="Server"/> is null when no request was
/// made, as for a key of the wrong form or an offline license.
/// </summary>
public sealed record ActivationResult(bool Success, string Message, ApiResult? Server);

/// <summary>
/// Whether this copy is licensed or in its trial, and the activation of keys on this PC. The stored
/// license and the usage record live in the settings, which are saved through the given action.
/// </summary>
public sealed class LicenseService
{
    /// <summary>How often a stored key is activated again, so a seat removed on the server ends here too.</summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromDays(14);

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly ProductLicensing _product = ProductLicensing.TimeToStart;
    private readonly LicenseClient _client;
    private readonly MachineIdentity _machine = MachineIdentity.Current;
    private bool _licensed;
    private int _trialDay;

    /// <summary>
    /// Checks the stored license and the trial at once, so the first reads of IsUnlocked and Stage
    /// are right.
    /// </summary>
    public LicenseService(AppSettings settings, Action save, string appVersion)
    {
        _settings = settings;
        _save = save;
        _client = new LicenseClient(_product, appVersion);
        _licensed = TryVerify(settings.License, _product, _machine, out _);
        RefreshTrial();
    }

    /// <summary>Raised when IsUnlocked, Stage or the stored license changes.</summary>
    public event Action? Changed;

    public bool IsLicensed => _licensed;

    /// <summary>Licensed, or within the trial.</summary>
    public bool IsUnlocked => _licensed || InTrial;

    /// <summary>The trial's days left, today included; 0 once it is over.</summary>
    public int TrialDaysLeft => InTrial ? ProductLicensing.TrialDays - _trialDay + 1 : 0;

    /// <summary>None when licensed, Demo within the trial, Free after it.</summary>
    public DemoStage Stage => _licensed ? DemoStage.None : InTrial ? DemoStage.Demo : DemoStage.Free;

    private bool InTrial => _trialDay <= ProductLicensing.TrialDays;

    /// <summary>
    /// Records today's use and recounts the trial. A missing, unreadable or other PC's record
    /// starts the trial today.
    /// </summary>
    public void RefreshTrial()
    {
        var before = (IsUnlocked, Stage);
        var now = DateTime.Now;
        var data = UsageTracker.Open(_settings.Usage ?? "", _machine.M1);
        if (data is null)
        {
            _settings.Usage = UsageTracker.NewRecord(_machine.M1, now);
            _save();
            data = UsageTracker.Open(_settings.Usage, _machine.M1)!;
        }
        var touched = UsageTracker.Touch(data, now);
        // Touch hands back the same instance when nothing moved, so an unchanged day is not rewritten.
        if (!ReferenceEquals(touched, data))
        {
            _settings.Usage = UsageTracker.Seal(touched);
            _save();
        }
        _trialDay = UsageTracker.TrialDay(touched);
        if ((IsUnlocked, Stage) != before) Changed?.Invoke();
    }

    /// <summary>
    /// Activates a key on this PC. A key of the wrong form is refused without asking the server; a
    /// refusal carries the server's answer, whose activations list where the key is in use.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        if (!LicenseKey.TryNormalize(key, _product.KeyPrefix, out var normalized)) return WrongForm();
        var server = await _client.ActivateAsync(normalized, _machine);
        if (!server.Ok) return new(false, server.Message, server);
        if (!TryStore(server.License, normalized))
            return new(false, "The license server's answer couldn't be verified, so nothing was activated.", server);
        return new(true, Activated, server);
    }

    /// <summary>
    /// Removes the seat <paramref name="aid"/>, or this PC's seat when it is null; removing this PC's
    /// seat also forgets the stored license.
    /// </summary>
    public async Task<ActivationResult> DeactivateAsync(string key, long? aid)
    {
        if (!LicenseKey.TryNormalize(key, _product.KeyPrefix, out var normalized)) return WrongForm();
        var server = await _client.DeactivateAsync(normalized, aid, aid is null ? _machine : null);
        if (!server.Ok) return new(false, server.Message, server);
        if (aid is not null) return new(true, "That activation was removed.", server);
        Forget("", null);
        return new(true, "This PC's activation was removed.", server);
    }

    /// <summary>Stores a license text from the offline activation page when it is valid for this PC.</summary>
    public ActivationResult ActivateOffline(string licenseText) =>
        TryStore(licenseText?.Trim(), null)
            ? new(true, Activated, null)
            : new(false, "This license text isn't valid for this PC. Check that it was made for this PC's machine code and copied whole.", null);

    /// <summary>
    /// Activates the stored key again when the last check is missing or over 14 days old. A network
    /// failure changes nothing, so the check is tried again at the next start.
    /// </summary>
    public async Task RefreshIfDueAsync()
    {
        var key = _settings.LicenseKey;
        if (string.IsNullOrEmpty(key)) return;
        if (_settings.LastLicenseCheck is { } last && DateTime.UtcNow - last < RecheckInterval) return;
        var server = await _client.ActivateAsync(key, _machine);
        if (server.NetworkFailure) return;
        if (server.Ok)
        {
            // An answer that can't be verified keeps the stored license, which was verified before.
            TryStore(server.License, key);
            return;
        }
        // The key stays, so it can be activated again from Settings without typing it.
        Forget(key, DateTime.UtcNow);
    }

    /// <summary>
    /// Checks a license text, <c>kid.payload.signature</c>: the signature is ECDSA P-256 / SHA-256
    /// (IEEE P1363 form) over the ASCII <c>kid.payload</c> with the public key trusted under kid, and
    /// the payload, base64url JSON, names this product and this PC by m1 or m2. Anything malformed is
    /// invalid. <paramref name="key"/> is the key the license was issued for.
    /// </summary>
    public static bool TryVerify(string? license, ProductLicensing product, MachineIdentity machine, out string key)
    {
        key = "";
        var parts = license?.Split('.');
        if (parts is not { Length: 3 } || !product.TrustedKeys.TryGetValue(parts[0], out var pem)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (!ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return false;
            var payload = JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeFromChars(parts[1]), Web);
            if (payload is null || payload.Product != product.ProductCode
                || (payload.M1 != machine.M1 && payload.M2 != machine.M2))
                return false;
            key = payload.Key ?? "";
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return false;
        }
    }

    private string Activated => $"{_product.AppName} is activated on this PC. Thank you!";

    private ActivationResult WrongForm() =>
        new(false, $"That isn't a license key. A key looks like {_product.KeyPrefix}-XXXXX-XXXXX-XXXXX-XXXXX.", null);

    /// <summary>
    /// Stores a license that verifies, with <paramref name="key"/> or, when null, the key inside it.
    /// </summary>
    private bool TryStore(string? license, string? key)
    {
        if (!TryVerify(license, _product, _machine, out var licensedKey)) return false;
        _settings.License = license!;
        _settings.LicenseKey = key ?? licensedKey;
        _settings.LastLicenseCheck = DateTime.UtcNow;
        _licensed = true;
        _save();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Clears the stored license and sets the stored key and check date to these.</summary>
    private void Forget(string key, DateTime? checkedUtc)
    {
        _settings.License = "";
        _settings.LicenseKey = key;
        _settings.LastLicenseCheck = checkedUtc;
        _licensed = false;
        _save();
        Changed?.Invoke();
    }

    private sealed record LicensePayload(string? Product, string? Key, string? M1, string? M2);
}
