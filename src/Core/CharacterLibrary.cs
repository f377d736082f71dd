namespace MegaMudManager.Core;

/// <summary>
/// One MegaMUD character: its settings file, and the identity the manager groups
/// it by - the BBS config folder <c>MegaMUD.exe</c> sits in.
/// </summary>
/// <param name="IniPath">The character's <c>.ini</c>.</param>
/// <param name="ConfigName">The <c>.ini</c> file's name without extension -
/// exactly the <c>&lt;config&gt;</c> token a terminal title carries.</param>
/// <param name="CharacterName">The character's in-game name from
/// <c>[Player] Name</c>; null when none is set.</param>
/// <param name="Bbs">The served config directory. Null when none is set or it
/// could not be resolved.</param>
/// <param name="Location">Human-readable label for the folder the character
/// file sits in - for a glance at which of several copies you are looking at,
/// never a means of identity.</param>
/// <param name="LastPlayed">When the character file was last written - how the
/// library reads freshest-first.</param>
public sealed record CharacterEntry(
    string IniPath,
    string ConfigName,
    string CharacterName,
    BbsInfo? Bbs,
    string Location,
    DateTime LastPlayed)
{
    /// <summary>What to show a user: the character name, since that is what they
    /// recognise the character by, falling back to the file name only when no name is set.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CharacterName) ? ConfigName : CharacterName;

    /// <summary>The BBS for display, or a placeholder when there is none.</summary>
    public string BbsLabel => Bbs?.Display ?? "(no BBS set)";

    /// <summary>Everything a search box should match against, in one run.</summary>
    public string SearchText => $"{CharacterName} {ConfigName} {Bbs?.Name} {Location}";
}

/// <summary>
/// The characters the manager owns: every <c>.ini</c> in every character folder
/// it knows about, grouped by which BBS config folder each one belongs to.
/// </summary>
public static class CharacterLibrary
{
    /// <summary>
    /// Every character reachable from <paramref name="exePaths"/> (extra folders
    /// included), freshest first. A folder that cannot be read is skipped, not
    /// thrown - one unreadable folder should not cost the rest of the list.
    /// </summary>
    public static IReadOnlyList<CharacterEntry> Discover(
        IEnumerable<string> exePaths, IEnumerable<string>? extraFolders = null)
    {
        ArgumentNullException.ThrowIfNull(exePaths);

        // Dedup by folder is left to CharacterFolders; files are deduplicated below.
        List<string> folders = MegaMudConfig.CharacterFolders(exePaths, extraFolders);

        // The parent of every character folder is a candidate data dir for
        // resolving which BBS a character belongs to.
        List<string> dataDirs = [.. folders
            .Select(Path.GetDirectoryName)
            .Where(d => !string.IsNullOrEmpty(d))
            .Select(d => d!)];

        // The cache is keyed by BbsName ignoring case, so names differing only in case share one
        // resolved BBS, including a cached null.
        Dictionary<string, BbsInfo?> bbsCache = new(StringComparer.OrdinalIgnoreCase);
        List<CharacterEntry> found = [];
        // Two folder spellings can reach the same file; the case-insensitive set keeps each path
        // once, but only when spelled the same.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string dir in folders)
        {
            IEnumerable<string> files;
            try
            {
                // The enumeration is lazy, so an error while iterating escapes this catch; only
                // the start of the enumeration is guarded here.
                files = Directory.EnumerateFiles(dir, "*.ini");
            }
            catch (Exception exc)
            {
                Log.Warn($"Could not read character folder {dir}: {exc.Message}", "library");
                continue;
            }

            foreach (string file in files)
            {
                if (!seen.Add(file))
                {
                    continue;
                }

                // Files that fail to read come back as null and are left out instead of ending the
                // scan.
                CharacterEntry? entry = TryRead(file, dir, dataDirs, bbsCache);
                if (entry is not null)
                {
                    found.Add(entry);
                }
            }
        }

        // Newest write time first; equal times keep no promised order.
        found.Sort((a, b) => b.LastPlayed.CompareTo(a.LastPlayed));
        Log.Info($"Character library: {found.Count} character(s) in {folders.Count} folder(s)", "library");
        return found;
    }

    private static CharacterEntry? TryRead(string file, string dir,
        List<string> dataDirs, Dictionary<string, BbsInfo?> bbsCache)
    {
        try
        {
            Dictionary<string, Dictionary<string, string>> ini = MegaMudConfig.ReadIni(file);
            string? name = MegaMudConfig.Value(ini, "Player", "Name");

            // The same BBS repeats across every character that goes to it,
            // so resolve each distinct one once.
            string? bbsName = MegaMudConfig.Value(ini, "BBS", "BbsName");
            BbsInfo? bbs = null;
            // With no BbsName in the file, Bbs stays null and nothing is resolved.
            if (bbsName is not null && !bbsCache.TryGetValue(bbsName, out bbs))
            {
                // The BBS is resolved from the first file seen with this name and reused for later
                // ones.
                bbsCache[bbsName] = bbs = MegaMudConfig.ResolveBbsForIni(file, dataDirs);
            }

            return new CharacterEntry(
                IniPath: file,
                ConfigName: Path.GetFileNameWithoutExtension(file),
                CharacterName: name,
                Bbs: bbs,
                Location: Path.GetDirectoryName(dir) is { Length: > 0 } parent ? parent : dir,
                LastPlayed: File.GetLastWriteTime(file));
        }
        catch (Exception exc)
        {
            Log.Warn($"Skipping character file {file}: {exc.Message}", "library");
            return null;
        }
    }

    /// <summary>
    /// Which characters the given titles say are already being played: keyed by
    /// exact <c>&lt;config&gt;</c>, since that is what MegaMUD names a window
    /// after and what the Monitor already groups sessions by.
    /// </summary>
    public static HashSet<string> RunningConfigNames(IEnumerable<string> windowTitles)
    {
        ArgumentNullException.ThrowIfNull(windowTitles);

        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (string title in windowTitles)
        {
            // Titles with no config token are skipped; names compare ignoring case.
            string? config = SessionTitle.Parse(title).Config;
            if (!string.IsNullOrWhiteSpace(config))
            {
                names.Add(config);
            }
        }
        return names;
    }
}
