using System.Text;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// Reads what a process was started with, so a session can be told apart by the character file
/// MegaMUD was launched from rather than by its window title alone.
/// </summary>
public static class ProcessCommandLine
{
    /// <summary>How long a failed lookup is remembered before it is tried again.</summary>
    /// <remarks>
    /// Not remembering a failure sends a query off on <i>every</i> discovery pass for a
    /// session that has no character file.
    /// </remarks>
    private const int RetryAfterMs = 30_000;

    /// <summary>
    /// Found files by PID. Trimmed past 512 entries to only the PIDs still running, since a PID can
    /// be reused by a later process.
    /// </summary>
    private static readonly Dictionary<int, string> Cache = [];
    /// <summary>When each not-found was recorded, so a process that had no character file is
    /// not searched for again on the next pass.</summary>
    private static readonly Dictionary<int, int> Missing = [];
    /// <summary>
    /// Guards both Cache and Missing. It is held only around dictionary work, never around a WMI
    /// query.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The character file a running MegaMUD was started with, or null when it could not be read
    /// or was not started from one. Cached by PID, so the query runs once per process rather
    /// than once per pass, and is never made under a lock that might be contended.
    /// </summary>
    public static string? CharacterFileOf(int processId)
    {
        // Zero and negative IDs are never real processes, so they are refused before any query or
        // cache entry.
        if (processId <= 0) return null;
        lock (Gate)
        {
            if (Cache.TryGetValue(processId, out string? cached)) return cached;
            // A recent failure is not retried until RetryAfterMs has passed.
            if (Missing.TryGetValue(processId, out int checkedAt)
                && unchecked(Environment.TickCount - checkedAt) < RetryAfterMs)
                return null;
        }

        // The lookup runs outside the lock, so two callers may query the same PID at once; the
        // second write just overwrites with the same answer.
        string? found = Lookup(processId);
        lock (Gate)
        {
            if (found is not null)
            {
                Cache[processId] = found;
                Missing.Remove(processId);
                // Trimming only drops PIDs no longer running, so the cache can stay above 512
                // while that many sessions are alive.
                if (Cache.Count > 512) Trim();
            }
            else
            {
                // TickCount wraps after about 49 days; the unchecked subtraction on read still
                // gives the right elapsed time across the wrap.
                Missing[processId] = Environment.TickCount;
                // Cleared wholesale rather than trimmed, which at worst means a few early retries.
                if (Missing.Count > 512) Missing.Clear();
            }
        }
        return found;
    }

    /// <summary>
    /// Reads the command line of every MegaMUD process in one query and fills the cache, so a
    /// pass over many sessions costs one query instead of one per session.
    /// </summary>
    /// <remarks>
    /// Best-effort like the rest of this class: if the bulk query fails the per-process lookup
    /// still works, so this call buys speed, not correctness.
    /// </remarks>
    public static int PrimeAll(IReadOnlyCollection<int> processIds, string exeFileName)
    {
        if (processIds is null || processIds.Count == 0) return 0;
        if (string.IsNullOrWhiteSpace(exeFileName)) return 0;
        // Nothing to do when every process is cached or was recently found to have no file.
        lock (Gate)
        {
            // True when at least one PID needs a query: it is neither cached nor within its retry
            // window. For example, a miss recorded 10,000 ms ago still blocks; one from 31,000 ms
            // ago does not.
            if (!processIds.Any(id => !Cache.ContainsKey(id)
                && (!Missing.TryGetValue(id, out int checkedAt)
                    || unchecked(Environment.TickCount - checkedAt) >= RetryAfterMs)))
                return 0;
        }

        var answers = new Dictionary<int, string?>();
        try
        {
            // Backslash and quote are escaped because the executable name is spliced into a WQL
            // string literal.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = '"
                + exeFileName.Replace("\\", "\\\\", StringComparison.Ordinal)
                    .Replace("'", "\\'", StringComparison.Ordinal) + "'");
            using var rows = searcher.Get();
            foreach (System.Management.ManagementBaseObject row in rows)
            using (row)
            {
                // WMI returns ProcessId as a uint; a row without one is skipped.
                if (row["ProcessId"] is not uint id) continue;
                var raw = row["CommandLine"] as string;
                if (raw is null || string.IsNullOrWhiteSpace(raw)) continue;
                // Holds a null when the command line has no .ini argument, and the merge below
                // skips those.
                answers[(int)id] = CharacterFileIn(raw);
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not read every command line at once: {ex.Message}", "discovery");
            // Nothing is cached on failure, so each session falls back to its own lookup.
            return 0;
        }

        int newlyCached = 0;
        lock (Gate)
        {
            foreach ((int id, string? file) in answers)
            {
                // A null is not recorded in Missing here, so a process without a file is still
                // tried singly by CharacterFileOf.
                if (file is null || Cache.ContainsKey(id)) continue;
                Cache[id] = file;
                Missing.Remove(id);
                newlyCached++;
            }
            if (Cache.Count > 512) Trim();
        }
        if (newlyCached > 0)
            Log.Debug($"Read {newlyCached} command line(s) in one query", "discovery");
        return newlyCached;
    }

