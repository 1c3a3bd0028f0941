// A stand-in for the product's license server, which can't be had. It refuses every activation.
// Run it with the address to listen on, then point the app at it through TIMETOSTART_LICENSE_SERVER.
using TimeToStart.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8787/";
var server = new LicenseServer(prefix);
server.Start();
Console.WriteLine($"Stand-in license server on {prefix}; it refuses every activation.");
Console.WriteLine($"Set TIMETOSTART_LICENSE_SERVER={prefix} for the app. Ctrl+C stops it.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
server.Stop();
