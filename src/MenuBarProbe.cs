using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// A live experiment for the window chrome problem: can MegaMUD's caption be hidden by style
/// changes, an owner, a window region or DWM's non-client rendering policy, each tried on its own?
/// </summary>
/// <remarks>
/// Launches a throwaway MegaMUD pointed at a throwaway character INI in its Chars folder, then runs
/// through a ladder of window configurations from untouched to the full dock. After every step the
/// window is put back to its original styles, owner and region, so each step is an isolated change.
/// For each step it reports the menu bar's luminance and whether the caption above the bar still
/// shows against a magenta backdrop, and saves a shot of the bar.
/// </remarks>
internal static class MenuBarProbe
{
    /// <summary>
    /// The system object id for a window's menu bar, as GetMenuBarInfo expects it.
    /// </summary>
    private const int OBJID_MENU = -3;
    private const int DWMWA_NCRENDERING_POLICY = 2;
    private const int DWMNCRP_DISABLED = 1;
    private const int DWMNCRP_USEWINDOWSTYLE = 0;

    /// <summary>
    /// Field order and types must match the native MENUBARINFO layout, and cbSize must be set from
    /// Marshal.SizeOf before every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MENUBARINFO
    {
        public int cbSize;
        public Win32.RECT rcBar;
        public nint hMenu, hwndMenu;
        public int flags;
    }

    [DllImport("user32.dll")]
    private static extern bool GetMenuBarInfo(nint hwnd, int idObject, int idItem, ref MENUBARINFO info);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static int Run(string exePath, string outDir)
    {
        Probe.AttachConsoleIfNeeded();
        if (!File.Exists(exePath))
        {
            Console.WriteLine("No MegaMUD at " + exePath);
            return 1;
        }
        Directory.CreateDirectory(outDir);

        // The throwaway character has an empty BBS name, which keeps the connect path from ever
        // running, so nothing can reach the network.
        var ini = CreateThrowawayCharacter(exePath);
        if (ini is null)
        {
            Console.WriteLine("Could not create a throwaway character.");
            return 1;
        }

        var psi = new ProcessStartInfo(exePath) { UseShellExecute = false };
        psi.ArgumentList.Add(ini);
        using var megamud = System.Diagnostics.Process.Start(psi)!;
        Console.WriteLine($"Launched throwaway PID {megamud.Id}");

        var hwnd = nint.Zero;
        // Polls for up to 80 x 250ms, about 20 seconds, for MegaMUD's main window to appear.
        for (var i = 0; i < 80 && hwnd == nint.Zero; i++)
        {
            Thread.Sleep(250);
            hwnd = MegaMudHost.FindMainWindow(megamud.Id);
        }
        if (hwnd == nint.Zero)
        {
            Console.WriteLine("FAILED: no MMMAIN");
            Kill(megamud);
            return 1;
        }
        // MegaMUD's first paint lands on its own schedule; let it settle before measuring anything.
        Thread.Sleep(3000);
        // Bigger than 640x400, so nothing below is a layout artefact of a cramped window.
        Win32.SetWindowPos(hwnd, (nint)(-1), 60, 60, 1000, 700, Win32.SWP_SHOWWINDOW);
        Thread.Sleep(800);

        // Captured once before any step runs; every step builds from these values and the restore
        // puts them back.
        var orig = Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE);
        var origOwner = Win32.ReadWindowLong(hwnd, Win32.GWLP_HWNDPARENT);

        // Parked far off-screen, so the owner exists only to own MegaMUD's window and is never
        // seen.
        using var dummyOwner = new Form
        {
            ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
            Location = new Point(-4000, -4000),
        };
        dummyOwner.Show();
        // Sits behind the caption strip; where MegaMUD paints nothing, this magenta is what the
        // screen capture reads.
        using var wash = new Form
        {
            ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
            BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual,
            Bounds = new Rectangle(40, 40, 1040, 160),
        };
        wash.Show();

        // WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX
        long stripStyles = 0x00CF0000L;
        // WS_POPUP | WS_VISIBLE | WS_CLIPSIBLINGS
        long addStyles = 0x94000000L;

