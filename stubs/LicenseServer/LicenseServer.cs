// A stand-in for the product's license server, which can't be had. It refuses every activation.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TimeToStart.Stubs;

/// <summary>
/// Serves <c>api/v1/activate.php</c> and <c>api/v1/deactivate.php</c> under the given prefix with
/// the JSON the app's license client reads, and refuses every request.
/// </summary>
public sealed class LicenseServer
{
    private readonly HttpListener _listener = new();

    /// <summary>The prefix to listen on, ending in '/', such as http://127.0.0.1:8787/.</summary>
    public LicenseServer(string prefix) => _listener.Prefixes.Add(prefix);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Stop() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            // Stop closes the listener, which ends the wait with one of these.
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // A client that goes away mid-answer doesn't stop the server.
            try { Answer(context); }
            catch (HttpListenerException) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        JsonObject? body;
        try
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject;
        }
        catch (JsonException) { body = null; }
        string? Text(string name) => body?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        var key = Text("key");
        var path = context.Request.Url?.AbsolutePath ?? "";

        var (status, error, message) =
            path.EndsWith("/api/v1/activate.php")
                ? Text("product") is null || key is null || body?["machine"] is not JsonObject
                    ? (400, "bad_request", "The request needs product, key and machine.")
                    : (403, "invalid_key", $"The key {key} wasn't accepted: this is a stand-in for the license server, and it refuses every key.")
            : path.EndsWith("/api/v1/deactivate.php")
                ? (404, "not_found", "No such activation was found: this is a stand-in for the license server, and it holds none.")
                : (404, "not_found", $"Nothing is served at {path}.");

        var reply = new JsonObject { ["ok"] = false, ["error"] = error, ["message"] = message };
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Close(bytes, willBlock: true);
    }
}
