/*
 * Prints a dry run of restoring a saved session layout. It loads the layout, finds the running
 * MegaMUD windows that could be adopted, and lets the layout build a plan from them. It then
 * reports the plan's three groups without launching or adopting anything.
 */
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Shows what restoring the last layout would do - without spawning anything.
/// Defaults to the saved layout.
/// </summary>
internal static class RestoreProbe
{
    public static int Run(string? layoutPath)
    {
        Probe.AttachConsoleIfNeeded();

        var path = layoutPath ?? SessionLayout.DefaultPath;
        Console.WriteLine($"Layout: {path}");

        if (!File.Exists(path))
        {
            Console.WriteLine("  (no layout saved yet - nothing to restore)");
            // A missing layout file counts as success, since there is simply nothing to restore.
            return 0;
        }

        var layout = SessionLayout.Load(path);
        var running = MegaMudDiscovery.FindAdoptable();
        Console.WriteLine($"Saved tabs: {layout.Sessions.Count}   " +
                          $"Running MegaMUD windows: {running.Count}");
        Console.WriteLine();

        var plan = layout.BuildPlan(running);

        Console.WriteLine($"RECLAIMABLE ({plan.Reclaimable.Count}) - already running, re-adopted without asking");
        foreach (var (saved, instance) in plan.Reclaimable)
        {
            // The label is inferred here from whether the process ids are equal; any other match
            // is reported as "config".
            var via = saved.ProcessId == instance.ProcessId ? "pid" : "config";
            Console.WriteLine($"  [PASS] {saved.Label ?? saved.Config,-34} -> PID {instance.ProcessId,-8} matched by {via}");
        }

        Console.WriteLine();
        Console.WriteLine($"RELAUNCHABLE ({plan.Relaunchable.Count}) - would start MegaMUD, prompted first");
        foreach (var saved in plan.Relaunchable)
            Console.WriteLine($"  [ASK ] {saved.Label ?? saved.ProfileName,-34} -> {saved.Host}:{saved.Port}");

        Console.WriteLine();
        Console.WriteLine($"LOST ({plan.Lost.Count}) - adopted sessions no longer running");
        foreach (var saved in plan.Lost)
            Console.WriteLine($"  [SKIP] {saved.Label ?? saved.Config}");

        Console.WriteLine();
        // Only lost sessions count as unresolved, because relaunchable ones would still be started
        // after a prompt.
        var unresolved = plan.Lost.Count;
        Console.WriteLine(unresolved is 0
            ? "ALL SAVED SESSIONS RESOLVED"
            : $"{unresolved} saved session(s) could not be resolved");

        // The probe always returns 0, even when sessions are unresolved, so the report is
        // informational only.
        return 0;
    }
}
