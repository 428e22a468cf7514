/*
 * Declares the zoom-fit and tool mode enums and the event-argument classes used around a PDF page
 * host. Each argument class takes its values in the constructor and exposes them through get-only
 * properties, so a handler can read them but not reassign them. The nullable properties can carry
 * null in place of a selection, overlay, object or text.
 */
using System.Windows;
using System.Windows.Controls;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt.Controls;

/// <summary>
/// Zoom mode for the page host: custom zoom, or fit to page or width.
/// </summary>
public enum ZoomFitMode
{
    Custom,
    Page,
    Width,
}

public enum RasterToolMode
{
    None,
    Select,
    Ink,
}

public sealed class InkStrokeCompletedEventArgs : EventArgs
{
    public InkStrokeCompletedEventArgs(IReadOnlyList<Point> pageNormalizedPoints)
    {
        // The list reference is kept as passed. IReadOnlyList only limits this view, so a caller
        // holding a mutable list can still change its contents later.
        PageNormalizedPoints = pageNormalizedPoints;
    }

    public IReadOnlyList<Point> PageNormalizedPoints { get; }
}

public sealed class RasterSelectionChangedEventArgs : EventArgs
{
    public RasterSelectionChangedEventArgs(Rect? selection)
    {
        Selection = selection;
    }

    /// <summary>
    /// Nullable, so the same event type can report either a rectangle or no rectangle.
    /// </summary>
    public Rect? Selection { get; }
}

public sealed class ZoomChangedEventArgs : EventArgs
{
    public ZoomChangedEventArgs(double zoomPercent, ZoomFitMode mode)
    {
        ZoomPercent = zoomPercent;
        Mode = mode;
    }

    public double ZoomPercent { get; }
    public ZoomFitMode Mode { get; }
}


public sealed class OverlaySelectionChangedEventArgs : EventArgs
{
    public OverlaySelectionChangedEventArgs(PdfOverlayBase? overlay)
    {
        Overlay = overlay;
    }

    public PdfOverlayBase? Overlay { get; }
}

public sealed class NativeObjectSelectionEventArgs : EventArgs
{
    public NativeObjectSelectionEventArgs(PdfNativeContentObject? item)
    {
        Item = item;
    }

    public PdfNativeContentObject? Item { get; }
}

public sealed class NativeTextInlineEditEventArgs : EventArgs
{
    public NativeTextInlineEditEventArgs(PdfNativeContentObject item, string? newText)
    {
        Item = item;
        // NewText may be null while Item may not, so handlers must allow a null text for a given
        // item.
        NewText = newText;
    }

    public PdfNativeContentObject Item { get; }
    public string? NewText { get; }
}
