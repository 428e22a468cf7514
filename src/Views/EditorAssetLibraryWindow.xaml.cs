/*
 * Dialog for managing a library of stamp and signature images and picking one for use. Assets
 * loaded from the library service are split into two lists by kind. Each create, edit, import or
 * delete action calls the service and then reloads both lists from scratch. Temporary image files
 * produced by the creation and editor windows are deleted after import. A chosen asset is returned
 * through SelectedAsset together with a true DialogResult.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using JALDERO.PdfDirekt.Models;
using JALDERO.PdfDirekt.Services;

namespace JALDERO.PdfDirekt
{
    public partial class EditorAssetLibraryWindow : Window
    {
        /// <summary>
        /// All reading and changing of stored assets goes through this service.
        /// </summary>
        private readonly EditorAssetLibraryService _service = new EditorAssetLibraryService();

        public ObservableCollection<EditorAsset> Stamps { get; } = new ObservableCollection<EditorAsset>();
        public ObservableCollection<EditorAsset> Signatures { get; } = new ObservableCollection<EditorAsset>();
        /// <summary>
        /// Set only when the user confirms a choice; null otherwise.
        /// </summary>
        public EditorAsset SelectedAsset { get; private set; }

        public EditorAssetLibraryWindow(EditorAssetKind initialKind = EditorAssetKind.Stamp)
        {
            InitializeComponent();
            Reload();
            // Every kind other than Stamp opens the second tab, so Initials start on the signature
            // tab.
            LibraryTabs.SelectedIndex = initialKind != EditorAssetKind.Stamp ? 1 : 0;
        }

        private void Reload()
        {
            Stamps.Clear();
            Signatures.Clear();
            foreach (var asset in _service.LoadAll())
            {
                // Every non-stamp kind, including Initials, goes into the Signatures list.
                if (asset.Kind == EditorAssetKind.Stamp) Stamps.Add(asset);
                else Signatures.Add(asset);
            }
            StampList.ItemsSource = Stamps;
            SignatureList.ItemsSource = Signatures;
        }

        private string ChooseImage(string title)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = title,
                Filter = "Bilddateien|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
            };
            // Returns null when the dialog is cancelled; every caller returns early on null.
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }

        private void CreateStamp_Click(object sender, RoutedEventArgs e)
        {
            var window = new StampCreateWindow { Owner = this };
            // The generated file is only an intermediate; the finally block deletes it whether the
            // import succeeded or failed.
            if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.GeneratedFilePath)) return;
            try
            {
                _service.ImportImage(window.GeneratedFilePath, window.AssetName, EditorAssetKind.Stamp);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                // Errors from deleting the temporary file are swallowed so cleanup cannot hide the
                // import result.
                try { if (File.Exists(window.GeneratedFilePath)) File.Delete(window.GeneratedFilePath); } catch { }
            }
        }

        private void EditPhotoStamp_Click(object sender, RoutedEventArgs e)
        {
            var selected = ChooseImage("Foto oder Grafik für einen Stempel auswählen");
            if (selected == null) return;
            var editor = new StampGraphicEditorWindow(selected) { Owner = this };
            if (editor.ShowDialog() != true || string.IsNullOrWhiteSpace(editor.SavedFilePath)) return;
            try
            {
                // The asset name comes from the original file, e.g. Logo.png becomes "Logo
                // freigestellt".
                _service.ImportImage(editor.SavedFilePath, Path.GetFileNameWithoutExtension(selected) + " freigestellt", EditorAssetKind.Stamp);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                try { if (File.Exists(editor.SavedFilePath)) File.Delete(editor.SavedFilePath); } catch { }
            }
        }

        private void EditSelectedStamp_Click(object sender, RoutedEventArgs e)
        {
            var selected = StampList.SelectedItem as EditorAsset;
            // Only user-owned stamps whose image file still exists can be edited; built-in assets
            // are refused.
            if (selected == null || selected.IsBuiltIn || string.IsNullOrWhiteSpace(selected.FilePath) || !File.Exists(selected.FilePath))
            {
                MessageBox.Show(this, "Bitte zuerst einen eigenen Bild-/Fotostempel auswählen.", "Stempel bearbeiten", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var editor = new StampGraphicEditorWindow(selected.FilePath) { Owner = this };
            if (editor.ShowDialog() != true || string.IsNullOrWhiteSpace(editor.SavedFilePath)) return;
            try
            {
                // The existing entry's image is replaced instead of a new asset being added.
                _service.ReplaceImage(selected, editor.SavedFilePath);
                Reload();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                try { if (File.Exists(editor.SavedFilePath)) File.Delete(editor.SavedFilePath); } catch { }
            }
        }

        private void ImportStamp_Click(object sender, RoutedEventArgs e)
        {
            var selected = ChooseImage("Eigenen Stempel importieren");
            if (selected == null) return;
            try { _service.ImportImage(selected, Path.GetFileNameWithoutExtension(selected), EditorAssetKind.Stamp); }
            catch (Exception ex) { ShowError(ex); }
            // The lists reload even when the import threw, so they match what is stored.
            Reload();
        }

        private void ImportSignature_Click(object sender, RoutedEventArgs e)
        {
            var selected = ChooseImage("Unterschrift importieren");
            if (selected == null) return;
            try { _service.ImportImage(selected, Path.GetFileNameWithoutExtension(selected), EditorAssetKind.Signature); }
            catch (Exception ex) { ShowError(ex); }
            Reload();
        }

        private void ImportInitials_Click(object sender, RoutedEventArgs e)
        {
            var selected = ChooseImage("Initialen importieren");
            if (selected == null) return;
            try { _service.ImportImage(selected, Path.GetFileNameWithoutExtension(selected), EditorAssetKind.Initials); }
            catch (Exception ex) { ShowError(ex); }
            Reload();
        }

        private void DrawSignature_Click(object sender, RoutedEventArgs e)
        {
            var window = new SignatureCreateWindow { Owner = this };
            if (window.ShowDialog() != true || string.IsNullOrWhiteSpace(window.SavedFilePath)) return;
            // Every drawn signature is imported under this same fixed name.
            try { _service.ImportImage(window.SavedFilePath, "Meine Unterschrift", EditorAssetKind.Signature); }
            catch (Exception ex) { ShowError(ex); }
            // The drawn image is temporary; a failed delete is ignored.
            try { File.Delete(window.SavedFilePath); } catch { }
            Reload();
        }

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // Tab index 0 is the stamp list; any other tab reads the signature list.
            var selected = LibraryTabs.SelectedIndex == 0 ? StampList.SelectedItem as EditorAsset : SignatureList.SelectedItem as EditorAsset;
            // Built-in assets and an empty selection are ignored without any message.
            if (selected == null || selected.IsBuiltIn) return;
            try { _service.Delete(selected); }
            catch (Exception ex) { ShowError(ex); }
            Reload();
        }

        private void UseSelected_Click(object sender, RoutedEventArgs e)
        {
            SelectedAsset = LibraryTabs.SelectedIndex == 0 ? StampList.SelectedItem as EditorAsset : SignatureList.SelectedItem as EditorAsset;
            // Without a selection the dialog stays open.
            if (SelectedAsset == null) return;
            DialogResult = true;
        }

        private void UseStamp_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = StampList.SelectedItem as EditorAsset;
            if (item != null)
            {
                SelectedAsset = item;
                // Setting DialogResult closes the modal dialog and returns true to the caller.
                DialogResult = true;
            }
        }

        private void UseSignature_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = SignatureList.SelectedItem as EditorAsset;
            if (item != null)
            {
                SelectedAsset = item;
                DialogResult = true;
            }
        }

        private void ShowError(Exception ex) =>
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing with false leaves SelectedAsset unchanged, so the caller should check the
            // result first.
            DialogResult = false;
        }
    }
}
