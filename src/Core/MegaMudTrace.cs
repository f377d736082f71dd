using System.Globalization;

namespace MegaMudManager.Core;

/// <summary>One notable thing MegaMUD wrote to its trace.</summary>
public sealed record TraceEvent(DateTime AtUtc, string Kind, string Reason);

/// <summary>
/// Reads MegaMUD's own trace, a timestamped plain file beside the character. It carries a
/// signal nothing outside it has: a health-critical escape MegaMUD tripped itself.
/// </summary>
public static class MegaMudTrace
{
    /// <summary><c>{char}/MegaMud.TRC</c>, beside the .ini.</summary>
    public static string? FileFor(string characterIniPath)
    {
        // Null, empty or blank paths give null rather than letting the Path calls throw or produce
        // a relative trace path.
        if (string.IsNullOrWhiteSpace(characterIniPath))
            return null;
        var dir = Path.GetDirectoryName(characterIniPath);
        if (string.IsNullOrWhiteSpace(dir))
            return null;
        // For "C:\mm\Bob.ini" this gives "C:\mm\Bob\MegaMud.TRC": a folder named after the .ini,
        // not the .ini's own folder.
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(characterIniPath), "MegaMud.TRC");
    }

    /// <summary>
    /// Splits a trace line into its timestamp and its text. The stamp is a fixed eighteen
    /// characters — <c>dd/MM/yy HH:mm:ss</c> then a space — so the message keeps whatever
    /// spaces it has. Lines without one return null and are skipped by the caller.
    /// </summary>
    private const int StampLength = 18;
    private const string StampFormat = "dd/MM/yy HH:mm:ss";

    public static (DateTime AtUtc, string Text)? Split(string? line)
    {
        // A line no longer than the stamp has no message, so it is rejected before slicing.
        if (line == null || line.Length <= StampLength)
            return null;
        // Only the first seventeen characters are parsed; the eighteenth is the separating space,
        // which the format would not accept.
        if (!DateTime.TryParseExact(line[..(StampLength - 1)], StampFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return null;
        // The stamp carries no zone and is read as this machine's local time, so a trace written
        // under another zone shifts by that offset.
        return (DateTime.SpecifyKind(at, DateTimeKind.Local).ToUniversalTime(),
            line[StampLength..].Trim());
    }

    /// <summary>
    /// What a line in the trace means, or null.
    /// </summary>
    private const string EscapePrefix = "[HPs critical; mudop escape:";
    private const string CriticalPrefix = "[HPs critically low!";

    public static TraceEvent? Read(string? line)
    {
        // Lines without a valid stamp end here, so an unstamped escape message is never reported.
        if (Split(line) is not var (at, text))
            return null;
        // The escape form is checked first; a line matching neither prefix means nothing and gives
        // null.
        if (text.StartsWith(EscapePrefix, StringComparison.OrdinalIgnoreCase))
        {
            // "[HPs critical; mudop escape: GRAB OUT the enemy is good to go]"
            var reason = text[EscapePrefix.Length..].TrimEnd(']').Trim();
            return new TraceEvent(at, "escape",
                reason.Length > 0 ? $"MegaMUD pulled it out: {reason}" : "MegaMUD pulled it out");
        }
        if (text.StartsWith(CriticalPrefix, StringComparison.OrdinalIgnoreCase))
            return new TraceEvent(at, "escape", "MegaMUD called its health critical");
        return null;
    }
}
