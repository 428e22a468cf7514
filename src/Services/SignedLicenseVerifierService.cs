using System.Text;
using System.Text.Json;
using JALDERO.PdfDirekt.Models;
namespace JALDERO.PdfDirekt.Services;

public sealed class SignedLicenseVerifierService
{
    private static readonly string[] SupportedPrefixes = new[] { "DP1", "DPA1", "FL1", "FLL1" };

    public SignedLicenseValidationResult Validate(string token)
    {
        token = (token ?? string.Empty).Trim();
        if (token.Length == 0) return Fail("Lizenztext ist leer.");

        // TrimEntries strips whitespace around each dot-separated part before decoding and
        // verification.
        var parts = token.Split('.', StringSplitOptions.TrimEntries);
        if (parts.Length != 3) return Fail("Das Lizenzformat ist ungültig. Erwartet wird ein signierter TORDAREX-LABS-Lizenztext.");

        var prefix = parts[0].ToUpperInvariant();
        if (!SupportedPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
            return Fail($"Unbekanntes Lizenzformat '{parts[0]}'.");

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Base64UrlDecode(parts[1]);
            signature = Base64UrlDecode(parts[2]);
        }
        catch
        {
            return Fail("Lizenztext enthält ungültige Base64URL-Daten.");
        }

        // Only DPA1 tokens are checked against the online key; every other prefix uses the regular
        // license key.
        var publicKeyPath = string.Equals(prefix, "DPA1", StringComparison.OrdinalIgnoreCase) ? ProductConfig.OnlineLicensePublicKeyPath : ProductConfig.LicensePublicKeyPath;
        if (!File.Exists(publicKeyPath))
            return Fail("Der öffentliche TORDAREX-LABS-Lizenzschlüssel fehlt. Bitte zuerst IMPORT-LIZENZSTUDIO-SICHERHEIT.cmd ausführen.");

        try
        {
                        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(File.ReadAllText(publicKeyPath).AsSpan());
            // The signature covers the Base64URL text of the payload, not the decoded JSON bytes,
            // so verification runs on parts[1] before the JSON is parsed.
            var verified = VerifyAnySupportedEncoding(ecdsa, parts[1], prefix, signature);
            if (!verified)
                return Fail("Die Lizenzsignatur ist ungültig oder gehört zu einem anderen privaten Schlüssel.");
        }
        catch (Exception ex)
        {
            // This also catches non-cryptographic failures from reading the key file or verifying.
            return Fail($"Öffentlicher Lizenzschlüssel konnte nicht geladen werden: {ex.Message}");
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(payloadBytes);
            // Clone keeps root usable after doc is disposed at the end of this block.
            root = doc.RootElement.Clone();
        }
        catch
        {
            return Fail("Der signierte Lizenzinhalt ist kein gültiges JSON.");
        }

        if (!MatchesProduct(root))
            return Fail("Die Lizenz ist nicht für JALDERO PDF Direkt freigeschaltet. Im gemeinsamen LizenzStudio muss Produkt 'pdfdirekt' gewählt werden.");

        var license = GetString(root, "machine", "machine_code", "request_code", "machine_request_code", "pc_request_code", "device", "device_id");
        if (string.IsNullOrWhiteSpace(license))
            return Fail("Die Lizenz enthält keine Gerätebindung. Bitte im LizenzStudio eine gerätegebundene Lizenz erzeugen.");

        var local = MachineIdentityService.GetRequestCode();
        // Both codes are compared without separators or case. "ab-12 cd" and "AB12CD" match.
        if (!string.Equals(NormalizeMachine(license), NormalizeMachine(local), StringComparison.OrdinalIgnoreCase))
            return Fail("Die Lizenz gehört zu einem anderen PC-Anfragecode.");

        var notBefore = GetDate(root, "not_before", "valid_from", "starts_at", "issued_at");
        // Allows five minutes of clock skew, so a not_before slightly in the future still passes.
        if (notBefore.HasValue && notBefore.Value > DateTimeOffset.UtcNow.AddMinutes(5))
            return Fail("Die Lizenz ist noch nicht gültig.");

        var expiresAt = GetDate(root, "expires_at", "valid_until", "expires", "expiry", "exp");
        // The expiry instant itself already counts as expired.
        if (expiresAt.HasValue && expiresAt.Value <= DateTimeOffset.UtcNow)
            return Fail($"Die Lizenz ist am {expiresAt.Value:dd.MM.yyyy} abgelaufen.");

        return new SignedLicenseValidationResult
        {
            Success = true,
            Message = expiresAt.HasValue ? $"Signierte Lizenz gültig bis {expiresAt.Value:dd.MM.yyyy}." : "Signierte TORDAREX-LABS-Lizenz ist gültig.",
            Prefix = prefix,
            ProductId = "pdfdirekt",
            Email = GetString(root, "email", "customer_email") ?? string.Empty,
            Edition = GetString(root, "edition", "plan", "license_plan") ?? string.Empty,
            ExpiresAt = expiresAt,
            Features = GetStringArray(root, "features", "modules", "entitlements")
        };
    }


