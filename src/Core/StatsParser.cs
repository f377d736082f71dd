using System.Text.RegularExpressions;

namespace MegaMudManager.Core
{
    /// <summary>
    /// Everything that reads MegaMUD's text — the ANSI stripper, the line filter,
    /// the one place a raw line becomes session totals, and the regexes that pull the
    /// totals out of it. Static, so the maths is checkable without a window.
    /// </summary>
    public static class StatsParser
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        // The longest line that is matched; anything past it is cut off.
        private const int MaxLineLength = 512;

        // The longest name that is counted as a kill.
        private const int MaxName = 60;

        /// The ceiling on any one match, so a crafted or corrupt line cannot hold
        /// the pipe reader. Two seconds is slower than any real line.
        private static readonly TimeSpan MatchBudget = TimeSpan.FromSeconds(2);

        public static readonly Regex AnsiEscape = new(@"\x1B(?:[@-Z\\-_]|\[[0-?]*[ -/]*[@-~])", RegexOptions.Compiled);

        // "You hit the troll for 12 damage." or "Your sword cuts the mage for 9 damage."
        public static readonly Regex Damage = new(@"^\s*You(?:r)?\b[^.!\r\n]*?\bfor (\d+) damage", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);

        public static readonly Regex Heal = new(@"\bYou\b[^.!\r\n]*?\bheal(?:s|ed|ing)?\b[^.!\r\n]*?\bfor (\d+)|\bYou are healed for (\d+)|\bYou\b[^.!\r\n]*?\bhealing (\d+) damage", Opts, MatchBudget);

        // "The goblin takes 7 damage from poison." - damage over time, credited to its source.
        public static readonly Regex OverTime = new(@"^\s*(?:The\s+)?.+?\s+takes\s+(?<amount>\d+)\s+damage\s+from\s+(?<source>.+?)\s*[.!]", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);
        public static readonly Regex Xp = new(@"\bYou (?:gain|gained|receive|received|earn|earned)\s+(\d+)\s+experience", Opts, MatchBudget);

        // "The troll hits you for 8 damage."
        public static readonly Regex MonsterHit = new(@"^\s*(?:The\s+)?(.+?)\s+[a-z]+s\b[^.!\r\n]*?\byou\b[^.!\r\n]*?\bfor (\d+) damage", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);

        // "The troll slashes the sylvan elf for 8 damage." - damage someone else dealt.
        public static readonly Regex OtherDamage = new(@"^\s*(?:The\s+(?<mob>.+?)\s+[a-z]+s\b|(?<who>\S+))\b[^.!\r\n]*?\bfor (?<amount>\d+) damage", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);

        // "You have slain the troll."
        public static readonly Regex Killed = new(@"\bYou\b[^.!\r\n]*?\b(?:slain|slay|killed|slaughtered|destroyed)\s+(?:the\s+)?(.+?)\s*[.!]", RegexOptions.IgnoreCase | Opts, MatchBudget);

