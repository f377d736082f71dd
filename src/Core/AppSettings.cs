using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>
/// The manager's own settings, in the data folder as settings.json. Small and
/// forgiving - a missing, corrupt, or older-format file never stops the manager
/// from starting; it just falls back to the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Absolute path to MegaMUD.exe. Not validated here - <see cref="IsRunnable"/>
    /// decides whether a value can actually be used.</summary>
    [JsonPropertyName("megaMudPath")]
    public string? MegaMudPath { get; set; }

    [JsonPropertyName("verboseLogging")]
    public bool VerboseLogging { get; set; }

    [JsonPropertyName("pluginFeed")]
    public bool PluginFeed { get; set; }

    /// <summary>
    /// Extra folders to search for character files, beyond the default
    /// <c>Games\MegaMUD\Characters</c> under the user profile. For installs that
    /// keep their data somewhere else (a second drive, a network share).
    /// </summary>
    [JsonPropertyName("extraCharacterFolders")]
    public List<string> ExtraCharacterFolders { get; set; } = [];

    /// <summary>
    /// The Session Monitor's column settings.
    /// </summary>
    [JsonPropertyName("monitorColumns")]
    public List<MonitorColumnSetting> MonitorColumns { get; set; } = [];

    /// <summary>
    /// Where each tool window was left - the session picker, the command switchboard
    /// and the rest - keyed by a fixed name, so one that has been moved stays put
    /// instead of coming back dead centre over every tab.
    /// </summary>
    [JsonPropertyName("toolWindows")]
    public Dictionary<string, int[]> ToolWindows { get; set; } = [];

    /// <summary>Colour scheme, <c>Dark</c> or <c>Light</c>. Applied to the chrome
    /// only - the terminal keeps its own colours either way.</summary>
    [JsonPropertyName("theme")]
    public string ThemeName { get; set; } = "Dark";

    /// <summary>Whether the command bars docked above each tab's terminal are shown.
    /// On by default - the manager is where a character is driven, so the bar is
    /// here to be used.</summary>
    [JsonPropertyName("commandBar")]
    public bool CommandBar { get; set; } = true;

    [JsonPropertyName("sessionPreviews")]
    public bool SessionPreviews { get; set; } = true;

    /// <summary>
    /// The command used for an emergency recall. Blank by default.
    /// </summary>
    [JsonPropertyName("emergencyRecall")]
    public string EmergencyRecall { get; set; } = "";

    /// <summary>
    /// Generate an MMP bridge under each character's Log folder and append its
    /// "load(&lt;path&gt;)" line to <c>Startup.mmb</c>, which MegaMUD runs once on
    /// login. Off, the managed block is removed again.
    /// </summary>
    [JsonPropertyName("mmpBridge")]
    public bool MmpBridge { get; set; } = true;

    /// <summary>
    /// Where the update check asks for the latest release; the published feed unless a copy of
    /// the manager is pointed at another, such as one served on this machine for a try.
    /// </summary>
    [JsonPropertyName("releasesUrl")]
    public string ReleasesUrl { get; set; } = Updater.ReleasesUrl;

    /// <summary>
    /// Null values such as an unset MegaMudPath are left out of the file instead of written as
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The settings file in the manager's data folder.</summary>
    public static string DefaultPath => DataFolder.PathTo("settings.json");

    /// <summary>Load the settings, falling back to defaults on a missing or unreadable file.</summary>
    public static AppSettings Load(string? path = null)
    {
        // Tests and callers can pass their own file; the default is the one in the data folder.
        path ??= DefaultPath;
        if (!File.Exists(path))
        {
            // A missing file is the normal first run, so nothing is set aside.
            return new AppSettings();
        }

        try
        {
            // The file holding the literal null deserializes to null, which also gets defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOpts) ?? new AppSettings();
        }
        catch
        {
            // An unreadable settings file should not stop the manager starting - set
            // it aside rather than silently overwriting it with defaults.
            JsonFile.SetAsideCorrupt(path);
            // Properties missing from an older file keep their initialisers, such as the Dark
            // theme.
            return new AppSettings();
        }
    }

    /// <summary>Write the settings, atomically, creating the folder if needed.</summary>
    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // Writing atomically means a crash during Save leaves the old file instead of a
        // half-written one that Load would then set aside.
        JsonFile.WriteAtomic(path, JsonSerializer.Serialize(this, JsonOpts));
    }

    /// <summary>True only when the saved path points at an existing, launchable program.</summary>
    [JsonIgnore]
    public bool HasValidPath => IsRunnable(MegaMudPath);

    /// <summary>
    /// True when <paramref name="path"/> can actually be launched: it exists, is a
    /// <c>.exe</c>, and carries the <c>MZ</c> program header. A bare extension or a bare
    /// file name is not enough - that was how <c>Run_MegaMud.bat</c> looked like a
    /// valid path and the app then failed to ever start.
    /// </summary>
    public static bool IsRunnable(string? path)
    {
        // File.Exists is false for a directory too, so a folder path is rejected here.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }
        // The extension is compared ignoring case, so MegaMUD.EXE passes.
        if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> header = stackalloc byte[2];
            // A file shorter than two bytes reads fewer than 2 and is rejected instead of
            // throwing.
            return stream.ReadAtLeast(header, 2, throwOnEndOfStream: false) == 2
                && header[0] == (byte)'M' && header[1] == (byte)'Z';
        }
        catch (Exception exc)
        {
            Log.Warn($"Could not read {path} to check it is a program: {exc.Message}", "main");
            return false;
        }
    }
}
