using System.Security.Cryptography;
using System.Text;

namespace MegaMudManager.Core;

/// <summary>
/// The one folder every file the manager keeps for itself lives under: settings, the docked-window
/// record, layouts, history, events and logs.
/// </summary>
/// <remarks>
/// Each path is worked out from <see cref="Root"/> when it is asked for, never cached, so
/// <c>--datadir</c> applied at the very start moves every file of the run, and an isolated copy
/// of the manager never touches the installed copy's data.
/// </remarks>
public static class DataFolder
{
    private static string? _override;

    /// <summary>The per-user folder used when no other was given.</summary>
    private static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MegaMudManager");

    /// <summary>The folder in use now.</summary>
    public static string Root => _override ?? DefaultRoot;

    /// <summary>Whether the per-user default is in use, so a child process is only told otherwise.</summary>
    public static bool IsDefault => _override is null;

    /// <summary>
    /// A short name for this data folder that is safe inside a mutex name, so one manager runs per
    /// data folder and an isolated copy may run beside the installed one.
    /// </summary>
    public static string Moniker
    {
        get
        {
            if (IsDefault) return "default";
            // Case is folded because Windows paths are case-insensitive; the same folder spelled
            // two ways is still one folder.
            var full = Path.GetFullPath(Root).TrimEnd('\\', '/').ToUpperInvariant();
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
            return Convert.ToHexString(hash, 0, 8);
        }
    }

    /// <summary>A file or folder under the data folder.</summary>
    public static string PathTo(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>Moves every data file of this run to <paramref name="folder"/>.</summary>
    public static void UseRoot(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _override = Path.GetFullPath(folder);
    }

    /// <summary>Back to the per-user default, so a probe or test starts from a known state.</summary>
    public static void ResetForTests() => _override = null;
}
