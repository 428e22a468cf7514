using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;
using JALDERO.PdfDirekt.Utilities;
using static JALDERO.PdfDirekt.Tests.TestFiles;

namespace JALDERO.PdfDirekt.Tests;

public class EditorTests
{
    private readonly PdfDocumentService _pdf = new();
    private readonly PdfiumContentEditorService _content = new();

    [Fact]
    public void OrganisedWorkingPagesAreSavedInTheirNewOrderAndTheOriginalStaysUntouched()
    {
        var folder = NewFolder();
        var temp = NewFolder();
        var original = CreatePdf(folder, "Vertrag.pdf", 3);
        var originalBytes = File.ReadAllBytes(original);

        var source = _pdf.CreateWorkingCopySource(original, temp);
        Assert.StartsWith(temp, source.FullPath);
        var pages = _pdf.CreatePageItems(source).ToList();
        pages.InsertRange(1, _pdf.CreatePageItems(_pdf.CreateBlankSource(temp)));
        pages.AddRange(_pdf.CreatePageItems(_pdf.CreateSourceFromImage(CreateBmp(folder, "Foto.bmp", 40, 20), temp)));
        (pages[2], pages[3]) = (pages[3], pages[2]);
        pages[2].RotationDelta = 90;
        pages.RemoveAt(3);
        var output = Path.Combine(folder, "Vertrag_bearbeitet.pdf");
        _pdf.SavePages(pages, output);

        // The 40-pixel-wide BMP at 3780 pixels per metre (96 dpi) becomes 40 × 72 / 96 = 30
        // points.
        Assert.Equal([(300d, 0), (595d, 0), (320d, 90), (30d, 0)], ReadPages(output));
        // Edits happen only on the working copy in temp, so the original's bytes must stay
        // identical.
        Assert.Equal(originalBytes, File.ReadAllBytes(original));
    }

    [Fact]
    public void ExtractSavesOnlyThePagesOfTheRange()
    {
        var folder = NewFolder();
        var pages = _pdf.CreatePageItems(_pdf.ReadSource(CreatePdf(folder, "Akte.pdf", 3)));
        var output = Path.Combine(folder, "Akte_Auszug.pdf");

        // "2-" on three pages selects pages 2 and 3, whose widths are 310 and 320.
        _pdf.SavePages(PageRangeParser.Parse("2-", pages.Count).Select(number => pages[number - 1]), output);

        Assert.Equal([310d, 320d], ReadPages(output).Select(p => p.Width));
    }

    [Fact]
    public void OverlaysAreDrawnIntoTheSavedPage()
    {
        var folder = NewFolder();
        var page = _pdf.CreatePageItems(_pdf.ReadSource(CreatePdf(folder, "Brief.pdf", 1))).Single();
        page.Overlays.Add(new PdfTextOverlay { Text = "Freigegeben", Color = PdfTextColor.Red, X = 0.1, Y = 0.1, Width = 0.6, Height = 0.1 });
        page.Overlays.Add(new PdfShapeOverlay { ShapeKind = PdfShapeKind.Arrow, X = 0.1, Y = 0.4, Width = 0.5, Height = 0.05 });
        page.Overlays.Add(new PdfImageOverlay { ImagePath = CreateBmp(folder, "Stempel.bmp", 60, 20), AssetKind = "Stempel", X = 0.5, Y = 0.7, Width = 0.3, Height = 0.2 });
        var ink = new PdfInkOverlay { X = 0.1, Y = 0.8, Width = 0.3, Height = 0.1 };
        ink.Points.AddRange([new(0, 0), new(1, 1), new(0.5f, 0)]);
        page.Overlays.Add(ink);
        var output = Path.Combine(folder, "Brief_bearbeitet.pdf");

        _pdf.SavePages([page], output);

        var objects = _content.AnalyzePage(output, 0);
        Assert.Contains(objects, o => o.Kind == PdfNativeContentKind.Text && o.Text == "Freigegeben");
        Assert.Contains(objects, o => o.Kind == PdfNativeContentKind.Path);
        var stamp = Assert.Single(objects, o => o.Kind == PdfNativeContentKind.Image);
        // The stamp spans X 0.5 to 0.8 of the 300-point width, which is 150 to 240, with one point
        // of tolerance.
        Assert.InRange(stamp.Left, 150 - 1, 240 + 1);
        // The ink box spans x 30…120 and, counted from the bottom, y 40…80 of the 300 × 400 page: two lines in it, widened by the pen.
        Assert.Equal(2, objects.Count(o => o.Kind == PdfNativeContentKind.Path && o.Left >= 27 && o.Right <= 123 && o.Bottom >= 37 && o.Top <= 83));
    }

