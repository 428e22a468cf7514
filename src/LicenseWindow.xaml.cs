/*
 * Lets the user obtain, check or paste a license and see current prices. The constructor shows the
 * machine request code and the license status. Prices load after the window appears and again on
 * request. Retrieve and Refresh disable the window while LicenseService works, then show its
 * message and read the status again through RefreshDisplay.
 */
using System;
using System.Linq;
using System.Windows;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenses = new();
    private readonly PricingService _pricing = new();

    public LicenseWindow()
    {
        InitializeComponent();
        MachineCodeBox.Text = MachineIdentityService.GetRequestCode();
        RefreshDisplay();
        // Prices are fetched on Loaded, so building the window does not wait on the network.
        Loaded += LicenseWindow_Loaded;
    }

    private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadPricingAsync();
    }

    private void RefreshDisplay()
    {
        var snapshot = _licenses.GetSnapshot();
        StatusText.Text = snapshot.StatusText;
        // Fills in the stored email only when the box is empty, so text the user typed is kept.
        if (string.IsNullOrWhiteSpace(EmailBox.Text) && !string.IsNullOrWhiteSpace(snapshot.State.Email))
            EmailBox.Text = snapshot.State.Email;
    }

    private async Task LoadPricingAsync()
    {
        PricingStatusText.Text = "Preise werden von fahriglabs.de geladen …";
        try
        {
            var pricing = await _pricing.GetPricingAsync();
            // Price options are listed by term, shortest first.
            PricingItems.ItemsSource = pricing.Options.OrderBy(x => x.Months).ToList();
            PricingStatusText.Text = pricing.UpdatedAt.HasValue
                ? "Preisstand: " + pricing.UpdatedAt.Value.ToString("dd.MM.yyyy HH:mm")
                : "Preise direkt von fahriglabs.de.";
        }
        catch (Exception ex)
        {
            // Clears the list on failure so old prices are not shown next to the error.
            PricingItems.ItemsSource = null;
            PricingStatusText.Text = "Preise derzeit nicht abrufbar: " + ex.Message;
        }
    }


    private async void RefreshPricing_Click(object sender, RoutedEventArgs e)
    {
        await LoadPricingAsync();
    }

    private async void Retrieve_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the window during the await prevents a second request from starting.
        SetBusy(true, "Lizenz wird beim TORDAREX LABS LicenseCenter abgerufen …");
        var result = await _licenses.RetrieveAsync(EmailBox.Text);
        SetBusy(false, result.Message);
        RefreshDisplay();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true, "Lizenzstatus wird geprüft …");
        var result = await _licenses.RefreshStatusAsync();
        SetBusy(false, result.Message);
        RefreshDisplay();
    }

    private void SaveManual_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = _licenses.ImportLicenseText(LicenseTextBox.Text, EmailBox.Text);
            MessageText.Text = result.Message + " Die Lizenz wird spätestens nach 7 Tagen erneut online bestätigt.";
            RefreshDisplay();
        }
        catch (Exception ex)
        {
            // Import errors are shown in the message text instead of being raised.
            MessageText.Text = ex.Message;
        }
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MachineCodeBox.Text);
        MessageText.Text = "PC-Anfragecode wurde kopiert.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetBusy(bool busy, string message)
    {
        // Disables the whole window, including its close button, while busy.
        IsEnabled = !busy;
        MessageText.Text = message;
    }
}
