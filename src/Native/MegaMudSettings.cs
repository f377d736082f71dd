using System.Globalization;

namespace MegaMudManager.Native;

/// <summary>What MegaMUD has settings for in the character's own file.
/// <c>HpLogoff%</c> under [Health] is the percentage of maximum health below which MegaMUD logs off
/// on its own. <c>MaxHP</c> under [Player] is the character's maximum health.
/// <c>ScaleAnsi</c> under [Display] turns MegaMUD's ANSI window scaling off when it is 0.</summary>
public static class MegaMudSettings
{
    /// <summary>
    /// Keyed by file path, case-insensitively; a null result is cached too, so a file without the
    /// setting is not read again until Forget.
    /// </summary>
    private static readonly Dictionary<string, int?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    public static int? HangupBelow(int processId)
    {
        var iniPath = ProcessCommandLine.CharacterFileOf(processId);
        if (iniPath is null) return null;

        // The file is read inside the lock, so two callers never read the same file at once or
        // race on the cache.
        lock (Gate)
        {
            if (Cache.TryGetValue(iniPath, out var cached)) return cached;

            int? value = null;
            try
            {
                var ini = Core.MegaMudConfig.ReadIni(iniPath);
                // Looked for under [Health] first, then among keys outside any section.
                if (int.TryParse(Core.MegaMudConfig.Value(ini, "Health", "HpLogoff%") ?? Core.MegaMudConfig.Value(ini, "", "HpLogoff%"), out var percent)
                    && percent > 0 && percent <= 100)
                    value = percent;
            }
            catch (Exception ex)
            {
                Core.Log.Debug($"Could not read HpLogoff% from {iniPath}: {ex.Message}", "settings");
            }

            Cache[iniPath] = value;
            return value;
        }
    }

    /// <summary>The character's own record of itself: level, experience, its lives and character points,
    /// and its maximum health and mana. Null where the file was last written before
    /// <paramref name="writtenAfterUtc"/>, so a record left by an earlier session is not taken.</summary>
    public static Core.PlayerRecord? Player(string iniPath, DateTime writtenAfterUtc)
    {
        if (string.IsNullOrWhiteSpace(iniPath)) return null;

        try
        {
            var file = new FileInfo(iniPath);
            if (!file.Exists) return null;

            // A character left behind by an earlier session, rather than one written by this one.
            if (file.LastWriteTimeUtc < writtenAfterUtc.AddSeconds(-1)) return null;

            var ini = Core.MegaMudConfig.ReadIni(iniPath);

            return new Core.PlayerRecord
            {
                Level = Number(ini, "Level") is { } lvl ? (int)lvl : null,
                Experience = Number(ini, "Exp"),
                Lives = Number(ini, "Lives") is { } lives ? (int)lives : null,
                CharacterPoints = Number(ini, "CPs") is { } cps ? (int)cps : null,
                MaxHealth = Number(ini, "MaxHP") is { } mhp ? (int)mhp : null,
                MaxMana = Number(ini, "MaxMana") is { } mmana ? (int)mmana : null,
            };
        }
        catch (Exception ex)
        {
            Core.Log.Debug($"Could not read the player block from {iniPath}: {ex.Message}", "settings");
            return null;
        }
    }

    /// <summary>The maximum health MegaMUD itself recorded, for the character `iniPath`.
    /// null when the file isn't there, can't be read, or has no maximum recorded.</summary>
    public static int? MaxHealth(string? iniPath)
    {
        if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath)) return null;
        // A value too large for an int wraps when cast, since the cast is unchecked.
        try { return Number(Core.MegaMudConfig.ReadIni(iniPath), "MaxHP") is { } max ? (int)max : null; }
        catch (Exception ex) { Core.Log.Debug($"Could not read MaxHP from {iniPath}: {ex.Message}", "settings"); return null; }
    }

    /// <summary>MegaMUD's ANSI window scaling is on unless the character's file sets [Display]
    /// <c>ScaleAnsi</c> to 0.</summary>
    public static bool ScalesAnsi(string? iniPath)
    {
        // No path, no file or an unreadable file all count as scaling on, matching MegaMUD's own
        // default.
        if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath)) return true;
        // Only a value of exactly 0, ignoring spaces, turns scaling off; any other text leaves it
        // on.
        try { return Core.MegaMudConfig.Value(Core.MegaMudConfig.ReadIni(iniPath), "Display", "ScaleAnsi")?.Trim() != "0"; }
        catch (Exception ex) { Core.Log.Debug($"Could not read ScaleAnsi from {iniPath}: {ex.Message}", "settings"); return true; }
    }

    /// <summary>One of MegaMUD's numbers as it wrote it.
    /// null when the file has no such number, or one that isn't a number.</summary>
    private static long? Number(Dictionary<string, Dictionary<string, string>> ini, string key)
        => long.TryParse(Core.MegaMudConfig.Value(ini, "Player", key) ?? Core.MegaMudConfig.Value(ini, "", key),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Clears every cached logoff setting, so the next call reads the files afresh.
    /// </summary>
    public static void Forget()
    {
        lock (Gate)
            Cache.Clear();
    }
}
