/*
 * Fetches the product's price list over HTTP and turns the JSON reply into a ProductPricing with
 * one option per valid term. GetPricingAsync drives the flow: it unwraps an optional "data"
 * object, checks the product id and reads the options array. The static Get helpers each try a
 * list of alternative property names in order and return the first usable value, or a sentinel
 * when none fits.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using JALDERO.PdfDirekt.Models;

namespace JALDERO.PdfDirekt.Services;

public sealed class PricingService
{
    /// <summary>
    /// Built once when the class is first used, so every call shares its timeout and User-Agent
    /// header.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// Throws on a non-success status, a reply for another product, or no valid term; parse,
    /// network and timeout exceptions propagate unchanged.
    /// </summary>
    public async Task<ProductPricing> GetPricingAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Http.GetAsync(ProductConfig.PricingUrl, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Preis-API antwortet mit HTTP {(int)response.StatusCode}.");

        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        // If "data" exists but is not an object, the outer object itself is read.
        if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Object)
            root = dataElement;

        var result = new ProductPricing
        {
            ProductId = GetString(root, "product_id", "product", "id") ?? ProductConfig.ProductId,
            Currency = GetString(root, "currency") ?? "EUR",
            UpdatedAt = ParseDate(GetString(root, "updated_at", "updated", "generated_at"))
        };

        // A reply without any product field passes, because the id falls back to the configured
        // one.
        if (!string.Equals(result.ProductId, ProductConfig.ProductId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Die Preis-API liefert Daten für ein anderes Produkt.");

        // The first present key among options, prices and plans wins even if it is not an array;
        // then nothing is read and the count check below throws.
        var hasOptions = root.TryGetProperty("options", out var options);
        if (!hasOptions)
            hasOptions = root.TryGetProperty("prices", out options);
        if (!hasOptions)
            hasOptions = root.TryGetProperty("plans", out options);

        if (hasOptions && options.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in options.EnumerateArray())
            {
                var months = GetInt(item, "months", "duration_months", "term_months");
                var price = GetDecimal(item, "price", "amount", "gross_price");
                // GetInt returns 0 and GetDecimal returns -1 when nothing is readable, so such
                // items are skipped; a price of 0 is kept. Example: {"months": "12", "amount":
                // "9.90"} gives Id "12m", Price 9.90, Label "12 Monate".
                if (months <= 0 || price < 0)
                    continue;

                result.Options.Add(new ProductPriceOption
                {
                    Id = GetString(item, "id", "code", "plan_id") ?? $"{months}m",
                    Months = months,
                    Price = price,
                    Label = GetString(item, "label", "name", "title") ?? $"{months} Monate",
                    Recommended = GetBool(item, "recommended", "featured", "highlight") ?? false
                });
            }
        }

        if (result.Options.Count == 0)
            throw new InvalidDataException("Die Preis-API enthält keine gültigen Laufzeiten.");
        return result;
    }

    private static string? GetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            // Numbers come back as their raw JSON text, so an id of 42 becomes "42"; other kinds,
            // such as null, move on to the next name.
            if (value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                return value.ToString();
        }
        return null;
    }

    private static int GetInt(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            // Fractions or values beyond int range, such as 12.5, fail here and the next name is
            // tried instead of rounding.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                return number;
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out number))
                return number;
        }
        return 0;
    }

    private static decimal GetDecimal(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
                return number;
            // With AllowThousands in the invariant culture, "1,299.00" reads as 1299.00 but "9,90"
            // reads as 990.
            if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out number))
                return number;
        }
        return -1m;
    }

    private static bool? GetBool(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.True) return true;
            if (value.ValueKind == JsonValueKind.False) return false;
            if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
                return parsed;
        }
        return null;
    }

    /// <summary>
    /// A null or unparseable value gives null; a timestamp without offset is taken as UTC.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("JALDERO-PDF-Direkt/" + ProductConfig.Version);
        return client;
    }
}
