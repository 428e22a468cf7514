/*
 * Keeps per-user Explorer context-menu preferences in the current user's registry hive and writes
 * the matching shell verbs. Load and Save exchange two values: a DWORD bitmask of enabled commands
 * and a JSON list of per-command order and placement. Every path that reads or writes the layout
 * first runs it through NormalizeLayout, so later steps can expect exactly one entry per catalog
 * command, numbered 10, 20, 30 and so on. ApplyContextMenus first deletes existing menu keys and
 * then rebuilds them. Submenu commands go under a shared subcommands key reached through a parent
 * verb, and direct commands go straight under each extension's shell key.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;

namespace JALDERO.PdfDirekt.Services;

public static class ShellSettingsService
{
    /// <summary>
    /// Settings key under HKCU; it holds both the mask and the layout values named below.
    /// </summary>
    private const string SettingsPath = @"Software\TORDAREX LABS\JALDERO PDF Direkt\Explorer";
    private const string SettingsValue = "EnabledMask";
    private const string LayoutValue = "CommandLayoutV2";
    private const string ClassesRoot = @"Software\Classes";
    /// <summary>
    /// Shared subcommand containers under Software\Classes; parent verbs point at them through
    /// ExtendedSubCommandsKey, so one container serves every extension of its kind.
    /// </summary>
    private const string PdfContextKey = "FLPdfDirekt.PdfContext";
    private const string ImageContextKey = "FLPdfDirekt.ImageContext";
    /// <summary>
    /// Bit positions of the enabled mask; changing one changes how already stored masks are read.
    /// Merge at bit 4 contributes 16, for example.
    /// </summary>
    private const int EditBit = 0;
    private const int OrganizeBit = 1;
    private const int ExtractPagesBit = 2;
    private const int SplitToFilesBit = 3;
    private const int MergeBit = 4;
    private const int InsertIntoNewBit = 5;
    private const int ImagesToPdfBit = 6;
    private const int RotateLeftBit = 7;
    private const int RotateRightBit = 8;
    private const int SettingsBit = 9;

    /// <summary>
    /// Compact output, because the layout is stored as a single registry string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Each Id must match a case in GetEnabled and SetEnabled, or the command counts as disabled.
    /// Explorer replaces %1 with the clicked file's path; the settings entry passes no file.
    /// </summary>
    public static IReadOnlyList<ShellCommandDefinition> CommandCatalog { get; } =
    [
        new("edit", "PDF bearbeiten", "PDF", "--action edit \"%1\"", "Single", true, false, true, 10, ShellCommandPlacement.Direct),
        new("organize", "Seiten organisieren", "PDF", "--action organize \"%1\"", "Single", true, false, true, 20, ShellCommandPlacement.Submenu),
        new("extract", "Seiten herausnehmen", "PDF", "--action extract-pages \"%1\"", "Single", true, false, true, 30, ShellCommandPlacement.Submenu),
        new("split", "In Einzelseiten auflösen", "PDF", "--shell-batch split-files \"%1\"", "Player", true, false, true, 40, ShellCommandPlacement.Submenu),
        new("merge", "PDFs zusammenführen", "PDF / Mehrfachauswahl", "--shell-batch merge \"%1\"", "Player", true, false, true, 50, ShellCommandPlacement.Submenu),
        new("insert-new", "Neue PDF aus Auswahl", "PDF / Bilder", "--shell-batch insert-new \"%1\"", "Player", true, true, true, 60, ShellCommandPlacement.Submenu),
        new("images-to-pdf", "Bilder als PDF erstellen", "Bilder", "--shell-batch images-to-pdf \"%1\"", "Player", false, true, true, 70, ShellCommandPlacement.Direct),
        new("rotate-left", "90° links drehen", "PDF", "--shell-batch rotate-left \"%1\"", "Player", true, false, false, 80, ShellCommandPlacement.Submenu),
        new("rotate-right", "90° rechts drehen", "PDF", "--shell-batch rotate-right \"%1\"", "Player", true, false, false, 90, ShellCommandPlacement.Submenu),
        new("settings", "Explorer-Menü einstellen…", "Einstellungen", "--action settings", "Player", true, true, true, 100, ShellCommandPlacement.Submenu)
    ];

    /// <summary>
    /// Pairs a catalog entry with its normalized layout so ordering and placement can be read
    /// together.
    /// </summary>
    private sealed record ResolvedShellCommand(ShellCommandDefinition Definition, ShellCommandLayout Layout);

    /// <summary>
    /// Flags keep the ShellCommandSettings constructor values when no mask is stored; the layout is
    /// normalized in every case.
    /// </summary>
    public static ShellCommandSettings Load()
    {
        var result = new ShellCommandSettings();
        using var key = Registry.CurrentUser.OpenSubKey(SettingsPath, false);
        // Only a value read back as int, that is a DWORD, is decoded; values of any other kind are
        // ignored.
        if (key?.GetValue(SettingsValue) is int mask)
        {
            result.Edit = IsSet(mask, EditBit);
            result.Organize = IsSet(mask, OrganizeBit);
            result.ExtractPages = IsSet(mask, ExtractPagesBit);
            result.SplitToFiles = IsSet(mask, SplitToFilesBit);
            result.Merge = IsSet(mask, MergeBit);
            result.InsertIntoNew = IsSet(mask, InsertIntoNewBit);
            result.ImagesToPdf = IsSet(mask, ImagesToPdfBit);
            result.RotateLeft = IsSet(mask, RotateLeftBit);
            result.RotateRight = IsSet(mask, RotateRightBit);
            result.OpenSettings = IsSet(mask, SettingsBit);
        }
        if (key?.GetValue(LayoutValue) is string json && !string.IsNullOrWhiteSpace(json))
        {
            // Unparsable JSON or a literal null becomes an empty list, which NormalizeLayout then
            // fills with catalog defaults.
            try { result.CommandLayout = JsonSerializer.Deserialize<List<ShellCommandLayout>>(json, JsonOptions) ?? []; }
            catch { result.CommandLayout = []; }
        }
        result.CommandLayout = NormalizeLayout(result.CommandLayout);
        return result;
    }

    /// <summary>
    /// Normalizes the caller's settings in place first, so the stored JSON and the rebuilt menus
    /// use the same canonical orders.
    /// </summary>
    public static void Save(ShellCommandSettings settings)
    {
        settings.CommandLayout = NormalizeLayout(settings.CommandLayout);
        var mask = BuildMask(settings);
        using var key = Registry.CurrentUser.CreateSubKey(SettingsPath, true) ?? throw new InvalidOperationException("Explorer-Einstellungen konnten nicht gespeichert werden.");
        key.SetValue(SettingsValue, mask, RegistryValueKind.DWord);
        key.SetValue(LayoutValue, JsonSerializer.Serialize(settings.CommandLayout, JsonOptions), RegistryValueKind.String);

        // ProcessPath can be null; the empty fallback fails File.Exists, so in that case only the
        // values are saved and the menus are left as they are.
        string exePath = Environment.ProcessPath ?? string.Empty;
        if (File.Exists(exePath))
            ApplyContextMenus(settings, exePath);
    }

    /// <summary>
    /// Writes only the missing values, so an existing mask is kept even when the layout has to be
    /// filled in. A mask of any value kind counts as present.
    /// </summary>
    public static void EnsureDefaultFile()
    {
        using var existing = Registry.CurrentUser.OpenSubKey(SettingsPath, false);
        bool hasMask = existing?.GetValue(SettingsValue) is not null;
        bool hasLayout = existing?.GetValue(LayoutValue) is string json && !string.IsNullOrWhiteSpace(json);
        if (hasMask && hasLayout) return;

        var defaults = CreateDefaults();
        using var key = Registry.CurrentUser.CreateSubKey(SettingsPath, true);
        if (!hasMask) key?.SetValue(SettingsValue, BuildMask(defaults), RegistryValueKind.DWord);
        if (!hasLayout) key?.SetValue(LayoutValue, JsonSerializer.Serialize(defaults.CommandLayout, JsonOptions), RegistryValueKind.String);
    }

    /// <summary>
    /// Flags come from the ShellCommandSettings defaults; the layout mirrors each catalog entry's
    /// default order and placement.
    /// </summary>
    public static ShellCommandSettings CreateDefaults() => new()
    {
        CommandLayout = CommandCatalog.OrderBy(x => x.DefaultOrder).Select(x => new ShellCommandLayout
        {
            CommandId = x.Id,
            Order = x.DefaultOrder,
            Placement = x.DefaultPlacement
        }).ToList()
    };

    /// <summary>
    /// Ids are matched case-sensitively, and an unknown id yields false, which drops it from
    /// BuildOrderedCommands.
    /// </summary>
    public static bool GetEnabled(ShellCommandSettings settings, string commandId) => commandId switch
    {
        "edit" => settings.Edit,
        "organize" => settings.Organize,
        "extract" => settings.ExtractPages,
        "split" => settings.SplitToFiles,
        "merge" => settings.Merge,
        "insert-new" => settings.InsertIntoNew,
        "images-to-pdf" => settings.ImagesToPdf,
        "rotate-left" => settings.RotateLeft,
        "rotate-right" => settings.RotateRight,
        "settings" => settings.OpenSettings,
        _ => false
    };

    /// <summary>
    /// Unknown ids are ignored without error.
    /// </summary>
    public static void SetEnabled(ShellCommandSettings settings, string commandId, bool enabled)
    {
        switch (commandId)
        {
            case "edit": settings.Edit = enabled; break;
            case "organize": settings.Organize = enabled; break;
            case "extract": settings.ExtractPages = enabled; break;
            case "split": settings.SplitToFiles = enabled; break;
            case "merge": settings.Merge = enabled; break;
            case "insert-new": settings.InsertIntoNew = enabled; break;
            case "images-to-pdf": settings.ImagesToPdf = enabled; break;
            case "rotate-left": settings.RotateLeft = enabled; break;
            case "rotate-right": settings.RotateRight = enabled; break;
            case "settings": settings.OpenSettings = enabled; break;
        }
    }

    public static void ApplyContextMenus(ShellCommandSettings settings, string exePath)
    {
        // Checks the path before any registry change, so a bad path leaves the existing menus
        // untouched.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) throw new FileNotFoundException("JALDERO PDF Direkt wurde nicht gefunden.", exePath);
        settings.CommandLayout = NormalizeLayout(settings.CommandLayout);

        using var classes = Registry.CurrentUser.CreateSubKey(ClassesRoot, true)
            ?? throw new InvalidOperationException("HKCU\\Software\\Classes konnte nicht geöffnet werden.");

        // Clearing first means disabled or re-placed commands do not remain from an earlier
        // layout.
        RemoveCurrentMenuKeys(classes);
        var commands = BuildOrderedCommands(settings);
        BuildForFileType(classes, exePath, ".pdf", PdfContextKey, commands.Where(x => x.Definition.SupportsPdf).ToList());
        // Every image extension gets its own parent verb, but all of them share and rewrite the
        // same ImageContextKey entries; rewriting with identical values leaves the same result.
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" })
            BuildForFileType(classes, exePath, ext, ImageContextKey, commands.Where(x => x.Definition.SupportsImages).ToList());
    }

    public static void RemoveContextMenus()
    {
        using var classes = Registry.CurrentUser.CreateSubKey(ClassesRoot, true);
        if (classes is null) return;
        RemoveCurrentMenuKeys(classes);
    }

    /// <summary>
    /// Commands arrive already ordered. Key names start with the zero-padded order, so that names
    /// sort as text in numeric order: organize at order 20 becomes 020_organize.
    /// </summary>
    private static void BuildForFileType(RegistryKey classes, string exe, string ext, string sharedContextKey, IReadOnlyList<ResolvedShellCommand> commands)
    {
        var submenuCommands = commands.Where(x => x.Layout.Placement == ShellCommandPlacement.Submenu).ToList();
        var directCommands = commands.Where(x => x.Layout.Placement == ShellCommandPlacement.Direct).ToList();

        if (submenuCommands.Count > 0)
        {
            using var context = classes.CreateSubKey(sharedContextKey + "\\shell", true) ?? throw new InvalidOperationException("Kontextmenü für " + ext + " konnte nicht erstellt werden.");
            foreach (var resolved in submenuCommands)
            {
                Add(context, $"{resolved.Layout.Order:D3}_{SafeId(resolved.Definition.Id)}", resolved.Definition.Label, exe, resolved.Definition.Arguments, resolved.Definition.MultiSelectModel);
            }
            // The parent verb is named after the smallest submenu order, so it sorts among direct
            // verbs as if it stood at its first item's position.
            int firstOrder = submenuCommands.Min(x => x.Layout.Order);
            AttachParent(classes, ext, sharedContextKey, exe, $"FLPdfDirekt_{firstOrder:D3}_Menu");
        }

        // With no direct commands, the per-extension shell key is never created here.
        if (directCommands.Count == 0) return;

        using var fileType = classes.CreateSubKey("SystemFileAssociations\\" + ext + "\\shell", true)
            ?? throw new InvalidOperationException("Direktes Kontextmenü für " + ext + " konnte nicht erstellt werden.");

        foreach (var resolved in directCommands)
        {
            string keyName = $"FLPdfDirekt_{resolved.Layout.Order:D3}_{SafeId(resolved.Definition.Id)}";
            Add(fileType, keyName, resolved.Definition.Label, exe, resolved.Definition.Arguments, resolved.Definition.MultiSelectModel);
        }
    }

    /// <summary>
    /// The dictionary index throws if a catalog id has no layout entry, so the settings must be
    /// normalized first, as ApplyContextMenus does. Orders are unique after normalization, so the
    /// label tie-break applies only to layouts that were not normalized.
    /// </summary>
    private static List<ResolvedShellCommand> BuildOrderedCommands(ShellCommandSettings settings)
    {
        var layoutById = settings.CommandLayout.ToDictionary(x => x.CommandId, StringComparer.OrdinalIgnoreCase);
        return CommandCatalog
            .Where(x => GetEnabled(settings, x.Id))
            .Select(x => new ResolvedShellCommand(x, layoutById[x.Id]))
            .OrderBy(x => x.Layout.Order)
            .ThenBy(x => x.Definition.Label, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Blank ids are dropped, and for duplicate ids (ignoring case) the first wins. Saved ids not
    /// found in the catalog vanish because the loop walks the catalog. Placement is taken as
    /// stored.
    /// </summary>
    private static List<ShellCommandLayout> NormalizeLayout(IEnumerable<ShellCommandLayout>? current)
    {
        var byId = (current ?? Enumerable.Empty<ShellCommandLayout>())
            .Where(x => !string.IsNullOrWhiteSpace(x.CommandId))
            .GroupBy(x => x.CommandId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

        var normalized = new List<ShellCommandLayout>(CommandCatalog.Count);
        foreach (var definition in CommandCatalog.OrderBy(x => x.DefaultOrder))
        {
            if (byId.TryGetValue(definition.Id, out var saved))
            {
                normalized.Add(new ShellCommandLayout
                {
                    CommandId = definition.Id,
                    Order = Math.Clamp(saved.Order, 1, 999),
                    Placement = saved.Placement
                });
            }
            else
            {
                normalized.Add(new ShellCommandLayout
                {
                    CommandId = definition.Id,
                    Order = definition.DefaultOrder,
                    Placement = definition.DefaultPlacement
                });
            }
        }

        // Ties in Order fall back to catalog default order; x.CommandId was copied from the
        // definition, so the case-sensitive lookup finds it.
        var ordered = normalized.OrderBy(x => x.Order).ThenBy(x => CommandCatalog.First(d => d.Id == x.CommandId).DefaultOrder).ToList();
        // Renumbering in steps of ten leaves gaps for the caller and keeps the key prefixes at
        // three digits.
        for (int i = 0; i < ordered.Count; i++) ordered[i].Order = (i + 1) * 10;
        return ordered;
    }

    /// <summary>
    /// Cleans each extension's shell key by name prefix, then the two shared containers, then a
    /// fixed list of verb names.
    /// </summary>
    private static void RemoveCurrentMenuKeys(RegistryKey classes)
    {
        foreach (var ext in new[] { ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" })
        {
            using var root = classes.OpenSubKey("SystemFileAssociations\\" + ext + "\\shell", true);
            if (root is null) continue;
            // The names are snapshotted with ToArray before any deletion changes the key.
            foreach (var name in root.GetSubKeyNames().Where(n => n.StartsWith("FLPdfDirekt", StringComparison.OrdinalIgnoreCase)).ToArray())
                TryDelete(root, name);
        }

        TryDelete(classes, PdfContextKey);
        TryDelete(classes, ImageContextKey);

        foreach (var ext in new[] { ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" })
        {
            foreach (var oldKey in new[] { "FLPdfDirektSafe", "FLPdfDirektLegacy", "FLPdfDirektEdit", "FLPdfDirektOrganize", "FLPdfDirektSplit", "FLPdfDirektMerge", "FLPdfDirektImage" })
                TryDelete(classes, "SystemFileAssociations\\" + ext + "\\shell\\" + oldKey);
        }
    }

    /// <summary>
    /// The parent verb has no command of its own; Explorer builds its submenu from the contextKey
    /// container's shell subkey.
    /// </summary>
    private static void AttachParent(RegistryKey classes, string ext, string contextKey, string exe, string keyName)
    {
        using var parent = classes.CreateSubKey("SystemFileAssociations\\" + ext + "\\shell\\" + keyName, true)
            ?? throw new InvalidOperationException("Kontextmenü für " + ext + " konnte nicht erstellt werden.");
        parent.SetValue("MUIVerb", "JALDERO PDF Direkt");
        parent.SetValue("Icon", exe);
        parent.SetValue("MultiSelectModel", "Player");
        parent.SetValue("ExtendedSubCommandsKey", contextKey);
    }

    /// <summary>
    /// The default value of the command subkey is the quoted executable path followed by the
    /// arguments; the quotes keep a path that contains spaces as one token.
    /// </summary>
    private static void Add(RegistryKey root, string name, string label, string exe, string args, string multi)
    {
        using var key = root.CreateSubKey(name, true) ?? throw new InvalidOperationException("Explorer-Befehl " + name + " konnte nicht erstellt werden.");
        key.SetValue("MUIVerb", label);
        key.SetValue("Icon", exe);
        key.SetValue("MultiSelectModel", multi);
        using var command = key.CreateSubKey("command", true) ?? throw new InvalidOperationException("Command für " + name + " konnte nicht erstellt werden.");
        command.SetValue(null, "\"" + exe + "\" " + args);
    }
    /// <summary>
    /// Replaces every non-alphanumeric character so the id works as a key name: insert-new becomes
    /// insert_new.
    /// </summary>
    private static string SafeId(string id) => new(id.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    /// <summary>
    /// A missing key is not an error because throwOnMissingSubKey is false; any other failure is
    /// swallowed, so cleanup continues with the next key.
    /// </summary>
    private static void TryDelete(RegistryKey root, string subKey) { try { root.DeleteSubKeyTree(subKey, false); } catch { } }
    /// <summary>
    /// Only sets bits and never clears them, so it starts from zero. Edit and Merge alone give 1 +
    /// 16 = 17.
    /// </summary>
    private static int BuildMask(ShellCommandSettings s) { int m = 0; Set(ref m, EditBit, s.Edit); Set(ref m, OrganizeBit, s.Organize); Set(ref m, ExtractPagesBit, s.ExtractPages); Set(ref m, SplitToFilesBit, s.SplitToFiles); Set(ref m, MergeBit, s.Merge); Set(ref m, InsertIntoNewBit, s.InsertIntoNew); Set(ref m, ImagesToPdfBit, s.ImagesToPdf); Set(ref m, RotateLeftBit, s.RotateLeft); Set(ref m, RotateRightBit, s.RotateRight); Set(ref m, SettingsBit, s.OpenSettings); return m; }
    /// <summary>
    /// Example: 17 &amp; (1 &lt;&lt; 4) is 16, so Merge reads as enabled.
    /// </summary>
    private static bool IsSet(int mask, int bit) => (mask & (1 << bit)) != 0;
    private static void Set(ref int mask, int bit, bool value) { if (value) mask |= 1 << bit; }
}
