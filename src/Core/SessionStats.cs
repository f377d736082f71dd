using System.Text.RegularExpressions;

namespace MegaMudManager.Core;

/// <summary>
/// Per-character combat and notable-line bookkeeping, fed a transcript line at a
/// time. Nothing here talks back to the game.
/// </summary>
public sealed class SessionStats
{
    /// <summary>
    /// Capacity of the recent ring handed to a capture as its Before context.
    /// </summary>
    private const int RecentLines = 30;

    /// <summary>
    /// Capacity of the harm ring shown under the run-up heading.
    /// </summary>
    private const int HarmLines = 20;

    /// <summary>
    /// How many following lines each new capture waits for.
    /// </summary>
    private const int FollowingLines = 6;

    /// <summary>
    /// Cap on Notable; the oldest captures are dropped first, whether or not they are complete.
    /// </summary>
    private const int MostPending = 100;

    private long _rateBaselineXp;

    private DateTime? _rateBaselineUtc;

    /// <summary>
    /// The message catalogue this session classifies with; possibly null.
    /// </summary>
    public MegaMudMessages? OwnCatalogue { get; set; }

    /// <summary>When the session started watching: the age behind the stats line.</summary>
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Damage dealt by the character.</summary>
    public long DamageTotal { get; set; }

    /// <summary>The hits behind that total.</summary>
    public long DamageCount { get; set; }

    public long HealingTotal { get; set; }

    public long HealingCount { get; set; }

    public long XpTotal { get; set; }

    /// <summary>The most damage a single hit did.</summary>
    public long BestHit { get; set; }

