namespace MegaMudManager.Core;

/// <summary>
/// One row of the manager's session list: the session's process and window, its
/// column cells, and the flags the list draws with.
/// </summary>
public sealed record SessionRow(
    int ProcessId,
    nint WindowHandle,
    IReadOnlyList<string> Cells,
    bool Connected,
    bool IsDocked,
    string Tooltip,
    bool PluginFed = false,
    bool ManaLow = false);
