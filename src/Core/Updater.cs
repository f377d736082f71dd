/*
 * Finds a newer release, downloads its installer and starts it once this app has exited.
 * CheckAsync fetches release JSON from the URL in the loaded settings. NewerThan compares the
 * release tag with the assembly version and picks an .exe asset. DownloadAsync streams that asset
 * into a temp file and reports progress. LaunchInstaller starts a hidden PowerShell helper that
 * waits for this process before running the file. All requests share one HttpClient whose headers
 * are set once, and most failures are logged and returned as Unreachable, null or false.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MegaMudManager.Core;

/// <summary>
/// Checks GitHub releases for a newer version and (optionally) downloads and hands off to the
/// installer.
/// </summary>
public static class Updater
{
    public const string ReleasesUrl = "https://api.github.com/repos/example-vendor/MegaMUD-Character-Manager-releases/releases/latest";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    static Updater()
    {
        // The GitHub API rejects requests that carry no User-Agent header.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("MegaMudManager-Updater");
        Http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
    }

    /// <summary>
    /// Falls back to 0.0 when the assembly has no version, so any release tag that parses counts as
    /// newer.
    /// </summary>
    public static Version Current =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    public enum CheckStatus { UpdateAvailable, UpToDate, Unreachable }
    public sealed record Manifest(string Version, string Url, string? Notes);
    public sealed record CheckResult(CheckStatus Status, Manifest? Update);

    /// <summary>
    /// Pure & testable: take a GitHub "latest release" JSON body + the installed version, return an
    /// update if (a) a usable installer asset exists and (b) it's newer than <paramref name="current"/>.
    /// </summary>
    public static Manifest? NewerThan(string json, Version current)
    {
        Release? rel;
        try { rel = JsonSerializer.Deserialize<Release>(json); }
        catch (JsonException) { return null; }

        if (rel is null || string.IsNullOrWhiteSpace(rel.TagName)) return null;
        if (!TryParseVersion(rel.TagName, out var v) || v <= current) return null;

        // Of the .exe assets that have a URL, names containing "setup" sort first because true
        // orders above false. The sort is stable, so otherwise the listed order holds:
        // ["tool.exe", "tool-setup.exe"] picks tool-setup.exe.
        var setup = rel.Assets?
            .Where(a => !string.IsNullOrEmpty(a.DownloadUrl) && a.Name is not null &&
                        a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.Name.Contains("setup", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.DownloadUrl)
            .FirstOrDefault();

        // A newer version with no usable installer asset still counts as no update.
        if (string.IsNullOrEmpty(setup)) return null;
        return new Manifest(rel.TagName.TrimStart('v', 'V'), setup,
            string.IsNullOrWhiteSpace(rel.Body) ? null : rel.Body);
    }

    public static async Task<CheckResult> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(AppSettings.Load().ReleasesUrl, ct).ConfigureAwait(false);
            var m = NewerThan(json, Current);
            // A null from NewerThan (bad JSON, an older tag or no installer) is reported as
            // UpToDate, not Unreachable.
            return new CheckResult(m is null ? CheckStatus.UpToDate : CheckStatus.UpdateAvailable, m);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Debug($"Update check failed: {ex.Message}", "update");
            return new CheckResult(CheckStatus.Unreachable, null);
        }
    }

    /// <summary>Downloads the installer to %TEMP% with progress [0–100]; returns the local path, or null on failure.</summary>
    public static async Task<string?> DownloadAsync(Manifest m, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        try
        {
            // Safe replaces invalid file-name characters, so "1.2/3" becomes "1.2-3". File.Create
            // truncates any earlier download of the same version.
            var temp = Path.Combine(Path.GetTempPath(), "MegaMudManager-" + Safe(m.Version) + "-setup.exe");
            // Reading only the headers first lets the body stream in chunks instead of being
            // buffered whole, which is what makes progress reporting possible.
            using var resp = await Http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            using var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var file = File.Create(temp);
            var buffer = new byte[81920];
            long read = 0; int n;
            while ((n = await net.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                read += n;
                // Reports only when the server sends a positive Content-Length: 40,960 of 163,840
                // bytes reports 25.
                if (total is > 0) progress?.Report((int)(read * 100 / total!.Value));
            }
            return temp;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"Update download failed: {ex.Message}", "update");
            return null;
        }
    }

    /// <summary>
    /// Launch the downloaded installer after this process exits (the app may have the files locked),
    /// via a tiny detached PowerShell that waits on our PID. Returns true if the helper spawned.
    /// </summary>
    public static bool LaunchInstaller(string setupPath)
    {
        try
        {
            int pid = Environment.ProcessId;
            // Doubling single quotes escapes them inside the PowerShell single-quoted path, so
            // "it's" becomes "it''s".
            var psArg = setupPath.Replace("'", "''");
            var cmd = $"-NoProfile -WindowStyle Hidden -Command \"" +
                      $"try {{ Wait-Process -Id {pid} -Timeout 120 -ErrorAction Stop }} catch {{ }}; " +
                      $"Start-Process -FilePath '{psArg}'\"";
            Process.Start(new ProcessStartInfo("powershell.exe", cmd)
            { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not launch installer: {ex.Message}", "update");
            return false;
        }
    }

    /// <summary>
    /// Strips surrounding whitespace and a leading v or V before parsing, so " v2.0 " parses as
    /// 2.0.
    /// </summary>
    private static bool TryParseVersion(string s, out Version v) =>
        Version.TryParse(s.Trim().TrimStart('v', 'V'), out v!);

    private static string Safe(string version)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) version = version.Replace(c, '-');
        return version;
    }

    /// <summary>
    /// The attributes map the GitHub API's snake_case JSON fields onto these properties.
    /// </summary>
    private sealed record Release(
        [property: System.Text.Json.Serialization.JsonPropertyName("tag_name")] string TagName,
        [property: System.Text.Json.Serialization.JsonPropertyName("body")] string? Body,
        [property: System.Text.Json.Serialization.JsonPropertyName("assets")] List<Asset>? Assets);

    private sealed record Asset(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("browser_download_url")] string DownloadUrl);
}
