namespace JALDERO.PdfDirekt.Models;

/// <summary>
/// Start aus dem Explorer: "--action NAME" oder "--shell-batch NAME", alle übrigen Argumente sind Dateien.
/// Ohne Aktion ist Action leer; der Editor behandelt das wie "edit".
/// </summary>
public sealed record ShellLaunchRequest(string Action, IReadOnlyList<string> Files)
{
    /// <summary>
    /// A flag with no value after it counts as a file. If the flag appears more than once, the last
    /// value wins. Action is trimmed and lower-case.
    /// </summary>
    public static ShellLaunchRequest Parse(IReadOnlyList<string> args)
    {
        var action = string.Empty;
        var files = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            if ((string.Equals(args[i], "--action", StringComparison.OrdinalIgnoreCase) || string.Equals(args[i], "--shell-batch", StringComparison.OrdinalIgnoreCase)) && i + 1 < args.Count)
                action = args[++i].Trim().ToLowerInvariant();
            else
                files.Add(args[i]);
        }

        return new ShellLaunchRequest(action, files);
    }
}
