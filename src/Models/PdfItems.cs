namespace JALDERO.PdfDirekt.Models;

public sealed class PdfSourceItem
{
    public string FullPath { get; set; } = string.Empty;
    public string OriginalPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public int PageCount { get; set; }
}

public sealed class PdfPageItem
{
    public string SourcePath { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    /// <summary>
    /// Zero-based; OriginalPageNumber is one-based, so index 0 is page 1.
    /// </summary>
    public int SourcePageIndex { get; set; }
    public double PageWidthPoints { get; set; }
    public double PageHeightPoints { get; set; }
    /// <summary>
    /// Degrees; the Explorer rotate actions set -90 or +90 on every page.
    /// </summary>
    public int RotationDelta { get; set; }
    public List<PdfOverlayBase> Overlays { get; } = new();
    public int OriginalPageNumber => SourcePageIndex + 1;
}

/// <summary>
/// Einfügung auf einer Seite. Position und Größe sind Anteile der Seite (0 bis 1), die Drehung in Grad.
/// </summary>
public abstract class PdfOverlayBase
{
    /// <summary>
    /// Example: X = 0.5 on a page 595 points wide puts the left edge at 297.5 points.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Rotation { get; set; }
}

public sealed class PdfTextOverlay : PdfOverlayBase
{
    public string Text { get; set; } = string.Empty;
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public PdfTextAlignment Alignment { get; set; }
    public PdfTextColor Color { get; set; }
}

public sealed class PdfImageOverlay : PdfOverlayBase
{
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>"Stempel", "Unterschrift", "Initialen" oder leer für ein frei eingefügtes Bild.</summary>
    public string AssetKind { get; set; } = string.Empty;
}

public sealed class PdfInkOverlay : PdfOverlayBase
{
    /// <summary>Punkte als Anteile des Einfügungsrahmens (0 bis 1).</summary>
    public List<System.Drawing.PointF> Points { get; } = new();
    public PdfTextColor Color { get; set; }
    /// <summary>
    /// Default stroke width in the same units as PdfShapeOverlay, whose default is 2.
    /// </summary>
    public double StrokeWidth { get; set; } = 1.5;
}

public sealed class PdfShapeOverlay : PdfOverlayBase
{
    public PdfShapeKind ShapeKind { get; set; }
    public double StrokeWidth { get; set; } = 2;
}

public sealed class PdfNativeContentObject
{
    public int ObjectIndex { get; set; }
    public PdfNativeContentKind Kind { get; set; }
    /// <summary>
    /// The four edges give the bounding box; PageWidth and PageHeight give the size of the page it
    /// was read from.
    /// </summary>
    public float Left { get; set; }
    public float Bottom { get; set; }
    public float Right { get; set; }
    public float Top { get; set; }
    public string Text { get; set; } = string.Empty;
    public float FontSize { get; set; }
    /// <summary>
    /// Fill colour as separate red, green, blue and alpha components.
    /// </summary>
    public uint FillRed { get; set; }
    public uint FillGreen { get; set; }
    public uint FillBlue { get; set; }
    public uint FillAlpha { get; set; }
    public float PageWidth { get; set; }
    public float PageHeight { get; set; }
}
