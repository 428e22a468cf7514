/*
 * Declares the enum choices for PDF content kinds, text alignment, color and placement, stamp ink
 * and shape, editor asset kinds and drawable shapes. None sets explicit values, so each starts at
 * zero.
 */
namespace JALDERO.PdfDirekt.Models;

public enum PdfNativeContentKind
{
    /// <summary>
    /// Unknown is zero, so an unset field of this type reads as Unknown.
    /// </summary>
    Unknown,
    Text,
    Path,
    Image,
    Shading,
    Form,
}

public enum PdfTextAlignment
{
    Left,
    Center,
    Right,
}

public enum PdfTextColor
{
    Black,
    Blue,
    Red,
    Green,
    Gray,
    White,
}

public enum StampInkColor
{
    Blue,
    Red,
    Black,
}

public enum StampShape
{
    Rectangle,
    Round,
}

public enum PdfTextPlacement
{
    TopLeft,
    TopCenter,
    TopRight,
    Center,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum EditorAssetKind
{
    Stamp,
    Signature,
    Initials,
}

public enum PdfShapeKind
{
    Rectangle,
    Ellipse,
    Line,
    Arrow,
    Highlight,
    Whiteout,
}
