/*
 * Holds the product's fixed identity, limits and locations in one static class: ids, names and day
 * counts as constants, service endpoints routed through ServiceUrl, and file paths under the
 * per-user local application data folder or the application's base directory.
 */
namespace JALDERO.PdfDirekt.Services;

public static class ProductConfig
{
    public const string LicenseFamilyId = "calnorex";
    public const string ProductId = "pdfdirekt";
    public const string ProductName = "JALDERO PDF Direkt";
    public const string Publisher = "TORDAREX LABS";
    public const string Version = "3.7.1";
    /// <summary>
    /// Evaluated on every read, so a changed environment variable takes effect at the next access;
    /// the override keeps everything after the fixed origin, path and query included.
    /// </summary>
    public static string LicenseRetrieveUrl => ServiceUrl("https://vendor.example/api/licensecenter/v1/retrieve.php");
    public static string LicenseStatusUrl => ServiceUrl("https://vendor.example/api/licensecenter/v1/status.php");
    public static string PricingUrl => ServiceUrl("https://vendor.example/api/products/v1/pdfdirekt/pricing.php");
    public static string ReleaseUrlTemplate => ServiceUrl("https://vendor.example/api/releases/pdfdirekt/latest?current={0}");
    // PDFDIREKT_SERVICE_URL (z. B. http://127.0.0.1:8765) ersetzt den Ursprung der Hersteller-Dienste.
    private static string ServiceUrl(string url) =>
        Environment.GetEnvironmentVariable("PDFDIREKT_SERVICE_URL") is { Length: > 0 } origin ? origin.TrimEnd('/') + url["https://vendor.example".Length..] : url;

    public const int TrialDays = 14;
    public const int OfflineGraceDays = 7;
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes, computed in long arithmetic.
    /// </summary>
    public const long MaxUpdateBytes = 512L * 1024 * 1024;

    public static readonly string[] ClientCapabilities =
    [
        "license-v2",
        "features",
        "modules",
        "updates",
        "offline-grace"
    ];

    /// <summary>
    /// Publisher and product name become nested folder names, so the state files below share one
    /// per-user directory.
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Publisher,
            ProductName);

    public static string LicenseStatePath => Path.Combine(AppDataDirectory, "license-state.bin");
    public static string TrialStatePath => Path.Combine(AppDataDirectory, "trial-state.bin");
    public static string SigningThumbprintPath =>
        Path.Combine(AppContext.BaseDirectory, "config", "signing-thumbprint.txt");

    public static string LicensePublicKeyPath =>
        Path.Combine(AppContext.BaseDirectory, "config", "license-public.pem");

    public static string OnlineLicensePublicKeyPath =>
        Path.Combine(AppContext.BaseDirectory, "config", "license-online-public.pem");
}
