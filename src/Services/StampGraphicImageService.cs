/*
 * Loads raster images and applies the editing steps for stamp graphics: turning light backgrounds
 * transparent, cropping to visible content, quarter-turn rotation, recoloring to an ink color, and
 * PNG export. Each pixel operation first converts its input to 32-bit BGRA, copies the pixels into
 * a byte array and edits them there. It then builds a new frozen bitmap, so inputs are never
 * changed, and steps can be chained by passing each result to the next call.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JALDERO.PdfDirekt.Services;

public sealed class StampGraphicImageService
{
    public BitmapSource Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Bilddatei nicht gefunden.", path);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image into memory during EndInit, so the file is not held open
        // afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        bitmap.EndInit();
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();
        return EnsureBgra32(bitmap);
    }

    public BitmapSource RemoveLightBackground(BitmapSource source, double tolerancePercent)
    {
        var bitmap = EnsureBgra32(source);
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        // BGRA32 uses four bytes per pixel, and CopyPixels with this stride packs the rows with no
        // padding.
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        // Tolerance widens every limit: at 0 the brightness threshold is 252, the soft range 34
        // and the chroma limit 38; at 100 they are 77, 62 and 83.
        var tolerance = Math.Clamp(tolerancePercent, 0, 100);
        var threshold = 252.0 - tolerance * 1.75;   // neutraler Hintergrund wird bei hoher Toleranz entfernt
        var softRange = 34.0 + tolerance * 0.28;

        for (var i = 0; i < pixels.Length; i += 4)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];
            var a = pixels[i + 3];
            if (a == 0) continue;

            var mn = Math.Min(r, Math.Min(g, b));
            var mx = Math.Max(r, Math.Max(g, b));
            var chroma = mx - mn;
            var brightness = (r + g + b) / 3.0;
            // Only bright, nearly gray pixels are changed; dark or clearly colored pixels such as
            // ink keep their alpha.
            if (brightness < threshold || chroma > 38.0 + tolerance * 0.45) continue;

            // Alpha falls linearly as brightness rises above the threshold. At tolerance 100, gray
            // at brightness 100 gives (77+62-100)/62 ≈ 0.63, so alpha 255 becomes 160; white at
            // 255 gives a negative value, clamped to 0, and becomes fully transparent. At
            // tolerance 0, pure white keeps 31/34 of its alpha.
            var softness = Math.Clamp((threshold + softRange - brightness) / softRange, 0, 1);
            // Only alpha changes and the color bytes stay, which works because Bgra32 is not
            // premultiplied.
            pixels[i + 3] = (byte)Math.Round(a * softness);
        }

        var result = BitmapSource.Create(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        return Freeze(result);
    }

    public BitmapSource TrimTransparent(BitmapSource source)
    {
        var bitmap = EnsureBgra32(source);
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        var minX = width; var maxX = -1; var minY = height; var maxY = -1;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var alpha = pixels[row + x * 4 + 3];
                // Alpha up to 8 counts as empty, so faint residue does not widen the crop.
                if (alpha <= 8) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // With no visible pixel, the bitmap is returned uncropped, after format conversion.
        if (maxX < minX || maxY < minY) return bitmap;
        // The margin grows with image size and is at least 2 px: a 600×900 image gives 600/150 = 4
        // px, and the edges are then clamped to the image.
        var margin = Math.Max(2, Math.Min(width, height) / 150);
        minX = Math.Max(0, minX - margin);
        minY = Math.Max(0, minY - margin);
        maxX = Math.Min(width - 1, maxX + margin);
        maxY = Math.Min(height - 1, maxY + margin);

        // The +1 is needed because maxX and maxY are inclusive pixel positions.
        var cropped = new CroppedBitmap(bitmap, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
        cropped.Freeze();
        return cropped;
    }

    public BitmapSource Rotate90(BitmapSource source, bool clockwise)
    {
        // In WPF's y-down coordinates +90 turns clockwise; TransformedBitmap only accepts
        // rotations in multiples of 90 degrees.
        var transformed = new TransformedBitmap(EnsureBgra32(source), new RotateTransform(clockwise ? 90 : -90));
        transformed.Freeze();
        return transformed;
    }

    public BitmapSource Tint(BitmapSource source, Color ink)
    {
        var bitmap = EnsureBgra32(source);
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        for (var i = 0; i < pixels.Length; i += 4)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];
            var a = pixels[i + 3];
            if (a == 0) continue;

            // Dunkle Linien behalten mehr Farbe als helle Bereiche.
            var luminance = (r * 0.299 + g * 0.587 + b * 0.114) / 255.0;
            var ink01 = 1.0 - luminance;
            // Strength runs from 0.2 for white to 1.0 for black, and each channel is blended from
            // white toward the ink. A black pixel becomes exactly the ink color; a white pixel
            // with an ink channel of 55 gets 255 - 200 × 0.2 = 215.
            var strength = Math.Clamp(0.20 + ink01 * 0.8, 0, 1);
            // Bytes are in BGRA order, so ink.B goes to byte 0 and ink.R to byte 2; the pixel's
            // own hue is discarded, and only its luminance sets the strength.
            pixels[i]     = (byte)Math.Round(255 - (255 - ink.B) * strength);
            pixels[i + 1] = (byte)Math.Round(255 - (255 - ink.G) * strength);
            pixels[i + 2] = (byte)Math.Round(255 - (255 - ink.R) * strength);
            pixels[i + 3] = a;
        }

        var result = BitmapSource.Create(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        return Freeze(result);
    }

    public void SavePng(BitmapSource source, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(source) } };
        // File.Create overwrites any existing file at this path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
        if (source.Format == PixelFormats.Bgra32) return source;
        // A null palette is fine here; the alpha threshold of 0 only matters for palette formats.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    private static BitmapSource Freeze(BitmapSource source)
    {
        // Freeze throws on objects that cannot be frozen, which is why CanFreeze is checked first.
        if (source.CanFreeze && !source.IsFrozen) source.Freeze();
        return source;
    }
}
