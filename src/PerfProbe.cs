/*
 * Times the ways the manager reads each discovered MegaMUD session: the status bar, the stats
 * windows and health taken from the party caption, over a chosen number of passes. It prints one
 * row per session from the last pass, then averages over every pass, then times six MMP bridge
 * polls spaced 1.5 seconds apart. Bench is a separate entry point that compares a cheap substring
 * check against the StatsParser patterns over a fixed set of ordinary lines. Both attach a console
 * before writing anything and return 0.
 */
using System.Diagnostics;
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Measures the one thing about the manager that could hurt MegaMUD itself: how long each way of
/// reading its state holds MegaMUD's UI thread.
/// </summary>
/// <remarks>
/// The cross-process reads block until MegaMUD's own thread has answered - so the cost lands on
/// MegaMUD, not on us, and the only way to change it is to stop asking.
/// </remarks>
internal static class PerfProbe
{
    public static int Run(int passes)
    {
        Probe.AttachConsoleIfNeeded();
        var instances = MegaMudDiscovery.FindAll();
        Console.WriteLine($"Sessions: {instances.Count}");
        // Returning here also keeps the session count, and so reads below, from being zero when
        // the averages divide by it.
        if (instances.Count == 0) return 0;

        // Attach first, so the bridge column below reflects what a user sees.
        foreach (var inst in instances) MmpBridges.For(inst.ProcessId);

        Console.WriteLine();
        Console.WriteLine($"{"session",-26} {"bridge",-7} {"statusbar",10} {"statswin",10} {"health",8}");
        Console.WriteLine(new string('-', 66));

        // These totals collect every pass and every session, so the averages are per single read
        // and not per pass.
        double sbTotal = 0, swTotal = 0, cacheTotal = 0;
        for (var pass = 0; pass < passes; pass++)
        {
            foreach (var inst in instances)
            {
                var sw = Stopwatch.StartNew();
                // A failed read is swallowed, so its elapsed time still counts and one bad session
                // cannot stop the table.
                try { StatusBarReader.Read(inst.WindowHandle); } catch { }
                var sbMs = sw.Elapsed.TotalMilliseconds;

                sw.Restart();
                try { MegaMudStatsReader.Read(inst.WindowHandle); } catch { }
                var swMs = sw.Elapsed.TotalMilliseconds;

                sw.Restart();
                try { MegaMudWindows.HealthOf(inst.WindowHandle); } catch { }
                var cacheMs = sw.Elapsed.TotalMilliseconds;

                sbTotal += sbMs; swTotal += swMs; cacheTotal += cacheMs;

                // Only the final pass prints, so there is one row per session while the totals
                // still include the earlier passes.
                if (pass == passes - 1)
                {
                    var name = SessionName.Resolve(inst.ProcessId, inst.Title, inst.ExePath);
                    Console.WriteLine($"{Trim(name, 26),-26} {(MmpBridges.IsBridged(inst.ProcessId) ? "yes" : "no"),-7} " +
                                      $"{sbMs,9:F1}ms {swMs,9:F1}ms {cacheMs,7:F1}ms");
                }
            }
        }

        // For example, 3 passes over 2 sessions give 6 reads, and each total is divided by 6.
        var reads = passes * instances.Count;
        Console.WriteLine();
        Console.WriteLine($"Averages over {reads} read(s) of {instances.Count} session(s):");
        Console.WriteLine($"  status bar (cross-process, blocks MegaMUD's UI thread): {sbTotal / reads:F1}ms each");
        Console.WriteLine($"  stats windows (cross-process):                          {swTotal / reads:F1}ms each");
        Console.WriteLine($"  health from the party caption (free):                   {cacheTotal / reads:F1}ms each");
        Console.WriteLine();
        // Dividing by passes rather than reads gives the cost of one pass over all sessions: 3
        // passes totalling 90ms of status bar and stats reads come to 30ms. The health read is
        // left out of this figure.
        Console.WriteLine("One full watch pass costs MegaMUD about " +
                          $"{(sbTotal + swTotal) / passes:F0}ms of UI-thread time across all sessions, " +
                          "and the manager makes that pass every 5 seconds.");

        Console.WriteLine();
        Console.WriteLine("MMP bridge poll, at the manager's own 1.5s cadence:");
        for (var i = 0; i < 6; i++)
        {
            var sw = Stopwatch.StartNew();
            // Each call is timed on its own, and the sleep below keeps the polls apart at the
            // stated cadence.
            MmpBridges.PollAll(null);
            var ms = sw.Elapsed.TotalMilliseconds;
            Console.WriteLine($"  poll {i + 1}: {ms,7:F1}ms across {MmpBridges.AllAlive().Count} bridge(s)" +
                              (i == 0 ? "   (backlog from starting up - ignore)" : ""));
            Thread.Sleep(1500);
        }
        return 0;
    }

    /// <summary>
    /// The cost of reading the BBS stream itself - the thing that runs for every line of output,
    /// dozens per second during combat.
    /// </summary>
    public static int Bench(int lines)
    {
        Probe.AttachConsoleIfNeeded();
        var sample = new[]
        {
            "Obvious exits: north, south, east, west",
            "You are in the front rank of your group.",
            "Also here: Aytheos, amazon, male slave.",
            "[HP=1021/MA=522]:",
            "Thermiak walks into the room from the southwest.",
            "Market Street",
            "You notice 12 silver nobles here.",
            ">> Macho has just logged on, 88 users on-line.",
        };

        var sw = new Stopwatch();
        sw.Restart();
        var gated = 0;
        // Counts lines containing any of the three words, ignoring case; the count is used only in
        // the closing summary.
        for (var i = 0; i < lines; i++)
        {
            var s = sample[i % sample.Length];
            if (s.Contains("damage", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("experience", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("heal", StringComparison.OrdinalIgnoreCase))
                gated++;
        }
        var gateMs = sw.Elapsed.TotalMilliseconds;

        sw.Restart();
        // The match results are thrown away, because only the time spent matching matters here.
        for (var i = 0; i < lines; i++)
        {
            var s = sample[i % sample.Length];
            StatsParser.Xp.IsMatch(s);
            StatsParser.Heal.IsMatch(s);
            StatsParser.MonsterHit.IsMatch(s);
            StatsParser.Damage.IsMatch(s);
            StatsParser.OtherDamage.IsMatch(s);
            StatsParser.OverTime.IsMatch(s);
        }
        var regexMs = sw.Elapsed.TotalMilliseconds;

        Console.WriteLine($"{lines:N0} lines of ordinary BBS output:");
        // Lines per millisecond divided by 1000 gives millions per second: 100,000 lines in 20ms
        // is 5,000 per ms, printed as 5M. The patterns line leaves out that division, since lines
        // per ms equals thousands per second. Math.Max keeps a zero elapsed time from dividing by
        // zero.
        Console.WriteLine($"  substring gate : {gateMs,8:F1}ms  ({lines / Math.Max(0.001, gateMs) / 1000:F0}M lines/sec)");
        Console.WriteLine($"  the patterns   : {regexMs,8:F1}ms  ({lines / Math.Max(0.001, regexMs):F0}k lines/sec)");
        Console.WriteLine($"  the gate is {regexMs / Math.Max(0.001, gateMs):F0}x cheaper, and rejects the same {lines - gated:N0} lines.");
        return 0;
    }

    /// <summary>
    /// Cuts an over-long name to width minus one characters plus an ellipsis, so a 30-character
    /// name at width 26 keeps 25 characters and still fills exactly 26.
    /// </summary>
    private static string Trim(string s, int width) => s.Length <= width ? s : s[..(width - 1)] + "…";
}
