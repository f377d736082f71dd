/*
 * Starts MegaMUD with a character file, opens its statistics window through the menu, reads the
 * session Total, closes the window for 30 seconds, reopens it and reads Total again. Equal
 * readings mean the figures stopped while the window was closed; different ones mean they kept
 * counting. After each menu toggle the code pauses, then calls OwnedWindows.Invalidate, and only
 * then reads, so each read follows the toggle. The started process is killed in a finally block on
 * every exit path.
 */
using System.Diagnostics;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Reads the session total, closes the statistics window for a while, reopens
/// it and reads the total again, to tell whether the figures keep counting
/// while the window is closed.
/// </summary>
public static class CountsProbe
{
    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();
        // Takes the first .ini in the Chars folder beside the executable; GetFiles does not
        // guarantee order, so with several files any may be chosen.
        var character = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(exePath)!, "Chars"), "*.ini").FirstOrDefault();
        if (character == null)
        {
            Console.WriteLine("FAILED: no character file");
            return 1;
        }

        // The path is wrapped in quotes so a path containing spaces stays one argument.
        using var megamud = Process.Start(new ProcessStartInfo(exePath, "\"" + character + "\"") { UseShellExecute = true })!;
        try
        {
            IntPtr session = IntPtr.Zero;
            // The counter advances 250 per pass and the sleep runs only while nothing is found, so
            // up to 80 lookups over about 20 seconds.
            for (int waited = 0; waited < 20000 && session == IntPtr.Zero; waited += 250)
            {
                session = MegaMudDiscovery.FindAll().FirstOrDefault(i => i.ProcessId == megamud.Id)?.WindowHandle ?? IntPtr.Zero;
                if (session == IntPtr.Zero) Thread.Sleep(250);
            }
            if (session == IntPtr.Zero)
            {
                Console.WriteLine("FAILED: no MMMAIN");
                return 1;
            }

            MegaMudMenu.Set(session, "Session statistics", true);
            Thread.Sleep(1500);
            OwnedWindows.Invalidate();
            var before = Total(session);
            Console.WriteLine("Session/Total with the window open : " + (before ?? "(not read)"));
            if (before == null)
            {
                Console.WriteLine("FAILED: could not read it");
                return 1;
            }

            Console.WriteLine("closing the window and waiting 30 seconds");
            MegaMudMenu.Set(session, "Session statistics", false);
            Thread.Sleep(1500);
            OwnedWindows.Invalidate();
            // #32770 is the standard Win32 dialog class, so this counts the session's owned
            // dialogs left after closing.
            Console.WriteLine($"  windows now: {OwnedWindows.Of(session).Count(w => w.ClassName == "#32770")}");
            Thread.Sleep(30000);

            MegaMudMenu.Set(session, "Session statistics", true);
            Thread.Sleep(1500);
            OwnedWindows.Invalidate();
            var after = Total(session);
            Console.WriteLine("Session/Total after reopening      : " + (after ?? "(not read)"));
            if (after == null)
            {
                Console.WriteLine("FAILED: could not read it back");
                return 1;
            }

            // Ordinal text comparison: "1200" then "1350" means counting, identical text means
            // stopped; any textual change counts.
            bool counting = !string.Equals(before, after, StringComparison.Ordinal);
            Console.WriteLine();
            Console.WriteLine(counting
                ? "IT KEPT COUNTING while the window was closed - the window is a display."
                : "IT STOPPED - the window is where the figures live.");
            return 0;
        }
        finally
        {
            try { if (!megamud.HasExited) megamud.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Null when no session field is named Total (any case), which sends callers to their failure
    /// branches.
    /// </summary>
    static string? Total(IntPtr session) =>
        MegaMudStatsReader.Read(session).Session
            .FirstOrDefault(f => f.Name.Equals("Total", StringComparison.OrdinalIgnoreCase))?.Value;
}
