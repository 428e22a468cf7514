/*
 * Lets the user draw a signature on an ink canvas. On save, it renders the canvas to a bitmap and
 * crops that bitmap to the stroke bounds plus a margin. The result is written as a PNG in the temp
 * folder, and its path is exposed through SavedFilePath together with a true dialog result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALDERO.PdfDirekt
{
    public partial class SignatureCreateWindow : Window
    {
        public string? SavedFilePath { get; private set; }

        public SignatureCreateWindow()
        {
            InitializeComponent();
            // Sets a black pen 2.2 units wide, with FitToCurve smoothing the strokes.
            SignatureCanvas.DefaultDrawingAttributes.Color = Colors.Black;
            SignatureCanvas.DefaultDrawingAttributes.Width = 2.2;
            SignatureCanvas.DefaultDrawingAttributes.Height = 2.2;
            SignatureCanvas.DefaultDrawingAttributes.FitToCurve = true;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            SignatureCanvas.Strokes.Clear();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (SignatureCanvas.Strokes.Count == 0)
            {
                MessageBox.Show(this, "Bitte zuerst eine Unterschrift zeichnen.", "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Forces layout so ActualWidth and ActualHeight are current. The Max(1, …) keeps the
            // bitmap at least 1×1.
            SignatureCanvas.UpdateLayout();
            var width = Math.Max(1, (int)Math.Ceiling(SignatureCanvas.ActualWidth));
            var height = Math.Max(1, (int)Math.Ceiling(SignatureCanvas.ActualHeight));
            // At 96 DPI one device-independent unit is one pixel, so the stroke bounds below can
            // be used directly as pixel coordinates.
            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(SignatureCanvas);

            var bounds = SignatureCanvas.Strokes.GetBounds();
            // Pads the crop by 12 pixels on each side, clamped to the bitmap. For example, bounds
            // X=5.3 and Width=100.2 give x=max(0,5−12)=0 and w=min(width, 101+24)=125 when the
            // canvas is wider than 125.
            var x = Math.Max(0, (int)Math.Floor(bounds.X) - 12);
            var y = Math.Max(0, (int)Math.Floor(bounds.Y) - 12);
            var w = Math.Min(width - x, Math.Max(1, (int)Math.Ceiling(bounds.Width) + 24));
            var h = Math.Min(height - y, Math.Max(1, (int)Math.Ceiling(bounds.Height) + 24));
            var cropped = new CroppedBitmap(rendered, new Int32Rect(x, y, w, h));

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(cropped));
            // The GUID gives each save its own file name. This window never deletes the file; the
            // path is handed to the caller.
            var path = Path.Combine(Path.GetTempPath(), $"FLPdfDirekt-Signature-{Guid.NewGuid():N}.png");
            using (var stream = File.Create(path))
                encoder.Save(stream);

            SavedFilePath = path;
            DialogResult = true;
        }
    }
}
