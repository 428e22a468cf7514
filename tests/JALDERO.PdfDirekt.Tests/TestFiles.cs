using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JALDERO.PdfDirekt.Tests;

internal static class TestFiles
{
    /// <summary>
    /// Runs before any test in this assembly, so no service starts without the font resolver and
    /// the separate data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Hier gibt es keine Windows-Schriften; die Programmdaten landen in einem eigenen Ordner.
        GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
    }

    public static string NewFolder()
    {
        // A GUID per folder keeps parallel tests from sharing files; the folders are not deleted.
        var path = Path.Combine(Path.GetTempPath(), "PdfDirektTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Page i is 300 + 10·i points wide, so the order of pages can be read back from their widths.</summary>
    public static string CreatePdf(string folder, string name, int pages, string? text = null)
    {
        var path = Path.Combine(folder, name);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(300 + 10 * i);
            page.Height = XUnit.FromPoint(400);
            if (text is null) continue;
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString(text, new XFont("Arial", 14), XBrushes.Black, 40, 100);
        }
        document.Save(path);
        return path;
    }

    /// <summary>A 24-bit BMP of one colour.</summary>
    public static string CreateBmp(string folder, string name, int width, int height)
    {
        // BMP rows are padded to a multiple of 4 bytes: width 10 gives 30 bytes and a stride of
        // 32.
        var stride = (width * 3 + 3) / 4 * 4;
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, name)));
        writer.Write((byte)'B');
        writer.Write((byte)'M');
        // The file size is the 14-byte file header plus the 40-byte info header (54 bytes), plus
        // the pixel rows.
        writer.Write(54 + stride * height);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        // A positive height means the rows are stored bottom-up.
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)24);
        // These are no compression, an image size of 0 (allowed when uncompressed), 3780 pixels
        // per metre (96 dpi) on both axes, and no palette.
        foreach (var value in new[] { 0, 0, 3780, 3780, 0, 0 })
            writer.Write(value);
        for (var row = 0; row < height; row++)
        {
            for (var x = 0; x < width; x++)
                writer.Write(new byte[] { 200, 60, 20 });
            writer.Write(new byte[stride - width * 3]);
        }
        return Path.Combine(folder, name);
    }

    public static (double Width, int Rotate)[] ReadPages(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Widths are rounded to whole points so they compare exactly.
        return document.Pages.Cast<PdfPage>().Select(p => (Math.Round(p.Width.Point), p.Rotate)).ToArray();
    }
}
