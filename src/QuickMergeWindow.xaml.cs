/*
 * Builds an ordered list of PDF source items read through PdfDocumentService. The user can reorder
 * or remove entries, then either write every page of every entry, in list order, to one new file
 * or pass the paths to a new MainWindow for editing. Documents is the bound collection all
 * handlers share, and FilesList.SelectedIndex drives the move and remove actions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class QuickMergeWindow : Window
    {
        private readonly PdfDocumentService _pdf = new();
        public ObservableCollection<PdfSourceItem> Documents { get; } = new();

        public QuickMergeWindow(IEnumerable<string> files)
        {
            InitializeComponent();
            DataContext = this;

            // Paths that differ only in letter case count as duplicates, so only the first is
            // read. A file that fails to read is reported and skipped, so the list can end up
            // shorter than the input, or empty.
            foreach (var path in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { Documents.Add(_pdf.ReadSource(path)); }
                catch (Exception ex)
                {
                    MessageBox.Show(Path.GetFileName(path) + ": " + ex.Message, "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (Documents.Count > 0)
                FilesList.SelectedIndex = 0;
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var index = FilesList.SelectedIndex;
            // Covers both no selection (-1) and the item that is already first (0).
            if (index <= 0)
                return;

            Documents.Move(index, index - 1);
            FilesList.SelectedIndex = index - 1;
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            var index = FilesList.SelectedIndex;
            // With 3 items, index 2 is already last, so the handler returns without moving
            // anything.
            if (index < 0 || index >= Documents.Count - 1)
                return;

            Documents.Move(index, index + 1);
            FilesList.SelectedIndex = index + 1;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (FilesList.SelectedItem is not PdfSourceItem selected)
                return;

            // The index is taken before removal so selection stays at the same position, clamped
            // to the new end. Removing index 2 of 3 items selects index 1.
            var index = FilesList.SelectedIndex;
            Documents.Remove(selected);
            if (Documents.Count > 0)
                FilesList.SelectedIndex = Math.Min(index, Documents.Count - 1);
        }

        private void Merge_Click(object sender, RoutedEventArgs e)
        {
            // Fewer than two entries are refused before the save dialog opens.
            if (Documents.Count < 2)
            {
                MessageBox.Show(this, "Zum Zusammenfügen werden mindestens zwei PDFs benötigt.",
                    "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The suggested file name embeds the local date and time down to the minute.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Zusammengefügte PDF speichern",
                Filter = "PDF-Datei (*.pdf)|*.pdf",
                FileName = $"PDF_zusammengefuegt_{DateTime.Now:yyyy-MM-dd_HHmm}.pdf",
                AddExtension = true,
                DefaultExt = ".pdf",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                StatusText.Text = "PDFs werden zusammengefügt …";
                // Pages are expanded document by document in the current Documents order, so the
                // list order becomes the page order of the output file.
                var pages = Documents.SelectMany(d => _pdf.CreatePageItems(d)).ToList();
                _pdf.SavePages(pages, dialog.FileName);
                StatusText.Text = $"Gespeichert: {dialog.FileName}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusText.Text = "Vorgang fehlgeschlagen.";
            }
            finally
            {
                // Runs on success and on failure, so the wait cursor never stays set.
                Mouse.OverrideCursor = null;
            }
        }

        private void OpenEditor_Click(object sender, RoutedEventArgs e)
        {
            if (Documents.Count == 0)
                return;

            // The new window is registered as the application's main window before this window
            // closes.
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            // The returned task is discarded, so Close runs without waiting for the editor to
            // finish loading.
            _ = main.HandleLaunchRequestAsync(new ShellLaunchRequest("organize", Documents.Select(d => d.FullPath).ToArray()));
            Close();
        }
    }
}
