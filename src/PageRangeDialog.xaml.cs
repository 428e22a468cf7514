/*
 * Shows a modal dialog that asks which pages to mark, with the full page span filled in. On OK,
 * the typed text and the page count go to PageRangeParser. A parsed list becomes SelectedPages and
 * closes the dialog with a true result. A FormatException keeps the dialog open and shows its
 * message.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using JALDERO.PdfDirekt.Utilities;

namespace JALDERO.PdfDirekt
{
    public partial class PageRangeDialog : Window
    {
        private readonly int _pageCount;

        /// <summary>
        /// Starts as an empty array, so a caller reading it after Cancel gets no pages instead of
        /// null.
        /// </summary>
        public IReadOnlyList<int> SelectedPages { get; private set; } = Array.Empty<int>();

        public PageRangeDialog(int pageCount)
        {
            InitializeComponent();
            _pageCount = pageCount;

            HintText.Text = $"Welche Arbeitsseiten sollen markiert werden? Aktuell sind {pageCount} Seiten vorhanden.";
            // For example, a pageCount of 5 gives "1-5", while a count of 1 or less gives just
            // "1".
            RangeTextBox.Text = pageCount > 1 ? $"1-{pageCount}" : "1";

            // Focus and selection wait for Loaded, so the first keystroke replaces the whole
            // prefilled range.
            Loaded += (_, _) =>
            {
                RangeTextBox.Focus();
                RangeTextBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only FormatException is caught; any other exception from the parser leaves this
                // handler.
                SelectedPages = PageRangeParser.Parse(RangeTextBox.Text, _pageCount);
                DialogResult = true;
            }
            catch (FormatException ex)
            {
                MessageBox.Show(this, ex.Message, "JALDERO PDF Direkt", MessageBoxButton.OK, MessageBoxImage.Information);
                RangeTextBox.Focus();
                RangeTextBox.SelectAll();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
