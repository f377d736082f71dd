/*
 * Keeps the user's server profiles in a JSON list file. The constructor loads it. Upsert and
 * Remove change the in-memory list and then save the whole list again. A file that fails to load
 * is handed to JsonFile.SetAsideCorrupt and replaced by an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>
/// One server the user plays on, plus the login they want to use there.
/// </summary>
public sealed class Profile
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 23, the Telnet port, when the JSON omits it.
    /// </summary>
    [JsonPropertyName("port")] public int Port { get; set; } = 23;

    /// <summary>Optional.</summary>
    [JsonPropertyName("character")] public string? Character { get; set; }

    /// <summary>The .ini handed to MegaMUD on the command line.</summary>
    [JsonPropertyName("iniPath")] public string? IniPath { get; set; }

    /// <summary>
    /// With a blank Name, host bbs on port 23 shows as "bbs:23".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? $"{Host}:{Port}" : Name;
}

/// <summary>Profiles.json in the data folder.</summary>
public sealed class ProfileStore
{
    public static string DefaultPath => DataFolder.PathTo("profiles.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _path;

    private List<Profile> _profiles = [];
    public ProfileStore(string? path = null)
    {
        _path = path ?? DefaultPath;
        Load();
    }

    public IReadOnlyList<Profile> Profiles => _profiles;

    public void Load()
    {
        if (!File.Exists(_path)) { _profiles = []; return; }
        try
        {
            // A file holding JSON null gives an empty list rather than null.
            _profiles = JsonSerializer.Deserialize<List<Profile>>(File.ReadAllText(_path), JsonOpts) ?? [];
        }
        catch (Exception)
        {
            // Every exception, from reading or parsing, lands here, so a bad file never stops
            // construction.
            JsonFile.SetAsideCorrupt(_path);
            _profiles = [];
        }
    }

    public void Save() => JsonFile.WriteAtomic(_path, JsonSerializer.Serialize(_profiles, JsonOpts));

    /// <summary>Same host and port is the same server, whatever the name was.</summary>
    public Profile? Find(string host, int port)
        => _profiles.FirstOrDefault(p =>
            string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase) && p.Port == port);

    public void Upsert(Profile profile)
    {
        // Matches by host, ignoring case, and by port, so renaming a profile updates it instead of
        // adding a second one. The existing entry keeps its own Host spelling and Port.
        var existing = Find(profile.Host, profile.Port);
        if (existing is null) _profiles.Add(profile);
        else
        {
            // Only what the dialog edits.
            existing.Name = profile.Name;
            existing.Character = profile.Character;
            existing.IniPath = profile.IniPath;
        }
        Save();
    }

    public bool Remove(string name)
    {
        // Goes by name, not by server, and drops every profile with that name; the file is
        // rewritten only when at least one went.
        var removed = _profiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (removed > 0) Save();
        return removed > 0;
    }
}
