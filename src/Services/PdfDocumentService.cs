/*
 * Turns PDFs and images into PDF sources in a temporary directory, expands them into per-page
 * items, and writes chosen pages back out as new PDFs. A source is either a copy of the user's
 * PDF, a generated blank A4 page, or a page built from an image, each described by a PdfSourceItem
 * with its page count. CreatePageItems turns a source into page items carrying size in points.
 * SavePages assembles any ordered mix of those items from several files into one document, drawing
 * each item's overlays and applying its rotation. ReplacePageWithRasterImage rebuilds one file
 * with a single page swapped for an image, and SplitIntoSinglePages chains ReadSource,
 * CreatePageItems and SavePages.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using JALDERO.PdfDirekt.Models;

namespace JALDERO.PdfDirekt.Services;

public sealed class PdfDocumentService
{
    /// <summary>
    /// Matched against Path.GetExtension output, so entries carry the leading dot and compare
    /// case-insensitively. Only the extension is checked, never the file content.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"
    };

    /// <summary>
    /// A path without an extension yields an empty string, which is not in the set, so the result
    /// is false.
    /// </summary>
    public bool IsSupportedImage(string path) => SupportedImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// The image is copied under a fresh GUID name with a lowercased extension, so the returned
    /// copy stays usable even if the original is later moved or changed. With overwrite false,
    /// File.Copy throws if the target name already exists.
    /// </summary>
    public string CopyOverlayImage(string imagePath, string tempDirectory)
    {
        if (!File.Exists(imagePath)) throw new FileNotFoundException("Die Bilddatei wurde nicht gefunden.", imagePath);
        if (!IsSupportedImage(imagePath)) throw new NotSupportedException("Unterstützt werden JPG, PNG, BMP und TIFF.");
        Directory.CreateDirectory(tempDirectory);
        var safe = Path.Combine(tempDirectory, $"Overlay_{Guid.NewGuid():N}{Path.GetExtension(imagePath).ToLowerInvariant()}");
        File.Copy(imagePath, safe, overwrite: false);
        return safe;
    }

    /// <summary>
    /// Opens the PDF only to count its pages, and the document is disposed before returning. Unlike
    /// CreateWorkingCopySource, FullPath here points at the user's file itself.
    /// </summary>
    public PdfSourceItem ReadSource(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("Diese Datei ist keine PDF-Datei.");
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return new PdfSourceItem { FullPath = Path.GetFullPath(path), FileName = Path.GetFileName(path), PageCount = doc.PageCount };
    }

    /// <summary>
    /// FullPath is the temporary copy and OriginalPath is the user's file. Later reads and writes
    /// that go through FullPath therefore touch only the copy.
    /// </summary>
    public PdfSourceItem CreateWorkingCopySource(string path, string tempDirectory)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("Diese Datei ist keine PDF-Datei.");

        Directory.CreateDirectory(tempDirectory);
        var sourcePath = Path.GetFullPath(path);
        var workingPath = Path.Combine(tempDirectory, $"FLPdfDirekt_Work_{Guid.NewGuid():N}.pdf");

        // Wichtig: Alle Bearbeitungen entstehen in einer eigenen Arbeitskopie.
        File.Copy(sourcePath, workingPath, overwrite: true);

        // The page count is read from the copy, so the item describes exactly the file that later
        // edits will use.
        using var doc = PdfReader.Open(workingPath, PdfDocumentOpenMode.Import);
        return new PdfSourceItem
        {
            FullPath = workingPath,
            OriginalPath = sourcePath,
            FileName = Path.GetFileName(sourcePath),
            PageCount = doc.PageCount
        };
    }

    /// <summary>
    /// Produces a one-page A4 document in the temp directory. FileName is the display name plus
    /// ".pdf", and OriginalPath stays unset because no user file exists.
    /// </summary>
    public PdfSourceItem CreateBlankSource(string tempDirectory, string displayName = "Leere Seite")
    {
        Directory.CreateDirectory(tempDirectory);
        var path = Path.Combine(tempDirectory, $"FLPdfDirekt_Blank_{Guid.NewGuid():N}.pdf");
        using var doc = new PdfDocument();
        doc.Info.Creator = "JALDERO PDF Direkt";
        doc.Info.Title = displayName;
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        doc.Save(path);
        return new PdfSourceItem
        {
            FullPath = path,
            FileName = displayName + ".pdf",
            PageCount = 1
        };
    }

    public PdfSourceItem CreateSourceFromImage(string imagePath, string tempDirectory)
    {
        if (!File.Exists(imagePath)) throw new FileNotFoundException("Die Bilddatei wurde nicht gefunden.", imagePath);
        if (!IsSupportedImage(imagePath)) throw new NotSupportedException("Unterstützt werden JPG, PNG, BMP und TIFF.");
        Directory.CreateDirectory(tempDirectory);
        var path = Path.Combine(tempDirectory, $"FLPdfDirekt_Image_{Guid.NewGuid():N}.pdf");

        using var doc = new PdfDocument();
        doc.Info.Creator = "JALDERO PDF Direkt";
        doc.Info.Title = Path.GetFileNameWithoutExtension(imagePath);
        using var image = LoadImage(imagePath);
        var width = image.PointWidth;
        var height = image.PointHeight;
        // Fallback when the image reports no usable physical size: pixels are taken as 96 per inch
        // and converted to 72 points per inch. For example, 960 px becomes 720 pt, and Math.Max
        // keeps each side at least 0.75 pt.
        if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0)
        {
            width = Math.Max(1, image.PixelWidth) * 72d / 96d;
            height = Math.Max(1, image.PixelHeight) * 72d / 96d;
        }

        // Sehr große Bilder werden auf eine Seitengröße von höchstens 2000 Punkt begrenzt; das Seitenverhältnis bleibt erhalten.
        var imageMaxPoints = 2000d;
        // The scale is capped at 1, so images are only shrunk, never enlarged. A 4000×3000 pt
        // image gets a scale of 0.5 and becomes 2000×1500, while an 800×600 image keeps a scale of
        // 1.0.
        var imageScale = Math.Min(1.0, imageMaxPoints / Math.Max(width, height));
        width *= imageScale;
        height *= imageScale;
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        // The image fills the whole page from its top-left corner. The graphics object is closed
        // by its using block before Save runs.
        using (var gfx = XGraphics.FromPdfPage(page)) gfx.DrawImage(image, 0, 0, width, height);
        doc.Save(path);
        return new PdfSourceItem { FullPath = path, FileName = Path.GetFileName(imagePath), PageCount = 1 };
    }

    /// <summary>
    /// Gives one item per page with a zero-based index. Reading the file again means the sizes come
    /// from the actual pages.
    /// </summary>
    public IReadOnlyList<PdfPageItem> CreatePageItems(PdfSourceItem source)
    {
        using var doc = PdfReader.Open(source.FullPath, PdfDocumentOpenMode.Import);
        // Taking the minimum keeps a PageCount larger than the file's real page count from
        // indexing past the last page.
        var count = Math.Min(source.PageCount, doc.PageCount);
        var items = new PdfPageItem[count];
        for (var i = 0; i < count; i++)
        {
            var p = doc.Pages[i];
            items[i] = new PdfPageItem
            {
                SourcePath = source.FullPath,
                SourceFileName = source.FileName,
                SourcePageIndex = i,
                PageWidthPoints = Math.Max(1, p.Width.Point),
                PageHeightPoints = Math.Max(1, p.Height.Point)
            };
        }
        return items;
    }

    public void SavePages(IEnumerable<PdfPageItem> pages, string outputPath)
    {
        // The input is materialized once, so a lazy sequence is enumerated only one time and the
        // empty case is caught before any file is touched.
        var pageList = pages.ToList();
        if (pageList.Count == 0) throw new InvalidOperationException("Es sind keine Seiten zum Speichern vorhanden.");
        var fullOutput = Path.GetFullPath(outputPath);
        // GetDirectoryName returns null only for a root path. The null-forgiving operator assumes
        // outputPath names a file, not a root.
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutput)!);

        // Each source file is opened once and shared by all its pages, keyed case-insensitively
        // like Windows paths. The finally block disposes every opened source, even when validation
        // or saving throws partway through.
        var cache = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var output = new PdfDocument();
            output.Info.Title = Path.GetFileNameWithoutExtension(fullOutput);
            output.Info.Creator = "JALDERO PDF Direkt";
            foreach (var item in pageList)
            {
                if (!cache.TryGetValue(item.SourcePath, out var source))
                {
                    source = PdfReader.Open(item.SourcePath, PdfDocumentOpenMode.Import);
                    cache.Add(item.SourcePath, source);
                }
                // The index is checked against the file as it is now, not against the count stored
                // when the item was created.
                if (item.SourcePageIndex < 0 || item.SourcePageIndex >= source.PageCount)
                    throw new InvalidDataException($"Seite {item.OriginalPageNumber} in {item.SourceFileName} ist ungültig.");

                // AddPage with an imported page places a copy in the output. Overlays are drawn
                // onto that copy, so the source file is left unchanged.
                var page = output.AddPage(source.Pages[item.SourcePageIndex]);
                if (item.Overlays.Count > 0) DrawOverlays(page, item.Overlays);
                // The new rotation is the existing value plus the delta, snapped to a quarter
                // turn. For example, Rotate 270 plus a delta of 180 gives 450, which normalizes to
                // 90.
                if (item.RotationDelta != 0) page.Rotate = NormalizeRotation(page.Rotate + item.RotationDelta);
            }
            output.Save(fullOutput);
        }
        finally
        {
            foreach (var doc in cache.Values) doc.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the whole document into a sibling ".rastertmp" file and then moves it over the
    /// source. A leftover temp file from an earlier run is deleted first.
    /// </summary>
    public void ReplacePageWithRasterImage(string sourcePath, int pageIndex, string imagePath)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", sourcePath);
        if (!File.Exists(imagePath)) throw new FileNotFoundException("Das Rasterbild wurde nicht gefunden.", imagePath);
        var fullSource = Path.GetFullPath(sourcePath);
        var temporary = fullSource + ".rastertmp";
        if (File.Exists(temporary)) File.Delete(temporary);
        // The source is opened inside a block that ends before ReplaceFileWithRetry, so the file
        // is no longer held open when it is overwritten.
        using (var source = PdfReader.Open(fullSource, PdfDocumentOpenMode.Import))
        {
            // The index is validated before any page is written, so a bad index leaves no partial
            // output behind.
            if (pageIndex < 0 || pageIndex >= source.PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex), "Die ausgewählte PDF-Seite existiert nicht.");
            using var output = new PdfDocument();
            output.Info.Title = source.Info.Title;
            output.Info.Author = source.Info.Author;
            output.Info.Creator = "JALDERO PDF Direkt";
            for (var i = 0; i < source.PageCount; i++)
            {
                if (i != pageIndex)
                {
                    output.AddPage(source.Pages[i]);
                    continue;
                }
                var original = source.Pages[i];
                // The replacement is a new blank page that copies only the original's size and
                // rotation. None of the original page's content is carried over; only the image is
                // drawn on it.
                var replacement = output.AddPage();
                replacement.Width = original.Width;
                replacement.Height = original.Height;
                replacement.Rotate = original.Rotate;
                // The raster is counter-rotated by the page's Rotate value, which was copied onto
                // the replacement just above. That offsets the rotation a viewer applies to this
                // page.
                var preparedImagePath = PrepareRasterForOriginalPageRotation(imagePath, original.Rotate);
                try
                {
                    using var image = LoadImage(preparedImagePath);
                    using var gfx = XGraphics.FromPdfPage(replacement);
                    gfx.DrawImage(image, 0, 0, replacement.Width.Point, replacement.Height.Point);
                }
                finally
                {
                    // A prepared file exists only when rotation was needed, which shows up as a
                    // returned path that differs from the input. Deletion errors are swallowed so
                    // cleanup cannot hide the page result.
                    if (!string.Equals(preparedImagePath, imagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(preparedImagePath); } catch { }
                    }
                }
            }
            output.Save(temporary);
        }

        ReplaceFileWithRetry(temporary, fullSource);
    }

    // PDFsharp (Core) liest nur JPG, PNG und einfache BMP. TIFF und 32-Bit-BMP werden deshalb mit den WPF-Decodern gelesen und als PNG übergeben.
    private static XImage LoadImage(string imagePath)
    {
        try { return XImage.FromFile(imagePath); }
        catch (InvalidOperationException) { return XImage.FromStream(DecodeFirstFrameAsPng(imagePath)); }
    }

    /// <summary>
    /// The method is kept separate and non-inlined, so its WPF imaging types are only resolved when
    /// the fallback actually runs. OnLoad decodes the whole image up front, and only the first
    /// frame is used, so a multi-page TIFF contributes its first page only.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static MemoryStream DecodeFirstFrameAsPng(string imagePath)
    {
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(Path.GetFullPath(imagePath), UriKind.Absolute),
            System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(decoder.Frames[0]);
        var png = new MemoryStream();
        encoder.Save(png);
        // The stream is rewound so the reader starts at the PNG header rather than at the end of
        // what was written.
        png.Position = 0;
        return png;
    }

    /// <summary>
    /// For rotation 0 the input path is returned unchanged, and the caller relies on that to decide
    /// whether to delete anything. Otherwise a PNG rotated by minus the page rotation is written
    /// next to the source image; a page at 90 gives an image turned by -90.
    /// </summary>
    private static string PrepareRasterForOriginalPageRotation(string imagePath, int pageRotation)
    {
        var rotation = NormalizeRotation(pageRotation);
        if (rotation == 0) return imagePath;
        var decoder = new System.Windows.Media.Imaging.BitmapImage();
        decoder.BeginInit();
        decoder.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        decoder.UriSource = new Uri(Path.GetFullPath(imagePath), UriKind.Absolute);
        decoder.EndInit();
        // Freezing the bitmaps makes them read-only and lets the transform and encoder use them
        // without further change.
        decoder.Freeze();
        var transformed = new System.Windows.Media.Imaging.TransformedBitmap(decoder, new System.Windows.Media.RotateTransform(-rotation));
        transformed.Freeze();
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(imagePath)) ?? Path.GetTempPath(), $"FLPdfDirekt_RotationComp_{Guid.NewGuid():N}.png");
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(transformed));
        using (var stream = File.Create(temporary)) encoder.Save(stream);
        return temporary;
    }

    /// <summary>
    /// Moves the temp file over the destination, retrying up to eight times on IO or access errors.
    /// The waits are 80, 150, 220 and so on up to 570 ms, about 2.6 s in total, with a sleep even
    /// after the last failed attempt. Any other exception type propagates at once. After all
    /// attempts fail, an IOException wraps the last error.
    /// </summary>
    private static void ReplaceFileWithRetry(string sourceTempPath, string destinationPath)
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                File.Move(sourceTempPath, destinationPath, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
                Thread.Sleep(80 + attempt * 70);
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
                Thread.Sleep(80 + attempt * 70);
            }
        }
        throw new IOException("Die bearbeitete PDF konnte nicht über die Arbeitskopie geschrieben werden.", lastError);
    }

    public IReadOnlyList<string> SplitIntoSinglePages(string sourcePath, string outputDirectory)
    {
        var source = ReadSource(sourcePath);
        var pages = CreatePageItems(source);
        Directory.CreateDirectory(outputDirectory);
        // The page number is zero-padded to at least three digits, or to the length of the page
        // count if that is longer. For example, 1200 pages give "_Seite_0001" and 12 pages give
        // "_Seite_001".
        var digits = Math.Max(3, source.PageCount.ToString().Length);
        var files = new List<string>(source.PageCount);
        for (var i = 0; i < pages.Count; i++)
        {
            var name = Path.GetFileNameWithoutExtension(source.FileName) + "_Seite_" + (i + 1).ToString().PadLeft(digits, '0') + ".pdf";
            var target = Path.Combine(outputDirectory, name);
            // Each single page goes through SavePages, which opens the source file again for every
            // page written.
            SavePages(new[] { pages[i] }, target);
            files.Add(target);
        }
        return files;
    }

    /// <summary>
    /// Append mode draws on top of the existing page content. Overlay X, Y, Width and Height are
    /// fractions of the page size, measured from the top-left corner of XGraphics space.
    /// </summary>
    private static void DrawOverlays(PdfPage page, IEnumerable<PdfOverlayBase> overlays)
    {
        using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        foreach (var overlay in overlays)
        {
            var x = overlay.X * page.Width.Point;
            var y = overlay.Y * page.Height.Point;
            // Width and height are clipped at the right and bottom edges. With X 0.8, Width 0.3
            // and a 600 pt page, x becomes 480 and w becomes min(0.3, 0.2)×600 = 120. An overlay
            // that starts at or past an edge gets w or h of zero or less and is skipped.
            var w = Math.Min(overlay.Width, 1 - overlay.X) * page.Width.Point;
            var h = Math.Min(overlay.Height, 1 - overlay.Y) * page.Height.Point;
            if (w <= 0 || h <= 0) continue;
            // Each overlay's transforms are confined between Save and Restore, so one overlay's
            // rotation never carries over to the next.
            var state = gfx.Save();
            try
            {
                // To rotate around the box center, the origin moves to that center, the rotation
                // is applied in degrees, and the box is redrawn centered on the new origin.
                // Rotations of 0.01 degrees or less are treated as none.
                if (Math.Abs(overlay.Rotation) > 0.01)
                {
                    gfx.TranslateTransform(x + w / 2.0, y + h / 2.0);
                    gfx.RotateTransform(overlay.Rotation);
                    x = -w / 2.0;
                    y = -h / 2.0;
                }

                switch (overlay)
                {
                    case PdfTextOverlay text when !string.IsNullOrWhiteSpace(text.Text):
                        // Textfelder sind ausdrücklich Overlays. Einfügen, Verschieben und Löschen ändert den Originaltext nicht.
                        {
                            var fontStyle = XFontStyleEx.Regular;
                            if (text.Bold) fontStyle |= XFontStyleEx.Bold;
                            if (text.Italic) fontStyle |= XFontStyleEx.Italic;
                            // The font size is clamped to 6–96. The text is laid out from the top
                            // of the box with the chosen horizontal alignment, after leading and
                            // trailing whitespace is trimmed. Blank text matches no case and draws
                            // nothing.
                            var font = new XFont(text.FontFamily, Math.Clamp(text.FontSize, 6, 96), fontStyle);
                            var format = new XStringFormat { Alignment = text.Alignment switch
                            {
                                PdfTextAlignment.Center => XStringAlignment.Center,
                                PdfTextAlignment.Right => XStringAlignment.Far,
                                _ => XStringAlignment.Near
                            }, LineAlignment = XLineAlignment.Near };
                            gfx.DrawString(text.Text.Trim(), font, TextBrush(text.Color), new XRect(x, y, w, h), format);
                        }
                        break;
                    // A missing image file matches no case, and the overlay is skipped without an
                    // error.
                    case PdfImageOverlay imageOverlay when File.Exists(imageOverlay.ImagePath):
                        using (var image = LoadImage(imageOverlay.ImagePath))
                        {
                            // Signatur, Initialen und Stempel werden mit erhaltenem Seitenverhältnis zentriert eingepasst.
                            if (string.Equals(imageOverlay.AssetKind, "Stempel", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(imageOverlay.AssetKind, "Unterschrift", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(imageOverlay.AssetKind, "Initialen", StringComparison.OrdinalIgnoreCase))
                            {
                                // When the image reports no point size, pixel counts stand in;
                                // only their ratio matters below.
                                var imageWidth = image.PointWidth > 0 ? image.PointWidth : image.PixelWidth;
                                var imageHeight = image.PointHeight > 0 ? image.PointHeight : image.PixelHeight;
                                var imageRatio = imageHeight > 0 ? imageWidth / imageHeight : 0;
                                if (imageRatio > 0 && w > 0 && h > 0)
                                {
                                    // When the box is wider than the image, the image fills the
                                    // height and is centered horizontally; otherwise it fills the
                                    // width and is centered vertically. For a 200×100 box and a
                                    // square image, fittedWidth is 100 and the x offset is 50.
                                    // Asset kinds outside these three are stretched to fill the
                                    // box.
                                    if (w / h > imageRatio)
                                    {
                                        var fittedWidth = h * imageRatio;
                                        gfx.DrawImage(image, x + (w - fittedWidth) / 2, y, fittedWidth, h);
                                    }
                                    else
                                    {
                                        var fittedHeight = w / imageRatio;
                                        gfx.DrawImage(image, x, y + (h - fittedHeight) / 2, w, fittedHeight);
                                    }
                                }
                                else gfx.DrawImage(image, x, y, w, h);
                            }
                            else gfx.DrawImage(image, x, y, w, h);
                        }
                        break;
                    case PdfInkOverlay ink when ink.Points.Count >= 2:
                        {
                            // Ink points are fractions of the overlay box and are joined by
                            // straight segments in order. The stroke width is clamped to 0.25–12,
                            // and strokes with fewer than two points are skipped.
                            var path = ink.Points.Select(point => new XPoint(x + point.X * w, y + point.Y * h)).ToArray();
                            var pen = new XPen(InkColor(ink.Color), Math.Clamp(ink.StrokeWidth, 0.25, 12));
                            for (var p = 1; p < path.Length; p++) gfx.DrawLine(pen, path[p - 1], path[p]);
                        }
                        break;
                    case PdfShapeOverlay shape when shape.ShapeKind == PdfShapeKind.Highlight:
                        // A translucent yellow fill with alpha 90 of 255, so the content
                        // underneath stays visible.
                        gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(90, 255, 224, 0)), x, y, w, h);
                        break;
                    case PdfShapeOverlay shape when shape.ShapeKind == PdfShapeKind.Whiteout:
                        // The white fill only paints over the area; the page content beneath
                        // remains in the file.
                        gfx.DrawRectangle(XBrushes.White, x, y, w, h);
                        break;
                    case PdfShapeOverlay shape when shape.ShapeKind == PdfShapeKind.Ellipse:
                        gfx.DrawEllipse(new XPen(XColors.Red, Math.Clamp(shape.StrokeWidth, .5, 12)), x, y, w, h);
                        break;
                    case PdfShapeOverlay shape when shape.ShapeKind == PdfShapeKind.Line:
                        {
                            var pen = new XPen(XColors.Red, Math.Clamp(shape.StrokeWidth, .5, 12));
                            var midY = y + h / 2.0;
                            gfx.DrawLine(pen, x, midY, x + w, midY);
                        }
                        break;
                    case PdfShapeOverlay shape when shape.ShapeKind == PdfShapeKind.Arrow:
                        {
                            var pen = new XPen(XColors.Red, Math.Clamp(shape.StrokeWidth, .5, 12));
                            var midY = y + h / 2.0;
                            // The head size is about 16% of the width, bounded by the height and
                            // clamped to 4–18. For w = 200 and h = 20, min(32, max(13, 5)) gives
                            // 13. The shaft stops short of the tip, and the two barbs spread by
                            // ±0.62 of the head size.
                            var arrowHeadSize = Math.Clamp(Math.Min(w * 0.16, Math.Max(h * 0.65, 5)), 4, 18);
                            gfx.DrawLine(pen, x, midY, x + w - arrowHeadSize * 0.65, midY);
                            gfx.DrawLine(pen, x + w - arrowHeadSize, midY - arrowHeadSize * 0.62, x + w, midY);
                            gfx.DrawLine(pen, x + w, midY, x + w - arrowHeadSize, midY + arrowHeadSize * 0.62);
                        }
                        break;
                    // Any shape kind not matched above is drawn as a red rectangle outline.
                    case PdfShapeOverlay shape:
                        gfx.DrawRectangle(new XPen(XColors.Red, Math.Clamp(shape.StrokeWidth, .5, 12)), x, y, w, h);
                        break;
                }
            }
            finally { gfx.Restore(state); }
        }
    }

    /// <summary>
    /// Pens need an XColor, while text needs a brush, so the same color mapping exists in both
    /// forms. Unlisted colors fall back to black.
    /// </summary>
    private static XColor InkColor(PdfTextColor color) => color switch
    {
        PdfTextColor.Blue => XColors.Blue,
        PdfTextColor.Red => XColors.Red,
        PdfTextColor.Green => XColors.Green,
        PdfTextColor.Gray => XColors.Gray,
        PdfTextColor.White => XColors.White,
        _ => XColors.Black
    };


    /// <summary>
    /// Uses the same mapping as InkColor but returns brushes for text. Unlisted colors again fall
    /// back to black.
    /// </summary>
    private static XBrush TextBrush(PdfTextColor color) => color switch
    {
        PdfTextColor.Blue => XBrushes.Blue,
        PdfTextColor.Red => XBrushes.Red,
        PdfTextColor.Green => XBrushes.Green,
        PdfTextColor.Gray => XBrushes.Gray,
        PdfTextColor.White => XBrushes.White,
        _ => XBrushes.Black
    };

    private static int NormalizeRotation(int rotation)
    {
        // Adding 360 before the second modulo turns negative input into the 0–359 range; -90
        // becomes 270. The result is then snapped to the nearest quarter turn, so 100 gives 90 and
        // 330 gives 0.
        var normalized = ((rotation % 360) + 360) % 360;
        return normalized switch { < 45 => 0, < 135 => 90, < 225 => 180, < 315 => 270, _ => 0 };
    }
}
