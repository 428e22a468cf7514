/*
 * Modal dialog that shows one image and lets the user apply the service's edits in any order. Each
 * button replaces the current bitmap with the service's result and refreshes the preview, so edits
 * accumulate, and Reset returns to the bitmap loaded at construction. Save writes the result as a
 * new PNG in the temp folder and exposes its path through SavedFilePath; the source file is never
 * written.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class StampGraphicEditorWindow : Window
    {
        private readonly StampGraphicImageService _images = new();
        /// <summary>
        /// Kept for Reset; the service never modifies its input, so the edits cannot alter it.
        /// </summary>
        private readonly System.Windows.Media.Imaging.BitmapSource _original;
        private System.Windows.Media.Imaging.BitmapSource _current;
        public string? SavedFilePath { get; private set; }

        public StampGraphicEditorWindow(string imagePath)
        {
            InitializeComponent();
            _original = _images.Load(imagePath);
            _current = _original;
            RefreshPreview();
        }

        private void RemoveBackground_Click(object sender, RoutedEventArgs e)
        {
            // Repeated clicks compound, since each pass works on the image the previous pass
            // already lightened.
            _current = _images.RemoveLightBackground(_current, ToleranceSlider.Value);
            RefreshPreview();
        }

        private void Trim_Click(object sender, RoutedEventArgs e)
        {
            _current = _images.TrimTransparent(_current);
            RefreshPreview();
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e)
        {
            _current = _images.Rotate90(_current, false);
            RefreshPreview();
        }

        private void RotateRight_Click(object sender, RoutedEventArgs e)
        {
            _current = _images.Rotate90(_current, true);
            RefreshPreview();
        }

        /// <summary>
        /// Each tint button passes a fixed RGB ink color to Tint.
        /// </summary>
        private void TintBlue_Click(object sender, RoutedEventArgs e) => ApplyTint(Color.FromRgb(28, 74, 142));
        private void TintRed_Click(object sender, RoutedEventArgs e) => ApplyTint(Color.FromRgb(183, 28, 28));
        private void TintBlack_Click(object sender, RoutedEventArgs e) => ApplyTint(Color.FromRgb(30, 35, 40));

        private void ApplyTint(Color color)
        {
            _current = _images.Tint(_current, color);
            RefreshPreview();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _current = _original;
            RefreshPreview();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every save gets a fresh GUID file name, so repeated saves never overwrite an
                // earlier result.
                SavedFilePath = Path.Combine(Path.GetTempPath(), $"FL_PDF_Direkt_Stempelgrafik_{Guid.NewGuid():N}.png");
                _images.SavePng(_current, SavedFilePath);
                // Setting DialogResult closes a window shown with ShowDialog and returns true to
                // the caller; on failure the window stays open and shows the message.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Stempelgrafik speichern", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void RefreshPreview()
        {
            PreviewImage.Source = _current;
            // Millimeters are pixels / dpi × 25.4, e.g. 600 px at 300 dpi gives 50.8 mm; Math.Max
            // keeps a zero dpi from dividing by zero.
            double widthMillimeter = _current.PixelWidth / Math.Max(1, _current.DpiX) * 25.4;
            double heightMillimeter = _current.PixelHeight / Math.Max(1, _current.DpiY) * 25.4;
            ImageInfoText.Text = $"{_current.PixelWidth} × {_current.PixelHeight} px · {_current.DpiX:0} dpi · ca. {widthMillimeter:0.#} × {heightMillimeter:0.#} mm bei Originalauflösung";
        }
    }
}
