using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;
using static JALDERO.PdfDirekt.Tests.TestFiles;

namespace JALDERO.PdfDirekt.Tests;

public class ShellActionTests
{
    private readonly PdfDocumentService _pdf = new();

    [Fact]
    public void ParseReadsTheActionAndTreatsEveryOtherArgumentAsAFile()
    {
        // The action is trimmed and lower-cased; everything after it counts as a file.
        var batch = ShellLaunchRequest.Parse(["--shell-batch", " Merge ", "a.pdf", "b.pdf"]);
        Assert.Equal("merge", batch.Action);
        Assert.Equal(["a.pdf", "b.pdf"], batch.Files);

        // Without --shell-batch the action is empty, and every argument is a file.
        var plain = ShellLaunchRequest.Parse(["c.pdf"]);
        Assert.Equal(string.Empty, plain.Action);
        Assert.Equal(["c.pdf"], plain.Files);
    }

    [Fact]
    public void SplitWritesOneFilePerPageIntoTheSeitenFolder()
    {
        var folder = NewFolder();
        var file = CreatePdf(folder, "Bericht.pdf", 2);
        var output = Path.Combine(folder, "Bericht_Seiten");

        var files = _pdf.SplitIntoSinglePages(file, output);

        // Names are the source name plus "_Seite_" and a three-digit number starting at 001.
        Assert.Equal([Path.Combine(output, "Bericht_Seite_001.pdf"), Path.Combine(output, "Bericht_Seite_002.pdf")], files);
        Assert.Equal([(300d, 0)], ReadPages(files[0]));
        Assert.Equal([(310d, 0)], ReadPages(files[1]));
    }

    [Fact]
    public void RotateLeftWritesARotatedCopyAndLeavesTheOriginal()
    {
        var folder = NewFolder();
        var file = CreatePdf(folder, "Scan.pdf", 2);
        var pages = _pdf.CreatePageItems(_pdf.ReadSource(file)).ToList();
        foreach (var page in pages)
            page.RotationDelta = -90;

        var destination = Path.Combine(folder, "Scan_gedreht_links.pdf");
        _pdf.SavePages(pages, destination);

        // A delta of -90 from 0 is stored as Rotate 270.
        Assert.Equal([(300d, 270), (310d, 270)], ReadPages(destination));
        Assert.Equal([(300d, 0), (310d, 0)], ReadPages(file));
    }

    [Fact]
    public void QuickMergeKeepsTheDocumentsAndTheirPagesInOrder()
    {
        var folder = NewFolder();
        var first = _pdf.ReadSource(CreatePdf(folder, "a.pdf", 2));
        var second = _pdf.ReadSource(CreatePdf(folder, "b.pdf", 1));
        var output = Path.Combine(folder, "merged.pdf");

        // The second document comes first, so the widths are 300, then 300 and 310 from the first.
        _pdf.SavePages(new[] { second, first }.SelectMany(d => _pdf.CreatePageItems(d)), output);

        Assert.Equal([300d, 300d, 310d], ReadPages(output).Select(p => p.Width));
    }

    [Fact]
    public async Task TwoExplorerCallsForOneActionGiveOneLeaderWithBothFiles()
    {
        var folder = NewFolder();
        var files = new[] { CreatePdf(folder, "x.pdf", 1), CreatePdf(folder, "y.pdf", 1) };

        // Each call stands for one Explorer process: its own thread, started at once.
        var results = await Task.WhenAll(files.Select(file => Task.Factory.StartNew(() =>
            ShellBatchCoordinator.TryCollect(["--shell-batch", "merge", file], out var result) ? result : null, TaskCreationOptions.LongRunning)));

        Assert.All(results, Assert.NotNull);
        var leader = Assert.Single(results, r => r!.IsLeader)!;
        Assert.Equal("merge", leader.Action);
        // Arrival order is not fixed, so only the set of files is compared.
        Assert.Equal(files.Order(), leader.Files.Order());
    }

    [Fact]
    public void ExplorerMenuDefaultsFollowTheCatalogAndEachCommandCanBeSwitched()
    {
        var settings = ShellSettingsService.CreateDefaults();

        Assert.Equal(ShellSettingsService.CommandCatalog.Select(c => (c.Id, c.DefaultOrder, c.DefaultPlacement)),
            settings.CommandLayout.Select(l => (l.CommandId, l.Order, l.Placement)));
        foreach (var command in ShellSettingsService.CommandCatalog)
        {
            Assert.Equal(command.DefaultEnabled, ShellSettingsService.GetEnabled(settings, command.Id));
            // Each command is read before and after its own toggle, so switching one command must
            // not change the next command's default.
            ShellSettingsService.SetEnabled(settings, command.Id, !command.DefaultEnabled);
            Assert.Equal(!command.DefaultEnabled, ShellSettingsService.GetEnabled(settings, command.Id));
        }
    }

    [Fact]
    public void ReadSourceRefusesMissingAndNonPdfFiles()
    {
        var folder = NewFolder();
        var text = Path.Combine(folder, "notiz.txt");
        File.WriteAllText(text, "kein PDF");

        Assert.Throws<FileNotFoundException>(() => _pdf.ReadSource(Path.Combine(folder, "fehlt.pdf")));
        // An existing file that is not a PDF is refused with NotSupportedException, not
        // FileNotFoundException.
        Assert.Throws<NotSupportedException>(() => _pdf.ReadSource(text));
    }

    [Fact]
    public void SavePagesRefusesAnEmptySelection()
    {
        var error = Assert.Throws<InvalidOperationException>(() => _pdf.SavePages([], Path.Combine(NewFolder(), "leer.pdf")));
        Assert.Contains("keine Seiten", error.Message);
    }
}
