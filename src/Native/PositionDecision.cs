using System.Drawing;

namespace MegaMudManager.Native;

/// <summary>The one decision the position convergence makes, kept apart from the
/// Win32 calls around it so it can be held to by a test.</summary>
public static class PositionDecision
{
    /// <summary>Whether a window has a move to make: always when it is to be raised,
    /// its frame changed or it is hidden; otherwise only when it is not already at
    /// the target rectangle.</summary>
    public static bool NeedsMove(Rectangle current, Rectangle target, bool visible, bool raise, bool frameChanged)
    {
        // Raising or a changed frame needs SetWindowPos even when the rectangle already matches.
        if (raise || frameChanged) return true;
        if (!visible) return true;

        return current != target;
    }
}
