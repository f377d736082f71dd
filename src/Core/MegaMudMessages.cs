using System.Text.RegularExpressions;

namespace MegaMudManager.Core;

/// <summary>
/// The fight lines the client was configured to print, so damage is counted from the user's own
/// wording rather than only the stock one.
/// </summary>
/// <remarks>
/// A catalogue is one or more <c>Messages.ini</c> files: the client's own beside its executable,
/// then the BBS's in <c>BBS\&lt;bbs&gt;</c>, then the character's in <c>Chars\&lt;config&gt;</c>,
/// each later file replacing the messages of the same name. <c>[Damage]</c> holds the player's own
/// hits; <c>[Other]</c> holds damage dealt by anything else, named by its key. In a message,
/// <c>%d</c> stands for the amount and <c>%s</c> for whoever dealt it.
/// </remarks>
public sealed class MegaMudMessages
{
    /// <summary>One damage line: how to spot it, whose damage it is, and what to credit when the
    /// line names no dealer.</summary>
    public sealed record DamageMessage(Regex Pattern, bool PlayersOwn, string EffectName);

    public const string FileName = "Messages.ini";

    /// <summary>A catalogue with no messages, so the stock wording alone is counted.</summary>
    public static MegaMudMessages None { get; } = new([]);

    public IReadOnlyList<DamageMessage> Damage { get; }

    private MegaMudMessages(IReadOnlyList<DamageMessage> damage) => Damage = damage;

    /// <summary>The catalogue files that apply to a session, most general first; only those that exist.</summary>
    public static IReadOnlyList<string> FilesFor(string? exePath, string? character = null, string? bbs = null)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return [];
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath!)) ?? "";
        var candidates = new List<string> { Path.Combine(dir, FileName) };
        if (!string.IsNullOrWhiteSpace(bbs)) candidates.Add(Path.Combine(dir, "BBS", bbs!, FileName));
        if (!string.IsNullOrWhiteSpace(character)) candidates.Add(Path.Combine(dir, "Chars", character!, FileName));
        return candidates.Where(File.Exists).ToList();
    }

    /// <summary>Reads the catalogue from <paramref name="files"/>, later files winning by message name.</summary>
    public static MegaMudMessages Load(IEnumerable<string> files)
    {
        var messages = new Dictionary<(bool Own, string Name), string>();
        foreach (var file in files)
        {
            var ini = MegaMudConfig.ReadIni(file);
            foreach (var (section, own) in new[] { ("Damage", true), ("Other", false) })
                if (ini.TryGetValue(section, out var keys))
                    foreach (var (name, text) in keys)
                        if (text.Contains("%d")) messages[(own, name)] = text;
        }
        return new MegaMudMessages(messages
            .Select(m => new DamageMessage(ToPattern(m.Value), m.Key.Own, m.Key.Name))
            .ToList());
    }

    /// <summary>The message as a pattern: its text taken literally but for the amount and the dealer.</summary>
    private static Regex ToPattern(string message)
    {
        var pattern = Regex.Escape(message)
            .Replace("%d", @"(?<dmg>\d+)")
            .Replace("%s", "(?<source>.+)");
        return new Regex(pattern, RegexOptions.CultureInvariant);
    }
}
