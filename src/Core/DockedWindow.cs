namespace MegaMudManager.Core;

/// <summary>
/// One window a copy of the manager had docked, as <see cref="DockedState"/> keeps it in
/// <c>docked.json</c>: enough to give the window back its frame and place if that copy dies.
/// </summary>
public sealed class DockedWindow
{
    /// <summary>The manager process that docked it; a live owner keeps the window its own.</summary>
    public int OwnerProcessId { get; set; }

    /// <summary>The window handle, as a number so it survives the round trip through JSON.</summary>
    public long Handle { get; set; }

    /// <summary>The style the window had before docking took its frame away.</summary>
    public long OriginalStyle { get; set; }

    /// <summary>Where the window stood on the desktop before it was docked.</summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>The tab's label, for the log; null in records that never had one.</summary>
    public string? Label { get; set; }
}
