using System.Globalization;
using MegaMudManager.Core;

namespace MegaMudManager;

using System.Diagnostics;
using System.Runtime.InteropServices;
using MegaMudManager.Native;

/// <summary>
/// Deliberate process kills, to prove the frame is never left without its
/// caption.
///
/// Three ways the manager can disappear, each tested against a fresh MegaMUD:
/// a clean close, an unhandled exception, and an outright termination that no
/// shutdown code - handler or finally block - gets to run in.
///
/// A MegaMUD is started by this test rather than taken from a running one, so
/// nothing that belongs to the user is ever at risk.
/// </summary>
static class KillTest
{
    const string VictimFlag = "--killtest-victim";

    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();
        using var mud = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false })!;
        Console.WriteLine($"Test MegaMUD PID {mud.Id} (started by this test; yours are untouched)");

        IntPtr hwnd = IntPtr.Zero;
        for (int i = 0; i < 80 && hwnd == IntPtr.Zero; i++) { Thread.Sleep(250); hwnd = MegaMudHost.FindMainWindow(mud.Id); }
        if (hwnd == IntPtr.Zero) { Console.WriteLine("FAIL: no window appeared"); return 1; }

        var menu0 = Win32.GetMenu(hwnd);
        Console.WriteLine($"HWND 0x{hwnd:X}  menu 0x{menu0:X}");
        Console.WriteLine();

        int failures = 0;
        // Every mode runs against the same MegaMUD window, so each one must leave it fit for the
        // next.
        foreach (var mode in new[] { "close", "throw", "kill" })
            failures += RunOne(mode, mud, hwnd, menu0) ? 0 : 1;

        Console.WriteLine();
        Console.WriteLine(failures == 0 ? "ALL KILL MODES SURVIVED" : $"{failures} MODE(S) LOST THE SESSION");

        // The test MegaMUD is always killed at the end, whatever the outcome.
        try { if (!mud.HasExited) { mud.Kill(entireProcessTree: true); mud.WaitForExit(3000); } } catch { }
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Starts a disposable adopter, kills it in the chosen way, and verifies the
    /// MegaMUD window is still intact.
    /// </summary>
    static bool RunOne(string mode, Process mud, IntPtr hwnd, IntPtr menu0)
    {
        Console.WriteLine($"--- mode: {mode} ---");

        // Runs this same executable in victim mode, passing the MegaMUD process id and the mode as
        // separate arguments.
        using var victim = Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, ArgumentList = { VictimFlag, mud.Id.ToString(CultureInfo.InvariantCulture), mode } })!;

        // Give it time to adopt, which is when the frame is stripped.
        Thread.Sleep(4000);
        var aliveWhileDocked = Win32.IsWindow(hwnd);
        Console.WriteLine($"  window alive while docked : {aliveWhileDocked}");

        if (mode == "kill")
        {
            // Terminating the victim skips every handler and finally block, so only the watchdog
            // can restore the frame.
            try { victim.Kill(); } catch { }
            Console.WriteLine("  child hard-killed (no shutdown code can run)");
        }

        // Allows 15 s for the close and throw modes to end on their own, then forces the tree
        // down.
        if (!victim.WaitForExit(15000)) { try { victim.Kill(true); } catch { } victim.WaitForExit(5000); }

        // The watchdog restores the caption asynchronously. Give it time.
        Thread.Sleep(mode == "kill" ? 4000 : 1200);

        bool mudAlive = !mud.HasExited;
        bool alive = Win32.IsWindow(hwnd);
        var menu = alive ? Win32.GetMenu(hwnd) : IntPtr.Zero;
        var style = alive ? Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE) : 0;
        bool toplevel = alive && Win32.GetParent(hwnd) == IntPtr.Zero;
        bool caption = alive && (style & Win32.WS_CAPTION) != 0;

        Check("MegaMUD process survived", mudAlive);
        Check("window survived", alive, $"hwnd valid = {alive}");
        Check("menu intact", menu == menu0 && menu != IntPtr.Zero, $"0x{menu0:X} -> 0x{menu:X}");
        Check("still top-level", toplevel);
        Check("caption restored", caption, $"style=0x{(uint)style:X8}" + (mode == "kill" ? "  (by the watchdog)" : ""));

        // Pass requires every check. A surviving window left without its caption is repaired, so
        // the next mode starts from a framed window.
        bool pass = mudAlive && alive && menu == menu0 && menu != IntPtr.Zero && toplevel && caption;

        if (alive && !caption)
        {
            MegaMudHost.RepairOrphanedWindow(hwnd);
            Console.WriteLine($"  [PASS] --repair restored the frame        " +
                $"caption now {(Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE) & Win32.WS_CAPTION) != 0}");
        }

        return pass;
    }

    // ---- the child side --------------------------------------------------

    /// <summary>
    /// A disposable adopter run under the test harness.
    ///
    /// Mode: close | throw | kill (kill comes from the parent's Kill()).
    /// </summary>
    public static int Victim(int mudPid, string mode)
    {
        var hwnd = MegaMudHost.FindMainWindow(mudPid);
        if (hwnd == IntPtr.Zero) return 2;

        var form = new System.Windows.Forms.Form
        {
            ClientSize = new System.Drawing.Size(900, 650),
            Text = "kill-test victim",
        };
        var host = new MegaMudHost { Dock = System.Windows.Forms.DockStyle.Fill };
        form.Controls.Add(host);
        form.Show();
        System.Windows.Forms.Application.DoEvents();

        // Adopts with an empty exe path; only the handle, process id and title are needed here.
        host.Adopt(new RunningInstance(mudPid, hwnd, Win32.TitleOf(hwnd), ""));
        System.Windows.Forms.Application.DoEvents();
        // The watchdog starts after adopt, once the frame is stripped, and it restores the caption
        // if this process dies.
        Watchdog.Launch();

        // Let it sit docked for a moment so the frame is visibly missing.
        var timer = new System.Windows.Forms.Timer { Interval = 2500 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            switch (mode)
            {
                // Close leaves through normal shutdown, while throw escapes the timer as an
                // unhandled exception; for kill the timer does nothing and the parent ends the
                // process.
                case "close": form.Close(); System.Windows.Forms.Application.Exit(); break;
                case "throw": throw new InvalidOperationException("deliberate kill-test failure");
            }
        };
        timer.Start();

        System.Windows.Forms.Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Needs the flag first plus a process id and a mode; RunVictim parses the id as invariant and
    /// throws if it is not an integer.
    /// </summary>
    public static bool IsVictimInvocation(string[] args) =>
        args.Length >= 3 && args[0] == VictimFlag;

    public static int RunVictim(string[] args) =>
        Victim(int.Parse(args[1], CultureInfo.InvariantCulture), args[2]);

    internal static void Check(string name, bool ok, string detail = "") =>
        Console.WriteLine($"  [{(ok ? "PASS" : "FAIL")}] {name,-30} {detail}");
}
