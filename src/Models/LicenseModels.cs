namespace JALDERO.PdfDirekt.Models;

/// <summary>
/// Stored as JSON, encrypted for the current Windows user by LicenseService; times are set in UTC
/// there.
/// </summary>
public sealed class LicenseState
{
    public bool Active { get; set; }
    public string Email { get; set; } = string.Empty;
    public string LicenseToken { get; set; } = string.Empty;
    public string ServerStatus { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Edition { get; set; } = string.Empty;
    public List<string> Features { get; set; } = new();
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? LastVerifiedAt { get; set; }
}

/// <summary>
/// Computed on each call, never stored. IsUsable is true for a recently verified license or a
/// running trial.
/// </summary>
public sealed class LicenseSnapshot
{
    public bool IsUsable { get; set; }
    public bool IsLicensed { get; set; }
    public bool IsTrial { get; set; }
    /// <summary>
    /// Zero when licensed or when the trial has run out.
    /// </summary>
    public int TrialDaysRemaining { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public LicenseState State { get; set; } = new();
}

public sealed class SignedLicenseValidationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string Edition { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
    public List<string>? Features { get; set; }
}

public sealed class ProductPricing
{
    public string ProductId { get; set; } = string.Empty;
    public string Currency { get; set; } = "EUR";
    public DateTimeOffset? UpdatedAt { get; set; }
    /// <summary>
    /// Read-only list: fill it by adding items, not by replacing it.
    /// </summary>
    public List<ProductPriceOption> Options { get; } = new();
}

public sealed class ProductPriceOption
{
    public string Id { get; set; } = string.Empty;
    public int Months { get; set; }
    public decimal Price { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool Recommended { get; set; }
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public bool IsNewer { get; set; }
}
