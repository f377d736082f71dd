using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// What a MegaMUD status bar says: the state, the text it was read from, the rate, every part
/// verbatim, and what the character is busy doing.
/// </summary>
public sealed record SessionStatus(SessionState State, string StatusText, string? Rate, IReadOnlyList<string> Parts)
{
    public string? Action { get; init; }

    /// <summary>
    /// Shared instance for "no bar or no answer". It has no parts, so Read never caches it.
    /// </summary>
    public static SessionStatus Empty { get; } =
        new(SessionState.Unknown, "", null, Array.Empty<string>());

    /// <summary>
    /// An unknown state prints "unknown" even when a rate was read.
    /// </summary>
    public override string ToString() =>
        State != SessionState.Unknown
            ? $"{State}{(Rate is null ? "" : " - " + Rate)}"
            : "unknown";
}
