/*
 * Tests the pricing, licence, machine-code and update services against a local vendor API server.
 * Each test gets its own copy of the build output's data folder and its own server started on a
 * free loopback port. The environment variable PDFDIREKT_SERVICE_URL is set to that server's base
 * URL before any service is created. Tests change the server's answers by rewriting files in the
 * copied folder, such as pricing.json or releases/latest.json. Disposal stops the server after
 * each test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using JALDERO.PdfDirekt.Services;
using JALDERO.PdfDirekt.Stubs.VendorApi;
using static JALDERO.PdfDirekt.Tests.TestFiles;

namespace JALDERO.PdfDirekt.Tests;

/// <summary>Licence, prices and updates against the vendor stand-in, started here on a free port.</summary>
public sealed class VendorServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder and its edits
    /// never reach another test.
    /// </summary>
    private readonly string _data = NewFolder();
    private readonly VendorApiServer _server;

    public VendorServiceTests()
    {
        // Copies the data tree file by file, keeping relative paths, so the server reads from a
        // folder the tests may overwrite.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Binding to port 0 makes the OS pick a free port; the listener is stopped at once so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new VendorApiServer(port, _data);
        _server.Start();
        Environment.SetEnvironmentVariable("PDFDIREKT_SERVICE_URL", _server.BaseUrl);
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task PricesComeFromTheVendorPriceList()
    {
        var pricing = await new PricingService().GetPricingAsync();

        Assert.Equal("pdfdirekt", pricing.ProductId);
        // Sorting by months makes the check independent of the order of the plans in the price
        // list.
        Assert.Equal([12, 24, 36], pricing.Options.OrderBy(x => x.Months).Select(x => x.Months));
        Assert.Equal(39.00m, pricing.Options.Single(x => x.Recommended).Price);
    }

    [Theory]
    [InlineData("{\"product_id\":\"andereapp\",\"plans\":[{\"months\":12,\"price\":10}]}", "anderes Produkt")]
    [InlineData("{\"product_id\":\"pdfdirekt\",\"plans\":[{\"months\":0,\"price\":10},{\"months\":12}]}", "keine gültigen Laufzeiten")]
    public async Task PricesForAnotherProductOrWithoutAValidPlanAreRefused(string priceList, string message)
    {
        // Replaces the copied price list that the server serves, so the next request returns this
        // text.
        File.WriteAllText(Path.Combine(_data, "pricing.json"), priceList);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new PricingService().GetPricingAsync());
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task OnlineRetrievalIsRefusedWithTheLicenceCentresMessageAndStoresNothing()
    {
        var (ok, message) = await new LicenseService().RetrieveAsync("kunde@example.com");

        Assert.False(ok);
        Assert.Contains("keine aktive Lizenz", message);
        Assert.False(File.Exists(ProductConfig.LicenseStatePath));
    }

    [Fact]
    public async Task AnEmailWithoutAtIsRefusedBeforeAnyRequest()
    {
        // Stopping the server first means any network request would fail, so the expected message
        // shows the address is checked locally.
        _server.Dispose();

        var (ok, message) = await new LicenseService().RetrieveAsync("kunde.example.com");

        Assert.False(ok);
        Assert.Equal("Bitte eine gültige E-Mail-Adresse eingeben.", message);
    }

    [Fact]
    public async Task StatusCheckWithoutAStoredLicenceSaysSo()
    {
        var (ok, message) = await new LicenseService().RefreshStatusAsync();

        Assert.False(ok);
        Assert.Equal("Noch keine gespeicherte Lizenz vorhanden.", message);
    }

    [Theory]
    [InlineData("  ", "Lizenztext ist leer.")]
    [InlineData("FL1.abc", "Das Lizenzformat ist ungültig.")]
    [InlineData("XY9.abc.def", "Unbekanntes Lizenzformat 'XY9'.")]
    [InlineData("FL1.a$b.cde", "ungültige Base64URL-Daten")]
    [InlineData("FL1.eyJwcm9kdWN0IjoicGRmZGlyZWt0In0.c2lnbmF0dXJl", "Lizenzschlüssel fehlt")]
    public void APastedLicenceTextIsRefusedWithItsReason(string licenceText, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => new LicenseService().ImportLicenseText(licenceText, "kunde@example.com"));

        Assert.Contains(message, error.Message);
        Assert.False(File.Exists(ProductConfig.LicenseStatePath));
    }

    [Fact]
    public void PcRequestCodeIsStable()
    {
        // The code must be FLPDF- followed by 20 uppercase hex digits, and it must be the same on
        // a second call.
        var code = MachineIdentityService.GetRequestCode();

        Assert.Matches(new Regex("^FLPDF-[0-9A-F]{20}$"), code);
        Assert.Equal(code, MachineIdentityService.GetRequestCode());
    }

    [Fact]
    public async Task UpdateCheckComparesTheReleaseWithThisVersion()
    {
        WriteRelease("3.8.0");
        var newer = await new UpdateService().CheckAsync();
        Assert.NotNull(newer);
        Assert.True(newer.IsNewer);
        Assert.Equal("3.8.0", newer.Version);
        // The download URL is the server base URL plus the release path and the installer name
        // from latest.json.
        Assert.Equal(_server.BaseUrl + "/api/releases/pdfdirekt/download/Setup_3.8.0.exe", newer.DownloadUrl);

        // A release equal to the running version must not be reported as newer.
        WriteRelease(ProductConfig.Version);
        Assert.False((await new UpdateService().CheckAsync())!.IsNewer);
    }

    [Fact]
    public async Task AnUnsignedInstallerIsRefusedAndDeleted()
    {
        WriteRelease("3.8.0");
        // 4096 zero bytes stand in for an installer that carries no valid signature.
        File.WriteAllBytes(Path.Combine(_data, "releases", "Setup_3.8.0.exe"), new byte[4096]);
        var update = (await new UpdateService().CheckAsync())!;
        var reported = new List<int>();

        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().DownloadAndVerifyAsync(update, new SynchronousProgress(reported.Add)));

        // The last progress value of 100 shows the whole file was downloaded before verification
        // refused it.
        Assert.Equal(100, reported.Last());
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "FLPdfDirekt", "Update", "Setup_3.8.0.exe")));
    }

    private void WriteRelease(string version) =>
        File.WriteAllText(Path.Combine(_data, "releases", "latest.json"),
            $"{{\"version\":\"{version}\",\"notes\":\"Neue Funktionen\",\"installer\":\"Setup_{version}.exe\"}}");

    /// <summary>
    /// Progress&lt;T&gt; may post its reports to another thread, so they could arrive after the
    /// assertion. This class calls back at once, so the list is complete when the download
    /// finishes.
    /// </summary>
    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
