using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JALDERO.PdfDirekt.Models;

namespace JALDERO.PdfDirekt.Services;

/// <summary>
/// Erzeugt professionelle Stempelbilder ohne externe Photoshop-/Gimp-Abhängigkeit.
/// Die Grafik wird als transparente PNG gespeichert.
/// Mehrzeilige Texte werden technisch zentriert; keine Handskizzen-/Handwriting-Schrift.
/// </summary>
public sealed class StampImageGenerator
{
    public string CreatePng(StampDefinition definition, string targetDirectory)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Directory.CreateDirectory(targetDirectory);

        var round = definition.Shape == StampShape.Round;
        // Für starke Stempelabdrücke muss die Vorlage deutlich größer sein als das finale PDF-Objekt.
        var width = round ? 1400 : 2200;
        var height = round ? 1400 : 760;
        var dpi = 96.0;

        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            var ink = InkBrush(definition.InkColor);
            var pen = new Pen(ink, round ? 13 : 11);
            pen.Freeze();

            if (round) DrawRoundStamp(dc, definition, ink, pen, width, height);
            else DrawRectangleStamp(dc, definition, ink, pen, width, height);
        }

        var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();

        var filename = Path.Combine(targetDirectory, $"FL_Stempel_{Guid.NewGuid():N}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
        return filename;
    }

    private static void DrawRectangleStamp(DrawingContext dc, StampDefinition d, Brush ink, Pen pen, double width, double height)
    {
        var outer = new Rect(28, 28, width - 56, height - 56);
        dc.DrawRoundedRectangle(null, pen, outer, 28, 28);

        var inner = new Rect(51, 51, width - 102, height - 102);
        var thinPen = new Pen(ink, 5);
        dc.DrawRoundedRectangle(null, thinPen, inner, 20, 20);

        var companyHeight = 120;
        var company = Clean(d.Company, "FIRMA");
        DrawCenteredText(dc, company, 88, FontWeights.Bold, ink, width, 112, companyHeight);

        DrawCenteredText(dc, Clean(d.Line2, ""), 54, FontWeights.SemiBold, ink, width, 258, 80);
        DrawCenteredText(dc, Clean(d.Line3, ""), 45, FontWeights.Normal, ink, width, 354, 70);

        if (!string.IsNullOrWhiteSpace(d.CenterText))
        {
            var line = new Pen(ink, 4);
            dc.DrawLine(line, new Point(145, 485), new Point(width - 145, 485));
            DrawCenteredText(dc, Clean(d.CenterText), 66, FontWeights.Bold, ink, width, 510, 95);
        }
    }

    private static void DrawRoundStamp(DrawingContext dc, StampDefinition d, Brush ink, Pen pen, double width, double height)
    {
        var center = new Point(width / 2, height / 2);
        var outerR = Math.Min(width, height) / 2 - 38;
        dc.DrawEllipse(null, pen, center, outerR, outerR);
        dc.DrawEllipse(null, new Pen(ink, 5), center, outerR - 34, outerR - 34);

        var company = Clean(d.Company, "FIRMA");
        DrawCenteredText(dc, company, 74, FontWeights.Bold, ink, width, 235, 110);
        DrawCenteredText(dc, Clean(d.Line2, ""), 47, FontWeights.SemiBold, ink, width, 390, 74);

        if (!string.IsNullOrWhiteSpace(d.CenterText))
        {
            dc.DrawLine(new Pen(ink, 5), new Point(285, 690), new Point(width - 285, 690));
            DrawCenteredText(dc, Clean(d.CenterText), 78, FontWeights.Bold, ink, width, 715, 120);
            dc.DrawLine(new Pen(ink, 5), new Point(285, 830), new Point(width - 285, 830));
        }

        DrawCenteredText(dc, Clean(d.Line3, ""), 43, FontWeights.Normal, ink, width, 930, 90);
    }

    private static void DrawCenteredText(DrawingContext dc, string text, double fontSize, FontWeight weight, Brush brush, double canvasWidth, double top, double maxHeight)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        var typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, weight, FontStretches.Normal);
        var formatted = new FormattedText(
            text.Trim(),
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            pixelsPerDip: 1.0)
        {
            TextAlignment = TextAlignment.Center,
            MaxTextWidth = Math.Max(100, canvasWidth - 180),
            MaxTextHeight = maxHeight,
            Trimming = TextTrimming.CharacterEllipsis
        };

        dc.DrawText(formatted, new Point(90, top));
    }

    private static string Clean(string value, string fallback = "")
    {
        if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return fallback;
    }
    private static Brush InkBrush(StampInkColor color)
    {
        var rgb = color switch
        {
            StampInkColor.Red => Color.FromRgb(183, 28, 28),
            StampInkColor.Black => Color.FromRgb(30, 35, 40),
            _ => Color.FromRgb(28, 74, 142)
        };
        var brush = new SolidColorBrush(rgb);
        brush.Freeze();
        return brush;
    }
}
