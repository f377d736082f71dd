using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;

using System.Diagnostics;

namespace MegaMudManager;

/// <summary>
/// Docks every running MegaMUD session, then <i>hard-kills the manager</i>
/// (no cleanup runs) and verifies the watchdog put them all back.
///
/// This is the test that matters for real clients: players rarely close the
/// manager cleanly - a crash, Task Manager, or a logout skips every clean
/// shutdown path. If recovery depended on the manager's own respawn logic,
/// none of those would recover.
///
/// Three failure modes this catches, any one of which strands a client with
/// no menus:
///
///   1. the window stays a child but loses its frame and captured menu;
///   2. the window is destroyed outright;
///   3. every restored window lands exactly on top of the others, so all but
///      one are visible but unreachable.
/// </summary>
internal static class StressTest
{
    /// <summary>
    /// Must be the first argument, because IsVictimInvocation only checks args[0].
    /// </summary>
    private const string VictimFlag = "--stresstest-victim";

    // ---------------------------------------------------------------------
    // Orchestrator (runs outside the app, watches)
    // ---------------------------------------------------------------------

    public static int Run()
    {
        Probe.AttachConsoleIfNeeded();

        // The snapshot is taken before docking, so it holds each window's free-floating menu
        // handle and bounds to compare against later.
        var before = Capture();
        if (before.Count == 0) { Console.WriteLine("No MegaMUD sessions found."); return 1; }
        Console.WriteLine($"Sessions found: {before.Count}");
        foreach (var s in before)
            Console.WriteLine($"  pid {s.Pid,-8} 0x{s.Handle:X8} menu=0x{s.Menu:X} " +
                              $"({s.Bounds.Left},{s.Bounds.Top}) {s.Bounds.Width}x{s.Bounds.Height}");
        Console.WriteLine();

        // --- Victim: a manager process that docks them, then dies ---
        Console.WriteLine("=== docking every session, then hard-killing the manager ===");
        // Re-runs this same executable in victim mode, so the process that gets killed is a real
        // manager with real docked windows.
        var victim = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            ArgumentList = { VictimFlag }
        })!;

        try
        {
            // A fixed wait, not a signal: a slower launch shows up as a docked count below the
            // total.
            Thread.Sleep(9_000);   // launch + dock all sessions
            // A window with no caption counts as docked.
            var docked = before.Count(s => (Win32.ReadWindowLong(s.Handle, Win32.GWL_STYLE) & Win32.WS_CAPTION) == 0);
            Console.WriteLine($"  docked at time of kill: {docked}/{before.Count}");

            // Kill never lets the victim run any shutdown code, so only the watchdog can restore
            // the windows.
            try { victim.Kill(); } catch { }
            victim.WaitForExit(10_000);
            Console.WriteLine("  manager hard-killed; waiting for the watchdog");
            // Gives the watchdog time to notice the dead manager and restore the windows before
            // they are checked.
            Thread.Sleep(6_000);

            // --- Verify recovery ---
            Console.WriteLine();
            Console.WriteLine("=== recovery ===");
            var failures = 0;

            foreach (var s in before)
            {
                var problems = new List<string>();
                if (!Win32.IsWindow(s.Handle))
                {
                    problems.Add("WINDOW GONE");
                }
                else
                {
                    var style = Win32.ReadWindowLong(s.Handle, Win32.GWL_STYLE);
                    if ((style & Win32.WS_CAPTION) == 0) problems.Add("no caption");
                    if ((style & Win32.WS_CHILD) != 0) problems.Add("still a child");
                    // Compared against the menu handle captured before docking, not just against
                    // zero, so a replaced menu also fails.
                    if (Win32.GetMenu(s.Handle) != s.Menu) problems.Add("menu lost");
                    if (Win32.GetParent(s.Handle) != IntPtr.Zero) problems.Add("still owned");
                    if (!Win32.IsWindowVisible(s.Handle)) problems.Add("hidden");
                }

                var alive = false;
                // GetProcessById throws ArgumentException when the PID is gone, and that is
                // reported separately from a process that exited.
                try { using var p = Process.GetProcessById(s.Pid); alive = !p.HasExited; }
                catch (ArgumentException) { problems.Add("PROCESS GONE"); }
                if (!alive && !problems.Contains("PROCESS GONE")) problems.Add("process exited");

                if (problems.Count > 0) failures++;
                Console.WriteLine($"  [{(problems.Count == 0 ? "PASS" : "FAIL")}] pid {s.Pid,-8} " +
                                  $"{Trim(s.Title),-40} {string.Join(", ", problems)}");
            }

            // Overlap check: all restored windows must not share one position.
            var positions = before.Where(s => Win32.IsWindow(s.Handle))
                .Select(s => Win32.GetWindowRect(s.Handle, out var r) ? $"{r.Left},{r.Top}" : "?").ToList();
            var distinct = positions.Distinct().Count();
            // With only one window a single shared position is not stacking, so it takes two or
            // more on one spot to fail.
            var stacked = positions.Count > 1 && distinct == 1;
            Console.WriteLine($"  [{(stacked ? "FAIL" : "PASS")}] not all stacked on one spot  " +
                              $"({distinct} distinct position(s) across {positions.Count} windows)");
            // Stacking adds one to the failure count as a whole, not one per window.
            if (stacked) failures++;

            Console.WriteLine();
            Console.WriteLine(failures == 0 ? $"ALL {before.Count} SESSIONS RECOVERED" : $"{failures} SESSION(S) DID NOT RECOVER CLEANLY");
            return failures == 0 ? 0 : 1;
        }
        finally
        {
            victim?.Dispose();
        }
    }

    private sealed record Snapshot(nint Handle, int Pid, string Title, long Style, nint Menu, Win32.RECT Bounds);

    private static List<Snapshot> Capture()
    {
        var list = new List<Snapshot>();
        foreach (var m in MegaMudDiscovery.FindAll())
        {
            // The return value is ignored, so a window that fails here is recorded with default
            // bounds.
            Win32.GetWindowRect(m.WindowHandle, out var r);
            list.Add(new(m.WindowHandle, m.ProcessId, m.Title,
                Win32.ReadWindowLong(m.WindowHandle, Win32.GWL_STYLE),
                Win32.GetMenu(m.WindowHandle), r));
        }
        return list;
    }

    /// <summary>
    /// Strips the common title suffix only to keep the report columns narrow.
    /// </summary>
    private static string Trim(string s) => s.Replace(" - MegaMMUD v2.0.5", "", StringComparison.Ordinal);

    // ---------------------------------------------------------------------
    // Victim: the manager process that gets hard-killed
    // ---------------------------------------------------------------------

    public static int Victim()
    {
        var form = new Form { ClientSize = new Size(1200, 820), Text = "stress-test victim" };
        var tabs = new ClosableTabControl { Dock = DockStyle.Fill };
        form.Controls.Add(tabs);
        form.Show();
        Application.DoEvents();

        // An adopt failure is logged and skipped, so the remaining sessions still get docked.
        foreach (var instance in MegaMudDiscovery.FindAdoptable())
        {
            try
            {
                var tab = new SessionTab(instance, null);
                tabs.TabPages.Add(tab);
                tabs.SelectedTab = tab;
                tab.Host.BringForward(form.Handle);
                Application.DoEvents();
            }
            catch (Exception ex) { Log.Error($"Stress victim could not adopt pid {instance.ProcessId}", ex, "stress"); }
        }

        // The victim IS the app in this mode, so launch the watchdog the
        // same way the app does - it dies with everything else, which is the
        // whole point.
        Watchdog.Launch();

        Application.Run(form);
        return 0;
    }

    public static bool IsVictimInvocation(string[] args) =>
        args.Length >= 1 && args[0] == VictimFlag;
}
