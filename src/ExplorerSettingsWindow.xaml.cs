/*
 * Lets the user choose which Explorer context-menu commands are enabled, in what order, and
 * whether each appears directly or in a submenu, then stores the choice through
 * ShellSettingsService. The constructor fills Rows, which the XAML binds to, from stored settings.
 * LoadValues merges each catalog command with its saved layout entry. Save_Click rebuilds settings
 * from the current row order with ReadValues, persists them and tells the shell to refresh.
 * Defaults only reloads the rows, so nothing is stored until Save.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt;

public partial class ExplorerSettingsWindow : Window
{
    /// <summary>
    /// SHCNE_ASSOCCHANGED; sent with SHCNF_IDLIST and two null items, it tells the shell that file
    /// associations changed so Explorer rebuilds its context menus.
    /// </summary>
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>
    /// Holds the settings last loaded or saved and is replaced as a whole each time.
    /// </summary>
    private ShellCommandSettings _settings = new();

    public ObservableCollection<ShellCommandRow> Rows { get; } = new();

    public ExplorerSettingsWindow()
    {
        InitializeComponent();
        // Makes the window itself the binding source, so the XAML can reach Rows.
        DataContext = this;
        LoadValues(ShellSettingsService.Load());
    }

    private void LoadValues(ShellCommandSettings settings)
    {
        _settings = settings;
        Rows.Clear();
        // Ids compare case-insensitively, and a saved layout that repeats an id, even in different
        // case, makes ToDictionary throw.
        var layout = settings.CommandLayout.ToDictionary(x => x.CommandId, StringComparer.OrdinalIgnoreCase);
        // The saved Order is used when present, otherwise the catalog default. If A has saved
        // Order 20 and B has no entry but DefaultOrder 15, B is listed first. Saved entries whose
        // id is not in the catalog are dropped.
        foreach (var definition in ShellSettingsService.CommandCatalog.OrderBy(x => layout.TryGetValue(x.Id, out var item) ? item.Order : x.DefaultOrder))
        {
            // Commands without a saved entry take the catalog's default placement.
            var current = layout.TryGetValue(definition.Id, out var item) ? item : new ShellCommandLayout { CommandId = definition.Id, Order = definition.DefaultOrder, Placement = definition.DefaultPlacement };
            Rows.Add(new ShellCommandRow
            {
                CommandId = definition.Id,
                Label = definition.Label,
                Category = definition.Category,
                IsEnabled = ShellSettingsService.GetEnabled(settings, definition.Id),
                PlacementText = current.Placement.ToString()
            });
        }

        // Selects the first row so the move buttons have a target right away.
        if (Rows.Count > 0)
            CommandsList.SelectedIndex = 0;
    }

    private ShellCommandSettings ReadValues()
    {
        var settings = new ShellCommandSettings();
        settings.CommandLayout.Clear();
        // Order comes only from list position, in steps of ten: the first row gets 10, the third
        // 30. Earlier Order values are discarded.
        for (var index = 0; index < Rows.Count; index++)
        {
            var row = Rows[index];
            ShellSettingsService.SetEnabled(settings, row.CommandId, row.IsEnabled);
            settings.CommandLayout.Add(new ShellCommandLayout
            {
                CommandId = row.CommandId,
                Order = (index + 1) * 10,
                Placement = Enum.TryParse<ShellCommandPlacement>(row.PlacementText, true, out var placement) ? placement : ShellCommandPlacement.Submenu
            });
        }
        return settings;
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsList.SelectedItem is not ShellCommandRow row) return;
        var index = Rows.IndexOf(row);
        // Stops for the first row and for a row that is not found (-1).
        if (index <= 0) return;
        Rows.Move(index, index - 1);
        // Reselects the moved row so repeated clicks keep moving the same item.
        CommandsList.SelectedItem = row;
        CommandsList.ScrollIntoView(row);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (CommandsList.SelectedItem is not ShellCommandRow row) return;
        var index = Rows.IndexOf(row);
        // Stops for the last row and for a row that is not found.
        if (index < 0 || index >= Rows.Count - 1) return;
        Rows.Move(index, index + 1);
        CommandsList.SelectedItem = row;
        CommandsList.ScrollIntoView(row);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // _settings is set before saving, so if Save throws it already holds the unsaved
            // values and the window stays open.
            _settings = ReadValues();
            ShellSettingsService.Save(_settings);
            // Notifies the shell only after the save, so Explorer reads the new values.
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
            StatusText.Text = "Explorer-Kontextmenü wurde gespeichert und aktualisiert.";
            MessageBox.Show(
                this,
                "Das Explorer-Kontextmenü wurde aktualisiert. Reihenfolge und Direkt-/Untermenü-Einstellung bleiben gespeichert.",
                "JALDERO PDF Direkt",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Explorer-Kontextmenü", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Defaults_Click(object sender, RoutedEventArgs e)
    {
        // Only the list is reset; the stored settings stay as they are until Save.
        LoadValues(ShellSettingsService.CreateDefaults());
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Row view model for the list. CommandId, Label and Category are fixed at creation, while
    /// IsEnabled and PlacementText are settable so the list can edit them.
    /// </summary>
    public sealed class ShellCommandRow
    {
        public string CommandId { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public bool IsEnabled { get; set; }
        public string PlacementText { get; set; } = ShellCommandPlacement.Submenu.ToString();
    }
}
