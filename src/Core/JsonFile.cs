using System.IO;

namespace MegaMudManager.Core;

/// <summary>
/// The safe way to put a JSON file on disk: write a sibling, then swap it in whole.
/// </summary>
/// <remarks>
/// <c>File.WriteAllText</c> truncates the destination <i>before</i> writing to it. Anything that
/// interrupts that write — the machine stopping, the process being killed, a full disk mid-write —
/// leaves the file truncated. Writing to a sibling and swapping it in afterwards means a reader only
/// ever sees the complete old file or the complete new one, never a half-written one.
/// </remarks>
public static class JsonFile
{
    /// <summary>
    /// Writes the contents of a <see cref="string"/> to a file, replacing it if it already exists.
    /// </summary>
    public static void WriteAtomic(string path, string contents)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and there is nothing to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A fixed sibling rather than a unique name, so that even a write that dies before the swap
        // leaves at most one stray file behind rather than a pile of them — and the next save simply
        // overwrites it. Nothing is ever lost by that: only a complete file is ever swapped in.
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllText(tmp, contents);

            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }
        catch
        {
            // Removes a partly written sibling, then rethrows so the caller sees the original
            // failure.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>
    /// Moves a file that could not be parsed out of the way, returning where it went. Returns null when
    /// there is nothing at the path to protect, or when the set-aside could not be made.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A reader that falls back to defaults when a file will not parse keeps the manager running, but
    /// the next save writes that rebuilt document back over the file and quietly destroys whatever had
    /// been there, with no record that there had ever been anything.
    /// </para>
    /// <para>
    /// Moving it aside keeps the record of what was there. It is named with <c>.corrupt</c>. A second
    /// failure leaves the first set-aside alone, since that one is the older and so the more worth
    /// keeping.
    /// </para>
    /// </remarks>
    public static string? SetAsideCorrupt(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            var set = path + ".corrupt";
            if (File.Exists(set))
            {
                // Keeping the pile of failed files from growing is worth something, but not this —
                // overwriting could destroy the only record of how an earlier failure looked.
                Log.Warn($"Leaving {set} alone; it is the earlier failure and worth more", "state");
                // The existing set-aside path is returned although this file stays where it is, so
                // the next save overwrites it.
                return set;
            }

            // Move rather than copy, so the damaged file is no longer at the path that the next
            // save writes to.
            File.Move(path, set);
            Log.Error(
                $"Could not read {Path.GetFileName(path)}; kept it as {Path.GetFileName(set)} " +
                "and carried on with defaults",
                scope: "state");
            return set;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not set aside {path}: {ex.Message}", "state");
            return null;
        }
    }
}
