using System.Text.Json;
using System.Text.Json.Serialization;
using MegaMudManager.Native;

namespace MegaMudManager.Core;

/// <summary>
/// The sessions a run left open, which the next run offers to bring back.
/// </summary>
public sealed class SessionLayout
{
    /// <summary>
    /// In saved order, so the restored character lands in the same card position.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<RestoredSession> Sessions { get; set; } = [];

    /// <summary>
    /// The selected session, saved alongside the sessions.
    /// </summary>
    [JsonPropertyName("selectedIndex")]
    public int SelectedIndex { get; set; }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// User data, kept in the data folder.
    /// </summary>
    public static string DefaultPath => DataFolder.PathTo("layout.json");

    /// <summary>
    /// The restore point file.
    /// </summary>
    public static string RestorePointPath => DataFolder.PathTo("last-session.json");

    /// <summary>
    /// The recent sessions file.
    /// </summary>
    public static string RecentPath => DataFolder.PathTo("recent-sessions.json");

    public static SessionLayout Load(string? path = null)
    {
        path ??= DefaultPath;
        // No file means no sessions to restore, not an error.
        if (!File.Exists(path)) return new();

        try
        {
            return JsonSerializer.Deserialize<SessionLayout>(File.ReadAllText(path), JsonOpts) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warn("Could not read layout: " + ex.Message, "layout");
            // The unreadable file is moved aside so the next save does not overwrite it and the
            // next load does not fail again.
            JsonFile.SetAsideCorrupt(path);
            return new();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;

        try
        {
            // Written atomically so a crash mid-save leaves the previous layout intact.
            JsonFile.WriteAtomic(path, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception ex)
        {
            Log.Warn("Could not save layout: " + ex.Message, "layout");
        }
    }

    /// <summary>
    /// Which open window is the session the saved one described: by process id, then by ini,
    /// then by the title's config.
    /// </summary>
    public static RunningInstance? FindMatch(RestoredSession saved, IReadOnlyList<RunningInstance> available,
                                             Func<int, string?>? iniOf = null)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(available);

        // By default the ini is read from each process's command line.
        iniOf ??= ProcessCommandLine.CharacterFileOf;

        // A process id is tried first because it is exact while the process lives; after a reboot
        // it may belong to another window, which the later checks cannot correct.
        if (saved.ProcessId is { } pid &&
            available.FirstOrDefault(i => i.ProcessId == pid) is { } byPid)
        {
            return byPid;
        }

        // The character lives in its ini, so that outlives the process: this is the match that
        // lets an adopted login survive a relaunch that the PID cannot.
        if (!string.IsNullOrWhiteSpace(saved.IniPath) &&
            available.FirstOrDefault(i => SamePath(iniOf(i.ProcessId), saved.IniPath)) is { } byIni)
        {
            return byIni;
        }

        // The title's config is the weakest match and the first window with it wins.
        return string.IsNullOrWhiteSpace(saved.Config) ? null
            : available.FirstOrDefault(i => string.Equals(
                SessionTitle.Parse(i.Title).Config, saved.Config, StringComparison.OrdinalIgnoreCase));
    }

    private static bool SamePath(string? a, string? b)
    {
        // Two blank paths are never the same, so missing inis never match each other.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            a = Path.GetFullPath(a);
            b = Path.GetFullPath(b);
        }
        catch { /* Keep the strings as they were read. */ }

        // Paths are compared case-insensitively, as Windows treats them.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether two saved entries are the same character, preferring the ini which names it
    /// exactly: the title's '-config' is a label and can collide across BBSes.
    /// </summary>
    public static bool SameCharacter(RestoredSession a, RestoredSession b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        if (!string.IsNullOrWhiteSpace(a.IniPath) && !string.IsNullOrWhiteSpace(b.IniPath))
            return SamePath(a.IniPath, b.IniPath);

        // Without inis on both sides, a blank config never matches, even another blank one.
        return !string.IsNullOrWhiteSpace(a.Config) &&
               string.Equals(a.Config, b.Config, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a saved session can be relaunched rather than only reclaimed: the launcher and
    /// the ini which names the character must both still exist.
    /// </summary>
    public static bool CanRelaunch(RestoredSession s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return !string.IsNullOrWhiteSpace(s.ExePath) && File.Exists(s.ExePath) &&
               !string.IsNullOrWhiteSpace(s.IniPath) && File.Exists(s.IniPath);
    }

    /// <summary>
    /// Reclaim live windows, relaunch what died, and account for the rest.
    /// </summary>
    public RestorePlan BuildPlan(IReadOnlyList<RunningInstance> available)
    {
        var plan = new RestorePlan();
        // A window once reclaimed is not offered again, so a second entry for the same character is
        // relaunched or reported lost.
        var unclaimed = available.ToList();

        foreach (var s in Sessions)
        {
            // A live window is always preferred to relaunching.
            if (FindMatch(s, unclaimed) is { } live)
            {
                plan.Reclaimable.Add((s, live));
                unclaimed.Remove(live);
            }
            else if (s.Adopted ? CanRelaunch(s) : !string.IsNullOrWhiteSpace(s.Host) || CanRelaunch(s))
            {
                plan.Relaunchable.Add(s);
            }
            else
            {
                plan.Lost.Add(s);
            }
        }

        return plan;
    }
}

/// <summary>
/// How each saved session can be brought back.
/// </summary>
public sealed class RestorePlan
{
    public List<(RestoredSession Session, RunningInstance Instance)> Reclaimable { get; } = [];
    public List<RestoredSession> Relaunchable { get; } = [];
    public List<RestoredSession> Lost { get; } = [];
    /// <summary>
    /// Lost sessions alone do not make a plan worth offering.
    /// </summary>
    public bool IsEmpty => Reclaimable.Count == 0 && Relaunchable.Count == 0;
}
