using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>
/// Saved stats.
/// </summary>
public static class SessionHistory
{
    /// <summary>
    /// Nulls are left out when writing, so an entry without MegaMud or player figures stays a short
    /// line; reading must use the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The folder the history files live in.
    /// </summary>
    public static string Folder => DataFolder.PathTo("history");

    /// <summary>
    /// The history file a character's (and optionally a config's) entries are appended to.
    /// </summary>
    public static string FileFor(string character, string? config = null)
    {
        // Reorganising first means the path returned already reflects any migration, so an append
        // never lands in a file about to be moved.
        Reorganise(character);
        return HistoryStore.FileFor(Folder, character, config);
    }

    /// <summary>
    /// Every entry recorded for a character, newest first.
    /// </summary>
    public static IReadOnlyList<HistoryEntry> ReadFor(string character, string? config = null)
    {
        // Entries from every matching file are merged and then sorted by end time, so file order
        // does not matter to callers.
        Reorganise(character);
        return HistoryStore.FilesFor(Folder, character, config).SelectMany(Read)
            .OrderByDescending(e => e.EndedUtc).ToList();
    }

    /// <summary>
    /// Case-insensitive, so "Bob" and "bob" share one reorganisation, matching how the files are
    /// looked up.
    /// </summary>
    private static readonly HashSet<string> Reorganised = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Run once per character: on every save would write a backup a second after each append,
    /// defeating the whole point of them.
    /// </summary>
    private static void Reorganise(string character)
    {
        lock (Reorganised)
        {
            // Add under the lock claims the character before the slow work, so two threads cannot
            // both migrate; a null character is keyed as empty.
            if (!Reorganised.Add(character ?? "")) return;
        }

        // Migrate runs before Refile so that entries moved into place are then filed by their
        // config.
        HistoryStore.Migrate(Folder, character, ConfigOf);
        HistoryStore.Refile(Folder, character, ConfigOf);
    }

    /// <summary>
    /// Returns null for a line that is not valid JSON, so one bad line is left where it is instead
    /// of stopping the reorganisation.
    /// </summary>
    internal static string? ConfigOf(string line)
    {
        try { return JsonSerializer.Deserialize<HistoryEntry>(line, Json)?.Config; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// How many of the most-killed targets an entry keeps. Counting every hunt's distinct targets
    /// would leave a long list to page through; the biggest numbers are what is worth remembering.
    /// </summary>
    public const int MostKilled = 25;

    /// <summary>
    /// The session's span, which <see cref="SessionStats.StartedUtc"/> cannot give. A character
    /// logged in before relaunching is adopted rather than started, so stamping its counters with
    /// the moment it was found would misplace the start; <paramref name="megaMud"/>'s elapsed time
    /// puts the start back where MegaMud itself started counting.
    /// </summary>
    private static DateTime StartOf(SessionStats stats, DateTime endedUtc, MegaMudSnapshot? megaMud,
                                    DateTime? firstSeenUtc)
    {
        var start = stats.StartedUtc;

        // The first sighting is the floor when it is earlier than the recorded start.
        if (firstSeenUtc is { } seen && seen < start) start = seen;

        // MegaMud's elapsed time only ever moves the start earlier; e.g. ended 12:00 with a
        // duration of 02:30:00 gives 09:30 if that is before the recorded start. A zero or
        // unparsable duration is ignored.
        if (megaMud?.Duration is { } elapsed && TimeSpan.TryParse(elapsed, out var d) &&
            d > TimeSpan.Zero && endedUtc - d < start)
        {
            start = endedUtc - d;
        }

        return start;
    }

    /// <summary>
    /// From the live session, nothing but the character is required.
    /// </summary>
    public static HistoryEntry EntryFor(SessionStats stats, string character, string bbs,
                                        DateTime endedUtc, MegaMudSnapshot? megaMud = null,
                                        DateTime? firstSeenUtc = null, string? loop = null,
                                        PlayerRecord? player = null, string? characterFile = null,
                                        string? source = null, int deaths = 0)
    {
        // With no stats the entry spans nothing from its own counters, and the start can still
        // come from the first sighting or MegaMud.
        stats ??= new SessionStats { StartedUtc = endedUtc };

        // Empty snapshots and players are stored as null, so the serializer leaves them out and
        // Append's MegaMud test treats them as nothing.
        return new HistoryEntry
        {
            Source       = source,
            Deaths       = deaths,
            MegaMud      = megaMud is { HasAnything: true } ? megaMud : null,
            StartedUtc   = StartOf(stats, endedUtc, megaMud, firstSeenUtc),
            EndedUtc     = endedUtc,
            Character    = character,
            Bbs          = bbs,
            Loop         = string.IsNullOrWhiteSpace(loop) ? null : loop.Trim(),
            Config       = string.IsNullOrWhiteSpace(characterFile) ? null
                               : Path.GetFileNameWithoutExtension(characterFile),
            Player       = player is { HasAnything: true } ? player : null,
            DamageDealt  = stats.DamageTotal,
            DamageCount  = stats.DamageCount,
            BestHit      = stats.BestHit,
            DamageTaken  = stats.TakenTotal,
            TakenCount   = stats.TakenCount,
            Healing      = stats.HealingTotal,
            Kills        = stats.KillTotal,
            ExperienceCountedByRelay = stats.XpTotal,
            Killed       = stats.Kills.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                                .Take(MostKilled)
                                .ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// One line per entry: a file worth editing, and one that survives a crash mid-append.
    /// </summary>
    public static void Append(HistoryEntry entry, string? path = null)
    {
        // Only the entry is required; a null path is resolved below.
        ArgumentNullException.ThrowIfNull(entry);

        // Nothing happened: a session that never connected is not a "session", and recording the
        // empty one buries the real ones in a history they are meant to be read from.
        if (entry.Kills == 0 && entry.DamageDealt == 0 && entry.DamageTaken == 0 &&
            entry.ExperienceCountedByRelay == 0 && entry.Deaths == 0 && entry.MegaMud == null)
        {
            // Healing, best hit and a player record alone do not count: a session with only those
            // is not recorded.
            return;
        }

        // Resolved here rather than as a default: the data folder is not a compile-time constant.
        path ??= FileFor(entry.Character, entry.Config);

        // A failed write is logged and swallowed, so ending a session never fails because history
        // could not be saved.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // One serialized line plus newline per call; the compact options guarantee no embedded
            // line breaks, which Read relies on.
            File.AppendAllText(path, JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            // Only the message is logged; the entry is lost.
            Log.Warn("Could not record session history: " + ex.Message, "history");
        }
    }

    /// <summary>
    /// Every readable entry, in file order; lines that do not parse are skipped rather than
    /// abandoning the rest of the file for one bad write.
    /// </summary>
    public static List<HistoryEntry> Read(string path)
    {
        var entries = new List<HistoryEntry>();
        // A missing file reads as no history rather than an error.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return entries;

        var skipped = 0;
        foreach (var line in File.ReadLines(path))
        {
            // Blank lines, such as a trailing newline, are not counted as unreadable.
            if (line.Trim().Length == 0) continue;
            
            try
            {
                var entry = JsonSerializer.Deserialize<HistoryEntry>(line, Json);
                // A line holding JSON null deserializes to null and is dropped without counting as
                // skipped.
                if (entry != null) entries.Add(entry);
            }
            catch (JsonException) { skipped++; }
        }

        // One warning per file, not one per bad line.
        if (skipped > 0) Log.Warn($"Skipped {skipped} unreadable line(s) in {path}", "history");
        return entries;
    }
}
