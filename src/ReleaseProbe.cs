using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;

using System.Diagnostics;

namespace MegaMudManager;

/// <summary>
/// Tests the deliberate <b>release</b> path - the one thing no other probe
/// exercises.
///
/// Launching creates a session the manager <i>owns</i>: dock reparents its
/// window and closing the tab kills MegaMUD. Release is the opposite and
/// needs its own proof - the process must survive, and the very same window
/// must be back to working on its own, with no manager attached at all.
///
/// If this regresses, "release back to free" silently becomes a way to
/// orphan an invisible process, which is exactly what deliberate release is
/// supposed to let the user avoid.
/// </summary>
internal static class ReleaseProbe
{
    /// <summary>
    /// Returns 0 only when the released session passes every check, and 1 for a missing exe, a
    /// failed setup or any failed check.
    /// </summary>
    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();

        if (!File.Exists(exePath))
        {
            Console.WriteLine($"No MegaMUD at {exePath}");
            return 1;
        }

        // A character that doesn't exist. This test only cares about a
        // window that <i>started</i>, so shadowing a real character's
        // Chars\*.ini would needlessly clobber a [BBS] block that might
        // have been there.
        var charIni = CreateThrowawayCharacter(exePath);
        if (charIni is null)
        {
            Console.WriteLine("Could not create a throwaway character to test with.");
            return 1;
        }
        Console.WriteLine($"Throwaway character: {charIni}");

        // Starts as failure, so closing the form before the timer fires still reports a failed
        // probe.
        var exit = 1;
        SessionTab? tab = null;
        // Disposing the tab disposes its Process object as well, so the process is afterwards
        // found again by its id.
        var pid = 0;

        var form = new Form { Text = "Release Probe", ClientSize = new Size(900, 640),
            StartPosition = FormStartPosition.CenterScreen };
        var tabs = new ClosableTabControl { Dock = DockStyle.Fill };
        form.Controls.Add(tabs);

        // The session is created in Shown rather than before Application.Run because docking needs
        // the form's real handle.
        form.Shown += (_, _) =>
        {
            tab = new SessionTab(exePath, charIni, "probe");
            pid = tab.Host.Process?.Id ?? 0;
            tabs.TabPages.Add(tab);
            tab.Host.BringForward(form.Handle);

            // Release has to leave it working, so give it time to settle into
            // something usable first.
            var settle = new global::System.Windows.Forms.Timer { Interval = 6000 };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                exit = Verify(tabs, tab);
                form.Close();
            };
            settle.Start();
        };

        // Blocks until Verify closes the form, so the cleanup below only runs after verification
        // or after the window is closed early.
        Application.Run(form);

        try
        {
            // If release worked, the process is still running here, so the probe kills it itself
            // rather than leaving it behind.
            using var p = pid == 0 ? null : Process.GetProcesses().FirstOrDefault(q => q.Id == pid);
            if (p is { HasExited: false }) { p.Kill(); p.WaitForExit(5_000); }
        }
        catch (Exception ex) { Console.WriteLine($"(cleanup: {ex.Message})"); }
        try
        {
            // The throwaway ini is deleted even when the probe failed, so repeated runs never pile
            // up characters.
            if (File.Exists(charIni)) File.Delete(charIni);
        }
        catch (Exception ex) { Console.WriteLine($"(left {charIni}: {ex.Message})"); }

        Console.WriteLine(exit == 0 ? "\nRELEASE OK" : "\nRELEASE PROBE FAILED");
        return exit;
    }

    /// <summary>
    /// A character MegaMUD will load but has nothing saved against - so its
    /// [BBS] and session state stay untouched. Chars/ is where MegaMUD looks
    /// for it. Null when no Chars/ directory can be found.
    /// </summary>
    private static string? CreateThrowawayCharacter(string exePath)
    {
        // Takes the first character directory that has a non-empty parent folder, and creates
        // Chars under that parent.
        var dir = MegaMudConfig.CharacterDirectories(exePath)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault(d => !string.IsNullOrEmpty(d));
        if (dir is null) return null;

        var chars = Path.Combine(dir, "Chars");
        Directory.CreateDirectory(chars);
        var path = Path.Combine(chars, "ManagerReleaseProbe.ini");
        // Writes an empty BbsName so the character has a [BBS] section but nothing to connect to.
        File.WriteAllText(path, "[BBS]\r\nBbsName=\r\n\r\n[Player]\r\nName=Probe\r\n");
        return path;
    }

    /// <summary>
    /// Returns 0 when the torn-off window outlives its tab as a normal top-level window with its
    /// process still alive, otherwise 1.
    /// </summary>
    private static int Verify(ClosableTabControl tabs, SessionTab tab)
    {
        var p = tab.Host.Process;
        var hwnd = tab.Host.WindowHandle;
        var pid = p?.Id ?? 0;
        if (p is null || hwnd == IntPtr.Zero)
        {
            Console.WriteLine("  [FAIL] the session never started or never embedded");
            return 1;
        }

        Console.WriteLine($"Launched PID {p.Id}, HWND 0x{hwnd:X}");
        Console.WriteLine($"  owns process: {tab.Host.OwnsProcess}   (launched sessions are owned)");

        // Tears off before removing the tab; removing first would dispose a tab that still holds
        // the docked window.
        tab.TearOff(new Point(80, 80));

        // The window has to survive the tab going away. Remove it first, the
        // same order the tearoff form uses, so nothing disposes it.
        tabs.TabPages.Remove(tab);
        tab.Dispose();
        // Gives the release time to take effect on the window before its style, parent and menu
        // are read.
        Thread.Sleep(2500);

        var failures = new List<string>();

        // A launched session becomes owned the moment it docks, so the
        // interesting check isn't the flag - it's that releasing flipped it
        // off rather than killing the process.
        if (Process.GetProcesses().All(q => q.Id != pid)) failures.Add("PROCESS KILLED BY RELEASE");

        if (!Win32.IsWindow(hwnd)) failures.Add("window destroyed");
        else
        {
            if (!Win32.IsWindowVisible(hwnd)) failures.Add("hidden");

            // The actual proof it earned its freedom: the floating style it
            // was wearing, and no longer a WS_CHILD or a captured parent.
            if (Win32.GetParent(hwnd) != IntPtr.Zero) failures.Add("still parented");
            var style = Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE);
            if ((style & Win32.WS_CAPTION) == 0) failures.Add("no title bar");
            if ((style & Win32.WS_CHILD) != 0) failures.Add("still a child");
            // The menu is checked after the style because a window can regain its caption while
            // its captured menu never comes back.
            if (Win32.GetMenu(hwnd) == IntPtr.Zero) failures.Add("menu lost");
        }

        Console.WriteLine($"  [{(failures.Count == 0 ? "PASS" : "FAIL")}] released session still alive and usable" +
                          (failures.Count > 0 ? $"  {string.Join(", ", failures)}" : ""));

        return failures.Count is 0 ? 0 : 1;
    }
}
