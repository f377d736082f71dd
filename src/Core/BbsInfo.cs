using System.Text.Json;

namespace MegaMudManager.Core;

/// <summary>
/// A BBS, as a logon bot knows one.
/// </summary>
/// <param name="Name">The display label.</param>
/// <param name="Address">Host name or IP with no URL, no port, no credentials — just the authority string.</param>
/// <param name="Port">Optional. Treated as 23 when null.</param>
public sealed record BbsInfo(string Name, string? Address, int? Port)
{
    /// <summary>The <c>Name (Address)</c> / <c>Name (Address:Port)</c> string shown in settings boxes.</summary>
    /// <remarks>The port suffix is dropped when it equals the default (23).</remarks>
    public string Display =>
        Address is null ? Name :
        Port is null or 23 ? $"{Name} ({Address})" :
        $"{Name} ({Address}:{Port})";
}
