/*
 * Opens the first character file found in the Chars folder next to the executable in MegaMUD, then
 * polls discovery until MegaMUD's main window appears. The probe opens each wanted figure window
 * through the View menu, hides every visible matching dialog, and calls the repair. It counts the
 * figure windows that are visible afterwards and then runs the repair a second time. The exit code
 * is 0 only when every hidden window came back and the second pass restored nothing. The MegaMUD
 * process is killed in the finally block whichever way the probe ends.
 */
namespace MegaMudManager;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MegaMudManager.Native;
using static MegaMudManager.Native.Win32;

/// <summary>
/// Reproduces the state where figure windows are open but hidden, by
/// opening every figure window through MegaMUD's View menu and hiding
/// them, then repairs it with <see cref="FigureWindows.ShowAnyLeftHidden"/>
/// and checks that every window it hid is back and that a second pass is
/// idle.
/// </summary>
public static class UnhideProbe
{
    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();

        var root = Path.GetDirectoryName(exePath)!;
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
            // w counts elapsed milliseconds in 250 ms steps, so discovery is tried about 80 times
            // over 20 seconds; the sleep is skipped once the window is found, so the loop ends at
            // once.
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

            Console.WriteLine("View menu as read:");
            foreach (var item in MegaMudMenu.Read(session))
            {
                Console.WriteLine($"  {item.Name,-20} id={item.Command,-5} showing={item.Showing}");
            }

            // open them all first, through the View menu
            foreach (var name in FigureWindows.Wanted)
            {
                MegaMudMenu.Set(session, name, showing: true);
                // The 900 ms pause gives MegaMUD time to act on each menu command before the next
                // one is sent.
                Thread.Sleep(900);
            }
            OwnedWindows.Invalidate();
            Console.WriteLine($"dialogs owned after asking: {string.Join(", ", OwnedWindows.Of(session).Where(w => w.ClassName == "#32770").Select(w => $"'{w.Caption}'" + (IsWindowVisible(w.Handle) ? "" : " (hidden)")))}");

            OwnedWindows.Invalidate();

            // hide the visible figure windows outright
            var hidden = 0;
            foreach (var w in OwnedWindows.Of(session))
            {
                // Skips dialogs that are already hidden and any window whose caption's panel name
                // matches no wanted window's column name, so hidden counts only the figure windows
                // this probe hides itself.
                if (w.ClassName != "#32770" || !IsWindowVisible(w.Handle) || !FigureWindows.Wanted.Any(n => MegaMudMenu.ColumnName(n).Equals(Core.SessionVitals.PanelName(w.Caption), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                ShowWindow(w.Handle, Win32.SW_HIDE);
                hidden++;
            }
            OwnedWindows.Invalidate();
            Console.WriteLine($"reproduced 1.4.3: {hidden} figure window(s) open and hidden");
            Console.WriteLine($"  visible now: {Visible(session)}");

            // With nothing hidden, the final check would pass trivially, because zero visible
            // would equal zero hidden.
            if (hidden == 0)
            {
                Console.WriteLine("FAILED: nothing to repair");
                return 1;
            }

            // the repair
            var restored = FigureWindows.ShowAnyLeftHidden(session);
            // Waits briefly and refreshes the window list so that Visible sees the state after the
            // repair.
            Thread.Sleep(400);
            OwnedWindows.Invalidate();
            var visible = Visible(session);
            Console.WriteLine($"repair put back {restored}");
            Console.WriteLine($"  visible now: {visible}");

            var idle = FigureWindows.ShowAnyLeftHidden(session);
            Console.WriteLine($"second pass put back {idle} (must be 0)");

            // For example, 3 windows hidden and 3 visible after the repair passes, but only if the
            // second call also returned 0.
            var ok = visible == hidden && idle == 0;
            Console.WriteLine();
            Console.WriteLine(ok ? "UNHIDE OK" : "UNHIDE FAILED");
            return ok ? 0 : 1;
        }
        finally
        {
            try
            {
                // Any exception from HasExited or Kill is ignored, so cleanup cannot replace the
                // probe's own result.
                if (!megamud.HasExited)
                {
                    megamud.Kill();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Applies the same class and caption filter as the hiding loop and counts only the windows
    /// that are visible.
    /// </summary>
    private static int Visible(nint session)
        => OwnedWindows.Of(session)
            .Count(w => w.ClassName == "#32770" && IsWindowVisible(w.Handle) && FigureWindows.Wanted.Any(n => MegaMudMenu.ColumnName(n).Equals(Core.SessionVitals.PanelName(w.Caption), StringComparison.OrdinalIgnoreCase)));
}