    private static bool VerifyAnySupportedEncoding(System.Security.Cryptography.ECDsa ecdsa, string payloadPart, string prefix, byte[] signature)
    {
        // Neue PdfDirekt-Lizenzstudio-Signaturen sind reine Base64URL-JSON-Payloads ohne Prefix.
        // Alte interne Testlizenzen wurden mit Prefix.Payload signiert. Beide Varianten auf Gültigkeit verproben.
        var payloadOnly = Encoding.UTF8.GetBytes(payloadPart);
        // The legacy message uses the upper-cased prefix, so a token starting "dp1." is checked
        // against "DP1.<payload>".
        var legacyWithPrefix = Encoding.UTF8.GetBytes(prefix + "." + payloadPart);
        foreach (var payload in new[] { payloadOnly, legacyWithPrefix })
        {
            try
            {
                // Each message is tried as a fixed-width r||s signature and then as a DER
                // sequence. A format mismatch may throw CryptographicException, which only moves
                // on to the next attempt.
                if (ecdsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (System.Security.Cryptography.CryptographicException) { }

            try
            {
                if (ecdsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence))
                    return true;
            }
            catch (System.Security.Cryptography.CryptographicException) { }
        }
        return false;
    }

    /// <summary>
    /// A non-empty single product field decides alone. If it holds an unaccepted value, the list
    /// fields are never consulted.
    /// </summary>
    private static bool MatchesProduct(JsonElement root)
    {
        var product = GetString(root, "product", "product_id", "productId", "app", "application");
        if (!string.IsNullOrWhiteSpace(product))
            return IsAcceptedProductValue(product);

        foreach (var name in new[] { "products", "product_ids", "apps", "applications" })
        {
            if (root.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && IsAcceptedProductValue(item.GetString() ?? string.Empty))
                        return true;
            }
        }

        return false;
    }

    private static bool IsAcceptedProductValue(string value)
    {
        value = value.Trim();
        return string.Equals(value, "pdfdirekt", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "fahriglabs-all", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "suite", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeMachine(string value) => new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Returns the first listed property that is a string or number. Numbers come back as their raw
    /// JSON text, and other kinds fall through to the next name.
    /// </summary>
    private static string? GetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var el) && (el.ValueKind == JsonValueKind.String || el.ValueKind == JsonValueKind.Number))
                return el.ToString();
        }
        return null;
    }

    /// <summary>
    /// The first present property that is an array or string wins. A string like "a, b;A|" yields
    /// ["a", "b"], with duplicates dropped case-insensitively and the first spelling kept.
    /// </summary>
    private static List<string> GetStringArray(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var el)) continue;
            if (el.ValueKind == JsonValueKind.Array)
                return el.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String || x.ValueKind == JsonValueKind.Number)
                    .Select(x => x.ToString().Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            if (el.ValueKind == JsonValueKind.String)
            {
                var value = el.GetString() ?? string.Empty;
                return value.Split(new[] { ',', ';', '|' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
            }
        }
        return new List<string>();
    }
    /// <summary>
    /// Names are tried in order. A number counts as Unix seconds. A string is parsed as a date in
    /// the current culture, then as Unix seconds. Out-of-range seconds are swallowed and the next
    /// name is tried.
    /// </summary>
    private static DateTimeOffset? GetDate(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var el)) continue;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var unix))
            {
                try { return DateTimeOffset.FromUnixTimeSeconds(unix); } catch { }
            }
            if (el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (string.IsNullOrWhiteSpace(s)) continue;
                if (DateTimeOffset.TryParse(s, out var dt)) return dt;
                if (long.TryParse(s, out unix)) { try { return DateTimeOffset.FromUnixTimeSeconds(unix); } catch { } }
            }
        }
        return null;
    }

    /// <summary>
    /// Restores the standard alphabet and padding, so 22 characters get "==". A length with
    /// remainder 1 stays invalid and throws, and Validate catches that.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        value = value.Replace('-', '+').Replace('_', '/');
        switch (value.Length % 4)
        {
            case 2: value += "=="; break;
            case 3: value += "="; break;
        }
        return Convert.FromBase64String(value);
    }

    private static SignedLicenseValidationResult Fail(string message) => new() { Success = false, Message = message };
}