    /// <summary>
    /// Hit counts and damage dealt per monster name.
    /// </summary>
    public Dictionary<string, MobDamage> MonsterHits { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kills per monster name.</summary>
    public Dictionary<string, long> Kills { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Other damage taken (poison and the like), name → total and count.</summary>
    public Dictionary<string, MobDamage> OtherDamage { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The last transcript line seen.</summary>
    public string LastLine { get; set; } = "";

    /// <summary>Damage taken.</summary>
    public long TakenTotal { get; set; }

    public long TakenCount { get; set; }

    /// <summary>Poison, fire and the like.</summary>
    public long OtherTotal { get; set; }

    public long OtherCount { get; set; }

    /// <summary>A copy of the statistics and recent lines, ready to hand to the UI thread.</summary>
    public SessionStats CopyForReading()
    {
        // Counters are copied by value; the dictionaries below are rebuilt so later updates never
        // show through the copy.
        var copy = new SessionStats
        {
            StartedUtc = StartedUtc,
            OwnCatalogue = OwnCatalogue,
            DamageTotal = DamageTotal,
            DamageCount = DamageCount,
            HealingTotal = HealingTotal,
            HealingCount = HealingCount,
            XpTotal = XpTotal,
            BestHit = BestHit,
            TakenTotal = TakenTotal,
            TakenCount = TakenCount,
            OtherTotal = OtherTotal,
            OtherCount = OtherCount,
            _rateBaselineXp = _rateBaselineXp,
            _rateBaselineUtc = _rateBaselineUtc,
        };
        foreach (var (name, kills) in Kills)
        {
            copy.Kills[name] = kills;
        }
        foreach (var (name, h) in MonsterHits)
        {
            // Fresh MobDamage objects, because sharing the instances would let the reader see
            // totals still being changed.
            copy.MonsterHits[name] = new MobDamage { Total = h.Total, Count = h.Count };
        }
        foreach (var (name, o) in OtherDamage)
        {
            copy.OtherDamage[name] = new MobDamage { Total = o.Total, Count = o.Count };
        }
        // The rings are read under the same lock Remember writes them under.
        lock (Notable)
        {
            foreach (var line in _harm)
            {
                copy._harm.Enqueue(line);
            }
            foreach (var line in _recent)
            {
                copy._recent.Enqueue(line);
            }
        }
        return copy;
    }

    public double DamageAverage => DamageCount == 0 ? 0 : (double)DamageTotal / DamageCount;

    public double HealingAverage => HealingCount == 0 ? 0 : (double)HealingTotal / HealingCount;

    public double TakenAverage => TakenCount == 0 ? 0 : (double)TakenTotal / TakenCount;

    public double OtherAverage => OtherCount == 0 ? 0 : (double)OtherTotal / OtherCount;

    /// <summary>Kills seen — the sum of <see cref="Kills"/>.</summary>
    public long KillTotal => Kills.Values.Sum();

    /// <summary>Age against the caller's clock — the pure, testable form.</summary>
    public TimeSpan ElapsedAt(DateTime nowUtc) => nowUtc - StartedUtc;

    /// <summary>
    /// The combat summary: the totals plus a row for every named creature, sorted
    /// by kills, then damage dealt, then name.
    /// </summary>
    public StatsSnapshot Snapshot(DateTime nowUtc)
    {
        // A name appears once even if it has only kills, only hits, or only other damage; missing
        // parts read as zero or null.
        var rows = MonsterHits.Keys
            .Concat(Kills.Keys)
            .Concat(OtherDamage.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => Kills.GetValueOrDefault(n))
            .ThenByDescending(n => MonsterHits.GetValueOrDefault(n)?.Total ?? 0L)
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                var hits = MonsterHits.GetValueOrDefault(name);
                var taken = OtherDamage.GetValueOrDefault(name);
                return new StatsRow(
                    name,
                    Kills.GetValueOrDefault(name),
                    hits?.Count ?? 0L,
                    hits?.Total ?? 0L,
                    hits?.Average,
                    taken?.Total);
            })
            .ToList();
        return new StatsSnapshot(
            DamageTotal,
            DamageCount,
            DamageAverage,
            BestHit,
            TakenTotal,
            TakenCount,
            TakenAverage,
            HealingTotal,
            HealingCount,
            HealingAverage,
            OtherTotal,
            OtherCount,
            OtherAverage,
            XpTotal,
            KillTotal,
            ElapsedAt(nowUtc),
            rows);
    }

    /// <summary>
    /// Sets the mark the experience rate is measured from: the current XP total
    /// and the given time.
    /// </summary>
    public void MarkRateBaseline(DateTime nowUtc)
    {
        _rateBaselineXp = XpTotal;
        _rateBaselineUtc = nowUtc;
    }

    /// <summary>
    /// XP per hour since the last mark (or the session start when there is none),
    /// or null when there is nothing meaningful to say yet — under two minutes, or
    /// no experience since the mark.
    /// </summary>
    public string? RatePerHour(DateTime nowUtc)
    {
        // Without a mark the rate runs from the session start and the XP gained since zero.
        var baselineAt = _rateBaselineUtc ?? StartedUtc;
        var gained = XpTotal - _rateBaselineXp;
        var hours = (nowUtc - baselineAt).TotalHours;
        // 1/30 of an hour is two minutes; no gain or a backwards clock also gives null.
        if (hours < 1.0 / 30 || gained <= 0)
        {
            return null;
        }

        var perHour = gained / hours;
        // Example: 12,000 XP in 0.5 h is 24,000 per hour, shown as "24 k/hr"; 4,000 in 0.5 h shows
        // "8,000 exp/hr".
        return perHour >= 10_000 ? $"{perHour / 1000:N0} k/hr" : $"{perHour:N0} exp/hr";
    }

    /// <summary>
    /// Notable captures, those still awaiting their <see cref="NotableCapture.Wants"/>
    /// following lines and those already complete, at most <c>MostPending</c>.
    /// </summary>
    public Queue<NotableCapture> Notable { get; } = new();

    /// <summary>
    /// Holds the transcript's last lines for a capture's <c>Before</c> context.
    /// </summary>
    private readonly Queue<string> _recent = new();

    /// <remarks>
    /// The newest harm lines seen, kept apart from <c>_recent</c>.
    /// </remarks>
    private readonly Queue<string> _harm = new();

    /// <summary>Damage bookkeeping for one monster name — total and hit count.</summary>
    public sealed class MobDamage
    {
        public long Total { get; set; }

        public long Count { get; set; }

        public double Average => Count == 0 ? 0 : (double)Total / Count;
    }

    private static readonly Regex Harm = new(
        @"\bdamage\b|\bhits? you\b|\bstrikes you\b|\bmisses you\b|\byou have been\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(50));

    private static readonly Regex Walking = new(
        @"^(?:Obvious exits:|[a-z]{1,4}\s*$)",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Records one transcript line: completes any pending notable captures with
    /// this line, starts a capture for a notable line, keeps the harm lines and the
    /// recent ring for future captures. Movement and short command lines stay out
    /// of the recent ring so that they do not push the context out of it.
    /// </summary>
    public void Remember(string line)
    {
        lock (Notable)
        {
            // Every pending capture gets this line before a new capture can start, so a notable
            // line is never its own After.
            foreach (var capture in Notable)
            {
                if (capture.Wants > 0)
                {
                    capture.After.Add(line);
                    capture.Wants--;
                }
            }

            if (NotableLines.Read(line) is { } notableLine)
            {
                // Trims before adding so the queue holds at most MostPending captures after the
                // enqueue.
                while (Notable.Count >= MostPending)
                {
                    Notable.Dequeue();
                }

                // Before is a snapshot of the ring at this moment; later lines go only into After.
                Notable.Enqueue(new NotableCapture(DateTime.UtcNow, notableLine, _recent.ToList(), FollowingLines));
            }

            // Harm lines are kept whether or not they are walking lines, since that check comes
            // afterwards.
            if (Harm.IsMatch(line))
            {
                _harm.Enqueue(line);
                while (_harm.Count > HarmLines)
                {
                    _harm.Dequeue();
                }
            }

            // Exit lists and lines of one to four lowercase letters, such as typed directions, are
            // left out of the recent ring.
            if (Walking.IsMatch(line))
            {
                return;
            }

            _recent.Enqueue(line);
            while (_recent.Count > RecentLines)
            {
                _recent.Dequeue();
            }
        }
    }

    /// <summary>
    /// The run-up to the current moment: the recent lines alone when nothing hurt,
    /// otherwise the harm lines under a heading, then the recent lines.
    /// </summary>
    public IReadOnlyList<string> RunUp()
    {
        lock (Notable)
        {
            if (_harm.Count == 0)
            {
                return _recent.ToList();
            }

            // Room for both rings and the two heading lines.
            var block = new List<string>(_harm.Count + _recent.Count + 2) { "--- what hurt ---" };
            block.AddRange(_harm);
            block.Add("--- and then ---");
            block.AddRange(_recent);
            return block;
        }
    }
}
