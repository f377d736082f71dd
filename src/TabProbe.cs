namespace MegaMudManager;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows.Forms;
using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;
using static MegaMudManager.Native.Win32;

/// <summary>
/// Geometry check for a MegaMUD session docked inside a tab. It launches a
/// standalone MegaMUD, puts it into a <see cref="SessionTab"/> on a probe
/// <see cref="Form"/>, and reports:
/// <list type="bullet">
/// <item>whether the MegaMUD window covers the host, and by only a few pixels more;</item>
/// <item>whether its frame lines are clipped by an edge region;</item>
/// <item>whether the tab holds the host and the command bar;</item>
/// <item>whether MegaMUD is in front of the manager.</item>
/// </list>
/// The window content is captured to a PNG.
/// </summary>
internal static class TabProbe
{
    /// <summary>
    /// Returns 1 when the standalone MegaMUD never shows a main window and 0 once every check has
    /// printed, whether the checks pass or fail; the PASS/FAIL lines are the result.
    /// </summary>
    public static int Run(string exePath, string outPng)
    {
        Probe.AttachConsoleIfNeeded();

        // the standalone MegaMUD is the reference: what its own window does
        // when nothing of the manager is holding it.
        var alone = new ProcessStartInfo(exePath) { UseShellExecute = false };
        using var megamud = Process.Start(alone)!;
        Console.WriteLine($"Launched standalone MegaMUD PID {megamud.Id}");

        var standaloneMain = IntPtr.Zero;
        // Polls up to 80 times at 250 ms, so about 20 seconds, before giving up on the main
        // window.
        for (var i = 0; i < 80 && standaloneMain == IntPtr.Zero; i++)
        {
            Thread.Sleep(250);
            standaloneMain = MegaMudHost.FindMainWindow(megamud.Id);
        }
        if (standaloneMain == IntPtr.Zero)
        {
            Console.WriteLine("FAIL: no window");
            Kill(megamud);
            return 1;
        }
        // The chrome printed here is window size minus client size, so a 656x520 window with a
        // 640x480 client reports 16x40 of frame.
        GetWindowRect(standaloneMain, out var wr);
        GetClientRect(standaloneMain, out var cr);
        Console.WriteLine(
            $"standalone: window {wr.Width}x{wr.Height}  client {cr.Width}x{cr.Height}  " +
            $"chrome {wr.Width - cr.Width}x{wr.Height - cr.Height}");

        // The fixed 1100x800 client keeps the printed geometry comparable from one run to the
        // next.
        var form = new Form { ClientSize = new Size(1100, 800), Text = "Tab Probe" };
        var tabs = new ClosableTabControl { Dock = DockStyle.Fill };
        form.Controls.Add(tabs);
        form.Show();
        // Pumps messages so the form has a handle and a layout before the session tab is added to
        // it.
        Application.DoEvents();

        var session = new SessionTab(
            new RunningInstance(megamud.Id, standaloneMain, TitleOf(standaloneMain), exePath), profile: null);
        tabs.TabPages.Add(session);
        tabs.SelectedTab = session;

        // Its argument is the form's handle, which the z-order check below compares against.
        session.Host.BringForward(form.Handle);
        Application.DoEvents();
        // Layout and repositioning arrive as messages, so events are pumped on both sides of the
        // wait before anything is measured.
        Thread.Sleep(800);
        Application.DoEvents();

        Console.WriteLine();
        Console.WriteLine("=== GEOMETRY INSIDE THE TAB ===");
        Console.WriteLine($"  form client        {form.ClientSize.Width}x{form.ClientSize.Height}");
        Console.WriteLine($"  tabcontrol         {tabs.Bounds}");
        Console.WriteLine($"  tab display rect   {tabs.DisplayRectangle}");
        Console.WriteLine($"  tabpage client     {session.ClientSize.Width}x{session.ClientSize.Height}");
        Console.WriteLine($"  host bounds        {session.Host.Bounds}");
        Console.WriteLine($"  host client        {session.Host.ClientSize.Width}x{session.Host.ClientSize.Height}");

        GetWindowRect(session.Host.WindowHandle, out var ow);
        GetClientRect(session.Host.WindowHandle, out var oc);
        var origin = session.Host.PointToScreen(Point.Empty);
        Console.WriteLine($"  megamud window     {ow}  ({ow.Width}x{ow.Height})");
        Console.WriteLine($"  megamud client     {oc.Width}x{oc.Height}");
        Console.WriteLine($"  host origin screen {origin}");
        Console.WriteLine($"  megamud origin     ({ow.Left}, {ow.Top})");

        // A negative offset means MegaMUD starts above or left of the host's client origin, which
        // is how its frame can sit outside the visible area.
        var offset = new Point(ow.Left - origin.X, ow.Top - origin.Y);
        // Covering needs both a non-positive offset and a window at least as large as the host
        // client.
        var covers = offset.X <= 0 && offset.Y <= 0 &&
                     ow.Width >= session.Host.ClientSize.Width &&
                     ow.Height >= session.Host.ClientSize.Height;
        // The 16 pixel allowance takes in the frame that is meant to lie outside the host; a
        // window 1080 wide over a 1060 host fails here.
        var exact = ow.Width <= session.Host.ClientSize.Width + 16 &&
                    ow.Height <= session.Host.ClientSize.Height + 16;

        Console.WriteLine();
        Console.WriteLine($"  [{(covers ? "PASS" : "FAIL")}] megamud covers the host  offset=({offset.X}, {offset.Y})");
        Console.WriteLine($"  [{(exact ? "PASS" : "FAIL")}] and only a few pixels more  megamud={ow.Width}x{ow.Height} host={session.Host.ClientSize.Width}x{session.Host.ClientSize.Height}");
        Console.WriteLine($"  [{(HasWindowRegion(session.Host.WindowHandle) ? "PASS" : "FAIL")}] frame lines clipped (edge region present)");
        // Exactly two controls are expected; any extra control on the tab page fails this check.
        Console.WriteLine($"  [{(session.Controls.Count == 2 ? "PASS" : "FAIL")}] tab holds the host and the command bar  ({session.Controls.Count} control(s))");

        // EnumWindows lists top-level windows from the top of the Z order
        // down, so a smaller index is further in front
        var order = new List<IntPtr>();
        EnumWindows((h, _) => { order.Add(h); return true; }, IntPtr.Zero);
        var zMegamud = order.IndexOf(session.Host.WindowHandle);
        var zManager = order.IndexOf(form.Handle);
        // A window missing from the list gives index -1, so both must be found before the order
        // counts.
        var inFront = zMegamud >= 0 && zManager >= 0 && zMegamud < zManager;
        Console.WriteLine(
            $"  [{(inFront ? "PASS" : "FAIL")}] megamud is IN FRONT of the manager  " +
            $"z(megamud)={zMegamud} z(manager)={zManager}");

        CaptureWindow(session.Host.WindowHandle, ow.Width, ow.Height, outPng);

        // Undocks before the form is disposed, since disposing it would take the host and its
        // window handle with it.
        session.TearOff(null);
        form.Dispose();
        Kill(megamud);
        return 0;
    }

