using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace MegaMudManager.Core;

/// <summary>
/// A record, in place of memory, of the windows that were docked when this copy of the manager stopped.
/// </summary>
/// <remarks>
/// <para>
/// The manager forgets which windows it has docked the instant it shuts down, and that is acceptable
/// — except when shutting down is not what the user meant to do. The manager can be closed by an
/// update that is about to be torn in over the top of its own executable; it can be closed because
/// Windows is ending the session. In both cases the next copy starts knowing nothing at all, and the
/// windows that had been tidied into place stay scattered until somebody happens to dock them again.
/// </para>
/// <para>
/// This record is that memory. It lists every window this copy had docked, where it was, and what it
/// was — and, crucially, which process owned it. The owner is the whole point. If each copy of the
/// manager kept its own private memory, a pair that was docked while a second copy was running would
/// be lost the moment that copy stopped. Keeping it here, in <see cref="DataFolder"/>, means the copy
/// that starts next can ask whether the previous owner still resolves to a running process, and so
/// know whether the windows are its to claim again.
/// </para>
/// </remarks>
public static class DockedState
{
    /// <summary>
    /// Indented so the record can be read by eye when diagnosing which copy claimed which window.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// One gate for every read-modify-write here, so two threads of this copy cannot interleave a
    /// load and a save and drop each other's share. It does not guard against another process
    /// writing at the same moment.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Where the record is kept, in this data folder.</summary>
    public static string DefaultPath => DataFolder.PathTo("docked.json");

    /// <summary>
    /// Reads the record, whichever copies wrote it. A missing file is an empty record rather than an
    /// error; a damaged one is set aside and called empty, because matching a window is a
    /// convenience and never worth failing over.
    /// </summary>
    /// <param name="path">Which file; defaults to <see cref="DefaultPath"/>.</param>
    /// <returns>The remembered windows.</returns>
    public static IReadOnlyList<DockedWindow> Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (!System.IO.File.Exists(path)) return [];
            // A file holding the JSON literal null deserializes to null and is treated as empty,
            // the same as a missing file.
            return JsonSerializer.Deserialize<List<DockedWindow>>(System.IO.File.ReadAllText(path), JsonOpts) ?? [];
        }
        catch
        {
            // Any failure to read or parse lands here, including an unreadable file; setting it
            // aside stops the next save from writing an empty record over it.
            JsonFile.SetAsideCorrupt(path);
            return [];
        }
    }

    /// <summary>
    /// Records the windows this copy has docked, and lets go of the rest of what was here.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every other process's share is kept, because those windows are not this copy's to lose — they
    /// are still docked, under a copy of the manager that is still running.
    /// </para>
    /// <para>
    /// This copy's own share is <em>replaced</em>, not merged. Merging is what made the record go
    /// stale: a window that was closed, or redocked somewhere else, still had its old entry here, and
    /// nothing ever answered for it. Which windows this copy holds is knowable exactly, so the record
    /// says exactly that and no more.
    /// </para>
    /// </remarks>
    /// <param name="mine">This copy's share. An empty list clears its share, which is what closing its
    /// last window should mean.</param>
    /// <param name="path">Which file; defaults to <see cref="DefaultPath"/>.</param>
    public static void Record(IEnumerable<DockedWindow> mine, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(mine);
        path ??= DefaultPath;
        try
        {
            lock (Gate)
            {
                // Materialised before loading, so a lazy sequence is enumerated once and inside
                // the lock.
                var mineList = mine.ToList();
                // Everything owned by another process id survives; this copy's old entries are
                // dropped and replaced by mineList, so an empty mineList clears this copy's share.
                var others = Load(path).Where(w => w.OwnerProcessId != Environment.ProcessId);
                JsonFile.WriteAtomic(path, JsonSerializer.Serialize(others.Concat(mineList).ToList(), JsonOpts));
            }
        }
        catch (Exception ex)
        {
            // Failing to record is logged and swallowed, so shutting down or docking is never
            // stopped by a disk problem.
            Log.Warn($"Could not record docked state: {ex.Message}", "docked");
        }
    }

    /// <summary>Forgets every window this copy ever docked, whether or not it still holds them.</summary>
    public static void Clear(string? path = null) => Forget(Environment.ProcessId, path);

    /// <summary>Forgets the windows a particular process claimed.</summary>
    /// <remarks>
    /// Used when a process is shown to be gone: leaving a dead process's claims in place does not
    /// preserve anyone's arrangement, since nobody is any longer able to put it back.
    /// </remarks>
    public static void Forget(int ownerProcessId, string? path = null)
    {
        // Load and ReplaceEverything both take Gate again; a Monitor lock is re-entrant on the
        // same thread, so nesting here does not deadlock.
        lock (Gate)
        {
            // A damaged file is set aside by Load and reads as empty, so this then writes an empty
            // record in its place.
            var kept = Load(path).Where(w => w.OwnerProcessId != ownerProcessId).ToList();
            ReplaceEverything(kept, path);
        }
    }

    /// <summary>
    /// Replaces the whole record with <paramref name="windows"/>, in the order one passes them in.
    /// </summary>
    /// <param name="windows">What to keep; the rest is forgotten.</param>
    /// <param name="path">Which file; defaults to <see cref="DefaultPath"/>.</param>
    public static void ReplaceEverything(IEnumerable<DockedWindow> windows, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(windows);
        path ??= DefaultPath;
        try
        {
            lock (Gate)
            {
                // Written whole through a sibling file, so a reader never sees a half-written
                // record.
                JsonFile.WriteAtomic(path, JsonSerializer.Serialize(windows.ToList(), JsonOpts));
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not record docked state: {ex.Message}", "docked");
        }
    }

    /// <summary>
    /// Whether the process a window is remembered against is still running.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the question the whole exercise turns on. A remembered window whose owner is running
    /// is somebody else's arrangement, and taking it would put the windows where this copy wanted
    /// rather than where their real manager had put them. One whose owner is gone is an orphan, and
    /// leaving it alone would orphan it permanently.
    /// </para>
    /// <para>
    /// That means this must answer truthfully when it can, and — just as importantly, and asymmetrically
    /// — it must keep saying yes when it is not sure. The cost of a wrong "no" is reaching across into
    /// another copy of the manager and seizing its windows. The cost of a wrong "yes" is a copy of the
    /// windows staying where Windows left them. So every way of not being able to tell comes down on
    /// the side of the latter.
    /// </para>
    /// </remarks>
    public static bool OwnerIsRunning(DockedWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Zero or a negative id cannot name a live process, so such an entry counts as orphaned
        // and is free to claim.
        if (window.OwnerProcessId <= 0) return false;
        // This copy is always running, and checking it through Process would only add a way to
        // fail.
        if (window.OwnerProcessId == Environment.ProcessId) return true;
        try
        {
            // GetProcessById throws ArgumentException when no process has the id; that is caught
            // below as gone.
            using var process = Process.GetProcessById(window.OwnerProcessId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // No such process, which is the normal case after a crash.
            return false;
        }
        catch (Exception ex)
        {
            // Not sure is not the same as sure it is gone, so keep the windows. See above.
            Log.Warn($"Could not check whether pid {window.OwnerProcessId} is running: {ex.Message}", "docked");
            // Any other failure, such as access being refused, answers yes on purpose: a wrong yes
            // leaves windows where they are, a wrong no seizes another copy's windows.
            return true;
        }
    }

    /// <summary>A line describing a window, for diagnostics.</summary>
    public static string Describe(DockedWindow w) =>
        string.Create(CultureInfo.InvariantCulture, $"0x{w.Handle:X} {w.Label ?? ""}");
}
