namespace JALDERO.PdfDirekt.Models;

/// <summary>
/// Library entry; FilePath and BuiltInText are optional, and the strings default to empty, not
/// null.
/// </summary>
public sealed class EditorAsset
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public EditorAssetKind Kind { get; set; }
    public string? FilePath { get; set; }
    public bool IsBuiltIn { get; set; }
    public string? BuiltInText { get; set; }
}

/// <summary>
/// All text lines default to empty strings, never null.
/// </summary>
public sealed class StampDefinition
{
    public string LibraryName { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    public string Line2 { get; set; } = string.Empty;
    public string Line3 { get; set; } = string.Empty;
    public string CenterText { get; set; } = string.Empty;
    public StampShape Shape { get; set; }
    public StampInkColor InkColor { get; set; }
}
