using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// Who a MegaMUD session is, resolved from every signal available rather than trusting the
/// title alone.
///
/// <para>The character file the process was started with comes first: its Player name, or
/// failing that the file's own name. Then the character named in the title, then the config
/// name from the title, which is a guess and is only trusted last.</para>
/// </summary>
public static class SessionName
{
    /// <summary>
    /// Order: the file's Player name, the file name, the title's character, the config's Player
    /// name, the config name, then the literal "MegaMUD". It never returns null or empty.
    /// </summary>
    public static string Resolve(int processId, string rawTitle, string? exePath)
    {
        SessionTitle title = SessionTitle.Parse(rawTitle);

        string? file = ProcessCommandLine.CharacterFileOf(processId);
        if (file is not null)
        {
            string? fromFile = NameIn(file);
            if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile;
            // A file without a Player name still names the session by what it was started with.
            string fileName = Path.GetFileNameWithoutExtension(file);
            if (!string.IsNullOrWhiteSpace(fileName)) return fileName;
        }

        // A title character is trusted before the config name, which is only a guess.
        if (!string.IsNullOrEmpty(title.CharacterName)) return title.CharacterName;
        if (!string.IsNullOrEmpty(title.ConfigName))
        {
            // The process's own command line gave nothing, so the config named in the title is
            // looked up as a file. NameIn handles a null path.
            string? fromFile = NameIn(MegaMudConfig.FindCharacterIni(title.ConfigName, exePath));
            if (!string.IsNullOrWhiteSpace(fromFile)) return fromFile;
            return title.ConfigName;
        }
        return "MegaMUD";
    }

    /// <summary>
    /// A character file's name, memoised per path so each file is read once.
    /// </summary>
    private static string? NameIn(string? iniPath)
    {
        if (string.IsNullOrWhiteSpace(iniPath)) return null;
        // File reads happen outside the lock. Two callers may read the same file once each, with
        // the same result.
        lock (Gate)
            if (Names.TryGetValue(iniPath, out string? cached)) return cached;

        string? name = null;
        try { name = MegaMudConfig.Value(MegaMudConfig.ReadIni(iniPath), "Player", "Name"); }
        catch (Exception ex) { Log.Debug($"Could not read {iniPath}: {ex.Message}", "session"); }

        // A null name is memoised too, so a file without a Player name is not reread. A later edit
        // to the file is never picked up.
        lock (Gate) Names[iniPath] = name;
        return name;
    }

    /// <summary>
    /// Keys compare ignoring case to match Windows paths.
    /// </summary>
    private static readonly Dictionary<string, string?> Names =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();
}
