using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>What MegaMUD's own readout says, as MegaMUD spells it.</summary>
/// <remarks>
/// Deliberately loose: every figure optional. MegaMUD's spelling is all the window
/// offers, so figures are stored under those names rather than renamed into ours.
/// </remarks>
public sealed class MegaMudSnapshot
{
    /// <summary>When it was taken.</summary>
    [JsonPropertyName("readAt")] public DateTime? ReadAtUtc { get; set; }

    /// <summary>Every figure, keyed by its window and its caption, both as MegaMUD spells them.</summary>
    // Loading fills this dictionary rather than replacing it, so loaded keys stay case-insensitive.
    [JsonPropertyName("figures"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Figures { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are "window/caption", e.g. ("Stats", "Exp. made") looks up "Stats/Exp. made", ignoring
    /// case.
    /// </summary>
    public string? Value(string window, string caption)
        => Figures.TryGetValue(window + "/" + caption, out var v) ? v : null;

    [JsonIgnore] public string? Duration => Value("Stats", "Duration");
    [JsonIgnore] public string? ExperienceMade => Value("Stats", "Exp. made");
    [JsonIgnore] public string? ExperienceNeeded => Value("Stats", "Exp. needed");
    [JsonIgnore] public string? ExperienceRate => Value("Stats", "Exp. rate");
    [JsonIgnore] public string? WillLevelIn => Value("Stats", "Will level in");
    [JsonIgnore] public string? IncomeRate => Value("Stats", "Income rate");

    [JsonIgnore] public string? Moving => Value("Time", "Moving");
    [JsonIgnore] public string? Attacking => Value("Time", "Attacking");
    [JsonIgnore] public string? Resting => Value("Time", "Resting");

    [JsonIgnore] public string? Killed => Value("Session", "Killed");
    [JsonIgnore] public string? HadToRun => Value("Session", "Had to run");
    [JsonIgnore] public string? HealthLow => Value("Session", "Health low");
    [JsonIgnore] public string? ManaLow => Value("Session", "Mana low");
    [JsonIgnore] public string? AttackedByPlayer => Value("Session", "Attacked");
    [JsonIgnore] public string? PeopleSeen => Value("Session", "People seen");

    /// <summary>The leading digits (and thousands separators) of the connection count. Null when absent or unparseable.</summary>
    [JsonIgnore] public long? Connections
    {
        get
        {
            var v = Value("Session", "Connected");
            if (v is null) return null;
            // Only the leading digits and commas count; "1,234 times" gives "1,234", text first
            // gives an empty string.
            var digits = new string(v.TakeWhile(c => char.IsDigit(c) || c == ',').ToArray());
            // NumberStyles.Any accepts the commas as thousands separators, so "1,234" parses as
            // 1234; an empty string fails and returns null.
            return long.TryParse(digits, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        }
    }

    /// <summary>Whether the object holds anything at all.</summary>
    [JsonIgnore] public bool HasAnything => Figures.Count > 0;

    /// <summary>Whether it is worth keeping when there is a choice to make.</summary>
    [JsonIgnore] public bool WorthKeeping =>
        HasAnything && (
            (ExperienceMade?.Any(char.IsDigit) == true && ExperienceMade.Any(c => char.IsDigit(c) && c != '0')) ||
            (Duration is { } d && System.TimeSpan.TryParse(d, out var t) && t >= System.TimeSpan.FromMinutes(5)));
}

/// <summary>What the player is, at the moment the entry is taken.</summary>
/// <remarks>
/// Every field is nullable independently: a value that was never read stays null
/// rather than zero, because zero is a level.
/// </remarks>
public sealed class PlayerRecord
{
    [JsonPropertyName("level")] public int? Level { get; set; }
    [JsonPropertyName("exp")] public long? Experience { get; set; }
    [JsonPropertyName("lives")] public int? Lives { get; set; }
    [JsonPropertyName("cps")] public int? CharacterPoints { get; set; }
    [JsonPropertyName("maxHp")] public int? MaxHealth { get; set; }
    [JsonPropertyName("maxMana")] public int? MaxMana { get; set; }

    /// <summary>Whether any figure was read at all, so an empty record is not written or shown.</summary>
    [JsonIgnore] public bool HasAnything =>
        Level is not null || Experience is not null || Lives is not null ||
        CharacterPoints is not null || MaxHealth is not null || MaxMana is not null;
}

/// <summary>
/// One finished session: who played, when, where, and what was counted.
/// </summary>
public sealed class HistoryEntry
{
    [JsonPropertyName("character")] public string Character { get; set; } = "";
    [JsonPropertyName("started")] public DateTime StartedUtc { get; set; }
    [JsonPropertyName("ended")] public DateTime EndedUtc { get; set; }

    [JsonPropertyName("bbs")] public string? Bbs { get; set; }

    /// <summary>What MegaMUD's own readout said at the end of the session.</summary>
    [JsonPropertyName("megamud")] public MegaMudSnapshot? MegaMud { get; set; }

    [JsonPropertyName("dealt")] public long DamageDealt { get; set; }
    /// <summary>Strikes dealt, for the average.</summary>
    [JsonPropertyName("dealtCount")] public long DamageCount { get; set; }
    [JsonPropertyName("best")] public long BestHit { get; set; }
    [JsonPropertyName("taken")] public long DamageTaken { get; set; }
    /// <summary>
    /// Pairs with DamageTaken the same way DamageCount pairs with DamageDealt.
    /// </summary>
    [JsonPropertyName("takenCount")] public long TakenCount { get; set; }
    [JsonPropertyName("healing")] public long Healing { get; set; }
    [JsonPropertyName("kills")] public long Kills { get; set; }
    [JsonPropertyName("deaths")] public int Deaths { get; set; }

    /// <summary>Experience counted by the relay.</summary>
    [JsonPropertyName("xp")] public long ExperienceCountedByRelay { get; set; }

    /// <summary>Per-monster tallies as the game names them, not re-spelled.</summary>
    [JsonPropertyName("killed")] public Dictionary<string, long> Killed { get; set; } = new();

    [JsonPropertyName("loop")] public string? Loop { get; set; }
    [JsonPropertyName("config")] public string? Config { get; set; }
    [JsonPropertyName("keptBeforeReset")] public bool KeptBeforeReset { get; set; }

    [JsonPropertyName("source")] public string? Source { get; set; }

    /// <summary>The character's figures. Null when they could not be read.</summary>
    [JsonPropertyName("player")] public PlayerRecord? Player { get; set; }

    [JsonIgnore]
    public TimeSpan Duration => EndedUtc - StartedUtc;
}
