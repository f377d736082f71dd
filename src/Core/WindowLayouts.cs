using System.Text.Json;

namespace MegaMudManager.Core;

/// <summary>Loads and saves the layout presets.</summary>
public static class WindowLayouts
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where presets are saved if no path is given.</summary>
    public static string DefaultPath => DataFolder.PathTo("layouts.json");

    /// <summary>Reads the presets, or none if the file is missing or unreadable.</summary>
    public static List<LayoutPreset> Load(string? path = null)
    {
        path ??= DefaultPath;
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            // A file holding JSON null yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<LayoutPreset>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception ex)
        {
            Log.Warn($"Could not read window layouts: {ex.Message}", "layout");
            // The unreadable file is set aside so the next save does not silently overwrite it and
            // it can still be inspected.
            JsonFile.SetAsideCorrupt(path);
            return [];
        }
    }

    /// <summary>Writes the presets atomically.</summary>
    public static void Save(IReadOnlyList<LayoutPreset> presets, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(presets);
        path ??= DefaultPath;
        try
        {
            // An atomic write means a crash mid-save leaves the previous presets intact rather
            // than a half-written file.
            JsonFile.WriteAtomic(path, JsonSerializer.Serialize(presets, Json));
        }
        catch (Exception ex)
        {
            // Save failures are only logged, never thrown, so callers cannot tell whether the
            // presets were kept.
            Log.Warn($"Could not save window layouts: {ex.Message}", "layout");
        }
    }

    /// <summary>Pairs each placed window with the running session for that character; names with no session are returned aside.</summary>
    public static (List<(PlacedWindow Window, T Item)> Placed, List<string> Missing) Match<T>(LayoutPreset preset, IReadOnlyDictionary<string, T> running)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(running);
        List<(PlacedWindow Window, T Item)> placed = [];
        List<string> missing = [];
        foreach (PlacedWindow window in preset.Windows)
        {
            // A running entry whose value is null counts as missing, so every paired item is
            // non-null.
            if (running.TryGetValue(window.Character, out T? item) && item is not null)
            {
                placed.Add((window, item));
            }
            else
            {
                // A character listed twice in the preset is reported twice; missing names keep
                // preset order.
                missing.Add(window.Character);
            }
        }

        return (placed, missing);
    }
}
