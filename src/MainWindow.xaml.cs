/*
 * Keeps an ordered list of page items built from working copies of opened PDFs and images, all
 * held in a temp folder owned by this window. Toolbar handlers reorder, rotate, delete or insert
 * pages and attach overlays whose position and size are fractions of the page. The whole list, or
 * a chosen range, is then written out by the document service. A second path edits the PDF objects
 * of one page: "show content" fixes that page in _contentPage, and every later edit goes to its
 * working file and then re-reads the object list. The shared state is Pages, the list selection
 * and _contentPage, and the temp folder is deleted when the window closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class MainWindow : Window
    {
        private const string Caption = "JALDERO PDF Direkt";
        private readonly PdfDocumentService _pdf = new();
        private readonly PdfiumContentEditorService _content = new();
        /// <summary>
        /// The GUID in "N" format makes the folder unique to each window, so two windows never
        /// share working copies. The Closed handler deletes it recursively.
        /// </summary>
        private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), "FLPdfDirekt", "Editor_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Only ShowContent_Click sets this. Edits therefore go to the page that was analysed last,
        /// even if the list selection has changed since.
        /// </summary>
        private PdfPageItem? _contentPage;

        /// <summary>
        /// Bound through DataContext = this. The order of this collection is the page order that
        /// SaveAs writes.
        /// </summary>
        public ObservableCollection<PdfPageItem> Pages { get; } = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            Closed += (_, _) =>
            {
                // Any exception from the delete is ignored, so a failed cleanup never interrupts
                // closing.
                try { if (Directory.Exists(_tempDirectory)) Directory.Delete(_tempDirectory, true); } catch { }
            };
        }

        /// <summary>
        /// Files are loaded before the action runs. For "extract-pages" the range dialog then
        /// covers all loaded pages, including earlier ones, and any other action value only loads.
        /// </summary>
        public async Task HandleLaunchRequestAsync(ShellLaunchRequest request)
        {
            await AddFilesAsync(request.Files);
            if (request.Action == "extract-pages")
                ExtractPages();
        }

        /// <summary>
        /// Files are handled one at a time. A failing file shows an error and the loop goes on, and
        /// pages already added from earlier files stay in the list.
        /// </summary>
        private async Task AddFilesAsync(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                try
                {
                    // Alle Bearbeitungen entstehen in Arbeitskopien im eigenen Temp-Ordner.
                    var pages = await Task.Run(() => _pdf.CreatePageItems(_pdf.IsSupportedImage(file)
                        ? _pdf.CreateSourceFromImage(file, _tempDirectory)
                        : _pdf.CreateWorkingCopySource(file, _tempDirectory)));
                    // The source is built on a worker thread, but this loop runs back on the UI
                    // thread after the await, which the bound collection needs.
                    foreach (var page in pages)
                        Pages.Add(page);
                    StatusText.Text = $"{Pages.Count} Seite(n) geladen.";
                }
                catch (Exception ex)
                {
                    ShowError(Path.GetFileName(file) + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// SelectedItems is in click order. Sorting by position gives document order, which
        /// AddBlank, MoveUp and MoveDown rely on, and ToList takes a snapshot so callers can change
        /// Pages while iterating.
        /// </summary>
        private List<PdfPageItem> SelectedPages() => PagesList.SelectedItems.Cast<PdfPageItem>().OrderBy(Pages.IndexOf).ToList();

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "PDFs oder Bilder öffnen",
                Filter = "PDFs und Bilder|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) == true)
                await AddFilesAsync(dialog.FileNames);
        }

        private void AddBlank_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = SelectedPages();
                // With the selected pages at positions 2 and 5, the blank pages go in at 6, after
                // the last one. With nothing selected they are appended, and index++ keeps a
                // multi-page blank source in its order.
                var index = selected.Count > 0 ? Pages.IndexOf(selected[^1]) + 1 : Pages.Count;
                foreach (var page in _pdf.CreatePageItems(_pdf.CreateBlankSource(_tempDirectory)))
                    Pages.Insert(index++, page);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var selected = SelectedPages();
            // If the first selected page is already at the top, nothing moves, so gaps between
            // selected pages are kept. Moving top-down lets 1,2 become 0,1 without the pages
            // swapping.
            if (selected.Count == 0 || Pages.IndexOf(selected[0]) == 0) return;
            foreach (var page in selected)
            {
                var index = Pages.IndexOf(page);
                Pages.Move(index, index - 1);
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            var selected = SelectedPages();
            if (selected.Count == 0 || Pages.IndexOf(selected[^1]) == Pages.Count - 1) return;
            // Bottom-up order, so the lower page clears its slot before the one above moves into
            // it.
            for (var i = selected.Count - 1; i >= 0; i--)
            {
                var index = Pages.IndexOf(selected[i]);
                Pages.Move(index, index + 1);
            }
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e) => RotateSelected(-90);
        private void RotateRight_Click(object sender, RoutedEventArgs e) => RotateSelected(90);

        private void RotateSelected(int delta)
        {
            foreach (var page in SelectedPages())
                page.RotationDelta = (page.RotationDelta + delta) % 360;
            PagesList.Items.Refresh();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // SelectedPages returns a copy, so removing pages does not change the sequence being
            // enumerated.
            foreach (var page in SelectedPages())
                Pages.Remove(page);
        }

        private void SelectRange_Click(object sender, RoutedEventArgs e)
        {
            if (Pages.Count == 0) return;
            var dialog = new PageRangeDialog(Pages.Count) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            PagesList.SelectedItems.Clear();
            // The dialog's page numbers are 1-based, hence number - 1.
            foreach (var number in dialog.SelectedPages)
                PagesList.SelectedItems.Add(Pages[number - 1]);
        }

        private void Extract_Click(object sender, RoutedEventArgs e) => ExtractPages();

        private void ExtractPages()
        {
            if (Pages.Count == 0) return;
            var dialog = new PageRangeDialog(Pages.Count) { Owner = this };
            if (dialog.ShowDialog() == true)
                SaveAs(dialog.SelectedPages.Select(number => Pages[number - 1]).ToList(), "Seiten herausnehmen", "_Auszug");
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveAs(Pages.ToList(), "PDF speichern unter", "_bearbeitet");

        private void SaveAs(IReadOnlyList<PdfPageItem> pages, string title, string suffix)
        {
            if (pages.Count == 0) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = "PDF-Datei (*.pdf)|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(pages[0].SourceFileName) + suffix + ".pdf",
                AddExtension = true,
                DefaultExt = ".pdf",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // Saving runs synchronously on the UI thread. The finally block resets the cursor
                // even when saving throws.
                Mouse.OverrideCursor = Cursors.Wait;
                _pdf.SavePages(pages, dialog.FileName);
                StatusText.Text = $"Gespeichert: {dialog.FileName}";
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void AddText_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(OverlayTextBox.Text))
            {
                ShowInfo("Bitte zuerst einen Text eingeben.");
                return;
            }
            // Width and height are fractions of the page. The factory runs once per selected page,
            // so each page gets its own overlay object.
            AddOverlay(() => new PdfTextOverlay { Text = OverlayTextBox.Text, FontSize = 14, Color = ReadChoice(TextColorBox, PdfTextColor.Black), Width = 0.4, Height = 0.06 });
        }

        private void AddShape_Click(object sender, RoutedEventArgs e) =>
            AddOverlay(() => new PdfShapeOverlay { ShapeKind = ReadChoice(ShapeKindBox, PdfShapeKind.Rectangle), Width = 0.3, Height = 0.1 });

        private void AddImage_Click(object sender, RoutedEventArgs e)
        {
            var image = ChooseImage("Bild einfügen");
            if (image is null) return;
            try
            {
                // The image is copied once into the temp folder, and every overlay created here
                // points to that one copy.
                var copy = _pdf.CopyOverlayImage(image, _tempDirectory);
                AddOverlay(() => new PdfImageOverlay { ImagePath = copy, Width = 0.3, Height = 0.2 });
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void AddAsset_Click(object sender, RoutedEventArgs e)
        {
            var library = new EditorAssetLibraryWindow { Owner = this };
            if (library.ShowDialog() != true || library.SelectedAsset is not { } asset) return;
            try
            {
                var hasFile = !string.IsNullOrWhiteSpace(asset.FilePath) && File.Exists(asset.FilePath);
                // An asset with neither an existing file nor built-in text is skipped without a
                // message.
                if (!hasFile && string.IsNullOrWhiteSpace(asset.BuiltInText)) return;
                var image = hasFile
                    ? _pdf.CopyOverlayImage(asset.FilePath!, _tempDirectory)
                    : new StampImageGenerator().CreatePng(new StampDefinition { LibraryName = asset.Name, Company = asset.BuiltInText! }, _tempDirectory);
                // A generated PNG is always labelled "Stempel". A file asset takes its label from
                // its kind.
                var kind = !hasFile ? "Stempel" : asset.Kind switch
                {
                    EditorAssetKind.Signature => "Unterschrift",
                    EditorAssetKind.Initials => "Initialen",
                    _ => "Stempel"
                };
                AddOverlay(() => new PdfImageOverlay { ImagePath = image, AssetKind = kind, Width = 0.3, Height = 0.12 });
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void ClearOverlays_Click(object sender, RoutedEventArgs e)
        {
            foreach (var page in SelectedPages())
                page.Overlays.Clear();
            PagesList.Items.Refresh();
        }

        private void AddDrawing_Click(object sender, RoutedEventArgs e)
        {
            if (DrawingCanvas.Strokes.Count == 0)
            {
                ShowInfo("Bitte zuerst etwas zeichnen.");
                return;
            }
            // Math.Max(1, ...) avoids division by zero while the canvas has no size yet.
            var surfaceWidth = Math.Max(1, DrawingCanvas.ActualWidth);
            var surfaceHeight = Math.Max(1, DrawingCanvas.ActualHeight);
            var color = ReadChoice(TextColorBox, PdfTextColor.Black);
            // Alle Striche teilen einen Rahmen, der auf der Seite das Seitenverhältnis der Zeichenfläche behält.
            AddOverlays(page => DrawingCanvas.Strokes.Select(stroke =>
            {
                // The height keeps the canvas shape on the page. For a 400x200 canvas and a
                // 595x842 pt page: 0.3·0.5·595/842 ≈ 0.106, that is 178.5 pt by 89 pt, which is
                // 2:1 like the canvas. Every stroke gets this same frame, so placement lines them
                // all up.
                var ink = new PdfInkOverlay { Color = color, Width = 0.3, Height = 0.3 * surfaceHeight / surfaceWidth * page.PageWidthPoints / page.PageHeightPoints };
                // Points become 0..1 fractions of the canvas, clamped for strokes drawn past its
                // edge.
                ink.Points.AddRange(stroke.StylusPoints.Select(p => new System.Drawing.PointF((float)Math.Clamp(p.X / surfaceWidth, 0, 1), (float)Math.Clamp(p.Y / surfaceHeight, 0, 1))));
                return (PdfOverlayBase)ink;
            }).ToList());
        }

        private void ClearDrawing_Click(object sender, RoutedEventArgs e) => DrawingCanvas.Strokes.Clear();

        private void AddOverlay(Func<PdfOverlayBase> create) => AddOverlays(_ => new[] { create() });

        /// <summary>
        /// The factory is called once per selected page, so each overlay is a fresh object and
        /// page-dependent sizes such as ink height are computed per page.
        /// </summary>
        private void AddOverlays(Func<PdfPageItem, IReadOnlyList<PdfOverlayBase>> create)
        {
            var selected = SelectedPages();
            if (selected.Count == 0)
            {
                ShowInfo("Bitte zuerst mindestens eine Seite auswählen.");
                return;
            }

            // The margin is 4% of the page, and Y runs from the top edge.
            const double margin = 0.04;
            var placement = ReadChoice(PlacementBox, PdfTextPlacement.BottomRight);
            foreach (var page in selected)
            {
                foreach (var overlay in create(page))
                {
                    // Example for BottomRight with width 0.4 and height 0.06: X = 1 - 0.04 - 0.4 =
                    // 0.56 and Y = 1 - 0.04 - 0.06 = 0.90. Any value not named here, such as
                    // TopCenter, centres X.
                    overlay.X = placement switch
                    {
                        PdfTextPlacement.TopLeft or PdfTextPlacement.BottomLeft => margin,
                        PdfTextPlacement.TopRight or PdfTextPlacement.BottomRight => 1 - margin - overlay.Width,
                        _ => (1 - overlay.Width) / 2
                    };
                    overlay.Y = placement switch
                    {
                        PdfTextPlacement.TopLeft or PdfTextPlacement.TopCenter or PdfTextPlacement.TopRight => margin,
                        PdfTextPlacement.Center => (1 - overlay.Height) / 2,
                        _ => 1 - margin - overlay.Height
                    };
                    page.Overlays.Add(overlay);
                }
            }
            PagesList.Items.Refresh();
        }

        private void ShowContent_Click(object sender, RoutedEventArgs e)
        {
            if (!ContentEditorAvailable()) return;
            // SelectedItem is the first selected page, so only one page is analysed.
            if (PagesList.SelectedItem is not PdfPageItem page)
            {
                ShowInfo("Bitte zuerst eine Seite auswählen.");
                return;
            }
            _contentPage = page;
            RefreshContent(page);
        }

        private void RefreshContent(PdfPageItem page)
        {
            try
            {
                // The working copy at SourcePath is analysed, not the opened file. On failure the
                // list is cleared, so no outdated objects stay selectable.
                ContentList.ItemsSource = _content.AnalyzePage(page.SourcePath, page.SourcePageIndex);
            }
            catch (Exception ex)
            {
                ContentList.ItemsSource = null;
                ShowError(ex.Message);
            }
        }

        private void ReplaceText_Click(object sender, RoutedEventArgs e) => EditContent((page, item) =>
        {
            // A true result reports the Helvetica substitution; false leaves the status unchanged.
            if (_content.ReplaceTextSmart(page.SourcePath, page.SourcePageIndex, item.ObjectIndex, ContentTextBox.Text))
                StatusText.Text = "Der Text wurde mit der Kompatibilitätsschrift Helvetica ersetzt, weil die Originalschrift ihn nicht darstellen kann.";
        });

        private void MoveObject_Click(object sender, RoutedEventArgs e)
        {
            // Both boxes must parse. The first invalid one shows a message and gets the focus, and
            // nothing is edited.
            if (ReadNumber(MoveXBox) is { } x && ReadNumber(MoveYBox) is { } y)
                EditContent((page, item) => _content.MoveObject(page.SourcePath, page.SourcePageIndex, item.ObjectIndex, x, y));
        }

        private void ScaleObject_Click(object sender, RoutedEventArgs e)
        {
            if (ReadNumber(ScaleBox) is { } percent)
                EditContent((page, item) => _content.ScaleObject(page.SourcePath, page.SourcePageIndex, item.ObjectIndex, percent / 100, percent / 100));
        }

        private void RotateObject_Click(object sender, RoutedEventArgs e)
        {
            if (ReadNumber(RotateBox) is { } degrees)
                EditContent((page, item) => _content.RotateObject(page.SourcePath, page.SourcePageIndex, item.ObjectIndex, degrees));
        }

        private void DeleteObjects_Click(object sender, RoutedEventArgs e) => EditContent((page, _) =>
            _content.DeleteObjects(page.SourcePath, page.SourcePageIndex, ContentList.SelectedItems.Cast<PdfNativeContentObject>().Select(x => x.ObjectIndex)));

        private void EditContent(Action<PdfPageItem, PdfNativeContentObject> edit)
        {
            if (!ContentEditorAvailable()) return;
            if (_contentPage is null || ContentList.SelectedItem is not PdfNativeContentObject item)
            {
                ShowInfo("Bitte zuerst mit „Inhalt anzeigen“ ein PDF-Objekt auswählen.");
                return;
            }
            try
            {
                edit(_contentPage, item);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            // The refresh also runs after a failed edit, so the list always shows the file's
            // current objects and indices.
            RefreshContent(_contentPage);
        }

        private bool ContentEditorAvailable()
        {
            if (_content.IsAvailable) return true;
            ShowError("Die PDFium-Bibliothek ist nicht verfügbar. Der PDF-Inhalt kann nicht bearbeitet werden.");
            return false;
        }

        private void ReplacePageWithImage_Click(object sender, RoutedEventArgs e)
        {
            if (PagesList.SelectedItem is not PdfPageItem page)
            {
                ShowInfo("Bitte zuerst eine Seite auswählen.");
                return;
            }
            var image = ChooseImage("Bild für die Seite auswählen");
            if (image is null) return;
            try
            {
                // Only the page's working copy is changed. The page item in Pages keeps its
                // fields.
                _pdf.ReplacePageWithRasterImage(page.SourcePath, page.SourcePageIndex, image);
                StatusText.Text = $"Seite {page.OriginalPageNumber} aus {page.SourceFileName} wurde durch das Bild ersetzt.";
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private void Appearance_Click(object sender, RoutedEventArgs e) => new AppearanceWindow { Owner = this }.ShowDialog();

        private string? ChooseImage(string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff" };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private double? ReadNumber(TextBox box)
        {
            // The current culture is used, so under a German culture "1,5" parses as 1.5.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) return value;
            ShowInfo("Bitte eine gültige Zahl eingeben.");
            box.Focus();
            return null;
        }

        /// <summary>
        /// The selected ComboBoxItem's Tag is parsed as the enum name. No selection, no Tag or an
        /// unknown name gives the fallback.
        /// </summary>
        private static T ReadChoice<T>(ComboBox box, T fallback) where T : struct, Enum =>
            Enum.TryParse<T>((box.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var value) ? value : fallback;

        private void ShowInfo(string message) => MessageBox.Show(this, message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        private void ShowError(string message) => MessageBox.Show(this, message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
