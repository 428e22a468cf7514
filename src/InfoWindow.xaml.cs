/*
 * Shows the current license status from LicenseService and opens the product website in the
 * default browser.
 */
using System.Windows;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt;

public partial class InfoWindow : Window
{
    public InfoWindow()
    {
        InitializeComponent();
        LicenseStatusText.Text = new LicenseService().GetSnapshot().StatusText;
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL with its default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://fahriglabs.de") { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
