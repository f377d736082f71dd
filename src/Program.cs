using Microsoft.Win32;

using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager;

/// <summary>
/// Entry point for both the desktop manager and every command-line probe; the first matching switch
/// decides the mode and its return value becomes the process exit code.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms, the file dialogs and the hosted windows need a single-threaded apartment on
    /// the main thread.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // --datadir may appear anywhere
        args = UseDataFolderFrom(args);
        // Runs before any MessageBox the probes or the path prompt may show, so those dialogs pick
        // up the same visual styles and DPI settings as the main form.
        ApplicationConfiguration.Initialize();

        // Load the saved theme in Main rather than in the form, so --repair and the probes get it too
        Gui.Theme.Use(Gui.Theme.ByName(AppSettings.Load().ThemeName));

        // Installed before the switches below so the probes, the watchdog and the main form all
        // get the same fault response.
        InstallSafetyNet();

        // Each switch is matched only in the first position after --datadir has been removed, and
        // only when enough values follow it; a switch with too few values falls through and is
        // treated as a MegaMUD path.
        if (args.Length >= 3 && args[0] == "--probe")      return Probe.Run(args[1], args[2]);
        if (args.Length >= 2 && args[0] == "--unhideprobe") return UnhideProbe.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--countsprobe") return CountsProbe.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--toggleprobe") return ToggleProbe.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--pluginprobe") return PluginProbe.Run(args[1]);

        // A missing or non-numeric line count falls back to 200,000; "--parsebench x" runs the
        // default rather than failing.
        if (args.Length >= 1 && args[0] == "--parsebench")
            return PerfProbe.Bench(args.Length >= 2 && int.TryParse(args[1], out var lines) ? lines : 200_000);

        if (args.Length >= 1 && args[0] == "--perfprobe")
            return PerfProbe.Run(args.Length >= 2 && int.TryParse(args[1], out var rounds) ? rounds : 3);

        if (args.Length >= 2 && args[0] == "--installplugin") return InstallPlugin(args[1]);
        if (args.Length >= 3 && args[0] == "--menubarprobe")  return MenuBarProbe.Run(args[1], args[2]);
        if (args.Length >= 1 && args[0] == "--statesprobe")   return StatesProbe.Run();
        if (args.Length >= 1 && args[0] == "--hotkeyprobe")   return HotkeyProbe.Run();
        if (args.Length >= 2 && args[0] == "--adoptprobe")    return AdoptProbe.Run(args[1]);
        if (args.Length >= 1 && args[0] == "--list")          return AdoptProbe.List();
        // The victim checks run before their parent switches because the victim is started by the
        // same executable with its own arguments.
        if (StressTest.IsVictimInvocation(args))              return StressTest.Victim();
        if (args.Length >= 1 && args[0] == "--stresstest")    return StressTest.Run();
        if (KillTest.IsVictimInvocation(args))                return KillTest.RunVictim(args);
        if (args.Length >= 2 && args[0] == "--killtest")      return KillTest.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--releaseprobe")  return ReleaseProbe.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--reconnectprobe") return ReconnectProbe.Run(args[1]);
        if (args.Length >= 2 && args[0] == "--monitorprobe") return Probe.Monitor(args[1]);
        if (args.Length >= 2 && args[0] == "--historyprobe") return Probe.History(args[1]);
        if (args.Length >= 2 && args[0] == "--welcomeprobe") return Probe.Welcome(args[1]);
        if (args.Length >= 2 && args[0] == "--launcherprobe") return Probe.Launcher(args[1]);
        if (args.Length >= 1 && args[0] == "--characters")   return ListCharacters();
        if (args.Length >= 1 && args[0] == "--repair")       return Repair();

        // The process id is parsed with the invariant culture so a regional number format cannot
        // change the watched PID; an unparsable id falls through to a normal start.
        if (args.Length >= 2 && args[0] == "--watchdog" &&
            int.TryParse(args[1], System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out var watchedPid))
            return Watchdog.Run(watchedPid);
        if (args.Length >= 3 && args[0] == "--tabprobe")   return TabProbe.Run(args[1], args[2]);
        if (args.Length >= 1 && args[0] == "--restoreprobe") return RestoreProbe.Run(args.Length >= 2 ? args[1] : null);
        // A missing or non-numeric count falls back to 20.
        if (args.Length >= 1 && args[0] == "--dragprobe")    return DragProbe.Run(args.Length >= 2 && int.TryParse(args[1], out var seconds) ? seconds : 20);

        // Every switch above runs without the instance lock, so probes can run next to a live
        // manager; only the interactive manager has to claim it.
        using var instance = ClaimSingleInstance();
        if (instance is null)
            return 0;  // another copy of the manager is already running; it has just been brought forward

        // Held for the manager's lifetime alongside the instance lock
        using var singleLaunch = new Mutex(initiallyOwned: false, "MegaMudManagerSetupMutex");

        // Runs only after the lock is held, so a second copy that just focuses the first never
        // shows the file dialog or rewrites the saved path.
        var megaMud = ResolveMegaMudPath(args);
        if (megaMud is null)
            return 1;

        MainForm form;
        // A failing constructor is reported here and turns into exit code 1 instead of an
        // unhandled exception at start-up.
        try { form = new MainForm(megaMud); }
        catch (Exception ex)
        {
            Log.Error("The manager could not start", ex, "main");
            MessageBox.Show($"MegaMUD Manager could not start:\n\n{ex.Message}\n\n" +
                            $"There is more detail in {Log.Path}", "MegaMUD Manager",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Blocks until the main form closes; the two mutexes above are released only when Main
        // returns.
        Application.Run(form);
        return 0;
    }

    // At most one manager per data folder - decided by a named mutex, so it survives restarts and is unaffected by PID reuse.
    // The name carries the data-folder moniker, so an installed copy and an isolated test copy are both allowed to run
    private static Mutex? ClaimSingleInstance()
    {
        // "Local\\" keeps the name within the current logon session, so different users on the
        // same machine each get their own manager.
        var mutex = new Mutex(initiallyOwned: false, "Local\\MegaMudManager-" + DataFolder.Moniker);
        try
        {
            // A zero timeout tests ownership without waiting, so a second copy gives up at once.
            if (mutex.WaitOne(TimeSpan.Zero))
                return mutex;   // we are the only manager - keep the mutex for our lifetime
        }
        catch (AbandonedMutexException)
        {
            // The previous manager was killed without releasing it; ownership passes to us
            Log.Warn("Took over the instance lock from a manager that was killed", "main");
            // After an AbandonedMutexException the calling thread owns the mutex, so it is kept
            // like a normal acquisition.
            return mutex;
        }

        Log.Info("Another manager is already running for this data folder; focusing it", "main");
        FocusExistingManager();
        // This copy never owned the mutex, so it is disposed without calling ReleaseMutex.
        mutex.Dispose();
        return null;
    }

    private static void FocusExistingManager()
    {
        try
        {
            // Matches on the process name of this executable, so a renamed copy will not find the
            // running manager.
            using var us = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var other in System.Diagnostics.Process.GetProcessesByName(us.ProcessName))
            {
                // Every returned Process is disposed, including the ones skipped or passed by the
                // early return.
                using (other)
                {
                    // Skips this process and any copy with no main window yet, such as one still
                    // starting; the first remaining copy gets the focus.
                    if (other.Id == us.Id || other.MainWindowHandle == IntPtr.Zero) continue;
                    Win32.BringToFront(other.MainWindowHandle);
                    return;
                }
            }
        }
        catch (Exception ex) { Log.Warn("Could not focus the running manager: " + ex.Message, "main"); }
    }

    /// <summary>
    /// Finds any MegaMUD window still carrying a hosted menu and restores it.
    /// Does not restore a MegaMUD bar that was lost with its own window.
    /// </summary>
    private static int Repair()
    {
        Probe.AttachConsoleIfNeeded();
        var instances = MegaMudDiscovery.FindAll();
        Console.WriteLine($"MegaMUD windows found: {instances.Count}");

        var repaired = 0;
        foreach (var i in instances)
        {
            // True only when the window had a hosted menu that needed restoring; windows already
            // intact count as "ok".
            var did = MegaMudHost.RepairOrphanedWindow(i.WindowHandle);
            if (did) repaired++;
            Console.WriteLine($"  {(did ? "REPAIRED" : "ok      ")}  PID {i.ProcessId,-8} {i.Title}");
        }

        Console.WriteLine();
        Console.WriteLine(repaired == 0
            ? "Nothing needed repair."
            : $"Repaired {repaired} window(s). A menu lost while docked cannot be " +
              "recovered this way; restart that session to get it back.");
        return 0;
    }

    /// <summary>
    /// Puts MmpBridge.dll into MegaMUD's Sessions folder, where its LoadLibrary finds it,
    /// and adds the settings MegaMUD needs before it will answer MMP.
    /// </summary>
    private static int InstallPlugin(string megaMudExe)
    {
        Probe.AttachConsoleIfNeeded();

        // Any result other than Deployed or UpToDate gives exit code 1, so scripts can detect a
        // failed deploy.
        var outcome = PluginDeploy.EnsureMmpBridge(megaMudExe);
        Console.WriteLine($"Session plugin: {outcome}");

        return outcome is PluginDeploy.Result.Deployed or PluginDeploy.Result.UpToDate ? 0 : 1;
    }

    /// <summary>
    /// Shows what the character picker would offer. Touches nothing: no MegaMUD is started and
    /// no file is written.
    /// </summary>
    private static int ListCharacters()
    {
        Probe.AttachConsoleIfNeeded();
        var settings = AppSettings.Load();
        // The configured path goes first and may be null; the paths of running copies are added
        // after it, skipping blank ones.
        var searchOver = new List<string> { settings.MegaMudPath };
        var instances = MegaMudDiscovery.FindAll();
        searchOver.AddRange(instances.Select(i => i.ExePath).Where(p => !string.IsNullOrWhiteSpace(p)));

        Console.WriteLine("Configured MegaMUD: " + (settings.MegaMudPath ?? "(none)"));
        foreach (var dir in MegaMudConfig.CharacterDirectories(searchOver))
            Console.WriteLine("  searching " + dir);

        // Running characters are recognised only from window titles, so one whose title does not
        // carry its config name is not marked.
        var running = CharacterLibrary.RunningConfigNames(instances.Select(i => i.Title));
        var found = CharacterLibrary.Discover(searchOver, settings.ExtraCharacterFolders);

        Console.WriteLine();
        Console.WriteLine($"{found.Count} character(s), {running.Count} already running:");
        foreach (var entry in found)
        {
            var marker = running.Contains(entry.ConfigName) ? "*" : " ";
            Console.WriteLine($"  {marker} {entry.DisplayName,-22} {entry.BbsLabel,-40} {entry.LastPlayed:g}  {entry.IniPath}");
        }
        Console.WriteLine();
        Console.WriteLine("* = already running. Nothing was launched or modified.");
        return 0;
    }

    /// <summary>
    /// Pulls --datadir out of the arguments and applies it. UseRoot must run before anything else,
    /// because every other part of the program reads DataFolder's paths the moment it starts.
    /// </summary>
    private static string[] UseDataFolderFrom(string[] args)
    {
        // Every other argument keeps its original position, so the switch checks in Main still see
        // their switch at index 0.
        var kept = new List<string>(args.Length);
        for (var i = 0; i < args.Length; i++)
        {
            // The name comparison ignores case, but the folder value after it is passed through
            // unchanged.
            if (!string.Equals(args[i], "--datadir", StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(args[i]);
                continue;
            }

            // A trailing --datadir with no value is dropped after the warning and the default data
            // folder stays in use.
            if (i + 1 >= args.Length)
            {
                MessageBox.Show("--datadir needs a folder after it.", "MegaMUD Manager",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                continue;
            }

            // The pre-increment consumes the folder value so it is not kept as an argument; with
            // more than one --datadir the last one wins.
            DataFolder.UseRoot(args[++i]);
        }
        return kept.ToArray();
    }

    /// <summary>
    /// One place that knows what "something went wrong inside the manager" means, for the
    /// four different things that can detect it. Which one fires depends on which thread
    /// faulted and what the runtime decides to do about it - see SafetyPolicy.
    /// </summary>
    private static void InstallSafetyNet()
    {
        // ProcessExit also fires on a normal shutdown, so whether it releases hosted windows is
        // decided by SafetyPolicy, not here.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            Respond(FaultSource.ProcessExit, "process exit");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Respond(FaultSource.Unhandled, "unhandled exception", e.ExceptionObject as Exception);

        SystemEvents.SessionEnding += (_, e) =>
            Respond(FaultSource.SessionEnding, $"session ending ({e.Reason})");

        // ThreadException is raised only while CatchException mode is in force; without the mode
        // setting, UI-thread exceptions would go to UnhandledException instead.
        Application.ThreadException += (_, e) =>
            Respond(FaultSource.UiThread, "UI thread exception", e.Exception);
        // The mode must be set before the first window is created, which is why this runs in Main
        // ahead of the form.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
    }

    private static void Respond(FaultSource source, string reason, Exception? ex = null)
    {
        // A response other than ReportAndKeepSessions or ReleaseEverything does nothing.
        switch (SafetyPolicy.For(source))
        {
            case SafetyResponse.ReportAndKeepSessions:
                ReportButKeepSessions(reason, ex);
                break;

            case SafetyResponse.ReleaseEverything:
                try
                {
                    // Both the log write and the detach stay inside the try, because a failure in
                    // either would otherwise reach the runtime while it is already handling a
                    // fault.
                    Log.Warn($"Releasing hosted windows: {reason}" + (ex is null ? "" : $": {ex.Message}"), "safety");
                    MegaMudHost.DetachAllHostedWindows();
                }
                catch { /* we are probably already failing - never let this throw back at the runtime */ }
                break;
        }
    }

    /// <summary>
    /// A fault on the UI thread does not mean the docked sessions are broken, so releasing them
    /// is a decision for the person at the screen rather than something done behind their back.
    ///
    /// Yes continues: the exception no longer takes the process down.
    /// No releases every session to the desktop and closes the manager.
    /// </summary>
    private static void ReportButKeepSessions(string reason, Exception? ex)
    {
        Log.Error($"{reason}; sessions left docked", ex, "safety");

        try
        {
            // Falls back to the reason text when no exception object came with the event.
            var detail = ex?.Message ?? reason;
            // Yes is the default button, so pressing Enter keeps the sessions docked.
            var choice = MessageBox.Show(
                "Something went wrong inside the manager:\n\n" +
                $"{detail}\n\n" +
                "Your sessions are still open and still docked.\n\n" +
                "Continue?  Yes to carry on, No to release every session to the desktop and close the manager.",
                "MegaMUD Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

            if (choice == DialogResult.No)
            {
                Log.Warn("User chose to release sessions and close after a UI fault", "safety");
                MegaMudHost.DetachAllHostedWindows();
                // Detaching before Exit returns the sessions to the desktop before the host
                // windows close.
                Application.Exit();
            }
        }
        catch (Exception reportEx)
        {
            // We are inside the runtime's own exception path - never let a failure in reporting
            // it throw back at the runtime.
            Log.Error("Could not report the UI thread exception", reportEx, "safety");
        }
    }

    /// <summary>
    /// Yields a runnable MegaMUD program, or <see langword="null"/> when the user gave us
    /// nothing to run. Order: explicit argument → remembered path → file dialog.
    /// </summary>
    private static string? ResolveMegaMudPath(string[] args)
    {
        var settings = AppSettings.Load();

        // Only the first argument is treated as a path; an argument that is not runnable still
        // falls through to the saved path.
        if (args.Length >= 1 && AppSettings.IsRunnable(args[0]))
        {
            // Explicit argument wins and is remembered for next time
            if (!string.Equals(settings.MegaMudPath, args[0], StringComparison.OrdinalIgnoreCase))
            {
                settings.MegaMudPath = args[0];
                // A failed save only loses the remembered path; this launch still uses the
                // argument.
                try { settings.Save(); }
                catch (Exception ex) { Log.Warn("Could not remember the MegaMUD path: " + ex.Message, "main"); }
            }
            return args[0];
        }

        if (args.Length >= 1)
            MessageBox.Show("That is not a program this can run:\n" + args[0], "MegaMUD Manager",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

        if (settings.HasValidPath)
            return settings.MegaMudPath;

        MessageBox.Show(
            "Select your megamud.exe.\n\n" +
            "MegaMUD is not distributed with this application; you need your own copy.",
            "Locate MegaMUD", MessageBoxButtons.OK, MessageBoxIcon.Information);

        using var dialog = new OpenFileDialog
        {
            Title = "Locate megamud.exe",
            Filter = "MegaMUD (megamud.exe)|megamud.exe|Executables (*.exe)|*.exe",
            CheckFileExists = true,
        };

        if (dialog.ShowDialog() != DialogResult.OK)
            return null;

        settings.MegaMudPath = dialog.FileName;
        // Unlike the argument path above, a failed save here is not caught and stops the start-up.
        settings.Save();
        return dialog.FileName;
    }
}
