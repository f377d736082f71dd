using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>A top-level window with an owner, and what was read of it.</summary>
public sealed record OwnedWindow(nint Handle, string ClassName, bool Visible, string Caption);

/// <summary>One pass over the desktop that works out the owner of every top-level
/// window, grouped by owner, rather than one
/// <c>GetWindow(h, GW_OWNER)</c> call per window per caller. The pass is reused
/// for a short while.</summary>
public static class OwnedWindows
{
    /// <summary>How long one pass over the desktop is reused.</summary>
    private const int FreshForMs = 500;

    /// <summary>
    /// Guards both the cached map and its timestamp so they are always swapped together.
    /// </summary>
    private static readonly object Gate = new();
    private static Dictionary<nint, List<OwnedWindow>>? _byOwner;
    private static int _takenAt;

    /// <summary>The windows whose owner is the given window, in their order
    /// on the desktop. Top-level windows only.
    /// Empty for a closed session.</summary>
    public static IReadOnlyList<OwnedWindow> Of(nint owner)
    {
        if (owner == nint.Zero) return Array.Empty<OwnedWindow>();

        // The returned list is the cached one, shared by every caller until the next pass.
        return Map().TryGetValue(owner, out var windows) ? windows : Array.Empty<OwnedWindow>();
    }

    /// <summary>Throws the snapshot away: asked for when a window has just been hidden
    /// or shown on a session's behalf.</summary>
    public static void Invalidate()
    {
        lock (Gate) _byOwner = null;
    }

    private static Dictionary<nint, List<OwnedWindow>> Map()
    {
        lock (Gate)
        {
            var now = Environment.TickCount;
            // Same wrap-safe age test as the stats cache: the uint cast keeps it right when
            // TickCount rolls over.
            if (_byOwner is not null && unchecked((uint)(now - _takenAt)) < FreshForMs)
                return _byOwner;

            var map = new Dictionary<nint, List<OwnedWindow>>();

            Win32.EnumWindows((hWnd, _) =>
            {
                var owner = Win32.GetWindow(hWnd, Win32.GW_OWNER);
                // Unowned top-level windows are skipped, so no entry is ever keyed by zero.
                if (owner == nint.Zero) return true;

                if (!map.TryGetValue(owner, out var owned))
                    map[owner] = owned = new List<OwnedWindow>();

                owned.Add(new OwnedWindow(
                    hWnd, Win32.ClassNameOf(hWnd), Win32.IsWindowVisible(hWnd), Win32.TitleOf(hWnd)));

                return true;
            }, nint.Zero);

            // The pass's start tick is stored, so the cached map is always counted from when it
            // was taken.
            _takenAt = now;
            _byOwner = map;
            return map;
        }
    }
}
