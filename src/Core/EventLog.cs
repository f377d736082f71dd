using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>One thing that happened to a character, as recorded.</summary>
public sealed class LoggedEvent
{
    /// <summary>When it happened, UTC.</summary>
    [JsonPropertyName("at")]
    public DateTime AtUtc { get; set; }

    /// <summary>What sort of thing it was; one of the <see cref="EventLog"/> constants.</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>The character it happened to.</summary>
    [JsonPropertyName("character")]
    public string Character { get; set; } = "";

    /// <summary>
    /// The configuration that was running it; null where the record was made before records were
    /// filed by session.
    /// </summary>
    [JsonPropertyName("config")]
    public string? Config { get; set; }

    /// <summary>The reason — escape type, what killed them, and the like.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>The health the client was reporting at the time, where there was one.</summary>
    [JsonPropertyName("health")]
    public int? HealthBefore { get; set; }

    /// <summary>
    /// What the client was doing at the time. Missing on older records, which is why it is optional.
    /// </summary>
    [JsonPropertyName("doing")]
    public string? Doing { get; set; }

    /// <summary>
    /// Short lines of what was happening around the event, where any were kept.
    /// </summary>
    [JsonPropertyName("lines")]
    public List<string>? Lines { get; set; }
}

/// <summary>
/// A log of things that happened to characters — deaths, escapes, dropping below a party size — kept
/// one file per character and queryable afterwards.
/// </summary>
/// <remarks>
/// One folder per character and one file per configuration within it, as JSON Lines, so each event
/// is appended as a single line.
/// </remarks>
public static class EventLog
{
    /// <summary>
    /// These strings are written into every record's kind field and read back from existing files;
    /// changing one orphans the records already written under it.
    /// </summary>
    public const string Death = "death";
    public const string Escape = "escape";
    public const string LivesLeft = "lives";
    public const string PartyDown = "party-down";
    public const string Disconnected = "disconnected";

    /// <summary>
    /// The character regained focus after a gap, which is what such a gap usually is: the client
    /// dropped the connection and was reconnected by hand. Logged when the focus returned, not when
    /// it went, because the gap is measured between the two and is not known until then.
    /// </summary>
    public const string Reconnected = "reconnected";

    public const string StatsCleared = "stats-cleared";

    public static string Folder => DataFolder.PathTo("events");

    /// <summary>
    /// The file for one character and configuration.
    /// </summary>
    /// <remarks>
    /// Each character's history is put under its own folder the first time it is asked for, taking in
    /// the files an older build wrote beside it. Asking here rather than where appending happens means
    /// the files are in place before anything is read back.
    /// </remarks>
    public static string FileFor(string character, string? config = null)
    {
        Reorganise(character);
        return HistoryStore.FileFor(Folder, character, config);
    }

    /// <summary>
    /// Keeps count of characters already reorganised in this process, compared without case so that
    /// differently cased names are migrated once.
    /// </summary>
    static readonly HashSet<string> Reorganised = new(StringComparer.OrdinalIgnoreCase);

    static void Reorganise(string character)
    {
        // Only the claim is made under the lock; the file moves below run outside it, so a second
        // caller for the same character returns at once, possibly before the move has finished.
        lock (Reorganised)
        {
            if (!Reorganised.Add(character ?? "")) return;
        }

        // Migrate runs first so that its unattributed records are in place for Refile to sort in
        // the same pass.
        HistoryStore.Migrate(Folder, character, ConfigOf);

        // And anything an older build filed without a session, which now names one.
        HistoryStore.Refile(Folder, character, ConfigOf);
    }

    static readonly JsonSerializerOptions Json = new()
    {
        // A null reason reads better as the key not being there at all; the two are equivalent to a
        // reader and this keeps the file smaller.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The configuration a record names, for the refiling; null when the line cannot be read.</summary>
    internal static string? ConfigOf(string line)
    {
        try
        {
            // A line whose JSON parses but holds no config gives null, just like an unreadable
            // one, and stays unattributed.
            return JsonSerializer.Deserialize<LoggedEvent>(line, Json)?.Config;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records one event. Never throws: a record that cannot be written is a diagnostic problem, and
    /// turning it into an exception would turn the act of recording into a way of taking the manager
    /// down with it.
    /// </summary>
    public static void Append(LoggedEvent entry, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            // Working out the path is inside the try, so a failed reorganisation or a bad name is
            // logged rather than thrown.
            path ??= FileFor(entry.Character, entry.Config);
            // Creates the character folder on first write, because FileFor creates nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // One serialized event per line with no indentation, which is what lets Read take the
            // file a line at a time.
            File.AppendAllText(path, JsonSerializer.Serialize(entry, Json) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not record a {entry.Kind} for '{entry.Character}': {ex.Message}", "events");
        }
    }

    /// <summary>
    /// Reads a per-character file, newest first, silently skipping any line that will not parse: one
    /// torn line at the end of an append-only file would otherwise cost the whole file.
    /// </summary>
    public static IReadOnlyList<LoggedEvent> Read(string path)
    {
        if (!File.Exists(path)) return [];

        var entries = new List<LoggedEvent>();
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var entry = JsonSerializer.Deserialize<LoggedEvent>(line, Json);
                if (entry is not null) entries.Add(entry);
            }
            catch (JsonException)
            {
                // Skip it; see the remark above.
            }
        }
        // Files are appended in time order, so reversing gives newest first without sorting by
        // timestamp.
        entries.Reverse();
        return entries;
    }

    /// <summary>Newest-first events for one character, across every file kept for it.</summary>
    public static IReadOnlyList<LoggedEvent> For(string character, string? config = null)
    {
        Reorganise(character);
        // Records from the configuration's file and the unattributed file are merged and sorted by
        // time, since each file is ordered only within itself.
        return [.. HistoryStore.FilesFor(Folder, character, config)
            .SelectMany(Read).OrderByDescending(e => e.AtUtc)];
    }
}
