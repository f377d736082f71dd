using System.Drawing.Imaging;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// The picture the taskbar shows for the manager. The docked session is a window of its
/// own lying over the manager, so a capture of the manager alone shows an empty tab; the
/// session is drawn in where it sits.
/// </summary>
public static class SessionPreview
{
    /// <summary>
    /// The manager window with <paramref name="session"/> drawn over it, at the manager's
    /// size; null when the manager has no size to capture. The session is left out when it
    /// is zero or not showing.
    /// </summary>
    public static Bitmap? Compose(nint manager, nint session)
    {
        if (!Win32.GetWindowRect(manager, out var frame) || frame.Width <= 0 || frame.Height <= 0) return null;

        Bitmap shot = Capture(manager, frame.Width, frame.Height);
        if (session != IntPtr.Zero && Win32.IsWindowVisible(session)
            && Win32.GetWindowRect(session, out var docked) && docked.Width > 0 && docked.Height > 0)
        {
            using Bitmap inner = Capture(session, docked.Width, docked.Height);
            using Graphics g = Graphics.FromImage(shot);
            g.DrawImage(inner, docked.Left - frame.Left, docked.Top - frame.Top);
        }
        return shot;
    }

    /// <summary>
    /// <paramref name="size"/> scaled down, keeping its shape, until it fits within the largest
    /// size asked for. Never scaled up.
    /// </summary>
    public static Size FitWithin(Size size, int maxWidth, int maxHeight)
    {
        double scale = Math.Min(1.0, Math.Min((double)maxWidth / size.Width, (double)maxHeight / size.Height));
        return new Size(Math.Max(1, (int)(size.Width * scale)), Math.Max(1, (int)(size.Height * scale)));
    }

    /// <summary>
    /// The window as it paints itself. It need not be on top to be captured, and
    /// PW_RENDERFULLCONTENT brings back what is drawn through the compositor.
    /// </summary>
    private static Bitmap Capture(nint window, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        nint dc = g.GetHdc();
        try { Win32.PrintWindow(window, dc, Win32.PW_RENDERFULLCONTENT); }
        finally { g.ReleaseHdc(dc); }
        return bitmap;
    }
}
