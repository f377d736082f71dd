namespace MegaMudManager.Core;

using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Reduces a MUD monster name to the noun players actually ask about.
/// </summary>
/// <remarks>
/// The hard part is that names carry an article and adjectives - "a greater shadow". The fix is
/// to strip a known set of leading prefixes for as long as another word remains. A name that is
/// nothing but a prefix ("the") returns unchanged rather than empty.
/// </remarks>
public static class MonsterName
{
    /// <summary>
    /// These are only removed from the front; the same word later in a name stays.
    /// </summary>
    private static readonly HashSet<string> Prefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "angry", "big", "fat", "large", "nasty", "small", "thin",
    };

    /// <summary>
    /// Any run of whitespace, tabs included, becomes one space before splitting.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    public static string Base(string? name)
    {
        // Null, empty and whitespace-only input all give "", never null.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var clean = Spaces.Replace(name.Trim(), " ");

        // The clause after a comma is a title, not part of the creature's name.
        int comma = clean.IndexOf(',');
        // A leading comma gives index 0 and is left alone, so the name is not cut to nothing.
        if (comma > 0) clean = clean[..comma].Trim();

        // The loop stops at one word, so "the" stays "the". With "a big rat" it drops "a" and
        // "big", leaving "rat".
        var words = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && Prefixes.Contains(words[0])) words.RemoveAt(0);
        // Example: "  The  nasty orc, king of pigs" becomes "orc".
        return string.Join(' ', words);
    }
}
