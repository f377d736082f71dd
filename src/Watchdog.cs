namespace MegaMudManager;

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using MegaMudManager.Core;
using MegaMudManager.Native;
using static MegaMudManager.Native.Win32;

/// <summary>
/// Restores docked windows if the manager dies without getting the chance.
///
/// The normal path is <see cref="MegaMudHost"/> catching ProcessExit. It
/// cannot run when the process is killed, for example through "End Process"
/// in Task Manager. Then nobody is left to put the windows back.
///
/// This is a second process started BEFORE the broker, so that
/// <c>Terminate()</c> finds it already running. A watcher started after the
/// broker would be in the set of processes being killed.
///
/// It restores the windows the manager docked: clear the window region and
/// the owner, then the original style, then size, show, and put back the
/// windows hidden with <see cref="MegaMudWindows.ShowHiddenSelected"/>.
/// </summary>
internal static class Watchdog
{
    /// <summary>Returns 0 when nothing needed restoring.</summary>
    public static int Run(int managerPid)
    {
        try
        {
            // ArgumentException means no process with this PID exists any more, and it is then
            // recovered straight away.
            Process manager;
            try
            {
                manager = Process.GetProcessById(managerPid);
            }
            catch (ArgumentException)
            {
                // already gone before we managed to watch
                return Recover(managerPid, "manager was already gone");
            }

            using (manager)
            {
                // Blocks with no timeout, so the watchdog lives exactly as long as the manager
                // does.
                ProcessWait.ForExit(manager);
            }

            // Both exit paths return the result of Recover, and any exception returns 1.
            return Recover(managerPid, $"manager (pid {managerPid}) exited");
        }
        catch (Exception ex)
        {
            Log.Error("Watchdog failed", ex, "watchdog");
            return 1;
        }
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "Recorded in the log rather than resurrecting a process that has exited")]
    private static int Recover(int managerPid, string reason)
    {
        var journal = DockedState.Load();

        // Only the windows docked by the manager being watched.
        var mine = journal.Where(w => w.OwnerProcessId == managerPid).ToList();
        var theirs = journal.Count - mine.Count;
        if (theirs > 0)
        {
            Log.Info(
                $"Watchdog: leaving {theirs} window(s) alone; they were not docked by pid {managerPid}",
                "watchdog");
        }

        if (mine.Count == 0)
        {
            Log.Debug($"Watchdog: {reason}; nothing of ours was left docked", "watchdog");
            return 0;
        }

        Log.Warn(
            $"Watchdog: {reason} with {mine.Count} window(s) still docked; restoring",
            "watchdog");

        var restored = 0;
        foreach (var w in mine)
        {
            // The handle in the journal may have been destroyed or reused since docking, so it is
            // checked with IsWindow first.
            var handle = new IntPtr(w.Handle);
            if (!IsWindow(handle))
            {
                Log.Debug($"Watchdog: {DockedState.Describe(w)} no longer exists", "watchdog");
                continue;
            }

            try
            {
                // The region and owner are cleared before the style is restored, which is the
                // order the summary above gives.
                ClearWindowRegion(handle);
                WriteWindowLong(handle, GWLP_HWNDPARENT, 0);

                var wrongStyle = ReadWindowLong(handle, GWL_STYLE);
                // The window is read before and after the restore so the log shows whether the
                // style actually took.
                WriteWindowLong(handle, GWL_STYLE, w.OriginalStyle);
                var restoredStyle = ReadWindowLong(handle, GWL_STYLE);

                Log.Debug(
                    $"Watchdog style 0x{wrongStyle & 0xFFFFFFFFL:X8} -> " +
                    $"wanted 0x{w.OriginalStyle & 0xFFFFFFFFL:X8}, " +
                    $"got 0x{restoredStyle & 0xFFFFFFFFL:X8}",
                    "watchdog");

                // If the caption is still absent after the restore, the
                // style came back but the non-client frame under it was
                // baked without one. Put one back.
                if ((restoredStyle & WS_CAPTION) == 0)
                {
                    Log.Warn(
                        $"Watchdog: {DockedState.Describe(w)} still has no caption; " +
                        "rebuilding its frame",
                        "watchdog");
                    MegaMudHost.RepairOrphanedWindow(handle);
                    restoredStyle = ReadWindowLong(handle, GWL_STYLE);
                }

                if ((restoredStyle & WS_CAPTION) == 0)
                {
                    Log.Error(
                        $"Watchdog could NOT restore {DockedState.Describe(w)}",
                        null,
                        "watchdog");
                    // A window still without a caption after the frame repair is not moved, shown
                    // or counted as restored.
                    continue;
                }

                // Restore the size the window had before it was docked.
                var bounds = MegaMudHost.SaneBounds(new Rectangle(w.X, w.Y, w.Width, w.Height));

                // SWP_FRAMECHANGED makes Windows recompute the frame for the restored style.
                SetWindowPos(
                    handle,
                    IntPtr.Zero,
                    bounds.X,
                    bounds.Y,
                    bounds.Width,
                    bounds.Height,
                    SWP_NOZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
                ShowWindow(handle, SW_SHOWNOACTIVATE);

                var shown = MegaMudWindows.ShowHiddenSelected(handle);
                if (shown > 0)
                {
                    Log.Info(
                        $"Watchdog put back {shown} window(s) of {DockedState.Describe(w)}",
                        "watchdog");
                }

                restored++;
                Log.Info($"Watchdog restored {DockedState.Describe(w)}", "watchdog");
            }
            catch (Exception ex)
            {
                Log.Error($"Watchdog could not restore {DockedState.Describe(w)}", ex, "watchdog");
            }
        }

        // The journal is cleared for this PID even when some windows failed, so a later run does
        // not retry them.
        DockedState.Forget(managerPid);
        Log.Info($"Watchdog restored {restored} window(s)", "watchdog");
        // Returns 0 even when some windows could not be restored; only an exception in Run gives
        // 1.
        return 0;
    }

    /// <summary>
    /// Called once, before the broker is started, so that the broker's
    /// <c>Terminate()</c> does not kill the watcher along with the manager.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "A watcher that does not start must not stop the manager starting")]
    public static void Launch()
    {
        try
        {
            var managerPid = Environment.ProcessId;

            var start = new ProcessStartInfo
            {
                FileName = Environment.ProcessPath!,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--watchdog", managerPid.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            };

            // A non-default data folder is passed on so the watchdog loads the same journal and
            // log.
            if (Core.DataFolder.IsDefault is not true)
            {
                start.ArgumentList.Add("--datadir");
                start.ArgumentList.Add(Core.DataFolder.Root);
            }

            Process.Start(start)?.Dispose();

            Log.Debug($"Watchdog started for pid {managerPid}", "watchdog");
        }
        catch (Exception ex)
        {
            Log.Warn("Could not start watchdog: " + ex.Message, "watchdog");
        }
    }
}
