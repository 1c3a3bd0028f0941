/*
 * Sends license activation and deactivation requests as JSON POSTs to the product's API and turns
 * transport failures and unreadable replies into ApiResult values instead of exceptions.
 * ActivateAsync and DeactivateAsync only build the request body. PostAsync sends it through one
 * shared HttpClient and reads the reply's fields, using defaults for any that are absent.
 * Activation dates are read as UTC.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TimeToStart.Licensing;

/// <summary>One license activation as the license server describes it.</summary>
public sealed record RemoteActivation(long Aid, string MachineName, DateTime ActivatedUtc, DateTime LastSeenUtc);

/// <summary>
/// What the license server answered. <see cref="Ok"/> is true when the request succeeded.
/// Otherwise <see cref="Error"/> carries the server's short code and <see cref="Message"/> a description.
/// </summary>
public sealed record ApiResult(
    bool Ok,
    string? Error,
    string Message,
    string? License,
    bool Deactivated,
    IReadOnlyList<RemoteActivation> Activations,
    bool NetworkFailure)
{
    /// <summary>
    /// Builds an unsuccessful result with no license and an empty activation list; the network flag
    /// marks replies that never arrived or couldn't be read.
    /// </summary>
    public static ApiResult Failure(string error, string message, bool network = false) =>
        new(false, error, message, null, false, Array.Empty<RemoteActivation>(), network);
}

/// <summary>
/// Talks to the product's license API (<c>activate.php</c>, <c>deactivate.php</c>). Host-agnostic: both the URL
/// and the product identity come from the <see cref="ProductLicensing"/> the app passes in.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Static, so every LicenseClient shares one connection pool. When the 20-second timeout
    /// expires, the call surfaces as a TaskCanceledException, which PostAsync reports as a network
    /// failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ProductLicensing _product;
    private readonly string _appVersion;

    public LicenseClient(ProductLicensing product, string appVersion)
    {
        _product = product;
        _appVersion = appVersion;
    }

    /// <summary>
    /// Sends the key exactly as given, along with both machine identifiers and the local machine
    /// name.
    /// </summary>
    public Task<ApiResult> ActivateAsync(string key, MachineIdentity machine, CancellationToken ct = default) =>
        PostAsync("activate.php", new JsonObject
        {
            ["product"] = _product.ProductCode,
            ["key"] = key,
            ["machine"] = new JsonObject { ["m1"] = machine.M1, ["m2"] = machine.M2 },
            ["machineName"] = Environment.MachineName,
            ["appVersion"] = _appVersion,
        }, ct);

    /// <summary>
    /// Removes the seat identified by <paramref name="aid"/>, or, when no <paramref name="aid"/>
    /// is given, the seat of the given machine's identifiers.
    /// </summary>
    public Task<ApiResult> DeactivateAsync(string key, long? aid, MachineIdentity? machine, CancellationToken ct = default)
    {
        var body = new JsonObject { ["product"] = _product.ProductCode, ["key"] = key };
        // A seat id takes priority and the machine is then ignored. If both are null, the body
        // carries only product and key.
        if (aid is { } id) body["aid"] = id;
        else if (machine is not null) body["machine"] = new JsonObject { ["m1"] = machine.M1, ["m2"] = machine.M2 };
        return PostAsync("deactivate.php", body, ct);
    }

    private async Task<ApiResult> PostAsync(string endpoint, JsonObject body, CancellationToken ct)
    {
        int status;
        string text;
        try
        {
            // The endpoint is resolved relative to ApiBase, so a base path without a trailing
            // slash has its last segment replaced.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_product.ApiBase, endpoint))
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.UserAgent.ParseAdd($"{_product.AppName}/{_appVersion}");
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // The status code does not decide success; a non-2xx reply with a JSON object body is
            // still parsed, and the status only appears in the garbled-answer message.
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Besides connection errors, this also catches a cancelled token that surfaces as
            // TaskCanceledException, so cancellation is reported as a network failure rather than
            // rethrown.
            return ApiResult.Failure("network",
                "Couldn't reach the license server. " +
                "Check this computer's internet connection, or use offline activation below.", network: true);
        }

        JsonNode? parsed;
        try { parsed = JsonNode.Parse(text); }
        catch (JsonException) { parsed = null; }
        // Empty, non-JSON, array or scalar bodies all land here and are also flagged as network
        // failures.
        if (parsed is not JsonObject obj)
            return ApiResult.Failure("blocked",
                $"The license server's answer was blocked or garbled (HTTP {status}). " +
                "Try again later, or use offline activation below.", network: true);

        var list = new List<RemoteActivation>();
        // Entries that aren't objects are skipped. A missing aid becomes 0, a missing name becomes
        // "", and a missing or unparsable date becomes DateTime.MinValue.
        if (obj["activations"] is JsonArray arr)
            foreach (var item in arr)
                if (item is JsonObject el)
                    list.Add(new RemoteActivation(el["aid"]?.GetValue<long>() ?? 0,
                                                  el["machineName"]?.GetValue<string>() ?? "",
                                                  ParseDate(el["activatedAt"]),
                                                  ParseDate(el["lastSeen"])));

        // A reply without "ok" counts as failure, and a missing message becomes "".
        return new ApiResult(
            Ok: obj["ok"]?.GetValue<bool>() ?? false,
            Error: obj["error"]?.GetValue<string>(),
            Message: obj["message"]?.GetValue<string>() ?? "",
            License: obj["license"]?.GetValue<string>(),
            Deactivated: obj["deactivated"]?.GetValue<bool>() ?? false,
            Activations: list,
            NetworkFailure: false);
    }

    /// <summary>
    /// Text without a zone is taken as UTC, and text with an offset is converted to UTC, so a time
    /// of 14:00 at +02:00 yields 12:00 UTC. A null node gives a null string, TryParse fails, and
    /// the result is MinValue.
    /// </summary>
    private static DateTime ParseDate(JsonNode? node) =>
        DateTime.TryParse(node?.GetValue<string>(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;
}
