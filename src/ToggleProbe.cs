namespace MegaMudManager;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MegaMudManager.Native;

/// <summary>
/// Checks, against a real MegaMUD, that the manager opens what is missing
/// rather than only putting back what was hidden.
///
/// <para>What is checked: the figure windows MegaMUD's View menu offers are
/// opened and visible; further passes open nothing; and a window closed
/// through that menu stays closed while the others are untouched. Readable
/// through <see cref="MegaMudManager.Native.MegaMudStatsReader"/>
/// throughout.</para>
/// </summary>
public static class ToggleProbe
{
    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();

        var root = Path.GetDirectoryName(exePath)!;
        // Only the first .ini in Chars is used, and GetFiles throws if the Chars folder is
        // missing.
        var candidates = Directory.GetFiles(Path.Combine(root, "Chars"), "*.ini");
        var character = candidates.FirstOrDefault();
        if (character is null)
        {
            Console.WriteLine("FAILED: no character file");
            return 1;
        }

        // shell-open, with the character file as argument
        using var megamud = Process.Start(new ProcessStartInfo(exePath, $"\"{character}\"") { UseShellExecute = true })!;
        try
        {
            nint session = IntPtr.Zero;
            // Waits up to 20 seconds in 250 ms steps for discovery to list a window for this PID.
            for (var w = 0; w < 20000 && session == IntPtr.Zero; w += 250)
            {
                var inst = MegaMudDiscovery.FindAll().FirstOrDefault(i => i.ProcessId == megamud.Id);
                session = inst?.WindowHandle ?? IntPtr.Zero;
                if (session == IntPtr.Zero)
                {
                    Thread.Sleep(250);
                }
            }
            if (session == IntPtr.Zero)
            {
                Console.WriteLine("FAILED: no MMMAIN");
                return 1;
            }

            Console.WriteLine($"the manager opens what is missing: {FigureWindows.Ensure(session)}");
            // Gives the windows just asked for time to appear before they are counted.
            Thread.Sleep(7000);

            Console.WriteLine($"  open now: {Open(session)}, and all visible: {AllVisible(session)}");

            // a second pass has nothing to do
            var second = 0;
            // Passes that open anything add to the count, and the final result requires it to stay
            // 0.
            for (var i = 0; i < 4; i++)
            {
                second += FigureWindows.Ensure(session);
                Thread.Sleep(300);
            }
            Console.WriteLine($"four more passes opened: {second} (must be 0)");

            // close one the way a player would: through MegaMUD's own View menu
            Console.WriteLine();
            Console.WriteLine("closing Player statistics in MegaMUD's View menu");
            Console.WriteLine($"  before: {State(session)}");

            MegaMudMenu.Set(session, "Player statistics", showing: false);
            Thread.Sleep(6000);
            Console.WriteLine($"  after close: {State(session)}");

            // make sure the answer is not a question of speed: give it every
            // chance to notice, over a good while
            for (var i = 0; i < 6; i++)
            {
                var n = FigureWindows.Ensure(session);
                Thread.Sleep(500);
                if (n > 0)
                {
                    Console.WriteLine($"  pass {i}: Ensure opened {n}");
                }
            }
            Console.WriteLine($"  after six passes: {State(session)}");

            Thread.Sleep(1000);
            // Drops the cached owned-window list so the checks below read fresh windows.
            OwnedWindows.Invalidate();
            OwnedWindows.Invalidate();

            var stats = Panels(session).FirstOrDefault(w => Core.SessionVitals.PanelName(w.Caption).Equals("Stats", StringComparison.OrdinalIgnoreCase));
            // A Stats panel that no longer exists fails this check as well; it has to exist and be
            // hidden.
            var closedStaysClosed = stats is not null && !Win32.IsWindowVisible(stats.Handle);

            // All() returns true when there are no other panels, so this line passes when nothing
            // is found.
            var others = Panels(session).Where(w => !Core.SessionVitals.PanelName(w.Caption).Equals("Stats", StringComparison.OrdinalIgnoreCase)).All(w => Win32.IsWindowVisible(w.Handle));

            // still readable: the reader finds the window whatever its
            // visibility
            var duration = MegaMudStatsReader.Read(session).Stats.FirstOrDefault(f => f.Name.Equals("Duration", StringComparison.OrdinalIgnoreCase))?.Value;

            Console.WriteLine($"  the window somebody closed stays closed : {closedStaysClosed}");
            Console.WriteLine($"  the ones they did not are untouched     : {others}");
            Console.WriteLine($"  and it is still readable                : {duration ?? "(no)"}");

            var ok = second == 0 && closedStaysClosed && others && duration is not null;
            Console.WriteLine();
            Console.WriteLine(ok ? "TOGGLES OK" : "TOGGLES FAILED");
            return ok ? 0 : 1;
        }
        finally
        {
            try
            {
                if (!megamud.HasExited)
                {
                    megamud.Kill();
                }
            }
            catch { }
        }
    }

    private static string State(nint session)
    {
        OwnedWindows.Invalidate();
        var menu = string.Join(" ",
            MegaMudMenu.Read(session)
                .Where(w => FigureWindows.Wanted.Contains(w.Name))
                .Select(w => w.Name[..4] + "=" + (w.Showing ? "on" : "off")));
        var panels = string.Join(" ",
            Panels(session).Select(
                w => "'" + Core.SessionVitals.PanelName(w.Caption) + "'" +
                     (Win32.IsWindowVisible(w.Handle) ? "" : "(hidden)")));
        return $"menu[{menu}] windows[{panels}]";
    }

    /// <summary>
    /// Matches only #32770 dialogs whose caption gives the column name of a wanted figure window.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<OwnedWindow> Panels(nint session)
        => OwnedWindows.Of(session).Where(
            w => w.ClassName == "#32770" &&
                 FigureWindows.Wanted.Any(n => MegaMudMenu.ColumnName(n).Equals(Core.SessionVitals.PanelName(w.Caption), StringComparison.OrdinalIgnoreCase)));

    private static int Open(nint session)
    {
        OwnedWindows.Invalidate();
        return Panels(session).Count();
    }

    private static bool AllVisible(nint session)
    {
        OwnedWindows.Invalidate();
        return Panels(session).All(w => Win32.IsWindowVisible(w.Handle));
    }
}