        // Each step applies one change from the original state; the restore in the loop undoes it
        // before the next step runs.
        var steps = new (string name, Action apply)[]
        {
            ("baseline (untouched)", () => { }),
            ("owner set (styles untouched)", () => Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, dummyOwner.Handle.ToInt64())),
            ("popup, caption KEPT", () =>
                Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, (orig & ~0x000F0000L) | addStyles)),
            ("caption stripped, nothing else", () =>
                Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, orig & ~Win32.WS_CAPTION)),
            ("the full dock (strip + popup + owner)", () =>
            {
                Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, dummyOwner.Handle.ToInt64());
                Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, (orig & ~stripStyles) | addStyles);
            }),
            ("styles intact, caption clipped off by region", () =>
            {
                var bar = new MENUBARINFO { cbSize = Marshal.SizeOf<MENUBARINFO>() };
                // With no menu bar rect there is no edge to clip at, so the step applies nothing
                // and measures the untouched window.
                if (!GetMenuBarInfo(hwnd, OBJID_MENU, 0, ref bar)) return;
                Win32.GetWindowRect(hwnd, out var w);
                // The region is in window coordinates, so the bar's screen top minus the window's
                // top is where the visible part starts.
                SetWindowRgn(hwnd, CreateRectRgn(0, bar.rcBar.Top - w.Top, w.Width, w.Height), true);
            }),
            ("region + DWM NC rendering DISABLED", () =>
            {
                var bar = new MENUBARINFO { cbSize = Marshal.SizeOf<MENUBARINFO>() };
                if (!GetMenuBarInfo(hwnd, OBJID_MENU, 0, ref bar)) return;
                Win32.GetWindowRect(hwnd, out var w);
                var p = DWMNCRP_DISABLED;
                // Size 4 is the byte width of the int policy value.
                DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref p, 4);
                SetWindowRgn(hwnd, CreateRectRgn(0, bar.rcBar.Top - w.Top, w.Width, w.Height), true);
            }),
            ("the shipped dock recipe + region + NCRP off", () =>
            {
                var bar = new MENUBARINFO { cbSize = Marshal.SizeOf<MENUBARINFO>() };
                if (!GetMenuBarInfo(hwnd, OBJID_MENU, 0, ref bar)) return;
                Win32.GetWindowRect(hwnd, out var w);
                var p = DWMNCRP_DISABLED;
                DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref p, 4);
                Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, dummyOwner.Handle.ToInt64());
                // Ends on the same styles as the owner-and-popup recipe, with the region and the
                // DWM policy layered on top.
                Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, (orig & ~0x000F0000L) | addStyles);
                SetWindowRgn(hwnd, CreateRectRgn(0, bar.rcBar.Top - w.Top, w.Width, w.Height), true);
            }),
        };

        var n = 0;
        foreach (var (name, apply) in steps)
        {
            apply();
            // SWP_FRAMECHANGED makes Windows recalculate the non-client area; without it the new
            // styles would not change the frame until the next resize.
            Win32.SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED);
            Win32.DrawMenuBar(hwnd);
            // Lets the repaint land before the screen is sampled.
            Thread.Sleep(1500);

            Console.WriteLine(Measure(hwnd, name, Path.Combine(outDir, $"bar-{n++}.png")));

            // Put everything back before the next test, so each step is its own isolated change.
            SetWindowRgn(hwnd, nint.Zero, true);
            var off = DWMNCRP_USEWINDOWSTYLE;
            DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref off, 4);
            Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, origOwner);
            Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, orig);
            Win32.SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED);
            Thread.Sleep(900);
        }

        Kill(megamud);
        Console.WriteLine("Shots in " + outDir);
        return 0;
    }

    /// <summary>
    /// Reads MegaMUD's menu bar rect, and samples both the bar itself and the strip between the top
    /// of the window and the bar - where MegaMUD's own title caption sits when it is shown.
    /// </summary>
    private static string Measure(nint hwnd, string name, string shotPath)
    {
        var info = new MENUBARINFO { cbSize = Marshal.SizeOf<MENUBARINFO>() };
        // A zero-width rect means no bar is drawn, so there is nothing to sample.
        if (!GetMenuBarInfo(hwnd, OBJID_MENU, 0, ref info) || info.rcBar.Width <= 0)
            return $"  {name,-42} (no menu bar rect)";

        var barLum = Sample(new Rectangle(info.rcBar.Left, info.rcBar.Top,
            info.rcBar.Width, info.rcBar.Height), shotPath).avg;

        Win32.GetWindowRect(hwnd, out var win);
        var gap = info.rcBar.Top - win.Top;
        var abovePhrase = "none to measure";
        // Needs more than 6 pixels of strip, because the sample trims 2 from the top and 2 from
        // the bottom.
        if (gap > 6)
        {
            var (_, colour) = Sample(new Rectangle(win.Left + 8, win.Top + 2,
                Math.Max(60, win.Width - 16), gap - 4), null);
            // The magenta wash is the backdrop; anything MegaMUD painted over it reads differently.
            var gone = colour.R > 150 && colour.B > 150 && colour.G < 110;
            abovePhrase = gone ? "GONE (backdrop shows)" : $"VISIBLE (avg {colour.R},{colour.G},{colour.B})";
        }
        // Averages under 96 on the 0-255 luminance scale count as dark.
        var tone = barLum < 96 ? "DARK" : "light";
        return $"  {name,-42} bar lum {barLum,3} ({tone})  caption: {abovePhrase}";
    }

    private static (int avg, Color sample) Sample(Rectangle rect, string? shotPath)
    {
        using var bmp = new Bitmap(rect.Width, rect.Height);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
        long r = 0, g2 = 0, b = 0, count = 0;
        // Samples every 4th pixel across and every 2nd down, an eighth of the pixels, to keep
        // GetPixel's cost down.
        for (var y = 0; y < bmp.Height; y += 2)
        for (var x = 0; x < bmp.Width; x += 4)
        {
            var p = bmp.GetPixel(x, y);
            r += p.R; g2 += p.G; b += p.B; count++;
        }
        // Guards against division by zero if the captured rect were empty.
        count = Math.Max(1, count);
        // The saved shot is a side product; a failed save must not lose the measurement.
        if (shotPath is not null) { try { bmp.Save(shotPath); } catch { } }
        return ((int)((r + g2 + b) / (3 * count)), Color.FromArgb((int)(r / count), (int)(g2 / count), (int)(b / count)));
    }

    private static string? CreateThrowawayCharacter(string exePath)
    {
        var dataDir = MegaMudConfig.CharacterDirectories(exePath)
            .Select(Path.GetDirectoryName)
            .FirstOrDefault(d => !string.IsNullOrEmpty(d));
        if (dataDir is null) return null;
        var dir = Path.Combine(dataDir, "Chars");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "ManagerMenuBarProbe.ini");
        // The empty BbsName is what keeps the probe's MegaMUD offline.
        File.WriteAllText(path, "[BBS]\r\nBbsName=\r\n\r\n[Player]\r\nName=Probe\r\n");
        return path;
    }

    /// <summary>
    /// Best effort: the process may already be gone or refuse to die, and neither should fail the
    /// probe.
    /// </summary>
    private static void Kill(System.Diagnostics.Process megamud)
    {
        try
        {
            if (!megamud.HasExited)
            {
                megamud.Kill();
                megamud.WaitForExit(3000);
            }
        }
        catch { }
    }
}
