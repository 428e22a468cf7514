namespace JALDERO.PdfDirekt.Services;

public static class ProductConfig
{
    public const string LicenseFamilyId = "calnorex";
    public const string ProductId = "pdfdirekt";
    public const string ProductName = "JALDERO PDF Direkt";
    public const string Publisher = "TORDAREX LABS";
    public const string Version = "3.7.1";
    public const string LicenseRetrieveUrl = "https://vendor.example/api/licensecenter/v1/retrieve.php";
    public const string LicenseStatusUrl = "https://vendor.example/api/licensecenter/v1/status.php";
    public const string PricingUrl = "https://vendor.example/api/products/v1/pdfdirekt/pricing.php";
    public const string ReleaseUrlTemplate = "https://vendor.example/api/releases/pdfdirekt/latest?current={0}";
    public const int TrialDays = 14;
    public const int OfflineGraceDays = 7;
    public const long MaxUpdateBytes = 512L * 1024 * 1024;

    public static readonly string[] ClientCapabilities =
    [
        "license-v2",
        "features",
        "modules",
        "updates",
        "offline-grace"
    ];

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
