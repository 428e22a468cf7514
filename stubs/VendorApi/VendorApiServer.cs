// Stand-in for the vendor's web services (TORDAREX LABS), which can't be had here. Listens on 127.0.0.1 only:
// - price list: GET /api/products/v1/pdfdirekt/pricing.php answers the data folder's pricing.json;
// - licence centre: POST /api/licensecenter/v1/retrieve.php and status.php always refuse (no active licence);
// - release manager: GET /api/releases/pdfdirekt/latest describes releases/latest.json (version, notes, installer)
//   with the download address of that installer, which GET /api/releases/pdfdirekt/download/<file> serves.
using System.Net;
using System.Text;
using System.Text.Json;

namespace JALDERO.PdfDirekt.Stubs.VendorApi;

public sealed class VendorApiServer : IDisposable
{
    private const string DownloadPath = "/api/releases/pdfdirekt/download/";
    private readonly HttpListener _listener = new();
    private readonly string _dataDirectory;

    public VendorApiServer(int port, string dataDirectory)
    {
        _dataDirectory = Path.GetFullPath(dataDirectory);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath;
        try
        {
            switch (request.HttpMethod, path)
            {
                case ("GET", "/api/products/v1/pdfdirekt/pricing.php"):
                    SendFile(response, Path.Combine(_dataDirectory, "pricing.json"), "application/json");
                    break;
                case ("POST", "/api/licensecenter/v1/retrieve.php" or "/api/licensecenter/v1/status.php"):
                    SendJson(response, new
                    {
                        active = false,
                        status = "inactive",
                        message = "Für diese Angaben ist beim LicenseCenter keine aktive Lizenz hinterlegt."
                    });
                    break;
                case ("GET", "/api/releases/pdfdirekt/latest"):
                    SendRelease(response);
                    break;
                case ("GET", _) when path.StartsWith(DownloadPath, StringComparison.Ordinal):
                    SendFile(response, Path.Combine(_dataDirectory, "releases", Path.GetFileName(Uri.UnescapeDataString(path))), "application/octet-stream");
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception)
        {
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private void SendRelease(HttpListenerResponse response)
    {
        var latestPath = Path.Combine(_dataDirectory, "releases", "latest.json");
        if (!File.Exists(latestPath))
        {
            response.StatusCode = 404;
            return;
        }

        using var latest = JsonDocument.Parse(File.ReadAllText(latestPath));
        var root = latest.RootElement;
        var installer = root.GetProperty("installer").GetString() ?? string.Empty;
        SendJson(response, new
        {
            version = root.GetProperty("version").GetString(),
            notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() : string.Empty,
            download_url = BaseUrl + DownloadPath + Uri.EscapeDataString(installer)
        });
    }

    private static void SendJson(HttpListenerResponse response, object body) =>
        Send(response, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)), "application/json");

    private static void SendFile(HttpListenerResponse response, string path, string contentType)
    {
        if (File.Exists(path))
            Send(response, File.ReadAllBytes(path), contentType);
        else
            response.StatusCode = 404;
    }

    private static void Send(HttpListenerResponse response, byte[] body, string contentType)
    {
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
}
