/*
 * Runs an update check at most about once every 24 hours and records each attempt's time in a JSON
 * file in the app data directory. When a newer version is reported, it offers to open the update
 * window. Any error is swallowed, so a failing check never interrupts the owner window.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace JALDERO.PdfDirekt.Services
{
    public static class AutoUpdateCoordinator
    {
        private static string StatePath => Path.Combine(ProductConfig.AppDataDirectory, "update-check.json");
        public static async Task CheckInBackgroundAsync(Window owner)
        {
            try
            {
                if (!ShouldCheckNow()) return;
                Directory.CreateDirectory(ProductConfig.AppDataDirectory);
                // The timestamp is written before the check, so a failed or offline check also
                // waits a full day before the next try.
                File.WriteAllText(StatePath, JsonSerializer.Serialize(new { checked_at = DateTimeOffset.UtcNow }));
                var info = await new UpdateService().CheckAsync();
                if (info is null || !info.IsNewer) return;
                // The prompt and the dialog run through the owner's dispatcher, which is the
                // thread that owns the window.
                await owner.Dispatcher.InvokeAsync(() =>
                {
                    if (MessageBox.Show(owner, $"JALDERO PDF Direkt {info.Version} ist verfügbar.\n\nJetzt UpdateCenter öffnen?", "JALDERO PDF Direkt · Update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        new UpdateWindow { Owner = owner }.ShowDialog();
                    }
                });
            }
            catch { }
        }
        private static bool ShouldCheckNow()
        {
            try
            {
                if (!File.Exists(StatePath)) return true;
                using var document = JsonDocument.Parse(File.ReadAllText(StatePath));
                // A missing, unreadable or malformed state file, or a missing timestamp, falls
                // through to true, so the check runs.
                if (document.RootElement.TryGetProperty("checked_at", out var value) && DateTimeOffset.TryParse(value.GetString(), out var last))
                    return DateTimeOffset.UtcNow - last > TimeSpan.FromHours(24);
            }
            catch { }
            return true;
        }
    }
}
