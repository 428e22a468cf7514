/*
 * Dialog that previews theme mode and accent colour live on the whole application. It keeps the
 * settings found on opening and edits a separate working copy through the mode box and accent
 * swatches, re-applying the copy after each change. Saving applies the working copy with the final
 * flag set to true. Cancel and any other close re-apply the original settings.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class AppearanceWindow : Window
    {
        private readonly ThemeSettings _original;
        private readonly ThemeSettings _working;

        public AppearanceWindow()
        {
            InitializeComponent();
            _original = ThemeService.GetSettings();
            // A separate object is used so changes never touch _original; only Mode and AccentName
            // are copied.
            _working = new ThemeSettings { Mode = _original.Mode, AccentName = _original.AccentName };

            SelectMode(_working.Mode);
            BuildAccentButtons();
            ApplyPreview();
        }

        private void BuildAccentButtons()
        {
            // The swatches are rebuilt on each accent change so the highlight follows the
            // selection.
            AccentPanel.Children.Clear();
            foreach (var accent in ThemeService.AccentPresets)
            {
                var color = (Color)ColorConverter.ConvertFromString(accent.Hex);
                // The selected swatch gets a 3 px white border; the others get a 1 px border in
                // their own fill colour, which makes it invisible.
                var button = new Button
                {
                    Style = (Style)FindResource("AccentSwatchButton"),
                    Tag = accent.Name,
                    ToolTip = accent.Name,
                    Width = 86,
                    Height = 52,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(7),
                    Background = new SolidColorBrush(color),
                    Foreground = Brushes.White,
                    BorderThickness = new Thickness(string.Equals(accent.Name, _working.AccentName, StringComparison.OrdinalIgnoreCase) ? 3 : 1),
                    BorderBrush = string.Equals(accent.Name, _working.AccentName, StringComparison.OrdinalIgnoreCase) ? Brushes.White : new SolidColorBrush(color),
                    Content = accent.Name
                };
                button.Click += Accent_Click;
                AccentPanel.Children.Add(button);
            }
        }

        private void Accent_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is string name)) return;
            _working.AccentName = name;
            BuildAccentButtons();
            ApplyPreview();
        }

        private void ThemeModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectMode in the constructor fires this event before the window is loaded, and the
            // IsLoaded check ignores that call; the constructor previews the settings itself.
            if (!IsLoaded || !(ThemeModeBox.SelectedItem is ComboBoxItem item) || !(item.Tag is string tag)) return;
            // The item's Tag must hold an AppThemeMode name; other tags are ignored.
            if (Enum.TryParse<AppThemeMode>(tag, out var mode))
            {
                _working.Mode = mode;
                ApplyPreview();
            }
        }

        private void ApplyPreview()
        {
            if (Application.Current != null)
                ThemeService.Apply(Application.Current, _working, false);
            // Dark with accent "Blau" shows "Dunkel · Blau"; any mode other than Light or Dark
            // shows "Windows".
            if (PreviewText != null)
                PreviewText.Text = (_working.Mode == AppThemeMode.Light ? "Hell" : _working.Mode == AppThemeMode.Dark ? "Dunkel" : "Windows") + " · " + _working.AccentName;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ThemeService.Apply(Application.Current, _working, true);
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ThemeService.Apply(Application.Current, _original, false);
            DialogResult = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Covers closing through the title bar, so a preview that was never saved does not
            // stay applied.
            if (DialogResult != true)
                ThemeService.Apply(Application.Current, _original, false);
            base.OnClosed(e);
        }

        private void SelectMode(AppThemeMode mode)
        {
            foreach (var item in ThemeModeBox.Items.OfType<ComboBoxItem>())
            {
                // Tags are matched case-insensitively; if none matches, the current selection
                // stays unchanged.
                if (string.Equals(item.Tag as string, mode.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    ThemeModeBox.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
