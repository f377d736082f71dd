using System.Text.RegularExpressions;

namespace MegaMudManager.Core;

/// <summary>
/// What the mudlog is doing, reported by the MMP plugin rather than read from the screen:
/// idle time, deaths, the current target, encumbrance and the session's exp rate.
/// </summary>
public sealed class MmpActivity
{
    private readonly object _gate = new();
    private DateTime? _lastLineUtc;

    /// <summary>
    /// How long since the mudlog last said anything, or null if it never has. A game waiting
    /// quietly for input says nothing until you type, so this is measured against whatever
    /// threshold the caller's intervention would need — minutes, not seconds.
    /// </summary>
    public TimeSpan? IdleFor(DateTime nowUtc)
    {
        // Null until the first line arrives, so a session that has never spoken is not reported as
        // idle.
        lock (_gate)
            return _lastLineUtc is { } last ? nowUtc - last : null;
    }

    /// <summary>Deaths seen this session, by the same lines the log's own "Died" counter counts.</summary>
    public int Deaths { get; private set; }

    /// <summary>
    /// What it is fighting right now, taken from MegaMUD's own lines, or null when nothing is.
    /// Set from a hit line (<c>StatsParser</c>'s <c>MonsterHit</c>) or your own swing, and
    /// cleared by the matching death cry or death line. Display only.
    /// </summary>
    private string? _target;
    private DateTime _targetSeenUtc;
    private static readonly TimeSpan TargetLingers = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Your own swing, which names the mob on its own. The observed shape is
    /// <c>You slash thief for 72 damage (thief at 98%)</c> — a verb with up to two words,
    /// then the bare name. Anything past the damage is not constrained, and a wrong name only
    /// mislabels the display.
    /// </summary>
    private static readonly Regex OwnBlow = new(
        @"^\s*You\s+(?:\w+\s+){1,2}?(?:the\s+)?(?<mob>[A-Za-z][A-Za-z' -]{1,40}?)\s+for\s+\d+\s+damage",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Carrying too much: how long a sighting of it stays on display.
    /// </summary>
    private static readonly TimeSpan EncumberedLingers = TimeSpan.FromMinutes(5);
    private DateTime? _encumberedSeenUtc;

    /// <summary>
    /// Lines saying the character carries too much.
    /// </summary>
    private static readonly Regex Encumbered = new(@"encumber|carrying too much|too much weight",
        RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// A target not refreshed within thirty seconds drops from display even without a death line,
    /// so a missed death cry cannot leave a stale name.
    /// </summary>
    public string? Target(DateTime nowUtc)
    {
        lock (_gate)
            return _target != null && nowUtc - _targetSeenUtc < TargetLingers ? _target : null;
    }

    /// <summary>"Heavy" while the character was lately seen carrying too much, else null.</summary>
    public string? EncumberedStatus(DateTime nowUtc)
    {
        lock (_gate)
            return _encumberedSeenUtc is { } seen && nowUtc - seen < EncumberedLingers
                ? "Heavy" : null;
    }

    /// <summary>Feeds one reported mudlog line into the activity clock and the session's counts.</summary>
    public void OnLine(string line, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(line);
        lock (_gate)
        {
            // Every line, matched or not, resets the idle clock.
            _lastLineUtc = nowUtc;
            // A death is what "Died"/"died" counter lines describe; the parser already knows the
            // closed set, so this counts from the same source the log's counter reports.
            if (NotableLines.Read(line) is { Kind: "death" })
                Deaths++;
            // What it is fighting: one line per round it is actually on you, and the mob's own
            // dying line ends it — any death line, your own included, since it no longer can be.
            try
            {
                // A monster's hit on you takes precedence; your own swing only sets the target
                // when no hit line matched.
                if (StatsParser.MonsterHit.Match(line) is { Success: true } hit)
                    SetTarget(MonsterName.Base(hit.Groups[1].Value), nowUtc);
                else if (OwnBlow.Match(line) is { Success: true } blow)
                    SetTarget(MonsterName.Base(blow.Groups["mob"].Value), nowUtc);
                // Runs after the set, so a line that both names and kills the mob leaves no
                // target.
                if (_target != null &&
                    ((StatsParser.DeathCry.Match(line) is { Success: true } cry &&
                        SameMonster(MonsterName.Base(cry.Groups[1].Value), _target)) ||
                     (StatsParser.Died.Match(line) is { Success: true } died &&
                        SameMonster(MonsterName.Base(died.Groups[1].Value), _target))))
                    _target = null;
                if (Encumbered.IsMatch(line))
                    _encumberedSeenUtc = nowUtc;
            }
            catch (RegexMatchTimeoutException)
            {
                // Display only — a line this parser chokes on costs nothing but the label.
            }
        }
    }

    private void SetTarget(string mob, DateTime nowUtc)
    {
        // An empty base name or one over forty characters is ignored and the previous target
        // stays.
        if (mob.Length is 0 or > 40)
            return;
        _target = mob;
        _targetSeenUtc = nowUtc;
    }

    /// <summary>
    /// Matches either way round on a whole trailing word, so "thief" and "big thief" count as the
    /// same mob.
    /// </summary>
    private static bool SameMonster(string a, string b) =>
        a.Equals(b, StringComparison.OrdinalIgnoreCase) ||
        a.EndsWith(" " + b, StringComparison.OrdinalIgnoreCase) ||
        b.EndsWith(" " + a, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Oldest first; pruning only ever removes from the front.
    /// </summary>
    private readonly List<(DateTime AtUtc, ulong Exp)> _samples = new();
    private static readonly TimeSpan SampleWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Adds a sample when the character's Exp value changes and prunes anything older
    /// than ten minutes. Called on each new state read, so samples are whatever
    /// cadence that yields — not a fixed interval, which is why the trend compares
    /// halves of the window rather than assuming spacing. No persistence: a fresh
    /// session knows nothing, by design.
    /// </summary>
    public void OnExp(ulong exp, DateTime nowUtc)
    {
        lock (_gate)
        {
            // Only changes are kept, so an idle stretch leaves no samples and the rate spans the
            // last change, not now.
            if (_samples.Count == 0 || _samples[^1].Exp != exp)
                _samples.Add((nowUtc, exp));
            // Pruning runs only when Exp is reported, so samples past ten minutes can linger until
            // the next state read.
            while (_samples.Count > 0 && nowUtc - _samples[0].AtUtc > SampleWindow)
                _samples.RemoveAt(0);
        }
    }

    /// <summary>
    /// Exp per hour across the whole retained window, or null with fewer than two
    /// samples or a window too thin to divide — the honest answer until there is one.
    /// </summary>
    public double? ExpPerHour(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_samples.Count < 2)
                return null;
            var hours = (_samples[^1].AtUtc - _samples[0].AtUtc).TotalHours;
            // Subtracted as doubles, so Exp that fell below the oldest sample (a loss on death)
            // gives a negative rate, not an unsigned wrap.
            return hours <= 0 ? null : ((double)_samples[^1].Exp - _samples[0].Exp) / hours;
        }
    }

    /// <summary>
    /// Caller must hold _gate; this reads _samples unlocked.
    /// </summary>
    private double RateBetween(DateTime fromUtc, DateTime toUtc)
    {
        var hours = (toUtc - fromUtc).TotalHours;
        if (hours <= 0)
            return 0;
        ulong first = 0, last = 0;
        var seen = false;
        foreach (var (at, exp) in _samples)
        {
            // Both bounds are inclusive, so a sample exactly at the midpoint counts in both
            // halves.
            if (at < fromUtc || at > toUtc)
                continue;
            if (!seen)
            {
                first = exp;
                seen = true;
            }
            last = exp;
        }
        // A half with a single sample has no second point to divide by either.
        return seen ? ((double)last - first) / hours : 0;
    }

    /// <summary>
    /// The exp rate in the second half of the window against the first, with a
    /// dead band so ordinary rounds between kills don't read as a change in
    /// direction either way. Null with fewer than three samples, because one window
    /// can split no further than that.
    /// </summary>
    public string? Trend(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_samples.Count < 3)
                return null;
            var mid = _samples[0].AtUtc + (_samples[^1].AtUtc - _samples[0].AtUtc) / 2;
            var firstHalf = RateBetween(_samples[0].AtUtc, mid);
            var secondHalf = RateBetween(mid, _samples[^1].AtUtc);
            // No gain in either half reads as level, not as a fall.
            if (firstHalf <= 0 && secondHalf <= 0)
                return "→";
            // With a first half of 1000/h, the second must pass 1150/h for up and fall under 850/h
            // for down.
            if (secondHalf > firstHalf * (1 + TrendDeadBand))
                return "↑";
            if (secondHalf < firstHalf * (1 - TrendDeadBand))
                return "↓";
            return "→";
        }
    }

    private const double TrendDeadBand = 0.15;

    /// <summary>
    /// Time left to the next level from a raw Exp-to-Lvl reading and a session rate,
    /// or null when the rate or the need isn't known. Exp-to-Lvl reads 0 at max
    /// level, so that case is reported rather than dividing into nothing.
    /// </summary>
    public static string? TimeToLevel(long need, double? expPerHour)
    {
        // A negative need means no reading, not a level.
        if (need < 0)
            return null;
        if (need == 0)
            return "Max";
        if (expPerHour is not > 0)
            return null;
        // Example: 9000 needed at 6000/h gives 1.5 hours, shown as "1h 30m".
        var hours = need / expPerHour.Value;
        if (hours > 24 * 14)
            return ">2 weeks";
        var whole = (int)hours;
        var minutes = (int)Math.Round((hours - whole) * 60);
        // Rounding 59.5 minutes or more gives 60, carried into the hour so "1h 60m" never shows.
        if (minutes == 60)
        {
            whole++;
            minutes = 0;
        }
        return whole > 0 ? $"{whole}h {minutes:00}m" : $"{minutes}m";
    }
}
