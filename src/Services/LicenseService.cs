/*
 * Decides whether the app may be used, either through a stored license or a time-limited trial,
 * and keeps that state in files encrypted with Windows DPAPI for the current user. GetSnapshot
 * reads the stored license state and falls back to a trial start date, which it creates on first
 * need. RetrieveAsync and RefreshStatusAsync post machine and license details to a server, turn
 * the JSON reply into a LicenseState through ParseServerResponse and its lookup helpers, and save
 * it. ImportLicenseText does the same from a locally verified license text. Every read and write
 * uses one entropy value, so the files only open with that entropy under the same Windows user.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JALDERO.PdfDirekt.Models;

namespace JALDERO.PdfDirekt.Services;

public sealed class LicenseService
{
    /// <summary>
    /// One client is shared by all instances and calls, with a 15 second timeout; a timeout
    /// surfaces as an exception, which the online methods catch and report.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public LicenseSnapshot GetSnapshot()
    {
        Directory.CreateDirectory(ProductConfig.AppDataDirectory);
        var state = LoadState();

        // A stored license counts only if it is active, was verified within the last seven days
        // and has either no expiry or one still ahead. For example, a license verified eight days
        // ago falls through to the trial path even with Active set, until a refresh or import
        // stamps LastVerifiedAt again.
        if (state.Active &&
            state.LastVerifiedAt is { } lastCheck &&
            DateTimeOffset.UtcNow - lastCheck <= TimeSpan.FromDays(7) &&
            (state.ExpiresAt is null || state.ExpiresAt.Value > DateTimeOffset.UtcNow))
        {
            return new LicenseSnapshot
            {
                IsUsable = true,
                IsLicensed = true,
                IsTrial = false,
                TrialDaysRemaining = 0,
                StatusText = state.ExpiresAt is null ? "Lizenz aktiv" : $"Lizenz aktiv bis {state.ExpiresAt:dd.MM.yyyy}",
                State = state
            };
        }

        // Reaching this point creates the trial start file if none can be read, so the trial clock
        // starts on the first unlicensed snapshot.
        var start = LoadOrCreateTrialStart();
        // Only whole days count, and the value is clamped at zero so a start time in the future
        // counts as zero days: a start 3.9 days ago gives elapsed 3 and remaining TrialDays minus
        // 3, never below 0.
        var elapsed = Math.Max(0, (int)Math.Floor((DateTimeOffset.UtcNow - start).TotalDays));
        var remaining = Math.Max(0, ProductConfig.TrialDays - elapsed);

        return new LicenseSnapshot
        {
            IsUsable = remaining > 0,
            IsLicensed = false,
            IsTrial = remaining > 0,
            TrialDaysRemaining = remaining,
            StatusText = remaining > 0 ? $"Testmodus · noch {remaining} Tag(e)" : "Testzeit abgelaufen",
            State = state
        };
    }

    public async Task<(bool Ok, string Message)> RetrieveAsync(string email, CancellationToken cancellationToken = default)
    {
        // Trim throws on a null email; after trimming, the only check is for the presence of an @.
        email = email.Trim();
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return (false, "Bitte eine gültige E-Mail-Adresse eingeben.");

        // The same request code is sent under several field names, alongside the product and
        // capability fields.
        var requestCode = MachineIdentityService.GetRequestCode();
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["product"] = "pdfdirekt",
            ["product_id"] = "pdfdirekt",
            ["license_family"] = "brightmoor",
            ["client_capabilities"] = string.Join(",", ProductConfig.ClientCapabilities),
            ["email"] = email,
            ["machine"] = requestCode,
            ["machine_code"] = requestCode,
            ["request_code"] = requestCode,
            ["machine_request_code"] = requestCode,
            ["pc_request_code"] = requestCode,
            ["version"] = "3.7.1"
        });

        try
        {
            using var response = await Http.PostAsync(ProductConfig.LicenseRetrieveUrl, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (false, $"LicenseCenter antwortet mit HTTP {(int)response.StatusCode}.");

            // Invalid JSON throws here and is reported through the catch below as a failed
            // retrieval.
            var state = ParseServerResponse(body, email);
            // An inactive reply is returned as a failure without saving, so any previously stored
            // state stays as it was.
            if (!state.Active)
                return (false, string.IsNullOrWhiteSpace(state.Message) ? "Für diese E-Mail wurde keine aktive Lizenz gefunden." : state.Message);

            SaveState(state);
            return (true, string.IsNullOrWhiteSpace(state.Message) ? "Lizenz wurde online abgerufen und gespeichert." : state.Message);
        }
        catch (Exception ex)
        {
            return (false, "Online-Lizenzabruf nicht möglich: " + ex.Message);
        }
    }

    public async Task<(bool Ok, string Message)> RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        // A stored email or token is required; with neither, nothing is sent.
        if (string.IsNullOrWhiteSpace(state.Email) && string.IsNullOrWhiteSpace(state.LicenseToken))
            return (false, "Noch keine gespeicherte Lizenz vorhanden.");

        var requestCode = MachineIdentityService.GetRequestCode();
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["product"] = "pdfdirekt",
            ["product_id"] = "pdfdirekt",
            ["license_family"] = "brightmoor",
            ["client_capabilities"] = string.Join(",", ProductConfig.ClientCapabilities),
            ["email"] = state.Email,
            ["machine"] = requestCode,
            ["machine_code"] = requestCode,
            ["request_code"] = requestCode,
            ["machine_request_code"] = requestCode,
            ["pc_request_code"] = requestCode,
            ["license"] = state.LicenseToken,
            ["token"] = state.LicenseToken,
            ["version"] = "3.7.1"
        });

        try
        {
            using var response = await Http.PostAsync(ProductConfig.LicenseStatusUrl, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (false, $"LicenseCenter antwortet mit HTTP {(int)response.StatusCode}.");

            // The stored token is the fallback when the reply carries none.
            var refreshed = ParseServerResponse(body, state.Email, state.LicenseToken);
            // Unlike RetrieveAsync, this saves the reply even when it is inactive, so a negative
            // answer replaces the stored license and GetSnapshot then treats the app as
            // unlicensed.
            SaveState(refreshed);
            return (refreshed.Active, string.IsNullOrWhiteSpace(refreshed.Message) ? (refreshed.Active ? "Lizenzstatus ist aktiv." : "Lizenz ist nicht aktiv.") : refreshed.Message);
        }
        catch (Exception ex)
        {
            return (false, "Online-Prüfung nicht möglich: " + ex.Message);
        }
    }

    /// <summary>
    /// Throws InvalidDataException on empty text or when the verifier rejects it. On success it
    /// updates the stored state in place and keeps fields the result does not set.
    /// </summary>
    public SignedLicenseValidationResult ImportLicenseText(string text, string? email = null)
    {
        text = text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidDataException("Lizenztext ist leer.");

        var verifier = new SignedLicenseVerifierService();
        var result = verifier.Validate(text);
        if (!result.Success)
            throw new InvalidDataException(result.Message);

        var state = LoadState();
        state.LicenseToken = text;
        // The email from the license wins over the email argument; with neither, the stored email
        // is kept.
        if (!string.IsNullOrWhiteSpace(result.Email))
            state.Email = result.Email!;
        else if (!string.IsNullOrWhiteSpace(email))
            state.Email = email.Trim();
        state.Edition = result.Edition;
        state.Features = result.Features ?? new();
        state.ExpiresAt = result.ExpiresAt;
        state.ServerStatus = "signed-local";
        state.Message = result.Message;
        state.Active = true;
        // Stamping the verification time now makes GetSnapshot accept this license for the next
        // seven days without going online.
        state.LastVerifiedAt = DateTimeOffset.UtcNow;
        SaveState(state);
        return result;
    }

    /// <summary>
    /// Reads the top level first, then lets a nested data object override the token, email and
    /// edition. The data object replaces features only when its list is non-empty and fills the
    /// expiry only when the top level had none.
    /// </summary>
    private static LicenseState ParseServerResponse(string json, string email, string fallbackToken = "")
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var state = new LicenseState
        {
            Email = GetString(root, "email", "customer_email") ?? email,
            LicenseToken = GetString(root, "license", "license_text", "token", "lease", "activation") ?? fallbackToken,
            ServerStatus = GetString(root, "status", "license_status") ?? string.Empty,
            Message = GetString(root, "message", "detail", "error") ?? string.Empty,
            Edition = GetString(root, "edition", "plan", "license_plan") ?? string.Empty,
            Features = GetStringArray(root, "features", "modules", "entitlements"),
            ExpiresAt = ParseDate(GetString(root, "expires_at", "valid_until", "expires", "expiry")),
            LastVerifiedAt = DateTimeOffset.UtcNow
        };

        var direct = GetBool(root, "active", "valid", "licensed", "ok");
        var status = state.ServerStatus.Trim().ToLowerInvariant();
        // && binds tighter than ||, so the reply is active when a truthy flag comes with a
        // non-empty token, or when the status alone is one of the four words. {"ok":1,"token":"x"}
        // and {"status":" Paid "} are both active, while {"active":true} without a token is not.
        state.Active = direct == true && !string.IsNullOrWhiteSpace(state.LicenseToken)
            || status is "active" or "valid" or "licensed" or "paid";

        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            state.LicenseToken = GetString(data, "license", "license_text", "token", "lease", "activation") ?? state.LicenseToken;
            state.Email = GetString(data, "email", "customer_email") ?? state.Email;
            state.Edition = GetString(data, "edition", "plan", "license_plan") ?? state.Edition;
            var features = GetStringArray(data, "features", "modules", "entitlements");
            if (features.Count > 0) state.Features = features;
            state.ExpiresAt ??= ParseDate(GetString(data, "expires_at", "valid_until", "expires", "expiry"));
            var dataActive = GetBool(data, "active", "valid", "licensed", "ok");
            var dataStatus = GetString(data, "status", "license_status")?.Trim().ToLowerInvariant();
            // The data object can only switch Active on, never off.
            if (dataActive == true && !string.IsNullOrWhiteSpace(state.LicenseToken) || dataStatus is "active" or "valid" or "licensed" or "paid")
                state.Active = true;
        }

        return state;
    }

    /// <summary>
    /// Returns the first listed property that is a string or a number, with numbers in their JSON
    /// text; a property of another kind, such as null, is skipped in favour of the next name.
    /// </summary>
    private static string? GetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                return value.ToString();
        }
        return null;
    }

    private static List<string> GetStringArray(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            // The first property holding an array or a string decides the result, even when it
            // yields an empty list; properties of other kinds are skipped.
            if (value.ValueKind == JsonValueKind.Array)
            {
                return value.EnumerateArray()
                    .Where(x => x.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    .Select(x => x.ToString().Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            if (value.ValueKind == JsonValueKind.String)
            {
                // A string is split on commas, semicolons and bars: "pdf; ocr|PDF" gives pdf and
                // ocr, since duplicates are dropped case-insensitively and the first spelling is
                // kept.
                return (value.GetString() ?? string.Empty)
                    .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
        return new();
    }

    private static bool? GetBool(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.True) return true;
            if (value.ValueKind == JsonValueKind.False) return false;
            // Any non-zero integer counts as true. A number beyond Int32, or a string such as "1"
            // that bool.TryParse rejects, moves on to the next name.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n)) return n != 0;
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var b)) return b;
        }
        return null;
    }

    private static DateTimeOffset? ParseDate(string? value)
    {
        // Null or unparsable text gives null; parsing follows the current culture.
        return DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("JALDERO-PDF-Direkt/3.7.1");
        return client;
    }

    /// <summary>
    /// Any failure yields an empty default state, which GetSnapshot treats as unlicensed. This
    /// covers a missing file, data protected for another Windows user or with a different entropy,
    /// and invalid JSON.
    /// </summary>
    private static LicenseState LoadState()
    {
        try
        {
            if (!File.Exists(ProductConfig.LicenseStatePath)) return new LicenseState();
            var encrypted = File.ReadAllBytes(ProductConfig.LicenseStatePath);
            var plain = ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseState>(plain) ?? new LicenseState();
        }
        catch
        {
            return new LicenseState();
        }
    }

    private static void SaveState(LicenseState state)
    {
        Directory.CreateDirectory(ProductConfig.AppDataDirectory);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        var encrypted = ProtectedData.Protect(plain, GetEntropy(), DataProtectionScope.CurrentUser);
        // The whole file is overwritten with the new state.
        File.WriteAllBytes(ProductConfig.LicenseStatePath, encrypted);
    }

    private static DateTimeOffset LoadOrCreateTrialStart()
    {
        try
        {
            // If the file is missing, cannot be decrypted or lacks a parsable started_at, the code
            // below records now as a new start.
            if (File.Exists(ProductConfig.TrialStatePath))
            {
                var encrypted = File.ReadAllBytes(ProductConfig.TrialStatePath);
                var plain = ProtectedData.Unprotect(encrypted, GetEntropy(), DataProtectionScope.CurrentUser);
                using var doc = JsonDocument.Parse(plain);
                if (doc.RootElement.TryGetProperty("started_at", out var startedAt) && DateTimeOffset.TryParse(startedAt.GetString(), out var parsed))
                    return parsed;
            }
        }
        catch { /* neu anlegen */ }

        var now = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(ProductConfig.AppDataDirectory);
        var data = JsonSerializer.SerializeToUtf8Bytes(new { started_at = now });
        var encryptedOut = ProtectedData.Protect(data, GetEntropy(), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(ProductConfig.TrialStatePath, encryptedOut);
        return now;
    }

    /// <summary>
    /// This value must stay identical for Protect and Unprotect. Changing it makes existing license
    /// and trial files unreadable, so both fall back to their defaults.
    /// </summary>
    private static byte[] GetEntropy() => Encoding.UTF8.GetBytes("BRIGHTMOOR|JALDERO-PDF-Direkt|pdfdirekt|v1");
}
