/*
 * Edits single objects on PDF pages through the native PDFium library and writes each change back
 * to the file it came from. AnalyzePage reads every object on a page and reports its index, kind,
 * bounds, fill colour and, for text, its content and size; the edit methods then take such an
 * index. Each edit runs inside MutatePage or its batch variant in DeleteObjects, which load the
 * whole file into pinned memory, change one page, regenerate its content stream, save into a
 * sibling temporary file and move that over the original. All native calls are serialized through
 * one static lock, and the library is initialized once on first use under that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JALDERO.PdfDirekt.Models;

namespace JALDERO.PdfDirekt.Services;

public sealed class PdfiumContentEditorService
{
    /// <summary>
    /// One process-wide lock for every PDFium call and for the initialization flag; every public
    /// entry point that touches Native takes it before EnsureInitialized.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Set only after FPDF_InitLibrary returns, so a failed native load leaves it false and the
    /// next call tries again.
    /// </summary>
    private static bool _initialized;

    public bool IsAvailable
    {
        get
        {
            // Reports false only when the native library or an entry point cannot be loaded or has
            // the wrong format; any other exception still propagates to the caller.
            try
            {
                lock (Sync)
                {
                    EnsureInitialized();
                }
                return true;
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns one entry per non-null object, whose ObjectIndex is the object's position in the
    /// page's list, the value the edit methods expect; indices shift after deletions or text
    /// replacement, so a list must be re-read after each edit.
    /// </summary>
    public IReadOnlyList<PdfNativeContentObject> AnalyzePage(string pdfPath, int pageIndex)
    {
        lock (Sync)
        {
            // Both EnsureInitialized and the document open run under the lock, and the using
            // disposes the document after the page is closed in the finally below.
            EnsureInitialized();
            using var document = OpenDocument(pdfPath);

            var page = Native.FPDF_LoadPage(document.Document, pageIndex);
            if (page == IntPtr.Zero)
            {
                throw new InvalidDataException("Die PDF-Seite konnte von PDFium nicht geladen werden.");
            }

            try
            {
                // A zero text page is tolerated: text objects then keep an empty string and a font
                // size of 0.
                var textPage = Native.FPDFText_LoadPage(page);
                try
                {
                    // Width and height are held at no less than 1 point, so a zero or negative
                    // native result is never reported.
                    var pageWidth = Math.Max(1f, Native.FPDF_GetPageWidthF(page));
                    var pageHeight = Math.Max(1f, Native.FPDF_GetPageHeightF(page));
                    // A negative count from the native side becomes 0, yielding an empty list.
                    var count = Math.Max(0, Native.FPDFPage_CountObjects(page));
                    var objects = new List<PdfNativeContentObject>(count);

                    for (var index = 0; index < count; index++)
                    {
                        var pageObject = Native.FPDFPage_GetObject(page, index);
                        if (pageObject == IntPtr.Zero)
                        {
                            continue;
                        }

                        // The native type number is cast straight onto the enum, so the enum
                        // values must mirror PDFium's object type numbers.
                        var kind = (PdfNativeContentKind)Native.FPDFPageObj_GetType(pageObject);
                        Native.FPDFPageObj_GetBounds(pageObject, out var left, out var bottom, out var right, out var top);

                        var text = string.Empty;
                        var fontSize = 0f;
                        uint red = 24;
                        uint green = 31;
                        uint blue = 42;
                        uint alpha = 255;
                        Native.FPDFPageObj_GetFillColor(pageObject, out red, out green, out blue, out alpha);

                        // Text and font size are read only for text objects; every other kind
                        // keeps an empty string and a size of 0.
                        if (kind == PdfNativeContentKind.Text && textPage != IntPtr.Zero)
                        {
                            text = ReadTextObject(pageObject, textPage);
                            Native.FPDFTextObj_GetFontSize(pageObject, out fontSize);
                        }

                        objects.Add(new PdfNativeContentObject
                        {
                            ObjectIndex = index,
                            Kind = kind,
                            Left = left,
                            Bottom = bottom,
                            Right = right,
                            Top = top,
                            Text = text,
                            FontSize = fontSize,
                            FillRed = red,
                            FillGreen = green,
                            FillBlue = blue,
                            FillAlpha = alpha,
                            PageWidth = pageWidth,
                            PageHeight = pageHeight
                        });
                    }

                    return objects;
                }
                finally
                {
                    // The text page is closed before the page it was loaded from, because the
                    // outer finally closes the page afterwards.
                    if (textPage != IntPtr.Zero)
                    {
                        Native.FPDFText_ClosePage(textPage);
                    }
                }
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Writes new text into the existing text object with its own font, failing if that font cannot
    /// represent the text; a missing or non-positive fontSize keeps the current size, any other
    /// size is held between 1 and 300, and the fill colour is always written fully opaque.
    /// </summary>
    public void ReplaceText(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        string newText,
        float? fontSize = null,
        uint red = 24,
        uint green = 31,
        uint blue = 42)
    {
        // Rejected before any file access, so a blank string never opens or rewrites the file.
        if (string.IsNullOrWhiteSpace(newText))
        {
            throw new ArgumentException("Der neue Text darf nicht leer sein.", nameof(newText));
        }

        MutatePage(pdfPath, pageIndex, objectIndex, (_, _, pageObject) =>
        {
            // The selected object must be a text object; any other kind aborts before the file is
            // rewritten.
            if (Native.FPDFPageObj_GetType(pageObject) != (int)PdfNativeContentKind.Text)
            {
                throw new InvalidOperationException("Das ausgewählte PDF-Objekt ist kein Textobjekt.");
            }

            // FPDFText_SetText reads a NUL-terminated UTF-16 string from unmanaged memory, which
            // is freed in the finally whether or not the call succeeds.
            var textBuffer = Marshal.StringToHGlobalUni(newText + '\0');
            try
            {
                if (Native.FPDFText_SetText(pageObject, textBuffer) == 0)
                {
                    throw new InvalidOperationException(
                        "Der vorhandene PDF-Font kann diesen Text nicht direkt übernehmen. "
                        + "Nutze für diese Stelle 'Text darüberlegen' oder später den Kompatibilitätsmodus.");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(textBuffer);
            }

            // Example: 500 becomes 300, 0.5 becomes 1, and null, 0 or -3 leave the size unchanged.
            if (fontSize is > 0)
            {
                Native.FPDFTextObj_SetFontSize(pageObject, Math.Clamp(fontSize.Value, 1f, 300f));
            }

            Native.FPDFPageObj_SetFillColor(pageObject, red, green, blue, 255);
        });
    }

    /// <summary>
    /// Like ReplaceText, but when the existing font cannot take the text the object is swapped for
    /// a new Helvetica text object; returns true only in that fallback case, false when the text
    /// went into the original object.
    /// </summary>
    public bool ReplaceTextSmart(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        string newText,
        float? fontSize = null,
        uint red = 24,
        uint green = 31,
        uint blue = 42)
    {
        if (string.IsNullOrWhiteSpace(newText))
        {
            throw new ArgumentException("Der neue Text darf nicht leer sein.", nameof(newText));
        }

        // Captured by the lambda and set only after the replacement object is inserted, so any
        // exception leaves it false and the file untouched.
        var usedCompatibilityFont = false;

        MutatePage(pdfPath, pageIndex, objectIndex, (document, page, pageObject) =>
        {
            if (Native.FPDFPageObj_GetType(pageObject) != (int)PdfNativeContentKind.Text)
            {
                throw new InvalidOperationException("Das ausgewählte PDF-Objekt ist kein Textobjekt.");
            }

            // Size resolution order: a positive requested size clamped to 1..300, else the
            // object's own size clamped the same way, else 12. Example: fontSize null with an
            // original size of 0.5 gives 1; fontSize null and an unreadable size gives 12.
            var requestedSize = fontSize is > 0 ? Math.Clamp(fontSize.Value, 1f, 300f) : 0f;

            if (requestedSize <= 0 && Native.FPDFTextObj_GetFontSize(pageObject, out var originalSize) != 0)
            {
                requestedSize = Math.Clamp(originalSize, 1f, 300f);
            }

            if (requestedSize <= 0)
            {
                requestedSize = 12f;
            }

            // Fast path: the original object keeps its font and position, and only size and colour
            // are rewritten.
            if (TrySetText(pageObject, newText))
            {
                Native.FPDFTextObj_SetFontSize(pageObject, requestedSize);
                Native.FPDFPageObj_SetFillColor(pageObject, red, green, blue, 255);
                return;
            }

            // Only the lower-left corner of the old object's bounds is kept; the replacement is
            // placed there.
            Native.FPDFPageObj_GetBounds(
                pageObject,
                out var left,
                out var bottom,
                out _,
                out _);

            var fontName = Marshal.StringToHGlobalAnsi("Helvetica");
            var replacement = IntPtr.Zero;

            try
            {
                // Helvetica is one of the standard PDF fonts, so PDFium can create it without
                // embedding a font file; the size is fixed here at creation.
                replacement = Native.FPDFPageObj_NewTextObj(document, fontName, requestedSize);
                if (replacement == IntPtr.Zero)
                {
                    throw new InvalidOperationException("PDFium konnte kein kompatibles Textobjekt erzeugen.");
                }

                // On failure the object is destroyed and the local cleared first, so the finally
                // does not destroy it a second time.
                if (!TrySetText(replacement, newText))
                {
                    Native.FPDFPageObj_Destroy(replacement);
                    replacement = IntPtr.Zero;
                    throw new InvalidOperationException("Der neue Text konnte auch mit dem Kompatibilitätsfont nicht erzeugt werden.");
                }

                Native.FPDFPageObj_SetFillColor(replacement, red, green, blue, 255);
                // A pure translation by the old object's left and bottom edges, moving the new
                // object from the page origin to that corner.
                Native.FPDFPageObj_Transform(replacement, 1, 0, 0, 1, left, bottom);

                // The old object is removed before anything is inserted; if removal fails the
                // replacement is still owned here and the finally destroys it.
                if (Native.FPDFPage_RemoveObject(page, pageObject) == 0)
                {
                    throw new InvalidOperationException("Das alte Textobjekt konnte nicht ersetzt werden.");
                }

                // Once removed from the page, the old object belongs to this code and must be
                // destroyed explicitly.
                Native.FPDFPageObj_Destroy(pageObject);
                // The inserted object joins the end of the page's object list, so its index
                // differs from the one the caller passed in.
                Native.FPDFPage_InsertObject(page, replacement);
                // Ownership has passed to the page, so clearing the local keeps the finally from
                // destroying an object the page now holds.
                replacement = IntPtr.Zero;
                usedCompatibilityFont = true;
            }
            finally
            {
                Marshal.FreeHGlobal(fontName);

                if (replacement != IntPtr.Zero)
                {
                    Native.FPDFPageObj_Destroy(replacement);
                }
            }
        });

        return usedCompatibilityFont;
    }

    /// <summary>
    /// Scales an object while its lower-left bounds corner stays fixed; each factor is held between
    /// 0.05 and 20, so 0 or a negative value becomes 0.05.
    /// </summary>
    public void ScaleObject(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        double scaleX,
        double scaleY)
    {
        scaleX = Math.Clamp(scaleX, 0.05, 20);
        scaleY = Math.Clamp(scaleY, 0.05, 20);

        MutatePage(pdfPath, pageIndex, objectIndex, (_, _, pageObject) =>
        {
            Native.FPDFPageObj_GetBounds(
                pageObject,
                out var left,
                out var bottom,
                out _,
                out _);

            // The matrix maps x to scaleX * x + left * (1 - scaleX), which leaves x = left
            // unchanged. Example: left 100, scaleX 2 gives an offset of -100, so 100 stays 100 and
            // 150 moves to 200.
            Native.FPDFPageObj_Transform(
                pageObject,
                scaleX,
                0,
                0,
                scaleY,
                left * (1 - scaleX),
                bottom * (1 - scaleY));
        });
    }

    /// <summary>
    /// Rotates an object about the centre of its bounding box; positive degrees turn
    /// counter-clockwise in PDF's y-up page space.
    /// </summary>
    public void RotateObject(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);

        MutatePage(pdfPath, pageIndex, objectIndex, (_, _, pageObject) =>
        {
            Native.FPDFPageObj_GetBounds(
                pageObject,
                out var left,
                out var bottom,
                out var right,
                out var top);

            // The translation e and f is chosen so the centre maps onto itself. Example: 90
            // degrees, centre (50, 50) gives cos 0, sin 1, e 100 and f 0; the point (100, 50) then
            // maps to (-50 + 100, 100 + 0) = (50, 100).
            var centerX = (left + right) / 2.0;
            var centerY = (bottom + top) / 2.0;
            var e = centerX - cos * centerX + sin * centerY;
            var f = centerY - sin * centerX - cos * centerY;

            Native.FPDFPageObj_Transform(
                pageObject,
                cos,
                sin,
                -sin,
                cos,
                e,
                f);
        });
    }

    /// <summary>
    /// Same NUL-terminated UTF-16 buffer handling as ReplaceText, but reports failure as false
    /// instead of throwing, so ReplaceTextSmart can fall back to a new font.
    /// </summary>
    private static bool TrySetText(IntPtr textObject, string text)
    {
        var buffer = Marshal.StringToHGlobalUni(text + '\0');
        try
        {
            return Native.FPDFText_SetText(textObject, buffer) != 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Removes one object and destroys it; every later object on the page then moves down one
    /// index.
    /// </summary>
    public void DeleteObject(string pdfPath, int pageIndex, int objectIndex)
    {
        MutatePage(pdfPath, pageIndex, objectIndex, (_, page, pageObject) =>
        {
            if (Native.FPDFPage_RemoveObject(page, pageObject) == 0)
            {
                throw new InvalidOperationException("Das PDF-Objekt konnte nicht entfernt werden.");
            }

            Native.FPDFPageObj_Destroy(pageObject);
        });
    }

    /// <summary>
    /// Removes several objects in one load-and-save cycle instead of rewriting the file once per
    /// object.
    /// </summary>
    public void DeleteObjects(
        string pdfPath,
        int pageIndex,
        IEnumerable<int> objectIndices)
    {
        // Duplicates are dropped and indices sorted high to low, so removing one object never
        // shifts an index still waiting to be removed. Example: {1, 3, 3} becomes [3, 1]. A null
        // or empty input returns without touching the file.
        var orderedIndices = objectIndices?
            .Distinct()
            .OrderByDescending(index => index)
            .ToArray() ?? Array.Empty<int>();

        if (orderedIndices.Length == 0)
        {
            return;
        }

        lock (Sync)
        {
            EnsureInitialized();

            // The temporary file sits next to the target so the final move stays on the same
            // volume; a leftover from an earlier failed run is deleted first.
            var path = Path.GetFullPath(pdfPath);
            var temporaryPath = path + ".flpdftmp";
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            using (var document = OpenDocument(path))
            {
                var page = Native.FPDF_LoadPage(document.Document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    throw new InvalidDataException(
                        "Die PDF-Seite konnte von PDFium nicht geladen werden.");
                }

                try
                {
                    var count = Native.FPDFPage_CountObjects(page);
                    // Any out-of-range index aborts the whole batch before saving, so the file on
                    // disk is either fully updated or not changed at all.
                    foreach (var objectIndex in orderedIndices)
                    {
                        if (objectIndex < 0 || objectIndex >= count)
                        {
                            throw new ArgumentOutOfRangeException(
                                nameof(objectIndices),
                                "Mindestens ein PDF-Objekt existiert nicht mehr.");
                        }

                        var pageObject = Native.FPDFPage_GetObject(page, objectIndex);
                        if (pageObject == IntPtr.Zero)
                        {
                            throw new InvalidDataException(
                                "Ein PDF-Objekt konnte nicht geladen werden.");
                        }

                        if (Native.FPDFPage_RemoveObject(page, pageObject) == 0)
                        {
                            throw new InvalidOperationException(
                                "Ein PDF-Objekt konnte nicht entfernt werden.");
                        }

                        Native.FPDFPageObj_Destroy(pageObject);
                        // Keeps the range check in step with the shrinking object list as each
                        // removal succeeds.
                        count--;
                    }

                    if (Native.FPDFPage_GenerateContent(page) == 0)
                    {
                        throw new InvalidOperationException(
                            "Der geänderte Seiteninhalt konnte nicht neu erzeugt werden.");
                    }

                    SaveDocument(document.Document, temporaryPath);
                }
                finally
                {
                    Native.FPDF_ClosePage(page);
                }

                // The document is closed and its buffer unpinned before the move; a later Dispose
                // from the using is then a no-op.
                document.CloseNow();
                File.Move(temporaryPath, path, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Translates an object by the given distances in PDF points; positive Y moves it up, because
    /// PDF page space grows upward.
    /// </summary>
    public void MoveObject(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        double deltaXPoints,
        double deltaYPoints)
    {
        MutatePage(
            pdfPath,
            pageIndex,
            objectIndex,
            (_, _, pageObject) =>
                Native.FPDFPageObj_Transform(
                    pageObject,
                    1,
                    0,
                    0,
                    1,
                    deltaXPoints,
                    deltaYPoints));
    }

    /// <summary>
    /// Shared pipeline for single-object edits: checks the index against the current object count,
    /// hands the document, page and object handles to the mutation, regenerates the page content,
    /// saves to the temporary file and replaces the original. An exception from the mutation skips
    /// saving and the move, so the original file is left as it was.
    /// </summary>
    private static void MutatePage(
        string pdfPath,
        int pageIndex,
        int objectIndex,
        Action<IntPtr, IntPtr, IntPtr> mutation)
    {
        lock (Sync)
        {
            EnsureInitialized();

            var path = Path.GetFullPath(pdfPath);
            var temporaryPath = path + ".flpdftmp";
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            using (var document = OpenDocument(path))
            {
                var page = Native.FPDF_LoadPage(document.Document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    throw new InvalidDataException("Die PDF-Seite konnte nicht geladen werden.");
                }

                try
                {
                    var count = Native.FPDFPage_CountObjects(page);
                    if (objectIndex < 0 || objectIndex >= count)
                    {
                        throw new ArgumentOutOfRangeException(
                            nameof(objectIndex),
                            "Das ausgewählte PDF-Objekt existiert nicht mehr.");
                    }

                    var pageObject = Native.FPDFPage_GetObject(page, objectIndex);
                    if (pageObject == IntPtr.Zero)
                    {
                        throw new InvalidDataException("Das PDF-Objekt konnte nicht geladen werden.");
                    }

                    mutation(document.Document, page, pageObject);

                    // Edits made through the object API only reach the saved output after the page
                    // content stream is regenerated.
                    if (Native.FPDFPage_GenerateContent(page) == 0)
                    {
                        throw new InvalidOperationException(
                            "Der geänderte Seiteninhalt konnte nicht neu erzeugt werden.");
                    }

                    SaveDocument(document.Document, temporaryPath);
                }
                finally
                {
                    // The page is closed even on failure; it must be closed before the document,
                    // which the using or CloseNow handles afterwards.
                    Native.FPDF_ClosePage(page);
                }

                document.CloseNow();
                File.Move(temporaryPath, path, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Uses the two-call pattern: first asks for the required length with a null buffer, then fills
    /// a buffer of that size. Lengths are bytes of UTF-16 including a 2-byte terminator.
    /// </summary>
    private static string ReadTextObject(IntPtr textObject, IntPtr textPage)
    {
        var byteLength = Native.FPDFTextObj_GetText(textObject, textPage, IntPtr.Zero, 0);
        // A length of 2 or less holds at most the terminator, so the text is empty.
        if (byteLength <= 2)
        {
            return string.Empty;
        }

        var buffer = Marshal.AllocHGlobal(checked((int)byteLength));
        try
        {
            var written = Native.FPDFTextObj_GetText(textObject, textPage, buffer, byteLength);
            if (written <= 2)
            {
                return string.Empty;
            }

            // Converts bytes to characters and drops the terminator. Example: "Hi" reports 6
            // bytes, giving 6 / 2 - 1 = 2 characters.
            var characters = Math.Max(0, checked((int)written) / 2 - 1);
            return Marshal.PtrToStringUni(buffer, characters) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Streams PDFium's output into a new file; the writer struct's WriteBlock pointer is called
    /// back repeatedly with chunks of the saved document.
    /// </summary>
    private static void SaveDocument(IntPtr document, string outputPath)
    {
        using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);

        // Each chunk is copied into a managed array and appended to the stream; returning 0 on any
        // exception makes the native save report failure instead of letting an exception cross the
        // native boundary.
        Native.WriteBlockDelegate writeBlock = (_, data, size) =>
        {
            try
            {
                if (size == 0)
                {
                    return 1;
                }

                var payload = new byte[checked((int)size)];
                Marshal.Copy(data, payload, 0, payload.Length);
                stream.Write(payload, 0, payload.Length);
                return 1;
            }
            catch
            {
                return 0;
            }
        };

        // Field order must match PDFium's FPDF_FILEWRITE layout: a version number followed by the
        // callback pointer.
        var writer = new Native.FpdfFileWrite
        {
            Version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(writeBlock)
        };

        // The flag requests a full rewrite rather than an incremental update appended to the old
        // file.
        const uint noIncremental = 2;
        if (Native.FPDF_SaveAsCopy(document, ref writer, noIncremental) == 0)
        {
            throw new IOException("PDFium konnte die bearbeitete PDF nicht speichern.");
        }

        // Data is forced to disk before the caller moves the temporary file over the original.
        stream.Flush(flushToDisk: true);
        // A function pointer does not keep its delegate alive, so the delegate must stay reachable
        // until the native save has returned.
        GC.KeepAlive(writeBlock);
    }

    /// <summary>
    /// Reads the whole file into memory so the original file is not held open, which lets the later
    /// move overwrite it.
    /// </summary>
    private static OpenPdfiumDocument OpenDocument(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("PDF-Datei nicht gefunden.", path);
        }

        var bytes = File.ReadAllBytes(path);
        // The array is pinned because PDFium reads from this memory for as long as the document is
        // open; ownership of the pin passes to OpenPdfiumDocument on success.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        var document = Native.FPDF_LoadMemDocument64(
            handle.AddrOfPinnedObject(),
            new UIntPtr(checked((ulong)bytes.Length)),
            IntPtr.Zero);

        if (document == IntPtr.Zero)
        {
            // On a failed open nothing else owns the pin, so it is released here before throwing;
            // the message carries PDFium's error code.
            handle.Free();
            throw new InvalidDataException(
                $"PDFium konnte die PDF nicht öffnen (Fehler {Native.FPDF_GetLastError()}).");
        }

        return new OpenPdfiumDocument(document, handle, bytes);
    }

    /// <summary>
    /// Not synchronized itself; callers must hold Sync.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        Native.FPDF_InitLibrary();
        _initialized = true;
    }

    /// <summary>
    /// Owns an open document together with the pinned byte array it reads from, and releases them
    /// in that order.
    /// </summary>
    private sealed class OpenPdfiumDocument : IDisposable
    {
        private GCHandle _handle;
        private byte[]? _buffer;
        private bool _closed;

        public IntPtr Document { get; private set; }

        public OpenPdfiumDocument(IntPtr document, GCHandle handle, byte[] buffer)
        {
            Document = document;
            _handle = handle;
            _buffer = buffer;
        }

        /// <summary>
        /// Idempotent, so an explicit early close followed by Dispose from a using block releases
        /// everything exactly once.
        /// </summary>
        public void CloseNow()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            if (Document != IntPtr.Zero)
            {
                // The document is closed before the buffer is unpinned, since the open document
                // still points into that buffer.
                Native.FPDF_CloseDocument(Document);
                Document = IntPtr.Zero;
            }

            if (_handle.IsAllocated)
            {
                _handle.Free();
            }

            // Dropping the array reference lets the collector reclaim it once the pin is gone.
            _buffer = null;
        }

        public void Dispose() => CloseNow();
    }

    private static class Native
    {
        /// <summary>
        /// The runtime resolves this name through its normal native library probing; failure
        /// surfaces as DllNotFoundException on the first call.
        /// </summary>
        private const string Dll = "pdfium";

        [DllImport(Dll)] internal static extern void FPDF_InitLibrary();
        [DllImport(Dll)] internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint size, IntPtr password);
        [DllImport(Dll)] internal static extern uint FPDF_GetLastError();
        [DllImport(Dll)] internal static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Dll)] internal static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Dll)] internal static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll)] internal static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Dll)] internal static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport(Dll)] internal static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Dll)] internal static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(Dll)] internal static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Dll)] internal static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(Dll)] internal static extern int FPDFPageObj_GetType(IntPtr pageObject);
        [DllImport(Dll)] internal static extern int FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);
        [DllImport(Dll)] internal static extern int FPDFPageObj_GetFillColor(IntPtr pageObject, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Dll)] internal static extern uint FPDFTextObj_GetText(IntPtr textObject, IntPtr textPage, IntPtr buffer, uint length);
        [DllImport(Dll)] internal static extern int FPDFTextObj_GetFontSize(IntPtr textObject, out float size);
        [DllImport(Dll)] internal static extern int FPDFTextObj_SetFontSize(IntPtr textObject, float size);
        [DllImport(Dll)] internal static extern int FPDFText_SetText(IntPtr textObject, IntPtr text);
        [DllImport(Dll)] internal static extern IntPtr FPDFPageObj_NewTextObj(
            IntPtr document,
            IntPtr font,
            float fontSize);
        [DllImport(Dll)] internal static extern void FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);
        [DllImport(Dll)] internal static extern int FPDFPageObj_SetFillColor(IntPtr pageObject, uint r, uint g, uint b, uint a);
        [DllImport(Dll)] internal static extern void FPDFPageObj_Transform(IntPtr pageObject, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll)] internal static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr pageObject);
        [DllImport(Dll)] internal static extern void FPDFPageObj_Destroy(IntPtr pageObject);
        [DllImport(Dll)] internal static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Dll)] internal static extern int FPDF_SaveAsCopy(IntPtr document, ref FpdfFileWrite writer, uint flags);

        /// <summary>
        /// Mirrors the native file-write struct and is passed by reference to FPDF_SaveAsCopy.
        /// </summary>
        internal struct FpdfFileWrite
        {
            public int Version;
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// The native side calls this with the struct pointer, a data pointer and a byte count; a
        /// non-zero return means the chunk was written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int WriteBlockDelegate(IntPtr self, IntPtr data, uint size);
    }
}
