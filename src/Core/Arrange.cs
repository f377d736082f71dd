/*
 * Computes a top-left position for each window size in a work area, returning points in the same
 * order as the sizes. Tile lays the windows out in a near-square grid, and Cascade lays them out
 * in a diagonal staircase. Both pass every point through Clamp, which keeps a window inside the
 * area when it fits.
 */
using System.Drawing;

namespace MegaMudManager.Core;

/// <summary>Where the game windows should rest when laid out together.</summary>
public static class Arrange
{
    /// <summary>Tiles the given windows into an even grid across the work area, one after another.</summary>
    public static List<Point> Tile(IReadOnlyList<Size> sizes, Rectangle workArea)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        List<Point> points = [];
        if (sizes.Count == 0)
        {
            return points;
        }

        // The column count is the ceiling of the square root, and the row count is just enough to
        // hold the rest; for example, 5 windows give 3 columns and 2 rows.
        int columns = (int)Math.Ceiling(Math.Sqrt(sizes.Count));
        int rows = (int)Math.Ceiling(sizes.Count / (double)columns);
        // Steps are measured from the widest window, so the last column ends at the right edge;
        // for example, width 1000, widest 400 and 3 columns give a step of 300. When windows
        // exceed the area, the step falls to 1.
        int stepX = columns > 1 ? Math.Max(1, (workArea.Width - sizes.Max(s => s.Width)) / (columns - 1)) : 0;
        int stepY = rows > 1 ? Math.Max(1, (workArea.Height - sizes.Max(s => s.Height)) / (rows - 1)) : 0;

        for (int i = 0; i < sizes.Count; i++)
        {
            int column = i % columns;
            int row = i / columns;
            points.Add(Clamp(new Point(workArea.X + (column * stepX), workArea.Y + (row * stepY)), sizes[i], workArea));
        }

        return points;
    }

    /// <summary>Stacks the windows in a staircase, wrapping back to the corner when the screen runs out.</summary>
    public static List<Point> Cascade(IReadOnlyList<Size> sizes, Rectangle workArea, int step = 32)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        if (step < 1)
        {
            step = 1;
        }

        List<Point> points = [];
        int x = workArea.X;
        int y = workArea.Y;
        foreach (Size size in sizes)
        {
            // Returns to the corner before a window would cross the right or bottom edge, so the
            // staircase wraps instead of running off.
            if (y + size.Height > workArea.Bottom || x + size.Width > workArea.Right)
            {
                x = workArea.X;
                y = workArea.Y;
            }

            points.Add(Clamp(new Point(x, y), size, workArea));
            x += step;
            y += step;
        }

        return points;
    }

    private static Point Clamp(Point at, Size size, Rectangle workArea)
    {
        // A window wider or taller than the area is pinned to its left or top edge.
        int x = Math.Max(workArea.X, Math.Min(at.X, Math.Max(workArea.X, workArea.Right - size.Width)));
        int y = Math.Max(workArea.Y, Math.Min(at.Y, Math.Max(workArea.Y, workArea.Bottom - size.Height)));
        return new Point(x, y);
    }
}
