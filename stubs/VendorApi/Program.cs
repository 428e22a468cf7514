// Stand-in for the vendor's web services (TORDAREX LABS): price list, licence centre, release manager.
// Start: dotnet run --project stubs/VendorApi -- [port] [data folder]; then set PDFDIREKT_SERVICE_URL=http://127.0.0.1:<port>.
using JALDERO.PdfDirekt.Stubs.VendorApi;

var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var dataDirectory = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = new VendorApiServer(port, dataDirectory);
server.Start();
Console.WriteLine($"Hersteller-Dienste (Stand-in) laufen auf {server.BaseUrl}. PDFDIREKT_SERVICE_URL={server.BaseUrl} setzen; Strg+C beendet.");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