    private static void CaptureWindow(IntPtr hwnd, int width, int height, string outPng)
    {
        try
        {
            // Math.Max keeps the bitmap at least 1x1, because Bitmap throws on a zero or negative
            // size.
            using var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                var dc = g.GetHdc();
                try
                {
                    // PrintWindow asks the window to paint itself into our
                    // DC. Nobody needs to be on top for it.
                    //
                    // PW_RENDERFULLCONTENT (2) is what makes the composited
                    // child windows come back: without it PrintWindow copies
                    // a void where an MDI child is rendered via DWM (black).
                    PrintWindow(hwnd, dc, PW_RENDERFULLCONTENT);
                }
                finally
                {
                    // The HDC has to be released before the Graphics is disposed or the bitmap is
                    // saved.
                    g.ReleaseHdc(dc);
                }
            }

            bmp.Save(outPng, ImageFormat.Png);
            Console.WriteLine($"\nCaptured MegaMUD window content -> {outPng} ({width}x{height})");
        }
        catch (Exception ex)
        {
            // A failed capture is only printed, so it never changes the exit code.
            Console.WriteLine($"capture failed: {ex.Message}");
        }
    }

    private static void Kill(Process p)
    {
        try
        {
            if (!p.HasExited)
            {
                // The whole process tree is killed so that nothing MegaMUD spawned outlives the
                // probe.
                p.Kill(entireProcessTree: true);
                p.WaitForExit(3000);
            }
        }
        catch { }
    }
}
