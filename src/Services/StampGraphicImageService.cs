using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALDERO.PdfDirekt.Services
{
    public sealed class StampGraphicImageService
    {
        public BitmapSource Load(string filePath)
        {
            return Normalize(new BitmapImage(new Uri(filePath, UriKind.Absolute)));
        }

        public BitmapSource RemoveLightBackground(BitmapSource source, double tolerance)
        {
            var image = Normalize(source);
            int width = image.PixelWidth, height = image.PixelHeight;
            var pixels = new byte[width * height * 4];
            image.CopyPixels(pixels, width * 4, 0);
            int max = (int)Math.Round(Math.Clamp(tolerance, 0, 100) * 2.25);
            int min = Math.Max(0, 255 - max);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                if (r >= min && g >= min && b >= min && Math.Max(Math.Max(r, g), b) - Math.Min(Math.Min(r, g), b) <= 34)
                    pixels[i + 3] = 0;
            }
            var output = BitmapSource.Create(width, height, image.DpiX, image.DpiY, PixelFormats.Pbgra32, null, pixels, width * 4);
            output.Freeze();
            return output;
        }

        public BitmapSource Tint(BitmapSource source, Color color)
        {
            var image = Normalize(source);
            int width = image.PixelWidth, height = image.PixelHeight;
            var pixels = new byte[width * height * 4];
            image.CopyPixels(pixels, width * 4, 0);
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte a = pixels[i + 3];
                pixels[i] = (byte)(color.B * a / 255);
                pixels[i + 1] = (byte)(color.G * a / 255);
                pixels[i + 2] = (byte)(color.R * a / 255);
            }
            var output = BitmapSource.Create(width, height, image.DpiX, image.DpiY, PixelFormats.Pbgra32, null, pixels, width * 4);
            output.Freeze();
            return output;
        }

        public BitmapSource TrimTransparent(BitmapSource source)
        {
            var image = Normalize(source);
            int width = image.PixelWidth, height = image.PixelHeight;
            var pixels = new byte[width * height * 4];
            image.CopyPixels(pixels, width * 4, 0);
            int left = width, top = height, right = 0, bottom = 0;
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                byte alpha = pixels[(y * width + x) * 4 + 3];
                if (alpha <= 12) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
            if (left > right || top > bottom) throw new InvalidOperationException("Die Grafik wurde vollständig freigestellt. Bitte Toleranz verringern.");
            const int padding = 10;
            left = Math.Max(0, left - padding); top = Math.Max(0, top - padding);
            right = Math.Min(width - 1, right + padding); bottom = Math.Min(height - 1, bottom + padding);
            var cropped = new CroppedBitmap(image, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
            var croppedPixels = new byte[cropped.PixelWidth * cropped.PixelHeight * 4];
            cropped.CopyPixels(croppedPixels, cropped.PixelWidth * 4, 0);
            var output = BitmapSource.Create(cropped.PixelWidth, cropped.PixelHeight, image.DpiX, image.DpiY, PixelFormats.Pbgra32, null, croppedPixels, cropped.PixelWidth * 4);
            output.Freeze();
            return output;
        }

        public BitmapSource Rotate90(BitmapSource source, bool clockwise)
        {
            var image = Normalize(source);
            var transformed = new TransformedBitmap(image, new RotateTransform(clockwise ? 90 : 270));
            return Normalize(transformed);
        }

        public void SavePng(BitmapSource source, string filePath)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Normalize(source)));
            using var stream = File.Create(filePath);
            encoder.Save(stream);
        }

        private static BitmapSource Normalize(BitmapSource source)
        {
            var pbgra = source.Format == PixelFormats.Pbgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            var cloned = pbgra.Clone();
            cloned.Freeze();
            return cloned;
        }
    }
}
