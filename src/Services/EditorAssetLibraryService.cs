/*
 * Keeps a per-user library of editor assets: a fixed set of built-in text stamps plus imported
 * images, whose copies live in a "files" folder under local application data and whose records
 * live in a JSON index beside it. LoadAll merges both lists for display. ImportImage, ReplaceImage
 * and Delete each read the index through LoadCustom, change the list and rewrite it through
 * SaveCustom. Built-in stamps are generated anew on every call and are never written to the index.
 */
using System.IO; using System.Text.Json; using JALDERO.PdfDirekt.Models;
namespace JALDERO.PdfDirekt.Services
{
    public sealed class EditorAssetLibraryService
    {
        /// <summary>
        /// The same indented options are used for reading and writing the index, so the file stays
        /// readable by hand.
        /// </summary>
        private readonly string _root, _assetsDirectory, _indexPath; private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
        public EditorAssetLibraryService()
        {
            _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOREX", "JALDERO PDF Direkt", "EditorAssets");
            // Creating the files folder also creates the root folder, so the folder for the index
            // exists from construction on.
            _assetsDirectory = Path.Combine(_root, "files"); _indexPath = Path.Combine(_root, "assets.json"); Directory.CreateDirectory(_assetsDirectory);
        }
        /// <summary>
        /// Unlike LoadCustom, any read or parse failure here is swallowed, and only the built-in
        /// stamps are returned. Index entries flagged as built-in are dropped so they cannot
        /// duplicate the generated ones. Image entries whose file has vanished are hidden, while
        /// entries with no file path are kept.
        /// </summary>
        public IReadOnlyList<EditorAsset> LoadAll() { var assets = BuiltInStamps().ToList(); if (!File.Exists(_indexPath)) return assets; try { var custom = JsonSerializer.Deserialize<List<EditorAsset>>(File.ReadAllText(_indexPath), _jsonOptions) ?? new(); assets.AddRange(custom.Where(a => !a.IsBuiltIn && (string.IsNullOrWhiteSpace(a.FilePath) || File.Exists(a.FilePath)))); } catch { } return assets; }
        public EditorAsset ImportImage(string sourceFile, string name, EditorAssetKind kind)
        {
            if (!File.Exists(sourceFile)) throw new FileNotFoundException("Vorlagendatei nicht gefunden.", sourceFile);
            var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
            // The extension was lowered first, so ".PNG" or ".Jpg" pass as well.
            if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".bmp" and not ".tif" and not ".tiff") throw new InvalidDataException("Bitte PNG, JPG, BMP oder TIFF verwenden.");
            // The copy is named by a fresh 32-digit hex GUID plus the source extension, so
            // importing the same file twice yields two separate copies.
            var id = Guid.NewGuid().ToString("N"); var target = Path.Combine(_assetsDirectory, id + extension); File.Copy(sourceFile, target, true);
            var asset = new EditorAsset { Id=id, Name=string.IsNullOrWhiteSpace(name)?Path.GetFileNameWithoutExtension(sourceFile):name.Trim(), Kind=kind, FilePath=target, IsBuiltIn=false };
            // LoadCustom throws on an unreadable index, so a corrupt index is not overwritten; the
            // copied file then stays in the folder.
            SaveCustom(LoadCustom().Append(asset)); return asset;
        }

        public void ReplaceImage(EditorAsset asset, string sourceFile)
        {
            if (asset.IsBuiltIn) throw new InvalidOperationException("Eingebaute Schnellstempel können nicht überschrieben werden.");
            if (!File.Exists(sourceFile)) throw new FileNotFoundException("Bearbeitete Stempelgrafik nicht gefunden.", sourceFile);
            var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
            if (extension is not ".png" and not ".jpg" and not ".jpeg" and not ".bmp" and not ".tif" and not ".tiff") throw new InvalidDataException("Bitte PNG, JPG, BMP oder TIFF verwenden.");
            // The file name reuses the asset id. With the same extension the old file is
            // overwritten in place; with a different extension a second file is made, and the old
            // one is removed at the end.
            var target = Path.Combine(_assetsDirectory, asset.Id + extension); File.Copy(sourceFile, target, true);
            var previous = asset.FilePath; asset.FilePath = target;
            // Both the caller's object and the stored record get the new path; if the id is not in
            // the index, the index is rewritten unchanged.
            var custom = LoadCustom(); var stored = custom.FirstOrDefault(a => string.Equals(a.Id, asset.Id, StringComparison.OrdinalIgnoreCase)); if (stored is not null) stored.FilePath = target; SaveCustom(custom);
            // The old file is deleted only after the index points to the new one, and deletion
            // errors are ignored.
            if (!string.IsNullOrWhiteSpace(previous) && !string.Equals(previous, target, StringComparison.OrdinalIgnoreCase)) { try { if (File.Exists(previous)) File.Delete(previous); } catch { } }
        }

        public void Delete(EditorAsset asset)
        {
            // The index is rewritten before the file is removed, so a failing file delete never
            // leaves a record behind. Ids are compared without regard to case.
            if (asset.IsBuiltIn) return; var custom = LoadCustom().Where(a=>!string.Equals(a.Id,asset.Id,StringComparison.OrdinalIgnoreCase)).ToList(); SaveCustom(custom);
            try { if (!string.IsNullOrWhiteSpace(asset.FilePath) && File.Exists(asset.FilePath)) File.Delete(asset.FilePath); } catch { }
        }
        private List<EditorAsset> LoadCustom() { if (!File.Exists(_indexPath)) return new(); try { return JsonSerializer.Deserialize<List<EditorAsset>>(File.ReadAllText(_indexPath), _jsonOptions) ?? new(); } catch (Exception ex) { throw new InvalidDataException("Die Vorlagenbibliothek konnte nicht gelesen werden und wird nicht überschrieben: " + ex.Message, ex); } }
        /// <summary>
        /// Built-in entries are filtered out before writing, whatever the caller passes in.
        /// </summary>
        private void SaveCustom(IEnumerable<EditorAsset> assets) { Directory.CreateDirectory(_root); var custom = assets.Where(a=>!a.IsBuiltIn).ToList(); File.WriteAllText(_indexPath, JsonSerializer.Serialize(custom, _jsonOptions)); }
        private static IEnumerable<EditorAsset> BuiltInStamps()
        {
            string[] items = ["GEPRÜFT", "BEZAHLT", "ERLEDIGT", "ENTWURF", "VERTRAULICH", "EINGEGANGEN"];
            // Ids derive from the label, e.g. "GEPRÜFT" gives "builtin-geprüft", so a built-in
            // stamp has the same id on every call.
            foreach (var item in items) yield return new EditorAsset { Id = "builtin-" + item.ToLowerInvariant(), Name = item, Kind = EditorAssetKind.Stamp, BuiltInText = item, IsBuiltIn = true };
        }
    }
}
