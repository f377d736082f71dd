using System.Text;

namespace MegaMudManager.Core;

/// <summary>
/// Where the client keeps its characters and BBS entries, and how its <c>.ini</c> files read.
/// </summary>
/// <remarks>
/// Beside the client's executable sit <c>Chars\&lt;config&gt;.ini</c>, one file per character, and
/// <c>BBS\&lt;name&gt;\BBS.INI</c>, one folder per BBS, whose section named after the BBS holds its
/// <c>TelnetAddr</c> and <c>TelnetPort</c>. A character names its BBS by <c>[BBS] BbsName</c>.
/// </remarks>
public static class MegaMudConfig
{
    /// <summary>The character folder of one copy of the client, whether or not it exists yet.</summary>
    public static IEnumerable<string> CharacterDirectories(string exePath)
        => CharacterDirectories([exePath]);

    /// <summary>
    /// The character folders of several copies, once each. Blank paths are skipped, since the
    /// configured path may not be set.
    /// </summary>
    public static IEnumerable<string> CharacterDirectories(IEnumerable<string> exePaths)
        => exePaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(p)) ?? "", "Chars"))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every folder that holds characters: the copies' own and the extra ones the user added, once
    /// each, and only those that exist.
    /// </summary>
    public static List<string> CharacterFolders(IEnumerable<string> exePaths, IEnumerable<string>? extraFolders)
        => CharacterDirectories(exePaths)
            .Concat(extraFolders?.Where(f => !string.IsNullOrWhiteSpace(f)) ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();

    /// <summary>
    /// An <c>.ini</c> file as sections of keys, both compared without case. Keys before any section
    /// go under <c>""</c>; a later repeat of a key wins. Read as Latin-1, the client's own encoding.
    /// </summary>
    public static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
    {
        var ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ini[""] = section;
        foreach (var raw in File.ReadAllLines(path, Encoding.Latin1))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';') continue;
            if (line[0] == '[' && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                if (!ini.TryGetValue(name, out section!))
                    ini[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var equals = line.IndexOf('=');
            if (equals > 0) section[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }
        return ini;
    }

    /// <summary>A key's value, or null when the section or the key is not there.</summary>
    public static string? Value(Dictionary<string, Dictionary<string, string>> ini, string section, string key)
        => ini.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : null;

    /// <summary>The character file a title's config name stands for, or null when there is none.</summary>
    public static string? FindCharacterIni(string? config, string? exePath)
    {
        if (string.IsNullOrWhiteSpace(config) || string.IsNullOrWhiteSpace(exePath)) return null;
        return CharacterDirectories(exePath!)
            .Select(dir => Path.Combine(dir, config + ".ini"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>The BBS a running character plays on, from its config name and its copy of the client.</summary>
    public static BbsInfo? ResolveBbs(string config, string exePath)
    {
        var ini = FindCharacterIni(config, exePath);
        if (ini is null) return null;
        var dataDirs = CharacterDirectories(exePath).Select(Path.GetDirectoryName).OfType<string>().ToList();
        return ResolveBbsForIni(ini, dataDirs);
    }

    /// <summary>
    /// The BBS a character file names, looked up in the client folder the file belongs to first and
    /// then in the other <paramref name="dataDirs"/>. Null when it names none or none can be found.
    /// </summary>
    public static BbsInfo? ResolveBbsForIni(string iniPath, IReadOnlyList<string> dataDirs)
    {
        var name = Value(ReadIni(iniPath), "BBS", "BbsName");
        if (string.IsNullOrWhiteSpace(name)) return null;

        var own = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(iniPath)));
        foreach (var dir in new[] { own }.Concat(dataDirs).OfType<string>())
        {
            var bbsIni = Path.Combine(dir, "BBS", name!, "BBS.INI");
            if (!File.Exists(bbsIni)) continue;
            var bbs = ReadIni(bbsIni);
            var address = Value(bbs, name!, "TelnetAddr");
            int? port = int.TryParse(Value(bbs, name!, "TelnetPort"), out var p) ? p : null;
            return new BbsInfo(name!, string.IsNullOrWhiteSpace(address) ? null : address, port);
        }
        return null;
    }
}
