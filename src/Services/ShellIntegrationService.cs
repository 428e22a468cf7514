/*
 * Gathers the files passed to several processes that are started for the same shell action into
 * one batch. Under a per-action named mutex each process appends its Base64-encoded paths to a
 * queue file in the temp folder; the first process, or one arriving after the marker file is older
 * than 3 seconds, becomes leader. Followers return at once with no files, while the leader waits,
 * rereads the queue and returns the whole list.
 */
using System.IO;
using System.Text;

namespace JALDERO.PdfDirekt.Services;

public sealed record ShellBatchResult(bool IsLeader, string Action, IReadOnlyList<string> Files);

public static class ShellBatchCoordinator
{
    private static readonly HashSet<string> AllowedActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "merge", "insert-new", "images-to-pdf", "split-files", "rotate-left", "rotate-right"
    };

    /// <summary>
    /// False means the arguments are no valid batch call or the mutex was not obtained within 3
    /// seconds; on true the caller should act only when IsLeader is set.
    /// </summary>
    public static bool TryCollect(string[] args, out ShellBatchResult result)
    {
        result = new ShellBatchResult(false, string.Empty, Array.Empty<string>());
        if (args.Length < 3 || !string.Equals(args[0], "--shell-batch", StringComparison.OrdinalIgnoreCase))
            return false;

        var action = args[1].Trim().ToLowerInvariant();
        if (!AllowedActions.Contains(action))
            return false;

        // Missing paths are dropped, so a call naming only missing files returns false.
        var files = args.Skip(2)
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (files.Length == 0)
            return false;

        // Hyphens are removed for the mutex and file names, e.g. "insert-new" becomes "insertnew";
        // all allowed actions stay distinct.
        var safeAction = new string(action.Where(char.IsLetterOrDigit).ToArray());
        var directory = Path.Combine(Path.GetTempPath(), "FLPdfDirekt", "ShellBatch");
        Directory.CreateDirectory(directory);
        var queuePath = Path.Combine(directory, safeAction + ".queue");
        var activePath = Path.Combine(directory, safeAction + ".active");
        using var mutex = new Mutex(false, @"Local\FLPdfDirekt_ShellBatch_" + safeAction);

        if (!WaitForMutex(mutex))
            return false;

        bool leader;
        try
        {
            // A stale marker from an earlier run does not block a new batch, and the new leader
            // clears the old queue so its entries are not mixed in.
            leader = !File.Exists(activePath) ||
                     DateTime.UtcNow - File.GetLastWriteTimeUtc(activePath) > TimeSpan.FromSeconds(3);
            if (leader)
            {
                TryDelete(queuePath);
                File.WriteAllText(activePath, DateTime.UtcNow.Ticks.ToString(), Encoding.ASCII);
            }

            // Base64 keeps each path on one line whatever characters it holds.
            using var writer = new StreamWriter(queuePath, append: true, new UTF8Encoding(false));
            foreach (var file in files)
                writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(file)));
        }
        finally
        {
            mutex.ReleaseMutex();
        }

        if (!leader)
        {
            result = new ShellBatchResult(false, action, Array.Empty<string>());
            return true;
        }

        // The pause lets other processes append before the leader reads; if the mutex is then not
        // obtained, the leader falls back to its own files.
        Thread.Sleep(850);
        if (!WaitForMutex(mutex))
        {
            result = new ShellBatchResult(true, action, files);
            return true;
        }

        try
        {
            var collected = new List<string>();
            if (File.Exists(queuePath))
            {
                foreach (var line in File.ReadLines(queuePath))
                {
                    try
                    {
                        // Malformed lines are skipped, and files deleted since being queued are
                        // dropped.
                        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(line.Trim()));
                        if (File.Exists(decoded))
                            collected.Add(Path.GetFullPath(decoded));
                    }
                    catch
                    {
                    }
                }
            }

            // Removing both files ends the batch, so the next call for this action becomes a new
            // leader.
            TryDelete(queuePath);
            TryDelete(activePath);
            result = new ShellBatchResult(true, action,
                collected.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            return true;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    private static bool WaitForMutex(Mutex mutex)
    {
        // An abandoned mutex is still acquired by the waiting thread, so it counts as success.
        try { return mutex.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException) { return true; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}

public sealed class ShellCommandLayout
{
    public string CommandId { get; set; } = string.Empty;
    public ShellCommandPlacement Placement { get; set; } = ShellCommandPlacement.Submenu;
    public int Order { get; set; }
}

public sealed record ShellCommandDefinition(
    string Id,
    string Label,
    string Category,
    string Arguments,
    string MultiSelectModel,
    bool SupportsPdf,
    bool SupportsImages,
    bool DefaultEnabled,
    int DefaultOrder,
    ShellCommandPlacement DefaultPlacement);

/// <summary>
/// Every command is enabled by default except the two rotate commands.
/// </summary>
public sealed class ShellCommandSettings
{
    public bool Edit { get; set; } = true;
    public bool Organize { get; set; } = true;
    public bool Merge { get; set; } = true;
    public bool InsertIntoNew { get; set; } = true;
    public bool ExtractPages { get; set; } = true;
    public bool RotateLeft { get; set; }
    public bool RotateRight { get; set; }
    public bool SplitToFiles { get; set; } = true;
    public bool ImagesToPdf { get; set; } = true;
    public bool OpenSettings { get; set; } = true;
    public List<ShellCommandLayout> CommandLayout { get; set; } = new();
}