        // "The troll is dead!" / "The troll has died."
        public static readonly Regex Died = new(@"^\s*(?:The\s+)?([^,.!\r\n]+?)\s+(?:is dead|dies|has died)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);

        // "The troll screams and dies."
        public static readonly Regex DeathCry = new(@"^\s*(?:The\s+)?(.+?)\s+[a-z]+s\b[^.!\r\n]*?\bdies\b", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);
        // What died - everything up to the verb, a player or a monster.
        public static readonly Regex DeathSubject = new(@"^\s*(?:The\s+)?(.+?)\s+[a-z]+s\b", RegexOptions.IgnoreCase | RegexOptions.Compiled, MatchBudget);
        public static readonly Regex Prompt = new(@"^(?:\s*(?:\[[^\]\r\n]*\]:?|\(Resting\))\s*)+", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled, MatchBudget);

        private static readonly Regex Interesting = new(@"\b(?:damage|experience|slain|killed|dies|dead|dying|collapses|heal(?:s|ed|ing)?)\b", Opts, MatchBudget);

        /// <summary>
        /// The message catalogue used for sessions without their own. Consulted
        /// before the hard-coded wording above, so customised fight lines count.
        /// </summary>
        public static MegaMudMessages Catalogue { get; set; } = MegaMudMessages.None;

        /// <summary>Strips colour codes - MegaMUD colours combat lines heavily.</summary>
        public static string StripAnsi(string text) => AnsiEscape.Replace(text, string.Empty);

        /// <summary>The text as the player sees it: colour codes stripped, and the
        /// stats prompt MegaMUD prints before each line taken off (which otherwise
        /// hides a line's first word from the ^ anchor).</summary>
        public static string Clean(string text) =>
            Prompt.Replace(StripAnsi(text), string.Empty);

        /// <summary>Lines that look like combat text but that none of the filters
        /// match.</summary>
        public static IReadOnlyList<string> Unmatched(string text)
        {
            var lines = new List<string>();
            // This splits on '\n' only, unlike Apply. A trailing '\r' is removed by Trim, so the
            // lines still compare the same.
            foreach (var raw in Clean(text).Split('\n'))
            {
                var line = raw.Trim();
                // A line is reported only when it has a combat word and none of the count patterns
                // match it. OverTime and the catalogue are not tested here, so their lines can
                // still show up.
                if (line.Length != 0
                    && Interesting.IsMatch(line)
                    && !Damage.IsMatch(line)
                    && !Heal.IsMatch(line)
                    && !Xp.IsMatch(line)
                    && !MonsterHit.IsMatch(line)
                    && !OtherDamage.IsMatch(line)
                    && !Killed.IsMatch(line)
                    && !Died.IsMatch(line)
                    && !DeathCry.IsMatch(line))
                    lines.Add(line);
            }
            return lines;
        }

        /// <summary>Parses a chunk of text off the wire into <paramref name="stats"/>.
        /// Returns true when anything in it was counted.</summary>
        public static bool Apply(SessionStats stats, string text)
        {
            ArgumentNullException.ThrowIfNull(stats);
            var counted = false;
            // Splitting on both '\r' and '\n' turns a CRLF pair into an empty piece, which the
            // length check below skips.
            foreach (var raw in Clean(text).Split(['\n', '\r']))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // A line longer than 512 characters is cut before any regex sees it. With each
                // match also capped at MatchBudget, that bounds the work one line can cause.
                if (line.Length > MaxLineLength) line = line[..MaxLineLength];

                try
                {
                    // The regexes only run over lines that could be a count; most
                    // of a burst is prompts and room descriptions.
                    if (CouldCount(line))
                        counted |= CountLine(stats, line);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A line that would not finish is a line with something wrong
                    // with it, not a reason to stop reading the pipe.
                    Log.Debug($"Gave up matching a {line.Length}-character line", "proxy");
                }

                // Set for every non-empty line, counted or not, so the next line's experience can
                // look back one line. A timed-out line is still remembered.
                stats.LastLine = line;
                stats.Remember(line);
            }
            return counted;
        }

        /// <summary>The cheap test that runs before the regexes: almost every line
        /// in a burst fails all the patterns.</summary>
        private static bool CouldCount(string line) =>
            line.Contains("damage", StringComparison.OrdinalIgnoreCase)
            || line.Contains("experience", StringComparison.OrdinalIgnoreCase)
            || line.Contains("heal", StringComparison.OrdinalIgnoreCase);

        private static bool CountLine(SessionStats stats, string line)
        {
            // Experience lines count even when no kill is recorded, so the result is true on the
            // experience alone and a failed kill name cannot turn it false.
            var counted = false;
            foreach (Match match in Xp.Matches(line))
                if (long.TryParse(match.Groups[1].Value, out var xp))
                {
                    stats.XpTotal += xp;
                    // Experience is handed out at the moment of the kill, so the line
                    // before the one that carries it names what died.
                    counted = true;
                    // LastLine still holds the line before this one, because Apply sets it only
                    // after CountLine returns. Moving that assignment above the call would name
                    // the experience line itself as the kill.
                    counted |= RecordKill(stats, stats.LastLine);
                }

            foreach (Match match in Heal.Matches(line))
            {
                // The three alternatives in Heal each capture the amount in their own group, and
                // only the one that matched succeeds. Group 3 is the last resort, and if it is
                // empty the TryParse below just fails.
                var text = match.Groups[1].Success ? match.Groups[1].Value
                         : match.Groups[2].Success ? match.Groups[2].Value
                         : match.Groups[3].Value;
                if (long.TryParse(text, out var amount))
                {
                    stats.HealingTotal += amount;
                    stats.HealingCount++;
                    counted = true;
                }
            }

            counted |= CountDamage(stats, line);
            return counted;
        }

        /// <summary>A monster named by the line before its experience, counted once.</summary>
        private static bool RecordKill(SessionStats stats, string deathLine)
        {
            var name = NameFromDeath(deathLine);
            // A death line that gives no name still counts, under "unknown".
            return Record(stats.Kills, name.Length > 0 ? name : "unknown");
        }

        private static string NameFromDeath(string line)
        {
            var match = DeathSubject.Match(line);
            return match.Success ? MonsterName.Base(match.Groups[1].Value) : "";
        }

        /// <summary>
        /// The catalogue for a session: its own copy, or the shared one when it
        /// has none.
        /// </summary>
        private static MegaMudMessages CatalogueFor(SessionStats stats) =>
            stats.OwnCatalogue ?? Catalogue;

