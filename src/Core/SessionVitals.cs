using System.Text.RegularExpressions;

namespace MegaMudManager.Core;

/// <summary>
/// A MegaMUD session's own vitals, read out of window captions the caller
/// already has, so this stays pure and testable without a desktop.
///
/// Two sources: the Party window's caption, "&lt;name&gt; (&lt;health&gt;%)",
/// and the Talk Window's caption,
/// &quot;Conversations - &lt;char&gt; (&lt;class&gt;) - &lt;BBS&gt;&quot;.
/// </summary>
public static class SessionVitals
{
    // The Talk Window's caption: "Conversations - <char> (<class>) - <BBS>".
    private static readonly Regex TalkCaption = new(
        @"^\s*Conversations\s*-\s*(?<who>[^(]+?)\s*\((?<class>[^)]+)\)\s*-\s*(?<bbs>.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // The Party roster's caption: "<name> (<health>%)".
    private static readonly Regex PartyCaption = new(
        @"^\s*(?<who>.+?)\s*\((?<pct>\d{1,3})%\)\s*$",
        RegexOptions.Compiled);

    // The thresholds below which a reading is shown as low.
    public const int LowHealth = 35;   // red below this
    /// <summary>
    /// Only the constant is kept here; the comparison is made by the caller.
    /// </summary>
    public const int LowMana = 20;     // yellow below this

    /// <summary>The health percentage a Party caption carries, or null.</summary>
    public static int? HealthFrom(string? partyCaption)
    {
        if (string.IsNullOrWhiteSpace(partyCaption)) return null;
        var m = PartyCaption.Match(partyCaption);
        if (!m.Success || !int.TryParse(m.Groups["pct"].Value, out var p)) return null;
        // \d{1,3} lets through values up to 999, so anything over 100 is rejected here.
        return p is >= 0 and <= 100 ? p : null;
    }

    /// <summary>The character a Party caption names, or null. A caption with an
    /// empty name is no character at all.</summary>
    public static string? CharacterFrom(string? partyCaption)
    {
        // This uses the same pattern as HealthFrom. A caption without a "(N%)" suffix gives no
        // name at all.
        var who = string.IsNullOrWhiteSpace(partyCaption) ? ""
            : PartyCaption.Match(partyCaption) is { Success: true } m
                ? m.Groups["who"].Value.Trim() : "";
        return who.Length == 0 ? null : who;
    }

    /// <summary>The BBS a Talk Window caption names, or null.</summary>
    public static string? BbsFrom(string? talkCaption)
    {
        if (string.IsNullOrWhiteSpace(talkCaption)) return null;
        var m = TalkCaption.Match(talkCaption);
        if (!m.Success) return null;
        var bbs = m.Groups["bbs"].Value.Trim();
        return bbs.Length == 0 ? null : bbs;
    }

    /// <summary>
    /// The name half of a MegaMUD dialog caption: MegaMUD titles a dialog
    /// &quot;Name - Description&quot;, and only the name is wanted. A caption
    /// with no dash stands as it is; a blank one is named
    /// &quot;Window&quot;.
    /// </summary>
    public static string PanelName(string? dialogCaption)
    {
        var caption = (dialogCaption ?? "").Trim();
        if (caption.Length == 0) return "Window";
        var dash = caption.IndexOf(" - ", StringComparison.Ordinal);
        // Unlike the title parser, the first " - " splits the caption. A dash at position 0 leaves
        // the caption whole.
        return dash > 0 ? caption[..dash].Trim() : caption;
    }

    /// <summary>
    /// The text a health reading reads as: &quot;69%&quot;, or empty when there
    /// is no reading.
    /// </summary>
    public static string Describe(int? health) =>
        health is int h ? $"{h}%" : "";

    /// <summary>The health read-out: the exact current/max when there is one,
    /// the percentage when there is not.</summary>
    public static string Describe(VitalReading? exact, int? percent) =>
        exact is { } v ? $"{v.Cur}/{v.Max} ({v.Percent}%)"
                       : Describe(percent);
}

/// <summary>
/// One health or mana reading: the exact current and maximum figures.
/// </summary>
public sealed record VitalReading(int Cur, int Max)
{
    /// <summary>The percentage, recomputed from the two figures; zero when the
    /// maximum is not positive.</summary>
    public int Percent => Max <= 0 ? 0 : (int)(100L * Cur / Max);
}
