using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>
/// Keeps a tool window from opening over the middle of its own tab. The picker
/// and the switchboard are wider and shorter than the detail form they pop out
/// of, so dropping them dead-centre covered the command line and whatever bar
/// was docked above it - they saved fine, they were just invisible and could
/// not be reached to close them. They open beside their window now.
/// </summary>
public static class ToolWindowPlacement
{
    /// <summary>
    /// Wide enough and tall enough that the user can be sure they are looking
    /// at the window, not a strip of it.
    /// </summary>
    private const int MustBeVisible = 120;

    /// <summary>
    /// Where a window `size` big should open next to `owner`: to its right, then to
    /// its left, then under it, then as the first thing that fits. Pure so it can be
    /// tested without a monitor.
    /// </summary>
    public static Rectangle Beside(Rectangle owner, Size size, Rectangle screen)
    {
        // Tried in the order right, left, below, then the screen's top-left corner; the first edge
        // test that fits wins, so a window that fits on both sides always opens to the right.
        if (owner.Right + size.Width <= screen.Right)
        {
            return At(owner.Right, owner.Top, size, screen);
        }
        if (owner.Left - size.Width >= screen.Left)
        {
            return At(owner.Left - size.Width, owner.Top, size, screen);
        }
        if (owner.Bottom + size.Height <= screen.Bottom)
        {
            return At(owner.Left, owner.Bottom, size, screen);
        }
        // Nothing fits beside or below, so fall back to the screen corner and let At clamp the
        // size down to the screen.
        return At(screen.Left, screen.Top, size, screen);
    }

    /// <summary>Put a top-left point on the screen. Clamps a window bigger than the
    /// screen first, because clamping it afterwards by its own size pushed it back off
    /// the far edge again.</summary>
    private static Rectangle At(int x, int y, Size size, Rectangle screen)
    {
        // Shrinking first keeps the clamp bounds valid: with a 2000-wide window on a 1920 screen
        // at Left 0, Right - width would be -80 and the window would start off the left edge.
        int width = Math.Min(size.Width, screen.Width);
        int height = Math.Min(size.Height, screen.Height);

        return new Rectangle(
            Math.Clamp(x, screen.Left, Math.Max(screen.Left, screen.Right - width)),
            Math.Clamp(y, screen.Top, Math.Max(screen.Top, screen.Bottom - height)),
            width,
            height);
    }

    /// <summary>
    /// Where this window was last left (x, y, width, height), if that is still
    /// somewhere it can be reached: it has to overlap a screen that exists now. A
    /// monitor that is no longer plugged in would otherwise reopen it off screen,
    /// which is how more than one of these windows ended up unfindable.
    /// </summary>
    public static Rectangle? StillReachable(
        Rectangle saved, IReadOnlyList<Rectangle> screens)
    {
        // An empty or negative saved rectangle, such as an all-zero entry, never counts as
        // reachable.
        if (saved.Width <= 0 || saved.Height <= 0)
        {
            return null;
        }

        foreach (Rectangle screen in screens)
        {
            Rectangle overlap = Rectangle.Intersect(saved, screen);
            // A corner sliver is not enough: at least 120 by 120 pixels must overlap one single
            // screen, not a total across several.
            if (overlap.Width >= MustBeVisible && overlap.Height >= MustBeVisible)
            {
                return saved;
            }
        }

        return null;
    }

    /// <summary>
    /// Open `window` where it was last left if that is still on a screen, else just
    /// beside its owning tab - and remember the new spot when it is closed, so a
    /// window the user has put somewhere always comes back there. The picker's
    /// whole point is that it is put beside the list it returns a handle into: a
    /// rule can only name a window when both of them are in view.
    /// </summary>
    public static void Attach(Form window, Form? owner, string key)
    {
        ArgumentNullException.ThrowIfNull(window);

        // Without Manual, Windows Forms ignores the Bounds set below and places the window itself.
        window.StartPosition = FormStartPosition.Manual;

        // A missing key, or an entry that is not exactly four numbers, falls through to placing
        // the window beside its owner.
        int[]? saved = AppSettings.Load().ToolWindows.TryGetValue(key, out int[]? got)
            ? got : null;
        Rectangle? remembered = saved is not null && saved.Length == 4
            ? StillReachable(new Rectangle(saved[0], saved[1], saved[2], saved[3]),
                             Screens())
            : null;

        if (remembered.HasValue)
        {
            window.Bounds = remembered.Value;
        }
        else
        {
            // With no owner, the primary screen's working area stands in as the owner, so the
            // window opens at the edge of that screen.
            Rectangle ownerArea = owner?.Bounds ?? Screen.PrimaryScreen!.WorkingArea;
            window.Bounds = Beside(ownerArea, window.Size,
                Screen.FromRectangle(ownerArea).WorkingArea);
        }

        // Settings are loaded again at close instead of reusing the copy read at open, so changes
        // saved by other windows in between are kept.
        window.FormClosing += (_, _) =>
        {
            // A minimised window reports its taskbar-button position and size, and
            // saving that would reopen it invisibly in a corner next time.
            if (window.WindowState != FormWindowState.Normal)
            {
                return;
            }
            try
            {
                AppSettings settings = AppSettings.Load();
                Rectangle now = window.Bounds;
                settings.ToolWindows[key] = [now.X, now.Y, now.Width, now.Height];
                settings.Save();
            }
            catch (Exception exc)
            {
                // Losing the spot is not losing anything the user did - the
                // window still opens, just beside its tab next time.
                Log.Warn($"Could not remember where {key} was: {exc.Message}", "gui");
            }
        };
    }

    private static IReadOnlyList<Rectangle> Screens()
    {
        // Working areas, not full bounds, so taskbar space does not count toward the visible
        // overlap.
        return [.. Screen.AllScreens.Select(s => s.WorkingArea)];
    }
}
