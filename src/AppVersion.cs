using System.Diagnostics;

namespace MegaMudManager;

/// <summary>
/// The running build's own version, taken from the assembly that actually loaded.
/// </summary>
/// <remarks>
/// Native-AOT binaries carry no resource version table, so
/// <c>FileVersionInfo.GetVersionInfo(exePath).FileVersion</c> comes back empty and every check built
/// on it silently compares empty strings. The assembly version is always present, so this is the one
/// source that is always correct.
/// </remarks>
public static class AppVersion
{
    public static string Current =>
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
