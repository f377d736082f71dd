using System.IO;

namespace MegaMudManager.Core;

/// <summary>
/// Where a character's own history is kept, one folder per character and one file per configuration
/// within it.
/// </summary>
/// <remarks>
/// Split out of both stores, which were each working out the same three things: a name that is safe
/// to put in a path, where one character's files live, and what a configuration named nothing is
/// called. Nothing else about what is recorded is shared, because nothing else is the same.
/// </remarks>
public static class HistoryStore
{
    /// <summary>
    /// What a record made by a build that did not file things by configuration is named, when it is
    /// brought under the folder. Named rather than guessed, because a filter must be able to select it
    /// as a thing rather than as an absence.
    /// </summary>
    public const string Unattributed = "(before sessions were told apart)";

    /// <summary>
    /// The form of a name that will go into a path.
    /// </summary>
    /// <remarks>
    /// A character name comes off a client window and may contain characters the file system will not
    /// accept; each of those is replaced with an underscore, and a name left empty becomes
    /// <c>unnamed</c>.
    /// </remarks>
    public static string Safe(string name)
    {
        // Trimmed after replacing characters, so a name of only spaces becomes unnamed. Example: a
        // name containing a colon has it replaced with an underscore wherever colon is an invalid
        // file-name character.
        var s = new string((name ?? "")
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
            .ToArray()).Trim();

        return s.Length == 0 ? "unnamed" : s;
    }

    /// <summary>Where one character's files live, rooted at <paramref name="root"/>.</summary>
    public static string FolderFor(string root, string character) =>
        Path.Combine(root, Safe(character));

    /// <summary>
    /// One configuration's history for a character, creating nothing until something is written.
    /// </summary>
    /// <remarks>
    /// An absent or blank configuration settles on the record that existed before configurations were
    /// told apart.
    /// </remarks>
    public static string FileFor(string root, string character, string? config) =>
        Path.Combine(FolderFor(root, character), Safe(string.IsNullOrWhiteSpace(config) ? Unattributed : config) + ".jsonl");

    /// <summary>Where a character's files went before each had its own folder.</summary>
    public static string FlatFileFor(string root, string character) =>
        Path.Combine(root, Safe(character) + ".jsonl");

    /// <summary>
    /// The files a query for a character must combine: its chosen configuration's history, plus the
    /// unattributed record when that is not where it is.
    /// </summary>
    public static IEnumerable<string> FilesFor(string root, string character, string? config)
    {
        yield return FileFor(root, character, config);
        // A blank configuration already points at the unattributed file, so it is not yielded
        // twice.
        if (!string.IsNullOrWhiteSpace(config))
            yield return FileFor(root, character, null);
    }

    /// <summary>
    /// The files of both stores for one character and configuration, which is what letting go of a
    /// configuration's data needs to cover.
    /// </summary>
    /// <remarks>
    /// <see cref="EventLog"/> and the last-seen store write to separate roots, and one character's
    /// records may live in either, so they are gathered into the one set here.
    /// </remarks>
    public static IEnumerable<string> Everything(
        string historyRoot, string eventRoot, string character, string? config) =>
        [.. FilesFor(historyRoot, character, config), .. FilesFor(eventRoot, character, config)];

