/*
 * Lists the MegaMUD windows the manager can discover, and runs a pass/fail check that adopting
 * then releasing a separately started MegaMUD leaves it running, top-level, framed and with its
 * menu. List prints one row per discovered window, sorted by title, combining status-bar readings,
 * a resolved name and the visible owned windows, then prints the adoptable count and each title's
 * parsed fields. Run starts the program, waits for its main window, confirms discovery reports it,
 * docks it into a MegaMudHost on a throwaway form, then calls ShutdownSession and inspects the
 * window's parent, style and menu handle. Every check feeds a shared failure count that decides
 * the exit code.
 */
using MegaMudManager.Core;

namespace MegaMudManager;

using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using MegaMudManager.Native;

/// <summary>
/// Lists the MegaMUD sessions the manager can see, and checks that adopting
/// and releasing a standalone MegaMUD leaves its process, frame and menu intact.
/// </summary>
static class AdoptProbe
{
    /// <summary>
    /// Win32 GWL_STYLE index, passed to ReadWindowLong to fetch the window style bits.
    /// </summary>
    const int GwlStyle = -16;
    /// <summary>
    /// Win32 GW_OWNER; GetWindow with it returns a window's owner, which is how owned session
    /// windows are matched.
    /// </summary>
    const uint GwOwner = 4;
    const long WsCaption = 0x00C00000L;
    const long WsChild = 0x40000000L;

    public static int List()
    {
        Probe.AttachConsoleIfNeeded();
        var all = MegaMudDiscovery.FindAll();
        Console.WriteLine($"MegaMUD windows visible to the manager: {all.Count}");
        Console.WriteLine();
        Console.WriteLine($"{"PID",-8} {"CHARACTER",-22} {"STATE",-9} {"RATE",-10} {"STATUS",-34} SATELLITES");
        Console.WriteLine(new string('-', 128));

        foreach (var inst in all.OrderBy(i => i.Title, StringComparer.OrdinalIgnoreCase))
        {
            var status = StatusBarReader.Read(inst.WindowHandle);
            var satellites = new List<string>();
            // EnumWindows visits every top-level window; returning true keeps enumerating, so one
            // non-matching window does not end the scan.
            Win32.EnumWindows((h, _) =>
            {
                if (Win32.GetWindow(h, GwOwner) != inst.WindowHandle) return true;
                var cls = Win32.ClassNameOf(h);
                if (!MegaMudWindows.IsIncidental(cls) && Win32.IsWindowVisible(h))
                    satellites.Add(MegaMudWindows.Describe(cls));
                return true;
            }, IntPtr.Zero);

            // Keeps the status inside its 34-wide column: a 40-character text becomes its first 32
            // characters plus "..", 34 in all.
            var text = status.StatusText.Length <= 32 ? status.StatusText : status.StatusText.Substring(0, 32) + "..";
            var name = SessionName.Resolve(inst.ProcessId, inst.Title, inst.ExePath);
            Console.WriteLine($"{inst.ProcessId,-8} {name,-22} {status.State,-9} {status.Rate ?? "-",-10} {text,-34} {string.Join(", ", satellites)}");
        }

        Console.WriteLine();
        Console.WriteLine($"Adoptable (not already hosted): {MegaMudDiscovery.FindAdoptable().Count}");
        Console.WriteLine();
        Console.WriteLine("Window titles exactly as MegaMUD reports them:");
        foreach (var inst in all)
        {
            var title = SessionTitle.Parse(inst.Title);
            Console.WriteLine("  " + inst.Title);
            Console.WriteLine($"      character={title.Character ?? "(none)"}  " +
                $"class={title.ClassName ?? "(none)"}  config={title.Config ?? "(none)"}");
        }
        return 0;
    }

