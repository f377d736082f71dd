using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace MegaMudManager.Core;

/// <summary>
/// Every client MMM has bridged into, keyed by process id, created lazily on
/// first need and reaped with the process.
///
/// One map rather than a navigator-owned one because more than one thing wants a
/// bridge: the XP navigator wants every session's body to judge, and the
/// companion wants the same session's activity feed and stats.
/// </summary>
public static class MmpBridges
{
    public static bool Enabled { get; set; } = true;

    private static readonly object Gate = new();
    private static readonly Dictionary<int, MmpBridge> Open = new();
    private static readonly Dictionary<int, int> LastTried = new();

    // A session that ended banks its final numbers here, so they can still be
    // read after the bridge is gone — but not forever, because a pid is reused,
    // and a banked entry under a reused pid would answer for a client that isn't
    // there.
    private static readonly Dictionary<int, (SessionStats Stats, int Deaths, DateTime At)> Banked = new();
    private static readonly TimeSpan BankFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a pid that wouldn't attach is left alone before MMM tries again.
    /// </summary>
    private const int RetryMs = 5000;

    /// <summary>
    /// Where an action verb reported by a bridge goes, with the pid it came from.
    /// Installed by the App; Core only says what happened and the sink decides
    /// what to do with it.
    /// </summary>
    public static Action<int, string> ActionSink { get; set; }

    /// <summary>
    /// Called with the pid when a bridge signals a wake. The App installs it;
    /// Core hands over a delegate rather than holding a reference.
    /// </summary>
    public static Action<int> WakeSink { get; set; }

    /// <summary>
    /// The attached bridge for this client, or null if it has none — because
    /// bridging is disabled, because it could not be opened, or because a recent
    /// attempt failed and the retry interval has not yet passed.
    /// </summary>
    public static MmpBridge For(int pid)
    {
        if (!Enabled) return null;

        lock (Gate)
        {
            // A bridge that died is banked, as Prune banks it, then disposed and dropped here, so
            // the same call can go straight on to reopen it.
            if (Open.TryGetValue(pid, out var bridge))
            {
                if (bridge.IsAlive) return bridge;
                Banked[pid] = (bridge.Stats, bridge.Activity.Deaths, DateTime.UtcNow);
                bridge.Dispose();
                Open.Remove(pid);
            }

            // The elapsed time is taken as unsigned so it stays right when TickCount wraps past
            // int.MaxValue; an attempt 4,999 ms ago is skipped and one at 5,000 ms is allowed.
            if (LastTried.TryGetValue(pid, out var tried)
                && unchecked((uint)(Environment.TickCount - tried)) < (uint)RetryMs)
                return null;

            // The time is stamped before TryOpen, so a failing open is also held off for RetryMs
            // instead of being retried on every call.
            LastTried[pid] = Environment.TickCount;

            var opened = MmpBridge.TryOpen(pid);
            if (opened is not null)
            {
                // The handlers are attached only after the bridge is stored, and they read the
                // sinks when they fire, so a sink installed later still gets events.
                Open[pid] = opened;

                // Core says what happened and the sink decides how to say it.
                opened.ActionReceived += (_, verb) => ActionSink?.Invoke(pid, verb);
                // Each handler captures this pid, so the sink learns which client signalled.
                opened.WakeSignaled += () => WakeSink?.Invoke(pid);
            }
            return opened;
        }
    }

    /// <summary>
    /// The bridged stats for one client, or null when this client has no live
    /// bridge.
    /// </summary>
    public static SessionStats StatsFor(int pid)
    {
        lock (Gate)
            return Open.TryGetValue(pid, out var bridge) && bridge.IsAlive
                ? bridge.StatsForReading()
                : null;
    }

    /// <summary>
    /// The stats of an open bridge, or, once it has been pruned, the banked
    /// stats of its ended session while they are still kept. Null otherwise.
    /// </summary>
    public static SessionStats FinalStatsFor(int pid)
    {
        lock (Gate)
        {
            // Unlike StatsFor, a bridge that is open but no longer alive still answers with its
            // last numbers, because its session's final stats are wanted until Prune banks them.
            if (Open.TryGetValue(pid, out var bridge)) return bridge.StatsForReading();
            return Banked.TryGetValue(pid, out var banked) ? banked.Stats : null;
        }
    }

