/*
 * Routes each program start to one of several paths based on the command-line arguments. It
 * prepares PDF font lookup and the theme, then gates most actions behind a usable license. Batched
 * Explorer invocations are collapsed so that only one instance continues, carrying all collected
 * files. The parsed request then opens a tool window, runs a headless context-menu repair or PDF
 * split/rotate, opens the quick-merge window, or falls back to the main window with the requested
 * files.
 */
using System;
using System.Linq;
using System.Windows;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Set before any PDF is read or written, so PdfSharp can locate installed Windows
            // fonts.
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            ThemeService.ApplyCurrentWindowsTheme(this);
            base.OnStartup(e);
            ShellSettingsService.EnsureDefaultFile();
            var requestedAction = GetRequestedAction(e.Args);
            // These actions bypass the license check, so license, update, info and Explorer
            // settings stay reachable while the application is unlicensed.
            var skipLicenseGate = requestedAction == "license" || requestedAction == "update" || requestedAction == "info" || requestedAction == "settings" || requestedAction == "apply-context-settings";

            if (!skipLicenseGate && !new LicenseService().GetSnapshot().IsUsable)
            {
                // While the license dialog is open, closing it must not end the application, so
                // shutdown is switched to explicit and restored afterwards.
                var oldMode = ShutdownMode;
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                new LicenseWindow().ShowDialog();
                // WPF makes the first window it creates the MainWindow; clearing it keeps the
                // closed license dialog from being treated as the main window later.
                MainWindow = null;
                ShutdownMode = oldMode;
                // A fresh snapshot is read because the dialog may have activated a license.
                if (!new LicenseService().GetSnapshot().IsUsable)
                {
                    Shutdown();
                    return;
                }
            }

            var launchArguments = e.Args;
            // Inside a batch, only the instance reported as leader continues; every other instance
            // exits. The leader rebuilds its arguments, e.g. action "merge" with a.pdf and b.pdf
            // becomes ["--action", "merge", "a.pdf", "b.pdf"].
            if (ShellBatchCoordinator.TryCollect(e.Args, out var batchResult))
            {
                if (!batchResult.IsLeader)
                {
                    Shutdown();
                    return;
                }

                launchArguments = new[] { "--action", batchResult.Action }.Concat(batchResult.Files).ToArray();
            }

            var request = ShellLaunchRequest.Parse(launchArguments);
            if (request.Action == "apply-context-settings")
            {
                try
                {
                    // ProcessPath can be null; an empty path skips menu registration without
                    // raising an error.
                    var appPath = Environment.ProcessPath ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(appPath))
                        ShellSettingsService.ApplyContextMenus(ShellSettingsService.Load(), appPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Das Explorer-Kontextmenü konnte nicht repariert werden.\n\n" + ex.Message,
                        "JALDERO PDF Direkt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                // This action opens no window, so the application ends whether the repair
                // succeeded or not.
                Shutdown();
                return;
            }
            if (request.Action == "settings")
            {
                var settingsWindow = new ExplorerSettingsWindow();
                MainWindow = settingsWindow;
                settingsWindow.Show();
                return;
            }
            if (request.Action == "license")
            {
                var window = new LicenseWindow();
                MainWindow = window;
                window.Show();
                return;
            }
            if (request.Action == "update")
            {
                var window = new UpdateWindow();
                MainWindow = window;
                window.Show();
                return;
            }
            if (request.Action == "info")
            {
                var window = new InfoWindow();
                MainWindow = window;
                window.Show();
                return;
            }

            // RunDirectShellAction returns false only when no PDF was passed; startup then falls
            // through to the later branches.
            if ((request.Action == "split-files" || request.Action == "rotate-left" || request.Action == "rotate-right") && RunDirectShellAction(request))
            {
                Shutdown();
                return;
            }

            var pdfFiles = request.Files.Where(f => string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Quick merge needs every file to be a PDF and at least two of them; with a.pdf, b.pdf
            // and c.docx the main window opens instead.
            if (request.Action == "merge" && pdfFiles.Length == request.Files.Count && pdfFiles.Length >= 2)
            {
                var quickMerge = new QuickMergeWindow(pdfFiles);
                MainWindow = quickMerge;
                quickMerge.Show();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();
            // Neither this call nor the launch request below is awaited, so the window is already
            // visible while they run.
            AutoUpdateCoordinator.CheckInBackgroundAsync(mainWindow);
            if (request.Files.Count > 0)
                mainWindow.HandleLaunchRequestAsync(request);
        }

        private static string GetRequestedAction(IReadOnlyList<string> args)
        {
            // The bound i + 1 < Count guarantees a value follows the flag; the first match wins,
            // and ["--action", " Merge "] yields "merge". A trailing "--action" with no value
            // gives null.
            for (var i = 0; i + 1 < args.Count; i++)
            {
                if (string.Equals(args[i], "--action", StringComparison.OrdinalIgnoreCase))
                    return args[i + 1].Trim().ToLowerInvariant();
            }

            return null;
        }

        private static bool RunDirectShellAction(ShellLaunchRequest request)
        {
            var pdfFiles = request.Files.Where(f => string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase)).ToArray();
            // No PDFs means nothing to do here; returning false lets the caller show the main
            // window.
            if (pdfFiles.Length == 0)
                return false;

            var documentService = new PdfDocumentService();
            try
            {
                if (request.Action == "split-files")
                {
                    var totalPages = 0;
                    foreach (var file in pdfFiles)
                    {
                        // Each PDF gets a sibling folder named after it, e.g. C:\x\Bericht.pdf
                        // splits into C:\x\Bericht_Seiten.
                        var outputFolder = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + "_Seiten");
                        // The reported total adds up the page lists returned for all files.
                        totalPages += documentService.SplitIntoSinglePages(file, outputFolder).Count;
                    }

                    MessageBox.Show(
                        $"Fertig. {pdfFiles.Length} PDF-Datei(en) wurden in insgesamt {totalPages} Einzelseiten aufgelöst.\n\nDie Ausgabeordner liegen direkt neben den Originaldateien.",
                        "JALDERO PDF Direkt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return true;
                }

                // Only "rotate-left" turns by -90 degrees; every other action reaching this point
                // turns by +90.
                var rotationDelta = request.Action == "rotate-left" ? -90 : 90;
                foreach (var file in pdfFiles)
                {
                    var source = documentService.ReadSource(file);
                    var pages = documentService.CreatePageItems(source).ToList();
                    // The same delta is set on every page, so the whole document turns.
                    foreach (var page in pages)
                        page.RotationDelta = rotationDelta;

                    var directory = Path.GetDirectoryName(file);
                    var suffix = rotationDelta < 0 ? "_gedreht_links" : "_gedreht_rechts";
                    // Output goes next to the source, e.g. a.pdf rotated left becomes
                    // a_gedreht_links.pdf, and the source is not overwritten.
                    var destination = Path.Combine(directory, Path.GetFileNameWithoutExtension(file) + suffix + ".pdf");
                    documentService.SavePages(pages, destination);
                }

                MessageBox.Show(
                    $"Fertig. {pdfFiles.Length} PDF-Datei(en) wurden gedreht. Die Originaldateien bleiben unverändert.",
                    "JALDERO PDF Direkt",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Explorer-Aktion konnte nicht abgeschlossen werden.\n\n" + ex.Message, "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Error);
                // True is returned even on failure so the caller shuts down instead of opening the
                // main window; files processed before the error keep their output.
                return true;
            }
        }
    }
}
