/*
 * Dialog for checking and installing updates. Check asks UpdateService for release info and stores
 * it in _available. Install, enabled only when that info reports a newer version, downloads and
 * verifies the installer, starts it and shuts the application down. SetBusy drives the status text
 * and the wait cursor.
 */
using System.Windows;
using System.Windows.Input;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateService _updates = new();
        private Models.UpdateInfo? _available;
        public UpdateWindow() => InitializeComponent();
        /// <summary>
        /// This is an async void event handler, so the catch keeps exceptions from escaping;
        /// finally resets the cursor on every path, including the early return.
        /// </summary>
        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetBusy(true, "Release-Manager wird geprüft …");
                _available = await _updates.CheckAsync();
                if (_available is null)
                {
                    AvailableVersionText.Text = "Keine Angabe";
                    StatusText.Text = "Der Release-Manager hat keine Release-Version geliefert.";
                    return;
                }
                AvailableVersionText.Text = _available.Version;
                NotesText.Text = _available.Notes;
                InstallButton.IsEnabled = _available.IsNewer;
                StatusText.Text = _available.IsNewer ? "Eine neuere Version ist verfügbar." : "JALDERO PDF Direkt ist aktuell.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Update-Prüfung fehlgeschlagen: " + ex.Message;
            }
            finally { SetBusy(false); }
        }
        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            // This guard repeats the button state, so nothing happens unless a prior check found a
            // newer version.
            if (_available is null || !_available.IsNewer) return;
            try
            {
                Progress.Visibility = Visibility.Visible;
                SetBusy(true, "Update wird geladen und geprüft …");
                // A Progress<int> created on the UI thread reports back on that thread, so the bar
                // can be set directly.
                var progress = new Progress<int>(value => Progress.Value = value);
                var installer = await _updates.DownloadAndVerifyAsync(_available, progress);
                StatusText.Text = "Update geprüft. Installer wird gestartet …";
                UpdateService.LaunchInstaller(installer);
                // Reached only after download, verification and launch have all succeeded.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Update konnte nicht installiert werden: " + ex.Message;
                // The busy state is reset here rather than in finally, because on success the
                // application shuts down.
                SetBusy(false);
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void SetBusy(bool busy, string? message = null)
        {
            if (message != null) StatusText.Text = message;
            // Null restores the default cursor.
            Cursor = busy ? Cursors.Wait : null;
        }
    }
}
