using System.Text.Json.Serialization;

namespace MegaMudManager.Core;

/// <summary>
/// One session as the layout saved it.
/// </summary>
public sealed class RestoredSession
{
    [JsonPropertyName("adopted")]
    public bool Adopted { get; set; }

    [JsonPropertyName("processId")]
    public int? ProcessId { get; set; }

    [JsonPropertyName("config")]
    public string? Config { get; set; }

    [JsonPropertyName("character")]
    public string? Character { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("exePath")]
    public string? ExePath { get; set; }

    [JsonPropertyName("host")]
    public string? Host { get; set; }

    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("iniPath")]
    public string? IniPath { get; set; }

    [JsonPropertyName("profileName")]
    public string? ProfileName { get; set; }

    /// <summary>
    /// A profile to reconnect with, or null when no host and port were saved.
    /// </summary>
    public Profile? ToProfile()
    {
        // Both host and a positive port are needed; a port of 0 from an older file yields no
        // profile.
        if (string.IsNullOrWhiteSpace(Host) || Port <= 0) return null;

        // The name falls back from the profile name to the label to the host, so it is never empty
        // once a host exists.
        return new Profile
        {
            Name = ProfileName ?? Label ?? Host,
            Host = Host,
            Port = Port,
            IniPath = IniPath
        };
    }
}