    /// <summary>
    /// Files each record in a character's unattributed file under the session it names, when it names
    /// one. Returns how many records were moved.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Refiling copies each record under the session its own text names, rather than leaving it where
    /// a query for that session does not look.
    /// </para>
    /// <para>
    /// Records that name nothing stay in the unattributed file, which is what "before sessions were
    /// told apart" meant.
    /// </para>
    /// <para>
    /// Unlike <see cref="Migrate"/> this runs more than once, and has to: the unattributed file may
    /// still have things in it that belong in a session.
    /// </para>
    /// </remarks>
    public static int Refile(string root, string character, Func<string, string?> configOf)
    {
        ArgumentNullException.ThrowIfNull(configOf);
        var source = FileFor(root, character, null);
        try
        {
            if (!File.Exists(source)) return 0;

            var byConfig = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var keep = new List<string>();
            foreach (var line in File.ReadLines(source))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var c = configOf(line);
                // Session names are trimmed and grouped without case, so the same name in two
                // cases lands in a single file.
                if (c is not null && c.Trim().Length > 0)
                {
                    if (!byConfig.TryGetValue(c.Trim(), out var list)) byConfig[c.Trim()] = list = [];
                    list.Add(line);
                }
                else keep.Add(line);
            }
            // Nothing names a session, so the file is left exactly as it was and no backup is
            // made.
            if (byConfig.Count == 0) return 0;

            // Copy the file aside exactly as it stands first, and only delete that copy once every
            // record has been confirmed to have reached somewhere. Unlike Migrate this runs more than
            // once, so it cannot borrow Migrate's rename as its backup.
            var aside = source + ".refiling";
            // The backup is overwritten on each run; if a run fails after this, the copy is left
            // behind and the next run replaces it.
            File.Copy(source, aside, overwrite: true);
            foreach (var (c, lines) in byConfig)
                File.AppendAllLines(FileFor(root, character, c), lines);

            // Rewrites the source with only the records that name no session; with none left the
            // file is removed, so the next Refile returns at once.
            if (keep.Count > 0) File.WriteAllLines(source, keep);
            else File.Delete(source);
            // Reached only after every append and the rewrite succeeded; any exception leaves the
            // copy on disk.
            File.Delete(aside);

            var moved = byConfig.Sum(pair => pair.Value.Count);
            Log.Info($"Filed {moved} record(s) for '{character}' under the session they name, " +
                $"across {byConfig.Count} session(s)", "history");
            return moved;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not refile the records for '{character}': {ex.Message}", "history");
            return 0;
        }
    }

    /// <summary>
    /// Moves a character's records out of the one file an older build kept, sorting each under the
    /// configuration recorded in its own text, and records that named none under the unattributed
    /// file. Returns how many records were moved.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Placing each record under the configuration it names is the only version of this that cannot
    /// misfile anything.
    /// </para>
    /// <para>
    /// The original is kept, renamed, rather than deleted: moving records and then destroying the
    /// record of what was there before would trade one form of losing data for another. It is never
    /// read again, so it costs nothing to keep.
    /// </para>
    /// <para>
    /// Records whose configuration cannot be read go under the unattributed file.
    /// </para>
    /// </remarks>
    public static int Migrate(string root, string character, Func<string, string?> configOf)
    {
        ArgumentNullException.ThrowIfNull(configOf);
        var flat = FlatFileFor(root, character);
        try
        {
            if (!File.Exists(flat)) return 0;

            var byConfig = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var total = 0;
            foreach (var line in File.ReadLines(flat))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var c = configOf(line);
                // A configuration that is missing, blank or unreadable is filed under
                // Unattributed, then mapped back to the null file path below.
                var name = c is { } t && t.Trim().Length > 0 ? t.Trim() : Unattributed;
                if (!byConfig.TryGetValue(name, out var list)) byConfig[name] = list = [];
                list.Add(line);
                total++;
            }

            // Appends, not overwrites, so records already in the per-configuration files are kept.
            Directory.CreateDirectory(FolderFor(root, character));
            foreach (var (c, lines) in byConfig)
                File.AppendAllLines(
                    FileFor(root, character, c == Unattributed ? null : c), lines);

            // After the rename the flat file no longer exists, so a second run returns 0 instead
            // of copying records twice.
            File.Move(flat, flat + ".migrated", overwrite: true);
            Log.Info($"Moved {total} record(s) for '{character}' into {byConfig.Count} session file(s)",
                "history");
            return total;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not reorganise the records for '{character}': {ex.Message}", "history");
            return 0;
        }
    }
}