    [Fact]
    public void AssetLibraryImportsReplacesAndDeletesCustomAssetsBesideTheBuiltInStamps()
    {
        var folder = NewFolder();
        var library = new EditorAssetLibraryService();

        var asset = library.ImportImage(CreateBmp(folder, "Logo.bmp", 10, 10), "Firmenlogo", EditorAssetKind.Stamp);
        Assert.Contains(library.LoadAll(), a => a.Id == asset.Id && a.Name == "Firmenlogo" && a.Kind == EditorAssetKind.Stamp);

        var edited = CreateBmp(folder, "Logo_freigestellt.bmp", 20, 10);
        library.ReplaceImage(asset, edited);
        var stored = Assert.Single(library.LoadAll(), a => a.Id == asset.Id);
        Assert.Equal(File.ReadAllBytes(edited), File.ReadAllBytes(stored.FilePath!));

        library.Delete(stored);
        Assert.DoesNotContain(library.LoadAll(), a => a.Id == asset.Id);
        Assert.False(File.Exists(stored.FilePath));
        // Deleting a custom asset leaves the six built-in text stamps in place.
        Assert.Equal(6, library.LoadAll().Count(a => a.IsBuiltIn && !string.IsNullOrEmpty(a.BuiltInText)));

        // A damaged index is reported and kept, not overwritten by the next import.
        var index = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOREX", "JALDERO PDF Direkt", "EditorAssets", "assets.json");
        // On Unix, LocalApplicationData follows XDG_DATA_HOME, which TestFiles points at a fresh
        // folder, so this index belongs to this test run.
        File.WriteAllText(index, "[{ beschädigt");
        Assert.Throws<InvalidDataException>(() => library.ImportImage(edited, "Zweites Logo", EditorAssetKind.Stamp));
        Assert.Equal("[{ beschädigt", File.ReadAllText(index));
        // Removes the damaged index so other tests in the same process can import again.
        File.Delete(index);
    }

    [Fact]
    public void AssetLibraryRefusesFilesThatAreNoImages()
    {
        var file = Path.Combine(NewFolder(), "Unterschrift.txt");
        File.WriteAllText(file, "keine Grafik");

        Assert.Throws<InvalidDataException>(() => new EditorAssetLibraryService().ImportImage(file, "Unterschrift", EditorAssetKind.Signature));
    }

    [Fact]
    public void PdfContentIsFoundReplacedMovedAndDeletedInTheWorkingCopy()
    {
        var original = CreatePdf(NewFolder(), "Angebot.pdf", 1, "Preis 100 EUR");
        var path = _pdf.CreateWorkingCopySource(original, NewFolder()).FullPath;
        Assert.True(_content.IsAvailable);

        var text = Assert.Single(_content.AnalyzePage(path, 0), o => o.Kind == PdfNativeContentKind.Text);
        Assert.Equal("Preis 100 EUR", text.Text);

        _content.ReplaceTextSmart(path, 0, text.ObjectIndex, "Preis 10 EUR");
        var replaced = Assert.Single(_content.AnalyzePage(path, 0), o => o.Kind == PdfNativeContentKind.Text);
        Assert.Equal("Preis 10 EUR", replaced.Text);

        // Offsets are in PDF points with y counted upward, so -10 moves the text down and Bottom
        // drops by 10.
        _content.MoveObject(path, 0, replaced.ObjectIndex, 20, -10);
        var moved = Assert.Single(_content.AnalyzePage(path, 0), o => o.Kind == PdfNativeContentKind.Text);
        Assert.Equal(replaced.Left + 20, moved.Left, 1);
        Assert.Equal(replaced.Bottom - 10, moved.Bottom, 1);

        _content.DeleteObjects(path, 0, [moved.ObjectIndex]);
        Assert.DoesNotContain(_content.AnalyzePage(path, 0), o => o.Kind == PdfNativeContentKind.Text);
        // The edits went to the working copy, so the original still holds the old text.
        Assert.Contains("Preis 100 EUR", _content.AnalyzePage(original, 0).Select(o => o.Text));
    }

    [Fact]
    public void PdfContentEditsRefuseAnObjectThatNoLongerExists()
    {
        var path = CreatePdf(NewFolder(), "Notiz.pdf", 1, "Text");
        var count = _content.AnalyzePage(path, 0).Count;

        // count is one past the last valid object index.
        Assert.Throws<ArgumentOutOfRangeException>(() => _content.MoveObject(path, 0, count, 5, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => _content.DeleteObjects(path, 0, [count]));
    }

    [Fact]
    public void PageRangeParserReadsOpenEndsAllAndMergesDuplicates()
    {
        // "-3" opens at page 1, and "8-" runs to the page count of 10.
        Assert.Equal([1, 2, 3, 5, 8, 9, 10], PageRangeParser.Parse("-3, 5, 8-", 10));
        Assert.Equal([1, 2, 3], PageRangeParser.Parse("alle", 3));
        // Overlapping and repeated pages appear once each, in ascending order.
        Assert.Equal([2, 3, 4], PageRangeParser.Parse("2-4,3,4", 5));
    }

    [Theory]
    [InlineData("4-2")]
    [InlineData("11")]
    [InlineData("8-12")]
    [InlineData("0")]
    [InlineData(" ")]
    public void PageRangeParserRefusesReversedOutOfRangeAndEmptyRanges(string range)
    {
        // Pages are 1-based and capped at the count, so "0", "11" and "8-12" fail, as do a
        // reversed range and a blank input.
        Assert.Throws<FormatException>(() => PageRangeParser.Parse(range, 10));
    }
}