    public static int Run(string exePath)
    {
        Probe.AttachConsoleIfNeeded();
        int failures = 0;

        // Local function that shares the enclosing failures counter, so every failed check raises
        // the final exit code.
        void Check(string name, bool ok, string detail = "")
        {
            if (!ok) failures++;
            Console.WriteLine($"  [{(ok ? "PASS" : "FAIL")}] {name,-38} {detail}");
        }

        Console.WriteLine("Launching a standalone MegaMUD: " + exePath);
        using var outside = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false })!;
        Console.WriteLine($"Standalone PID = {outside.Id}");

        IntPtr hwnd = IntPtr.Zero;
        // Looks up the window after each 250 ms sleep, up to 80 times, giving the new process
        // about 20 seconds to show it.
        for (int i = 0; i < 80 && hwnd == IntPtr.Zero; i++) { Thread.Sleep(250); hwnd = MegaMudHost.FindMainWindow(outside.Id); }
        Check("standalone window appeared", hwnd != IntPtr.Zero, $"hwnd=0x{hwnd:X}");
        // Early exits kill the started process and return 1 without reaching the summary.
        if (hwnd == IntPtr.Zero) { Cleanup(outside); return 1; }

        Console.WriteLine();
        Console.WriteLine("=== DISCOVERY ===");
        var adoptable = MegaMudDiscovery.FindAdoptable();
        var found = adoptable.FirstOrDefault(i => i.ProcessId == outside.Id);
        Check("discovery lists the instance", found != null, $"{adoptable.Count} adoptable found");
        if (found == null) { Cleanup(outside); return 1; }
        Check("discovery reports it unembedded", !found.IsEmbedded);
        Check("discovery resolved the exe path", found.ExePath.Length > 0, found.ExePath);
        // The handle is kept so the release step can require the very same menu handle, not just
        // any menu.
        var menuBefore = Win32.GetMenu(hwnd);
        Check("standalone window has a menu bar", menuBefore != IntPtr.Zero, $"hmenu=0x{menuBefore:X}");

        Console.WriteLine();
        Console.WriteLine("=== ADOPT ===");
        var form = new Form
        {
            ClientSize = new Size(1024, 740),
            Text = "Adopt Probe",
        };
        var host = new MegaMudHost { Dock = DockStyle.Fill };
        form.Controls.Add(host);
        form.Show();
        // Pumps pending messages so the new form is shown and handled before Adopt runs against
        // it.
        Application.DoEvents();
        try
        {
            host.Adopt(found);
        }
        catch (Exception ex)
        {
            Check("adopt succeeded", false, ex.Message);
            Cleanup(outside);
            return 1;
        }
        Application.DoEvents();
        Console.Write(host.DescribeState());
        // The process was started here, not by the host, so the host must not report owning it.
        Check("host does not own the process", !host.OwnsProcess);
        Check("process still alive after adopt", !outside.HasExited);

        Console.WriteLine();
        Console.WriteLine("=== RELEASE (tear-off) ===");
        host.ShutdownSession(5000);
        Application.DoEvents();
        // The pause lets the release settle; Refresh discards cached process data before HasExited
        // is read again.
        Thread.Sleep(500);
        outside.Refresh();
        Check("process SURVIVED release", !outside.HasExited, "releasing an imported session must not quit MegaMUD");
        Check("window still top-level", Win32.GetParent(hwnd) == IntPtr.Zero, $"parent=0x{Win32.GetParent(hwnd):X}");
        var style = Win32.ReadWindowLong(hwnd, GwlStyle);
        // Masking with 0xFFFFFFFF prints only the low 32 bits, as eight hex digits.
        Check("caption restored", (style & WsCaption) != 0, $"style=0x{style & 0xFFFFFFFFL:X8}");
        Check("WS_CHILD cleared", (style & WsChild) == 0);
        var menuAfter = Win32.GetMenu(hwnd);
        Check("MENU RESTORED after release", menuAfter == menuBefore && menuAfter != IntPtr.Zero, $"before=0x{menuBefore:X} after=0x{menuAfter:X}");

        form.Dispose();
        Cleanup(outside);
        Console.WriteLine();
        Console.WriteLine(failures == 0 ? "ALL CHECKS PASSED" : $"{failures} CHECK(S) FAILED");
        // Returns 0 only when no check failed.
        return failures != 0 ? 1 : 0;
    }

    /// <summary>
    /// Kill(true) ends the whole process tree and waits up to 3 seconds; exceptions are swallowed
    /// so cleanup cannot replace the probe's result.
    /// </summary>
    static void Cleanup(Process p)
    {
        try
        {
            if (!p.HasExited)
            {
                p.Kill(true);
                p.WaitForExit(3000);
            }
        }
        catch { }
    }
}
