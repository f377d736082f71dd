namespace MegaMudManager.Gui;

/// <summary>
/// A MegaMUD window whose title-bar drag started or ended, and where the cursor was then:
/// the end position is what decides whether it was dropped on the manager.
/// </summary>
public sealed class WindowDragEventArgs : EventArgs
{
    public WindowDragEventArgs(nint windowHandle, Point cursorPosition)
    {
        WindowHandle = windowHandle;
        CursorPosition = cursorPosition;
    }

    public nint WindowHandle { get; }

    /// <summary>In screen coordinates.</summary>
    public Point CursorPosition { get; }
}
