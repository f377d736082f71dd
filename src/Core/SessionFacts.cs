using MegaMudManager.Native;

namespace MegaMudManager.Core;

/// <summary>
/// What is known about one running MegaMud window.
/// </summary>
public sealed record SessionFacts(
    int ProcessId,
    nint WindowHandle,
    string Name,
    string ClassName,
    string Bbs,
    SessionState State,
    string Rate,
    string Doing,
    int? Health,
    string Loop,
    string ToLevel,
    string Satellites,
    bool IsDocked,
    string Tooltip,
    bool PluginFed = false,
    MmpFacts? Mmp = null);