        /// <summary>
        /// Counts a damage line from the catalogue's messages - the customised
        /// fight lines MegaMUD was <i>configured</i> to print, which need not be
        /// the stock wording the filters below match. Returns true when the line
        /// was one of them.
        /// </summary>
        private static bool CountFromCatalogue(SessionStats stats, string line)
        {
            // The first catalogue message that matches and parses wins, and the stock regexes are
            // skipped. The order of the messages therefore decides which one counts a line.
            foreach (var message in CatalogueFor(stats).Damage)
            {
                var match = message.Pattern.Match(line);
                // A match without a parseable "dmg" group is passed over, and the next message is
                // tried.
                if (!match.Success || !long.TryParse(match.Groups["dmg"].Value, out var amount))
                    continue;

                if (message.PlayersOwn)
                {
                    stats.DamageTotal += amount;
                    stats.DamageCount++;
                    if (amount > stats.BestHit) stats.BestHit = amount;
                }
                else
                {
                    // A "source" group names the damage dealer from the line itself. Without one,
                    // the message's fixed EffectName takes the credit.
                    var owner = match.Groups["source"].Success
                        ? MonsterName.Base(match.Groups["source"].Value)
                        : message.EffectName;
                    AddOther(stats, owner, amount);
                }

                return true;
            }
            return false;
        }

        private static bool CountDamage(SessionStats stats, string line)
        {
            // The catalogue's damage lines are counted first - they are what the
            // user's MegaMUD *has been configured to print* and may differ from
            // the stock wording below, so a catalogue match wins. The regexes
            // remain the fallback for a line the catalogue does not cover.
            if (CountFromCatalogue(stats, line)) return true;

            // Damage over time is credited to its source, not the player.
            var overTime = OverTime.Match(line);
            // OverTime is tried before Damage and MonsterHit. A "takes N damage from" line
            // therefore goes to its source and never to the player or the hits taken.
            if (overTime != null && overTime.Success && long.TryParse(overTime.Groups["amount"].Value, out var over))
            {
                AddOther(stats, MonsterName.Base(overTime.Groups["source"].Value), over);
                return true;
            }

            // Damage only matches lines starting with "You" or "Your", so it has to come before
            // MonsterHit and OtherDamage, which would also match those lines.
            var mine = Damage.Match(line);
            if (mine != null && mine.Success)
            {
                if (!long.TryParse(mine.Groups[1].Value, out var amount)) return false;
                stats.DamageTotal += amount;
                stats.DamageCount++;
                if (amount > stats.BestHit) stats.BestHit = amount;
                return true;
            }

            // MonsterHit must be tried before OtherDamage. OtherDamage's "who" branch takes any
            // first word, so it would otherwise claim every hit on you.
            var taken = MonsterHit.Match(line);
            if (taken != null && taken.Success)
            {
                if (!long.TryParse(taken.Groups[2].Value, out var amount)) return false;
                var mob = MonsterName.Base(taken.Groups[1].Value);
                if (!stats.MonsterHits.TryGetValue(mob, out var hits))
                    stats.MonsterHits[mob] = hits = new SessionStats.MobDamage();
                hits.Total += amount; hits.Count++;
                stats.TakenTotal += amount; stats.TakenCount++;
                return true;
            }

            // Damage someone else dealt, named by the subject of the line.
            var other = OtherDamage.Match(line);
            if (other != null && other.Success && long.TryParse(other.Groups["amount"].Value, out var dealt))
            {
                // For a "The ..." line the mob group is set; otherwise the first word stands for
                // whoever dealt the damage.
                AddOther(stats, MonsterName.Base(other.Groups["mob"].Success ? other.Groups["mob"].Value : other.Groups["who"].Value), dealt);
                return true;
            }

            return false;
        }

        private static void AddOther(SessionStats stats, string who, long amount)
        {
            if (!stats.OtherDamage.TryGetValue(who, out var tally))
                stats.OtherDamage[who] = tally = new SessionStats.MobDamage();
            tally.Total += amount;
            tally.Count++;
            stats.OtherTotal += amount;
            stats.OtherCount++;
        }

        /// <summary>Counts one name. False for a blank one or one longer than
        /// <see cref="MaxName"/>.</summary>
        private static bool Record(Dictionary<string, long> kills, string name)
        {
            var clean = MonsterName.Base(name);
            // Record runs Base again on a name RecordKill may already have passed through it.
            // Names that come out blank or longer than 60 characters are not counted.
            if (clean.Length == 0 || clean.Length > MaxName) return false;
            kills[clean] = kills.GetValueOrDefault(clean) + 1;
            return true;
        }
    }
}
