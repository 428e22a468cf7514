/*
 * Builds a stamp definition from the form fields and previews it by generating a PNG in the temp
 * folder, which it shows in PreviewImage. On Create it generates a separate PNG and exposes its
 * path as GeneratedFilePath. _previewPath tracks the single preview file, which each refresh and
 * the window's Closed event delete. The created file is left for the caller.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class StampCreateWindow : Window
    {
        private readonly StampImageGenerator _generator = new();
        /// <summary>
        /// Holds the path of the current preview PNG, or null when there is none or it has been
        /// deleted.
        /// </summary>
        private string? _previewPath;

        public string? GeneratedFilePath { get; private set; }
        /// <summary>
        /// A blank name falls back to the default label; any other name is trimmed.
        /// </summary>
        public string AssetName => string.IsNullOrWhiteSpace(LibraryNameBox.Text) ? "Mein Firmenstempel" : LibraryNameBox.Text.Trim();

        public StampCreateWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => RefreshPreview();
            Closed += (_, _) => DeletePreviewIfTemporary();
        }

        private StampDefinition ReadDefinition()
        {
            // Shape and ink come from the Tag of the selected ComboBoxItem. No selection, or a tag
            // that does not parse, falls back to Round and Blue.
            return new StampDefinition
            {
                LibraryName = AssetName,
                Company = CompanyBox.Text,
                Line2 = Line2Box.Text,
                Line3 = Line3Box.Text,
                CenterText = CenterTextBox.Text,
                Shape = Enum.TryParse<StampShape>((ShapeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var shape) ? shape : StampShape.Round,
                InkColor = Enum.TryParse<StampInkColor>((InkBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var ink) ? ink : StampInkColor.Blue
            };
        }

        private void Preview_Click(object sender, RoutedEventArgs e) => RefreshPreview();
        /// <summary>
        /// The IsLoaded check skips selection events raised while the window initializes; the
        /// Loaded handler draws the first preview instead.
        /// </summary>
        private void StampField_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RefreshPreview(); }

        private void RefreshPreview()
        {
            try
            {
                // Deletes the previous preview first, so repeated refreshes do not pile up temp
                // files.
                DeletePreviewIfTemporary();
                _previewPath = _generator.CreatePng(ReadDefinition(), Path.GetTempPath());
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open and can
                // be deleted later. Freeze makes the image immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_previewPath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
            }
            catch
            {
                // Any failure while generating or loading clears the preview without a message.
                PreviewImage.Source = null;
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // The company name is required only for Create; the preview works without it.
            if (string.IsNullOrWhiteSpace(CompanyBox.Text))
            {
                MessageBox.Show(this, "Bitte mindestens den Firmen-/Stempelnamen eingeben.", "Stempel erstellen",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // This file is separate from the preview file, so DeletePreviewIfTemporary never
                // removes it.
                GeneratedFilePath = _generator.CreatePng(ReadDefinition(), Path.GetTempPath());
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Stempel erstellen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void DeletePreviewIfTemporary()
        {
            if (string.IsNullOrWhiteSpace(_previewPath))
                return;
            // Delete errors are swallowed and the path is cleared anyway, so a failed delete is
            // not retried.
            try { if (File.Exists(_previewPath)) File.Delete(_previewPath); } catch { }
            _previewPath = null;
        }
    }
}
