using System.Diagnostics;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// A live MegaMUD window found on the desktop, and how adoptable it is.
/// </summary>
public sealed record RunningInstance(int ProcessId, nint WindowHandle, string Title, string ExePath)
{
    /// <summary>True when the window is already a child of some other host and cannot be taken.</summary>
    public bool IsEmbedded => Win32.GetParent(WindowHandle) != nint.Zero;

    /// <summary>
    /// The bridge to the data MegaMUD publishes about itself for this process, as handed out by
    /// <see cref="MmpBridges"/>.
    /// </summary>
    public MmpBridge? Bridge { get; init; }

    public override string ToString()
        => $"PID {ProcessId}  {Title}{(IsEmbedded ? "  (already hosted)" : "")}";
}

/// <summary>Finds MegaMUD copies already running, regardless of how they were started.</summary>
public static class MegaMudDiscovery
{
    // The count last logged, so only a change in the number of windows is logged.
    private static int _lastCount = -1;

    /// <summary>
    /// Every top-level window whose class is <c>MMMAIN</c>, i.e. every MegaMUD instance,
    /// including ones launched directly (Start menu, pinned shortcut, another manager).
    /// </summary>
    public static IReadOnlyList<RunningInstance> FindAll()
    {
        var found = new List<RunningInstance>();
        Win32.EnumWindows((h, _) =>
        {
            // The class name alone identifies a client window; the title is not used to match.
            if (Win32.ClassNameOf(h) == "MMMAIN")
            {
                Win32.GetWindowThreadProcessId(h, out uint pid);
                // A zero process id means the window vanished during enumeration, so it is
                // skipped.
                if (pid != 0)
                    found.Add(new RunningInstance(
                        (int)pid,
                        h,
                        Win32.TitleOf(h),
                        ExePathOf((int)pid))
                    { Bridge = MmpBridges.For((int)pid) });
            }
            // Returning true keeps the enumeration going over every top-level window.
            return true;
        }, nint.Zero);

        // Drop the bridges of processes that were not found in this pass.
        MmpBridges.Prune(found.Select(i => i.ProcessId).ToList());

        // Prepare the command lines of every found copy in one go, keyed by the executable's name.
        var exeName = found.Select(i => Path.GetFileName(i.ExePath)).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        // With no readable path at all there is no name to key on and priming is skipped.
        if (exeName != null)
            ProcessCommandLine.PrimeAll(found.Select(i => i.ProcessId).ToList(), exeName);

        // The first call always logs, since the starting count of -1 never equals a real count,
        // even zero.
        if (found.Count != _lastCount)
        {
            _lastCount = found.Count;
            Log.Info($"Discovery found {found.Count} MegaMUD window(s)", "discovery");
        }

        return found;
    }

    /// <summary>
    /// Full path to a process's executable, cached per PID. The cache is pruned against the live
    /// process list once it has grown past a few hundred entries, so it does not outlive the
    /// processes it describes.
    /// </summary>
    private static readonly Dictionary<int, string> ExePaths = [];
    private static readonly object ExeGate = new();
    private const int ExePathCacheLimit = 512;

    private static string ExePathOf(int pid)
    {
        lock (ExeGate)
            if (ExePaths.TryGetValue(pid, out var cached)) return cached;

        var path = "";
        // A failed read caches an empty path, so that pid is not retried until it is trimmed.
        try { using var p = Process.GetProcessById(pid); path = ProgramFile.Of(p); }
        catch (Exception ex) { Log.Debug($"Could not read module path for PID {pid}: {ex.Message}", "discovery"); }

        lock (ExeGate)
        {
            ExePaths[pid] = path;
            // Trimming runs only past 512 entries, and a reused pid keeps the older process's path
            // until it is trimmed.
            if (ExePaths.Count > ExePathCacheLimit) TrimExePaths();
        }
        return path;
    }

    /// <summary>Drops the entries of processes that have exited. Called with <see cref="ExeGate"/> held.</summary>
    private static void TrimExePaths()
    {
        // A snapshot of live ids; entries for processes that exit just after it survive until the
        // next trim.
        var live = Process.GetProcesses().Select(p => p.Id).ToHashSet();
        foreach (var pid in ExePaths.Keys.Where(id => !live.Contains(id)).ToList())
            ExePaths.Remove(pid);
    }

    /// <summary>
    /// Instances that are plausible adoption targets right now: not already parented by another
    /// window, and visible.
    /// </summary>
    public static IReadOnlyList<RunningInstance> FindAdoptable() =>
        FindAll().Where(i => !i.IsEmbedded && Win32.IsWindowVisible(i.WindowHandle)).ToList();
}
