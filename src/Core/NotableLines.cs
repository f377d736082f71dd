using System.Text.RegularExpressions;



namespace MegaMudManager.Core;



/// <summary>A line of the game's that someone should be policing.</summary>

public sealed record NotableLine(string Kind, string Reason, int? LivesLeft);



/// <summary>

/// Lines worth surfacing for an automation user to police by hand. Feed only, nothing here

/// sends or completes anything.

/// </summary>

public static class NotableLines

{

    // The game word wraps a dying party member's line, so these are matched per line and never

    // across two.

    private static readonly Regex Killed = new(@"^\s*You have been killed!", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Whole line, "You have N life(s) left", never the same words mid line.

    private static readonly Regex Lives = new(@"^\s*You have (?<n>\d+) (?:life|lives) left",

        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Case sensitive on purpose: the name must start with a capital, which a lower case sentence
    /// start does not pass.
    /// </summary>
    private static readonly Regex Dropped = new(@"^\s*(?<who>[A-Z][A-Za-z'-]{1,20}) drops to the ground!", RegexOptions.Compiled);



    public static NotableLine? Read(string line)

    {

        // Order matters: a death line is reported before lives, and lives before a party member
        // dropping.
        if (string.IsNullOrWhiteSpace(line)) return null;

        if (Killed.IsMatch(line)) return new NotableLine("death", "You have been killed!", null);

        var m = Lives.Match(line);

        // A count too large for an int fails TryParse and the line falls through to the later
        // checks.
        if (m.Success && int.TryParse(m.Groups["n"].Value, out var n))

            return new NotableLine("lives", $"{n} lives left", n);

        m = Dropped.Match(line);

        if (m.Success) return new NotableLine("party-down", $"{m.Groups["who"].Value} dropped to the ground", null);

        return null;

    }

}