    /// <summary>The deaths the activity feed counted, from the open bridge or,
    /// once it has been pruned, from the bank. Zero when neither exists.</summary>
    public static int FinalDeathsFor(int pid)
    {
        lock (Gate)
        {
            if (Open.TryGetValue(pid, out var bridge)) return bridge.Activity.Deaths;
            return Banked.TryGetValue(pid, out var banked) ? banked.Deaths : 0;
        }
    }

    /// <summary>True when this client has an open, live bridge.</summary>
    public static bool IsBridged(int pid)
    {
        lock (Gate) return Open.TryGetValue(pid, out var b) && b.IsAlive;
    }

    /// <summary>
    /// This client's HP as a whole percent, rounded, when the bridge is up and
    /// MMP reports a max HP. Null otherwise — callers keep their own reading.
    /// </summary>
    public static int? HealthPercentFor(int pid)
    {
        lock (Gate)
        {
            if (!Open.TryGetValue(pid, out var bridge) || !bridge.IsAlive) return null;
            var s = bridge.State;
            if (s.MaxHp <= 0) return null;
            // Unlike MmpFacts.HealthPercent, this rounds, so 2 of 3 gives 67 here but 66 there.
            return (int)Math.Round(100.0 * s.CurHp / s.MaxHp);
        }
    }

    /// <summary>
    /// The live bridges as a snapshot list, so a bridge detaching mid-loop
    /// cannot move the collection under the caller.
    /// </summary>
    public static IReadOnlyList<MmpBridge> AllAlive()
    {
        lock (Gate) return Open.Values.Where(b => b.IsAlive).ToList();
    }

    /// <summary>Polls every bridge. When `dockedPids` is given, each bridge's
    /// dock state is set from it first; null leaves the state as it was.</summary>
    public static void PollAll(IReadOnlyCollection<int> dockedPids = null)
    {
        List<MmpBridge> snapshot;
        // Bridges are polled outside the lock, on a copy, so a slow Poll never blocks For() and a
        // removal cannot change the list mid-loop.
        lock (Gate) snapshot = Open.Values.ToList();
        foreach (var b in snapshot)
        {
            // 1 means docked, 2 means not docked.
            if (dockedPids is not null) b.DockState = dockedPids.Contains(b.ProcessId) ? MmpBridge.DockDocked : MmpBridge.DockUndocked;
            b.Poll();
        }
    }

    /// <summary>
    /// Banks the final stats and deaths of clients that have finished, so they
    /// can be read after the clients are gone. `alivePids` are the clients still
    /// running; every other bridge banks its current numbers and is disposed.
    /// </summary>
    public static void Prune(IReadOnlyCollection<int> alivePids)
    {
        lock (Gate)
        {
            // The keys are copied with ToList because entries are removed inside the loop.
            foreach (var pid in Open.Keys.Where(p => !alivePids.Contains(p)).ToList())
            {
                // The bank entry is written before Dispose, while the bridge's numbers can still
                // be read.
                Banked[pid] = (Open[pid].Stats, Open[pid].Activity.Deaths, DateTime.UtcNow);
                Open[pid].Dispose();
                Open.Remove(pid);
                // A pid that has gone loses its retry stamp, so a client that reuses it is tried
                // at once.
                LastTried.Remove(pid);
                Log.Info($"MMP bridge for PID {pid} pruned; its session has gone", "mmp");
            }
            // Expire old ends.
            foreach (var pid in Banked.Keys.Where(p => DateTime.UtcNow - Banked[p].At > BankFor).ToList())
                Banked.Remove(pid);

            // A pid that never attached has no bridge to dispose; keep its
            // retry timer from accumulating forever across rotating clients.
            foreach (var pid in LastTried.Keys.Where(p => !alivePids.Contains(p)).ToList())
                LastTried.Remove(pid);
        }
    }

    /// <summary>Drops every bridge, retry timer and banked entry, and clears the
    /// sinks; the next For() opens a client afresh.</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            // Each bridge is disposed before the map is cleared, so no open bridge is left without
            // an owner.
            foreach (var b in Open.Values) b.Dispose();
            Open.Clear();
            LastTried.Clear();
            Banked.Clear();
        }
        // The sinks are cleared outside the lock because the For() handlers read them without it.
        ActionSink = null;
        WakeSink = null;
    }
}