    private static string? Lookup(int processId)
    {
        // Best-effort: the WMI service can be stopped, in which case this returns null and the
        // caller falls back to the title and the config name. The query is scoped to the one
        // process.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
            using var results = searcher.Get();
            foreach (System.Management.ManagementBaseObject row in results)
            using (row)
            {
                var commandLine = row["CommandLine"] as string;
                // Only the first row with a non-blank command line counts; a PID matches at most
                // one process.
                if (!string.IsNullOrWhiteSpace(commandLine)) return CharacterFileIn(commandLine);
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not read the command line of PID {processId}: {ex.Message}", "discovery");
        }
        return null;
    }

    /// <summary>
    /// The first .ini argument on a command line, skipping the first argument, which is the
    /// executable's own path.
    /// </summary>
    public static string? CharacterFileIn(string commandLine)
    {
        // The first argument is skipped so that an executable path ending in .ini is never taken
        // for the character file.
        foreach (string argument in Split(commandLine).Skip(1))
            if (argument.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) return argument;
        return null;
    }

    /// <summary>
    /// Whether a character file is among the given ones, compared by full path.
    /// </summary>
    public static bool IsAmong(IEnumerable<string> running, string candidate)
    {
        ArgumentNullException.ThrowIfNull(running);
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        string? target = FullPathOrNull(candidate);
        if (target is null) return false;
        foreach (string launched in running)
        {
            if (string.IsNullOrWhiteSpace(launched)) continue;
            // A launched path that cannot be resolved gives null and never equals the resolved
            // target.
            if (string.Equals(FullPathOrNull(launched), target, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string? FullPathOrNull(string path)
    {
        // Relative paths resolve against this process's current directory, not the target's.
        try { return Path.GetFullPath(path); }
        catch (Exception ex)
        {
            Log.Debug($"Could not resolve '{path}': {ex.Message}", "process");
            return null;
        }
    }

    /// <summary>
    /// Splits on spaces, keeping a quoted argument together. CommandLine arrives as one string,
    /// so there is no argv to use.
    /// </summary>
    private static IEnumerable<string> Split(string commandLine)
    {
        var current = new StringBuilder();
        bool quoted = false;
        foreach (char c in commandLine)
        {
            // Quotes toggle grouping and are dropped, so "C:\My Files\a.ini" comes back as C:\My
            // Files\a.ini. Backslash escapes are not handled.
            if (c == '"') { quoted = !quoted; continue; }
            if (c == ' ' && !quoted)
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static void Trim()
    {
        // Enumerates every process on the machine, which is why this runs only once the cache
        // grows past 512.
        HashSet<int> live = [.. System.Diagnostics.Process.GetProcesses().Select(p => p.Id)];
        foreach (int stale in Cache.Keys.Where(id => !live.Contains(id)).ToList())
            Cache.Remove(stale);
    }
}
