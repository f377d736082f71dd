namespace MegaMudManager.Core;

/// <summary>
/// Narrows a character list to the ones matching what is typed in a search box.
/// A plain substring, case-insensitive, against what the user actually sees -
/// character name, config name, BBS and where it lives.
/// </summary>
public static class CharacterFilter
{
    public static IReadOnlyList<CharacterEntry> Filter(
        IReadOnlyList<CharacterEntry> characters, string? needle)
    {
        ArgumentNullException.ThrowIfNull(characters);

        // Null and whitespace-only search text both mean no filter, and the same list instance is
        // returned.
        string trimmed = (needle ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return characters;
        }

        // A copy is returned, so the caller's list is never changed.
        return characters
            .Where(c => c.SearchText.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
