using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;

namespace MegaMudManager;

public sealed class MainForm : Form
{
    private readonly ClosableTabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _statusLabel = new() { Text = "Ready" };
    private readonly WindowDragWatcher _dragWatcher = new();
    private readonly System.Windows.Forms.Timer _dragTracker = new() { Interval = 100 };
    private readonly DropOverlay _overlay = new();
    private readonly WelcomePanel _welcome = new();
    private readonly PluginBridge _bridge = new();

    private readonly System.Windows.Forms.Timer _zOrderKeeper = new() { Interval = 500 };

    /// <summary>
    /// Process ids of the docked sessions, republished on every title poll for the MMP poll
    /// thread, which reads it off the UI thread.
    /// </summary>
    private volatile HashSet<int> _dockedPids = [];
    private readonly AutoResetEvent _mmpPollWake = new(false);
    private readonly Dictionary<nint, SessionStatus> _lastStatus = [];
    private readonly System.Windows.Forms.Timer _titlePoll = new() { Interval = 1500 };
    private readonly System.Windows.Forms.Timer _figurePoll = new() { Interval = 5000 };
    private readonly Dictionary<nint, Watched> _watching = [];
    /// <summary>
    /// The windows of tabs taken out of the strip to be quit, until the quit records their end:
    /// their hosts let go of the windows first, and the watch leaves those windows to the quit.
    /// </summary>
    private readonly Dictionary<SessionTab, nint> _quitting = [];
    private readonly DangerWatch _danger = new();
    private readonly TraceWatch _traces = new();
    private readonly DisconnectWatch _drops = new();
    private readonly Dictionary<nint, bool> _lastConnected = [];
    private TabHotkeys? _hotkeys;
    private CharacterLauncherDialog? _openDialog;
    private nint _recentlyTornOff;
    private DateTime _tornOffAt;
    private readonly System.Windows.Forms.Timer _layoutSave = new() { Interval = 750 };
    private string _exePath;

    private SessionMonitorForm _monitor;

    private static readonly bool PluginFeedShippable;
    private bool _pluginDeployFailed;
    private ToolStripMenuItem? _installPluginItem;
    private MudqolDashboardForm? _mudqolDashboard;
    private Form? _historyWindow;
    private HistoryPanel? _historyPanel;
    private bool _flashing;
    private const int IDYES = 6;   // the Yes result / control id of a Win32 message box
    private bool _restoringLayout;
    private int _previewAskedAt;
    private bool _previewsOn;
    private SessionTab? _active;
    private volatile bool _mmpPollStop;
    private const int MinMmpPollMs = 50;
    private int _watchPass;
    private ToolStripMenuItem? _commandBarMenuItem;

    private const int WM_DWMSENDICONICTHUMBNAIL = 0x0323;
    private const int WM_DWMSENDICONICLIVEPREVIEWBITMAP = 0x0326;

    public MainForm(string exePath)
    {
        _exePath = exePath;
        Text = "MegaMUD Manager v" + AppVersion.Current;
        // The setting must exist before the first tab: sessions build their command bar in
        // their constructor, reading this.
        SessionTab.CommandBarWanted = AppSettings.Load().CommandBar;
        ClientSize = new Size(1100, 800);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        _monitor = BuildMonitor();

        _tabs.Selected += (_, e) =>
        {
            // The active page is set before the monitor and the status line are updated, so both
            // see the new tab.
            SetActivePage(e.TabPage as SessionTab);
            // Tolerate the monitor being disposed by the time this event lands.
            if (e.TabPage is SessionTab chosenTab && !_monitor.IsDisposed)
            {
                _monitor.SelectSession(chosenTab.Host.WindowHandle);
            }
            if (e.TabPage is SessionTab statusTab)
            {
                ShowSessionStatus(statusTab);
            }
            SyncMudqolDashboard();
        };
        _tabs.TabCloseRequested += (_, page) => QuitSession(page);
        _tabs.TabTornOff += (_, page) => TearOffTab(page);
        // Registered before the bridges come up, so the first action is not dropped.
        MmpBridges.ActionSink = OnMmpAction;
        MmpBridges.WakeSink = OnMmpWake;
        // Releasing a session to the desktop is the same as tearing the tab off.
        _tabs.TabReleaseRequested += (_, page) => TearOffTab(page);
        // The status dot: plugin feed live, else connected or offline. Read at paint time.
        _tabs.DotColour = page =>
        {
            if (page is not SessionTab t) return Theme.Muted;
            // Whether a pid's feed is live is checked at paint time. A tab whose process is
            // unknown skips the feed check.
            if (t.Host.Process?.Id is { } pid && (_bridge?.FeedFor(pid)?.IsLive(DateTime.UtcNow) ?? false))
                return Theme.Plugin;
            // A window never seen by the connection check is drawn as online, since true is the
            // default.
            return _lastConnected.GetValueOrDefault(t.Host.WindowHandle, true) ? Theme.Online : Theme.Offline;
        };
        _hotkeys = new TabHotkeys(ForegroundIsOurs,
            () => _tabs.TabCount,
            index =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                // Hotkeys fire from outside the UI thread, so the work is posted. A form closing
                // between the check and the post throws ObjectDisposedException, which is ignored.
                try { BeginInvoke(new Action(() => ActivateTab(index))); } catch (ObjectDisposedException) { }
            },
            forward =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(() => CycleTab(forward))); } catch (ObjectDisposedException) { }
            },
            () =>
            {
                if (IsDisposed || !IsHandleCreated) return;
                try { BeginInvoke(new Action(CommandBarShortcut)); } catch (ObjectDisposedException) { }
            });

        _status.Items.Add(_statusLabel);
        // Keeps the status text in the theme's colour whatever set it before.
        _statusLabel.TextChanged += (_, _) => _statusLabel.ForeColor = Theme.Foreground;
        _tabs.TipFor = page => page is SessionTab t ? BuildTabTip(t) : null;
        // The welcome placard and the tab strip claim the same pixels between them.
        _tabs.ControlAdded += (_, _) => UpdateWelcomeVisibility();
        // Deferred until the removal has completed, so the tab count is read afterwards.
        _tabs.ControlRemoved += (_, _) => BeginInvoke(new Action(UpdateWelcomeVisibility));
        _welcome.OpenCharacterRequested += (_, _) => OpenCharacter();
        _welcome.ImportRequested += (_, _) => ImportSessions();
        _welcome.MonitorRequested += (_, _) => ShowMonitor();
        Controls.Add(_tabs);
        Controls.Add(_welcome);
        Controls.Add(_status);

        BuildMenu();
        UpdateWelcomeVisibility();
        SetUpDragToDock();
        _tabs.TabTornOff += (_, _) => SaveLayout();
        Theme.Apply(this);
        StartZOrderKeeper();
        StartLayoutSaver();
        StartTitlePolling();
        StartFigurePoll();
        StartMmpPolling();
        RecoverFromPreviousRun();
        Log.MinimumLevel = AppSettings.Load().VerboseLogging ? LogLevel.Debug : LogLevel.Info;
        StatsParser.Catalogue = MegaMudMessages.Load(MegaMudMessages.FilesFor(exePath));
        MegaMudStatsReader.Cleared += (_, e) =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => RecordCleared(e.Item1, e.Item2, e.Item3))); }
            catch (ObjectDisposedException) { }
        };
        UnblockHelpFile();
        StartPluginBridge();
        StartMmpBridge();
        Watchdog.Launch();
        Log.Info("Manager started, MegaMUD at " + exePath, "main");
    }

    /// <summary>
    /// Puts back the MegaMUD windows that an earlier version hid, for every running session
    /// this manager does not hold in a tab.
    /// </summary>
    private void GiveBackAnyWindowsWeHid()
    {
        int given = 0;
        int sessions = 0;
        try
        {
            foreach (RunningInstance instance in MegaMudDiscovery.FindAll())
            {
                // Sessions held in a tab are left alone; only windows of sessions outside this
                // manager are shown again.
                if (TabFor(instance.WindowHandle) is not null) continue;

                int n = MegaMudWindows.ShowHiddenSelected(instance.WindowHandle);
                if (n > 0) { given += n; sessions++; }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Could not put back hidden statistics windows: " + ex.Message, "figures");
            // After a failure, no count is logged, because the tally would be incomplete.
            return;
        }
        if (given > 0)
        {
            Log.Info($"Put back {given} of MegaMUD's own window(s) across {sessions} session(s) " +
                "that an earlier version had hidden", "figures");
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Win32.UseDarkTitleBar(Handle, Theme.Current.IsDark);
        _previewsOn = AppSettings.Load().SessionPreviews;
        if (_previewsOn) Win32.SupplyOwnPreviews(Handle, true);
        // The previous session is restored before the hidden windows are given back, so that
        // windows reclaimed into tabs are skipped by TabFor there.
        RestorePreviousSession(prompt: true);
        GiveBackAnyWindowsWeHid();
        ShowMonitor();
        Win32.BringToFront(Handle);
        Activate();
        CheckForUpdatesAsync(startup: true);
        // _pluginDeployFailed is set during construction by StartMmpBridge. The offer waits until
        // now so its dialog has a visible window to sit over.
        if (_pluginDeployFailed) OfferPluginInstall(true);

        // Once, at the first idle pass after the form shows.
        Application.Idle += KickMonitorAlignment;
    }

    private void KickMonitorAlignment(object? sender, EventArgs e)
    {
        // The handler unsubscribes itself, so the alignment runs at the first idle pass only.
        Application.Idle -= KickMonitorAlignment;
        if (IsDisposed) return;
        SyncDockedWindows();
    }

    /// <summary>
    /// MegaMUD ships `MegaMud.chm`, a compiled HTML help file - and Windows refuses to open one
    /// that arrived over the internet, raising a "Help File Blocked" dialog at launch. A file's
    /// origin is recorded in its `Zone.Identifier` alternate data stream; removing that stream
    /// lets the help open normally.
    /// </summary>
    private void UnblockHelpFile()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_exePath);
            if (dir is null) return;
            string help = Path.Combine(dir, "MegaMud.chm");
            if (File.Exists(help) && Win32.DeleteFileW(help + ":Zone.Identifier"))
                Log.Info("Unblocked MegaMud.chm; the 'Help File Blocked' startup dialog will stop", "main");
        }
        catch (Exception ex)
        {
            // A locked or foreign-owned file. Not worth a visible warning.
            Log.Debug("Unblock help file: " + ex.Message, "main");
        }
    }

    /// <summary>
    /// Starts the in-process plugin feed, when it is shippable and enabled in the settings.
    /// </summary>
    private void StartPluginBridge()
    {
        // This is a static flag with no assignment shown, so it keeps its default of false.
        if (!PluginFeedShippable) return;

        if (!AppSettings.Load().PluginFeed) return;
        try
        {
            // The stats lookup is set before the bridge starts, so tabs querying it find the feed
            // as soon as it exists.
            SessionTab.PluginStatsFor = pid => _bridge.FeedFor(pid)?.Stats;
            _bridge.Start();
            PluginDeploy.Result deployed = PluginDeploy.Ensure(_exePath);
            Log.Info($"Plugin bridge on; deploy={deployed}", "plugin");
        }
        catch (Exception ex)
        {
            Log.Warn("Plugin bridge did not start: " + ex.Message, "plugin");
        }
    }

    /// <summary>
    /// The MMP server. Independent of the poll plugin: the session monitor and the command
    /// bar run on it.
    /// </summary>
    private void StartMmpBridge()
    {
        if (!AppSettings.Load().MmpBridge)
        {
            MmpBridges.Enabled = false;
            Log.Info("MMP bridge disabled by settings (mmpBridge=false)", "mmp");
            return;
        }
        try
        {
            PluginDeploy.Result deployed = PluginDeploy.EnsureMmpBridge(_exePath);
            Log.Info($"MMP bridge on; plugin deploy={deployed}", "mmp");
            // The result is kept for OnShown, which offers the elevated install when the deploy
            // failed.
            _pluginDeployFailed = deployed == PluginDeploy.Result.Failed;
        }
        catch (Exception ex)
        {
            // The pipe server still runs: a script placed by other means still reaches it.
            Log.Warn("MMP plugin deploy failed: " + ex.Message, "mmp");
            _pluginDeployFailed = true;
        }
    }

    /// <summary>
    /// Offers to install the session plugin when it could not be written next to MegaMUD -
    /// typically because MegaMUD lives in a protected folder. At startup the user is asked
    /// whether to install; from the menu, to confirm.
    /// </summary>
    private void OfferPluginInstall(bool atStartup)
    {
        string folder = Path.GetDirectoryName(_exePath) ?? _exePath;
        _statusLabel.Text = "The session plugin is not installed - live figures, the command bar and the in-game Manager menu are unavailable.";
        _statusLabel.ForeColor = Theme.Warning;
        if (_installPluginItem is not null) _installPluginItem.Visible = true;

        // At startup, the install goes ahead only on Yes. From the menu it goes ahead only on OK.
        if (atStartup && Ask("The manager could not put its session plugin next to MegaMUD:\n\n" + folder +
                "\n\nWindows refused the write, which usually means MegaMUD lives in a protected folder such as Program Files." +
                "\n\nWithout it, sessions have no live figures, no command bar and no Manager menu inside MegaMUD." +
                "\n\nInstall it now? Windows will ask for permission once.",
                "Session plugin not installed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        if (!atStartup && Ask("Install the session plugin into " + folder + "?\n\nWindows will ask for permission once.",
                "Install Session Plugin", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

        InstallPluginElevated();
    }

    /// <summary>
    /// Runs the manager's own binary elevated with <c>--installplugin</c>, waits for it and
    /// reports what happened.
    /// </summary>
    private void InstallPluginElevated()
    {
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            start.ArgumentList.Add("--installplugin");
            start.ArgumentList.Add(_exePath);
            using Process? installer = Process.Start(start);
            if (installer is null) return;
            // The wait is bounded at 30 s. HasExited guards ExitCode, which cannot be read while
            // the installer is still running.
            installer.WaitForExit(30000);
            if (installer.HasExited && installer.ExitCode == 0)
            {
                _pluginDeployFailed = false;
                if (_installPluginItem is not null) _installPluginItem.Visible = false;
                _statusLabel.Text = "Session plugin installed. Reopen a MegaMUD session to load it.";
                Log.Info("Session plugin installed with elevation", "mmp");
            }
            else
            {
                _statusLabel.Text = "The session plugin still could not be installed; see the log.";
                _statusLabel.ForeColor = Theme.Warning;
                Log.Warn("Elevated plugin install did not succeed", "mmp");
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The UAC prompt was declined.
            Log.Info("Elevated plugin install was declined", "mmp");
        }
        catch (Exception ex)
        {
            Log.Warn("Could not start the elevated plugin install: " + ex.Message, "mmp");
        }
    }

    /// <summary>
    /// Shows a message box owned by a hidden form at the centre of this window, so the box
    /// appears over the manager rather than wherever a parentless dialog would land.
    /// </summary>
    private DialogResult Ask(string text, string caption,
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.Information,
        MessageBoxDefaultButton preferred = MessageBoxDefaultButton.Button1)
    {
        using Form owner = new() { StartPosition = FormStartPosition.Manual };
        // The 1×1 borderless owner is placed at the centre of this window and made topmost. The
        // message box centres on its owner, and the owner is closed whatever the result.
        owner.Location = new Point(Bounds.X + Bounds.Width / 2, Bounds.Y + Bounds.Height / 2);
        owner.Size = new Size(1, 1);
        owner.FormBorderStyle = FormBorderStyle.None;
        owner.ShowInTaskbar = false;
        owner.TopMost = true;
        owner.Show();
        try { return MessageBox.Show(owner, text, caption, buttons, icon, preferred); }
        finally { owner.Close(); }
    }

    /// <summary>
    /// Saves which sessions are open and which one is selected; a non-empty set is also kept
    /// as the restore point.
    /// </summary>
    private void SaveLayout()
    {
        // SelectedIndex is -1 when no tab is selected, and it is stored as 0 instead.
        var layout = new SessionLayout { SelectedIndex = Math.Max(0, _tabs.SelectedIndex) };
        foreach (TabPage page in _tabs.TabPages)
        {
            if (page is SessionTab tab) layout.Sessions.Add(tab.ToRestoredSession());
        }
        layout.Save();
        // The restore point is overwritten only by a non-empty set. Closing every tab therefore
        // leaves the last real set available to restore.
        if (layout.Sessions.Count > 0) layout.Save(SessionLayout.RestorePointPath);
    }

    /// <summary>
    /// Reclaims the sessions of the previous layout that are still running, and offers to
    /// relaunch those that are not.
    /// </summary>
    private void RestorePreviousSession(bool prompt)
    {
        SessionLayout layout = SessionLayout.Load();
        // When the current layout is empty, perhaps because every tab was closed, the restore
        // point is used instead.
        if (layout.Sessions.Count == 0) layout = SessionLayout.Load(SessionLayout.RestorePointPath);
        if (layout.Sessions.Count == 0) return;

        RestorePlan plan = layout.BuildPlan(MegaMudDiscovery.FindAll());
        if (plan.IsEmpty)
        {
            _statusLabel.Text = plan.Lost.Count > 0
                ? $"Previous session had {plan.Lost.Count} tab(s), none still running."
                : "Ready";
            return;
        }

        int reclaimed = 0;
        int relaunched = 0;
        // Sessions are added in the background while restoring; see AddTab.
        _restoringLayout = true;
        try
        {
            foreach (var (saved, instance) in plan.Reclaimable)
            {
                try
                {
                    Adopt(instance, saved);
                    reclaimed++;
                }
                catch (Exception ex) { Log.Error("Could not reclaim " + saved.Config, ex, "layout"); }
            }

            if (plan.Relaunchable.Count > 0)
            {
                string names = string.Join(", ", plan.Relaunchable
                    .Select(s => s.Label ?? s.ProfileName ?? $"{s.Host}:{s.Port}").Take(8));
                // With prompt false, the not-running sessions are relaunched without asking. The
                // names shown in the question are capped at eight.
                if (!prompt || Ask($"Restore {plan.Relaunchable.Count} session(s) that are no longer running?\n\n{names}\n\n" +
                        "This starts MegaMUD and logs each character in again.",
                        "Restore Previous Session", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    foreach (RestoredSession saved in plan.Relaunchable)
                    {
                        if (RelaunchSaved(saved)) relaunched++;
                    }
                }
            }
        }
        finally { _restoringLayout = false; }

        // The saved selection is used only while it is still in range, because fewer tabs may have
        // come back than were saved.
        if (layout.SelectedIndex >= 0 && layout.SelectedIndex < _tabs.TabCount)
            _tabs.SelectedIndex = layout.SelectedIndex;
        else if (_tabs.TabCount > 0 && _tabs.SelectedTab is null)
            _tabs.SelectedIndex = 0;

        // Each tab is told whether it is the selected one explicitly, because tabs added during
        // the restore were never selected.
        foreach (SessionTab tab in _tabs.TabPages.OfType<SessionTab>())
            tab.SetActive(ReferenceEquals(tab, _tabs.SelectedTab));

        if (_tabs.SelectedTab is SessionTab selected)
        {
            // This is posted so it runs after the selection change has been laid out.
            BeginInvoke(new Action(() =>
            {
                if (selected.IsDisposed) return;
                selected.Host.SyncPosition();
                selected.Host.BringForward(Handle);
            }));
        }

        // This is a one-shot, 700 ms after the restore, that realigns every docked window once the
        // restored windows have settled. The timer stops and disposes itself on its first tick.
        var settle = new System.Windows.Forms.Timer { Interval = 700 };
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            settle.Dispose();
            if (!IsDisposed) SyncDockedWindows();
        };
        settle.Start();

        // The layout is saved once here because AddTab skipped its own save during the restore.
        SaveLayout();
        _statusLabel.Text = $"Restored {reclaimed} running session(s)" +
            (relaunched > 0 ? $", relaunched {relaunched}" : "") +
            (plan.Lost.Count > 0 ? $", {plan.Lost.Count} no longer available" : "") + ".";
        Log.Info(_statusLabel.Text, "layout");
    }

    private bool RelaunchSaved(RestoredSession saved)
    {
        if (!SessionLayout.CanRelaunch(saved)) return false;
        try
        {
            AddTab(new SessionTab(saved.ExePath ?? _exePath, saved.IniPath,
                saved.Label ?? saved.Character ?? saved.Config ?? "MegaMUD"));
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not relaunch " + (saved.Config ?? saved.Label), ex, "layout");
            return false;
        }
    }

    /// <summary>
    /// Fills the Previous Sessions menu: the restore point as a whole, then each recently
    /// closed session that is not already docked.
    /// </summary>
    private void RebuildPreviousSessions(ToolStripMenuItem menu)
    {
        menu.DropDownItems.Clear();
        SessionLayout restorePoint = SessionLayout.Load(SessionLayout.RestorePointPath);
        SessionLayout recent = SessionLayout.Load(SessionLayout.RecentPath);

        var dockedInis = new HashSet<string>(
            _tabs.TabPages.OfType<SessionTab>()
                .Select(t => t.CharacterIni)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => NormalizePath(p!)),
            StringComparer.OrdinalIgnoreCase);
        // Recent entries with no character file cannot be matched to a docked tab, so they are
        // always listed.
        List<RestoredSession> closed = recent.Sessions
            .Where(s => string.IsNullOrWhiteSpace(s.IniPath) || !dockedInis.Contains(NormalizePath(s.IniPath!)))
            .ToList();

        if (restorePoint.Sessions.Count == 0 && closed.Count == 0)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem("(no previous sessions)") { Enabled = false });
            return;
        }

        if (restorePoint.Sessions.Count > 0)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem($"Restore &all ({restorePoint.Sessions.Count})", null,
                (_, _) => RestorePreviousSession(prompt: true)));
        }

        if (closed.Count > 0)
        {
            if (menu.DropDownItems.Count > 0) menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(new ToolStripMenuItem("Recently closed") { Enabled = false });
            IReadOnlyList<RunningInstance> running = MegaMudDiscovery.FindAll();
            foreach (RestoredSession session in closed)
            {
                bool isRunning = SessionLayout.FindMatch(session, running) is not null;
                menu.DropDownItems.Add(new ToolStripMenuItem(DescribePreviousSession(session, isRunning), null,
                    (_, _) => RestoreOne(session)));
            }
        }
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // A path that cannot be made absolute is kept as given, so it still takes part in the
        // comparison.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>
    /// Puts sessions at the top of the recently-closed list, replacing older entries for the
    /// same character and keeping at most twenty.
    /// </summary>
    private static void RecordRecentlyClosed(params RestoredSession[] sessions)
    {
        if (sessions.Length == 0) return;
        try
        {
            SessionLayout recent = SessionLayout.Load(SessionLayout.RecentPath);
            // Entries are inserted at the top in reverse, so the first session passed ends up
            // first in the list. Each earlier entry for the same character is removed before its
            // replacement goes in, which leaves no duplicates.
            foreach (RestoredSession session in Enumerable.Reverse(sessions))
            {
                recent.Sessions.RemoveAll(e => SessionLayout.SameCharacter(e, session));
                recent.Sessions.Insert(0, session);
            }
            // The list is trimmed to 20 entries after insertion, so the oldest entries fall off
            // the end.
            if (recent.Sessions.Count > 20)
                recent.Sessions.RemoveRange(20, recent.Sessions.Count - 20);
            recent.Save(SessionLayout.RecentPath);
        }
        catch (Exception ex) { Log.Warn("Could not record recently-closed sessions: " + ex.Message, "layout"); }
    }

    private static string DescribePreviousSession(RestoredSession s, bool running)
    {
        string name = s.Character ?? s.Label ?? s.Config ?? "session";
        var sb = new StringBuilder(name.TrimStart('*', ' '));
        if (!string.IsNullOrWhiteSpace(s.Config) && !string.Equals(s.Config, name, StringComparison.OrdinalIgnoreCase))
            sb.Append("   [").Append(s.Config).Append(']');
        if (!string.IsNullOrWhiteSpace(s.Host))
            sb.Append("   ").Append(s.Host);
        sb.Append(running ? "   · running" : "   · closed");
        return sb.ToString();
    }

    private void RestoreOne(RestoredSession saved)
    {
        ArgumentNullException.ThrowIfNull(saved);
        string name = saved.Label ?? saved.Character ?? saved.Config ?? "session";
        RunningInstance? match = SessionLayout.FindMatch(saved, MegaMudDiscovery.FindAll());
        if (match is not null)
        {
            Adopt(match, saved);
            return;
        }
        if (SessionLayout.CanRelaunch(saved))
        {
            _statusLabel.Text = RelaunchSaved(saved) ? "Restored " + name + "." : "Could not restore " + name + ".";
            return;
        }
        _statusLabel.Text = name + " is no longer running and cannot be started again.";
    }

    /// <summary>
    /// Lets a MegaMUD window dragged over the manager be dropped onto it to dock it.
    /// </summary>
    private void SetUpDragToDock()
    {
        _dragTracker.Tick += (_, _) => UpdateDropFeedback(Win32.CursorPosition);

        _dragWatcher.DragStarted += (_, e) =>
        {
            _statusLabel.Text = "Drag over the manager and release to dock this session.";
            _dragTracker.Start();
            Log.Debug($"Drag started on HWND 0x{e.WindowHandle:X}", "main");
        };

        _dragWatcher.DragEnded += (_, e) =>
        {
            _dragTracker.Stop();
            _overlay.HideOverlay();
            _tabs.ShowDropTarget = false;

            // Window moves can deliver a stray mouse-up after
            // the drag actually finished. A window we just tore off cannot legitimately be
            // dropped onto ourselves a few hundred ms later, so any drop that close in time is
            // the move finishing late, not a real re-dock.
            if (e.WindowHandle == _recentlyTornOff && DateTime.UtcNow - _tornOffAt < TimeSpan.FromSeconds(4))
            {
                _recentlyTornOff = IntPtr.Zero;
                _statusLabel.Text = "Released to the desktop.";
                Log.Debug($"Ignoring drop of HWND 0x{e.WindowHandle:X}; just torn off", "main");
                return;
            }

            bool dropped = IsOverDropZone(e.CursorPosition);
            Log.Debug($"Drag ended at {e.CursorPosition}; over manager = {dropped}", "main");

            if (!dropped)
            {
                _statusLabel.Text = "Ready";
                return;
            }

            Log.Info($"HWND 0x{e.WindowHandle:X} dropped on the manager", "main");
            AdoptByHandle(e.WindowHandle);
        };

        _dragWatcher.Start();
    }

    private void UpdateDropFeedback(Point cursor)
    {
        bool over = IsOverDropZone(cursor);
        _tabs.ShowDropTarget = over;
        if (over)
            _overlay.ShowOver(Bounds);
        else
            _overlay.HideOverlay();
    }

    private bool IsOverDropZone(Point screenPoint)
    {
        if (WindowState == FormWindowState.Minimized || !Visible) return false;
        return Bounds.Contains(screenPoint);
    }

    private void BuildMenu()
    {
        var strip = new MenuStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        var burger = new HamburgerMenuItem();

        void Add(string text, Action act, Keys keys = Keys.None)
            => burger.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) => act()) { ShortcutKeys = keys });

        Add("&Open Character...", OpenCharacter, Keys.Control | Keys.T);
        Add("&Import Running Sessions...", ImportSessions, Keys.Control | Keys.I);
        var previous = new ToolStripMenuItem("Previous &Sessions");
        previous.DropDownOpening += (_, _) => RebuildPreviousSessions(previous);
        burger.DropDownItems.Add(previous);
        burger.DropDownItems.Add(new ToolStripSeparator());
        BuildMudqolMenu(burger);
        burger.DropDownItems.Add(new ToolStripSeparator());
        Add("&Quit Session", () => _tabs.RequestCloseSelected(), Keys.Control | Keys.W);
        Add("Quit A&ll Sessions", () => _ = CloseAllSessions());
        Add("&Release Session to Desktop", () =>
        {
            if (ActiveTab is { } tab) TearOffTab(tab);
        });
        Add("Release All to &Desktop", ReleaseAllToDesktop);
        burger.DropDownItems.Add(new ToolStripSeparator());
        Add("Session &Monitor Window", ShowMonitor, Keys.Control | Keys.M);
        Add("Session &History", ShowHistory, Keys.Control | Keys.H);

        var commandBar = new ToolStripMenuItem("Command &Input Bar")
        {
            CheckOnClick = true,
            Checked = SessionTab.CommandBarWanted,
            ShortcutKeyDisplayString = "Ctrl+B",
            ToolTipText = "One input line under each bridged session, typed into instead of the game - sent through the plugin, so the terminal never pauses its scroll for a half-typed command."
        };
        _commandBarMenuItem = commandBar;
        commandBar.CheckedChanged += (_, _) => ApplyCommandBar(commandBar.Checked);
        burger.DropDownItems.Add(commandBar);
        BuildWindowLayoutMenu(burger);
        burger.DropDownItems.Add(new ToolStripSeparator());

        _installPluginItem = new ToolStripMenuItem("Install Session &Plugin...", null, (_, _) => OfferPluginInstall(false))
        {
            Visible = false
        };
        burger.DropDownItems.Add(_installPluginItem);
        BuildThemeMenu(burger);
        Add("Check for &Updates…", () => _ = CheckForUpdatesAsync(false));
        Add("Open Log &Folder", OpenLogFolder);
        burger.DropDownItems.Add(new ToolStripSeparator());
        Add("E&xit", Close);

        strip.Items.Add(burger);
        Controls.Add(strip);
        MainMenuStrip = strip;
    }

    /// <summary>
    /// MUDQOL's own commands, one menu item each; those that take arguments ask for them.
    /// </summary>
    private void BuildMudqolMenu(ToolStripMenuItem burger)
    {
        ToolStripMenuItem menu = new("MUD&QOL");
        foreach (MudqolCommand cmd in MudqolCommands.All)
        {
            ToolStripMenuItem item = new(
                cmd.WantsArgs ? $"{cmd.Name} {cmd.Args}..." : cmd.Name, null,
                (_, _) => SendMudqolCommand(cmd));
            item.ToolTipText = cmd.Description;
            menu.DropDownItems.Add(item);
        }
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem("&Dashboard...", null, (_, _) => ShowMudqolDashboard()));
        burger.DropDownItems.Add(menu);
    }

    /// <summary>
    /// Queues a MUDQOL command on the active session's own MMP bridge.
    /// </summary>
    private void SendMudqolCommand(MudqolCommand cmd)
    {
        int? pid = ActiveTab?.Host.Process?.Id;
        if (pid is null) return;
        MmpBridge? bridge = MmpBridges.For(pid.Value);
        if (bridge is null || !bridge.CanSendCommands)
        {
            MessageBox.Show(this, "This session has no MMP bridge that can send commands.",
                "MUDQOL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string? arg = null;
        if (cmd.WantsArgs)
        {
            arg = TextPrompt.Ask(this, cmd.Name, $"{cmd.Description} — {cmd.Args}:");
            if (arg is null) return;   // cancelled
        }
        // Through the board, as the dashboard sends, so the answer is kept as the command's tile.
        if (!MudqolBoard.Send(bridge, cmd.Name, arg ?? ""))
            MessageBox.Show(this, "The command could not be queued — the ring is full or the bridge has gone.",
                "MUDQOL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// One dashboard for every bridged session, opened on demand.
    /// </summary>
    private void ShowMudqolDashboard()
    {
        if (_mudqolDashboard is null || _mudqolDashboard.IsDisposed)
            _mudqolDashboard = new MudqolDashboardForm { AllBridges = MmpBridges.AllAlive };
        SyncMudqolDashboard();
        _mudqolDashboard.Show();
        if (_mudqolDashboard.WindowState == FormWindowState.Minimized)
            _mudqolDashboard.WindowState = FormWindowState.Normal;
        _mudqolDashboard.BringToFront();
    }

    private void SyncMudqolDashboard()
    {
        if (_mudqolDashboard is null || _mudqolDashboard.IsDisposed) return;
        SessionTab? tab = ActiveTab;
        if (tab?.Host.Process?.Id is { } pid)
            _mudqolDashboard.SetSession(pid, tab.Text.TrimStart('*', ' '));
        else
            _mudqolDashboard.SetSession(0, "");
    }

    private SessionTab? ActiveTab => _tabs.SelectedTab as SessionTab;

    private void BuildThemeMenu(ToolStripMenuItem burger)
    {
        var theme = new ToolStripMenuItem("&Theme");
        burger.DropDownItems.Add(theme);
        theme.DropDownOpening += (_, _) =>
        {
            theme.DropDownItems.Clear();
            foreach (Palette p in Theme.All)
            {
                theme.DropDownItems.Add(new ToolStripMenuItem(p.Name, null, (_, _) => SwitchTheme(p))
                {
                    Checked = ReferenceEquals(Theme.Current, p)
                });
            }
        };
    }

    /// <summary>Re-skins everything immediately and remembers the choice.</summary>
    private void SwitchTheme(Palette palette)
    {
        // Choosing the current palette again does nothing, and nothing is saved.
        if (ReferenceEquals(Theme.Current, palette)) return;
        Theme.Use(palette);

        // Every open form - the monitor and the stats window included.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
        {
            Theme.Apply(form);
            if (form.IsHandleCreated) Win32.UseDarkTitleBar(form.Handle, palette.IsDark);
            form.Invalidate(invalidateChildren: true);
        }

        try
        {
            AppSettings s = AppSettings.Load();
            s.ThemeName = palette.Name;
            s.Save();
        }
        catch (Exception ex) { Log.Warn("Could not remember the theme choice: " + ex.Message, "theme"); }

        _statusLabel.Text = palette.Name + " theme.";
    }

    private void BuildWindowLayoutMenu(ToolStripMenuItem burger)
    {
        var layouts = new ToolStripMenuItem("&Window Layout");
        burger.DropDownItems.Add(layouts);
        layouts.DropDownOpening += (_, _) =>
        {
            layouts.DropDownItems.Clear();
            layouts.DropDownItems.Add(new ToolStripMenuItem("&Tile Desktop Sessions", null,
                (_, _) => ArrangeDesktopSessions(tile: true)));
            layouts.DropDownItems.Add(new ToolStripMenuItem("&Cascade Desktop Sessions", null,
                (_, _) => ArrangeDesktopSessions(tile: false)));
            layouts.DropDownItems.Add(new ToolStripSeparator());
            layouts.DropDownItems.Add(new ToolStripMenuItem("&Save Current Layout...", null,
                (_, _) => SaveCurrentLayout()));
            List<LayoutPreset> saved = WindowLayouts.Load();
            if (saved.Count > 0)
            {
                layouts.DropDownItems.Add(new ToolStripSeparator());
                foreach (LayoutPreset preset in saved)
                {
                    layouts.DropDownItems.Add(new ToolStripMenuItem(preset.Name, null,
                        (_, _) => ApplyLayout(preset)));
                }
            }
        };
    }

    /// <summary>
    /// MegaMUD windows on the desktop - every one running except those already docked here,
    /// each with its session name and window bounds.
    /// </summary>
    private List<(RunningInstance Instance, string Name, Rectangle Bounds)> DesktopSessions()
    {
        var docked = _tabs.TabPages.OfType<SessionTab>()
            .Select(t => t.Host.WindowHandle).ToHashSet();
        var found = new List<(RunningInstance Instance, string Name, Rectangle Bounds)>();
        foreach (RunningInstance instance in MegaMudDiscovery.FindAll())
        {
            if (docked.Contains(instance.WindowHandle)) continue;
            if (!Win32.GetWindowRect(instance.WindowHandle, out Win32.RECT r)) continue;
            found.Add((instance,
                SessionName.Resolve(instance.ProcessId, instance.Title, instance.ExePath),
                new Rectangle(r.Left, r.Top, r.Width, r.Height)));
        }
        return found;
    }

    /// <summary>
    /// Puts every desktop session into a tiled grid or a cascade, on the screen this window
    /// is on. Only window origins move (<see cref="PlaceOnDesktop"/>).
    /// </summary>
    private void ArrangeDesktopSessions(bool tile)
    {
        var sessions = DesktopSessions();
        if (sessions.Count == 0)
        {
            _statusLabel.Text = "No sessions on the desktop to arrange.";
            return;
        }
        Rectangle work = Screen.FromControl(this).WorkingArea;
        var sizes = sessions.Select(s => s.Bounds.Size).ToList();
        List<Point> origins = tile ? Arrange.Tile(sizes, work) : Arrange.Cascade(sizes, work);
        // The loop is bounded by both counts, in case the arrangement returns fewer origins than
        // there are sessions.
        for (int i = 0; i < sessions.Count && i < origins.Count; i++)
            PlaceOnDesktop(sessions[i].Instance.WindowHandle, origins[i]);
        _statusLabel.Text = (tile ? "Tiled" : "Cascaded") + " " + SessionRows.Plural(sessions.Count, "session") + ".";
    }

    /// <summary>Moves a MegaMUD main window without resizing it, and only when the handle
    /// still belongs to such a window.</summary>
    private static void PlaceOnDesktop(nint hwnd, Point at)
    {
        // Re-check at the moment of acting: the window may have gone or been replaced.
        if (!Win32.IsWindow(hwnd)) return;
        // "MMMAIN" is checked so that a handle reused by some other window is not moved.
        if (Win32.ClassNameOf(hwnd) != "MMMAIN") return;

        Win32.SetWindowPos(hwnd, IntPtr.Zero, at.X, at.Y, 0, 0,
            Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Saves where every desktop session's window sits, under a name, for re-applying later.
    /// Matched back by session name.
    /// </summary>
    private void SaveCurrentLayout()
    {
        var sessions = DesktopSessions();
        if (sessions.Count == 0)
        {
            _statusLabel.Text = "No sessions on the desktop to save.";
            return;
        }
        string name = Prompt("Name this layout:", "Save Layout");
        if (string.IsNullOrWhiteSpace(name)) return;

        // A saved layout with the same name, compared without case, is replaced rather than kept
        // alongside the new one.
        var kept = WindowLayouts.Load().Where(p =>
            !string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        kept.Add(new LayoutPreset(
            name.Trim(),
            sessions.Select(s => new PlacedWindow(s.Name, s.Bounds.X, s.Bounds.Y,
                s.Bounds.Width, s.Bounds.Height)).ToList<PlacedWindow>()));
        WindowLayouts.Save(kept);
        _statusLabel.Text = $"Saved layout '{name.Trim()}' with {SessionRows.Plural(sessions.Count, "session")}.";
    }

    /// <summary>
    /// Moves each running session to where the preset remembers it. Sessions the preset knows
    /// but that are not running are named in the status line rather than launched.
    /// </summary>
    private void ApplyLayout(LayoutPreset preset)
    {
        // Sessions sharing a name collapse to the first one found, so only one window per name is
        // moved.
        Dictionary<string, (RunningInstance Instance, string Name, Rectangle Bounds)> running =
            DesktopSessions().GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var (moved, missing) = WindowLayouts.Match(preset, running);
        foreach (var (w, s) in moved)
            PlaceOnDesktop(s.Instance.WindowHandle, new Point(w.X, w.Y));

        _statusLabel.Text = missing.Count == 0
            ? $"Applied '{preset.Name}' to {SessionRows.Plural(moved.Count, "session")}."
            : $"Applied '{preset.Name}' to {moved.Count} of {preset.Windows.Count}. " +
              $"Not running: {string.Join(", ", missing)}.";
    }

    /// <summary>A minimal single-line input box; empty when cancelled.</summary>
    private string Prompt(string question, string title) => TextPrompt.Ask(this, title, question) ?? "";

    /// <summary>
    /// Opens the history window for the character of the active tab.
    /// </summary>
    private void ShowHistory()
    {
        ShowHistoryFor(ActiveTab is { } tab ? NameOf(tab) : "", config: ConfigOf(ActiveTab?.Host.WindowHandle ?? IntPtr.Zero));
    }

    /// <summary>
    /// The name a tab's history and events are kept under: the watch's name, as every other
    /// writer and the running-session lookup use, or the tab's text before the watch has seen it.
    /// </summary>
    private string NameOf(SessionTab tab) => SeenOf(WindowOf(tab))?.Name ?? tab.Text.TrimStart('*', ' ');

    /// <summary>The window a tab's session is watched under, kept for a tab being quit.</summary>
    private nint WindowOf(SessionTab tab) => _quitting.TryGetValue(tab, out nint held) ? held : tab.Host.WindowHandle;

    /// <summary>
    /// Which configuration the session behind a window is running - the name of its character
    /// file, when known.
    /// </summary>
    private string? ConfigOf(IntPtr window)
        => SeenOf(window)?.CharacterFile is { } path ? Path.GetFileNameWithoutExtension(path) : null;

    /// <summary>
    /// The history window's title: the character, and its configuration when that differs.
    /// </summary>
    private static string TitleFor(string character, string? config)
        => !string.IsNullOrWhiteSpace(config)
           && !string.Equals(config, character, StringComparison.OrdinalIgnoreCase)
            ? $"History - {character} ({config})"
            : $"History - {character}";

    private void ShowHistoryFor(string character, IWin32Window? owner = null, string? config = null)
    {
        // An empty character means no session is selected.
        if (character.Length == 0)
        {
            Ask("Select a session first - history is kept per character.", "Session History",
                icon: MessageBoxIcon.Information);
            return;
        }
        // One non-modal window, refreshed in place - never one window per query.
        if (_historyWindow is not null && !_historyWindow.IsDisposed)
        {
            _historyPanel?.ShowSession(character, config);
            _historyWindow.Text = TitleFor(character, config);
            _historyWindow.BringToFront();
            _historyWindow.Activate();
            return;
        }
        _historyPanel = new HistoryPanel { Dock = DockStyle.Fill, Running = RunningSessionsFor };
        FlowLayoutPanel bar = new() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(4) };
        Button copy = new() { Text = "Copy to clipboard", AutoSize = true };
        Button clear = new() { Text = "Clear these records...", AutoSize = true };
        Button folder = new() { Text = "Open history folder", AutoSize = true };
        bar.Controls.Add(clear);
        bar.Controls.Add(folder);
        bar.Controls.Add(copy);
        _historyWindow = new StatsForm { Text = TitleFor(character, config), ClientSize = LogicalToDeviceUnits(new Size(1280, 520)) };
        ToolWindowPlacement.Attach(_historyWindow!, this, "sessionHistory");
        clear.Click += (_, _) => _historyPanel?.Clear(_historyWindow!);
        folder.Click += (_, _) => _historyPanel?.OpenFolder();
        copy.Click += (_, _) => _historyPanel?.Copy();
        _historyWindow.Controls.Add(_historyPanel);
        _historyWindow.Controls.Add(bar);
        // The fields are cleared when the window closes, so the next request builds a new window
        // rather than touching a disposed one.
        _historyWindow.FormClosed += (_, _) => { _historyWindow = null; _historyPanel = null; };
        Theme.Apply(_historyWindow);
        _historyPanel.ShowSession(character, config);
        _historyWindow.Show();
        _historyWindow.Activate();
    }

    private void RecoverFromPreviousRun()
    {
        try
        {
            IReadOnlyList<DockedWindow> stale = DockedState.Load();
            if (stale.Count == 0) return;

            // Only windows whose docking manager is gone count; a live manager keeps its own.
            List<DockedWindow> orphaned = stale.Where(w => !DockedState.OwnerIsRunning(w)).ToList();
            // Windows whose owning manager is still running are not repaired here.
            int leftWithOwner = stale.Count - orphaned.Count;
            if (leftWithOwner > 0)
                Log.Info($"Leaving {leftWithOwner} window(s) alone; the manager that docked them is still running", "main");

            int repaired = 0;
            foreach (DockedWindow window in orphaned)
            {
                var hwnd = new IntPtr(window.Handle);
                // Handles from an earlier run may have closed since, so each is checked before it
                // is repaired.
                if (Win32.IsWindow(hwnd) && MegaMudHost.RepairOrphanedWindow(hwnd)) repaired++;
            }

            // Forget the recorded state of every orphaned owner.
            foreach (int pid in orphaned.Select(w => w.OwnerProcessId).Distinct())
                DockedState.Forget(pid);

            if (repaired > 0)
            {
                _statusLabel.Text = $"Recovered {repaired} session(s) left docked by a previous run.";
                Log.Warn(_statusLabel.Text, "main");
            }
        }
        catch (Exception ex) { Log.Error("Recovery from previous run failed", ex, "main"); }
    }

    /// <summary>
    /// Records a statistics reset and keeps the figures that were cleared.
    ///
    /// <paramref name="before" /> is the cleared figures handed in by the event - the reader has
    /// already wiped its own cache for this session.
    /// </summary>
    private void RecordCleared(nint session, MegaMudSnapshot before, bool afterReconnect)
    {
        try
        {
            SessionTab? tab = TabFor(session);
            Watched? seen = SeenOf(session);
            // The name falls back from the watch name, to the tab text, to a name resolved from
            // the window title.
            string name = seen?.Name ?? tab?.Text.TrimStart('*', ' ') ??
                          SessionName.Resolve(0, Win32.TitleOf(session), _exePath);

            // A reset that cleared nothing worth keeping writes neither a history entry nor an
            // event.
            if (!before.WorthKeeping)
            {
                // Nothing worth keeping - a fresh login can observe a reset before any figures
                // exist.
                Log.Debug(name + ": figures restarted with nothing in them", "events");
                return;
            }

            HistoryEntry entry = SessionHistory.EntryFor(null, name, tab?.Profile?.Host, DateTime.UtcNow,
                before, seen?.FirstSeenUtc, seen?.Loop, null, seen?.CharacterFile, "Status Bar", 0);
            // Marks the entry as figures saved at a reset rather than at the end of a session.
            entry.KeptBeforeReset = true;
            SessionHistory.Append(entry);
            Core.EventLog.Append(new LoggedEvent
            {
                AtUtc = DateTime.UtcNow,
                Character = name,
                Kind = "stats-cleared",
                Config = ConfigOf(session),
                Reason = afterReconnect
                    ? "MegaMUD reconnected and started its figures again; the figures before were kept"
                    : "MegaMUD's figures started again; the figures before were kept",
                // The figures themselves, as they were when cleared.
                Lines = before.Figures
                    .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(f => f.Key + " = " + f.Value).ToList()
            });
            Log.Info($"{name}: figures started again{(afterReconnect ? " after reconnecting" : "")}, " +
                     $"{before.Figures.Count} kept", "events");
        }
        catch (Exception ex) { Log.Warn("Could not record a statistics reset: " + ex.Message, "events"); }
    }

    private void RecordEndOf(SessionTab tab)
    {
        nint window = WindowOf(tab);
        Watched? seen = SeenOf(window);
        try
        {
            SessionHistory.Append(SessionHistory.EntryFor(tab.FinalStats, NameOf(tab),
                tab.Profile?.Host, DateTime.UtcNow,
                MegaMudStatsReader.LastKnown(window),
                seen?.FirstSeenUtc,
                seen?.Loop,
                MegaMudSettings.Player(seen?.CharacterFile, seen?.FirstSeenUtc ?? DateTime.UtcNow),
                seen?.CharacterFile,
                tab.FinalSource,
                tab.FinalDeaths));
        }
        catch (Exception ex) { Log.Warn("Could not record the end of '" + tab.Text + "': " + ex.Message, "history"); }
        finally
        {
            // Recorded once: the watch finds no entry left to record.
            _watching.Remove(window);
            // The stats cache is cleared even when writing the history entry failed.
            MegaMudStatsReader.Forget(window);
            // Process.Id throws InvalidOperationException when the tab has no process behind it;
            // the bridge entry is then left as it is.
            try { if (tab.Host.Process?.Id is { } pid) _bridge.Forget(pid); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Records a history entry for every session still open, on closing the manager.
    /// </summary>
    private void RecordHistoryForOpenSessions()
    {
        foreach (SessionTab tab in _tabs.TabPages.OfType<SessionTab>())
        {
            try
            {
                SessionHistory.Append(SessionHistory.EntryFor(tab.FinalStats, NameOf(tab),
                    tab.Profile?.Host, DateTime.UtcNow,
                    MegaMudStatsReader.LastKnown(tab.Host.WindowHandle),
                    SeenOf(tab.Host.WindowHandle)?.FirstSeenUtc, SeenOf(tab.Host.WindowHandle)?.Loop,
                    null,
                    SeenOf(tab.Host.WindowHandle)?.CharacterFile,
                    tab.FinalSource,
                    tab.FinalDeaths));
            }
            catch (Exception ex) { Log.Warn("Could not record history for '" + tab.Text + "': " + ex.Message, "history"); }
        }
    }

    private void ReportDisconnected(DisconnectReport report)
    {
        string names = string.Join(", ", report.WentQuiet.Select(
            r => r.Cells[0].TrimStart('■', ' ')));   // the character cell starts with a status square
        _statusLabel.Text = SessionRows.Plural(report.WentQuiet.Count, "session") + " disconnected: " + names;
        Log.Warn(_statusLabel.Text, "main");
    }

    /// <summary>Stops the taskbar flash once no session is left disconnected.</summary>
    private void StopFlashingIfAllBack(int quietCount)
    {
        if (!_flashing || quietCount != 0) return;
        Win32.StopFlashing(Handle);
        _flashing = false;
    }

    private SessionMonitorForm BuildMonitor()
    {
        // The monitor lists the docked sessions in tab order.
        var monitor = new SessionMonitorForm(
            () => _tabs.TabPages.OfType<SessionTab>().Select(t => t.Host.WindowHandle).ToList(),
            pid => _bridge?.FeedFor(pid)?.IsLive(DateTime.UtcNow) ?? false);
        ToolWindowPlacement.Attach(monitor, this, "sessionMonitor");

        // The monitor numbers only the sessions, so its index is shifted past the protected tabs
        // before the move.
        monitor.ReorderRequested += (_, r) => MoveTabTo(r.Item1, r.Item2 + FirstSessionIndex);
        monitor.SessionsWentQuiet += (_, report) => ReportDisconnected(report);
        monitor.DockRequested += (_, instance) => Adopt(instance);
        // The same setting toggled from the main window's menu.
        monitor.CommandBarToggleRequested += (_, _) => ApplyCommandBar(!SessionTab.CommandBarWanted);
        monitor.SessionSelected += (_, instance) =>
        {
            SessionTab? tab = TabFor(instance.WindowHandle);
            if (tab is not null && !ReferenceEquals(_tabs.SelectedTab, tab)) _tabs.SelectedTab = tab;
        };
        // Release to desktop, for a session this manager holds.
        monitor.ReleaseRequested += (_, instance) =>
        {
            SessionTab? tab = TabFor(instance.WindowHandle);
            if (tab is not null) TearOffTab(tab);
        };
        monitor.SessionClicked += (_, instance) =>
        {
            // Deferred until the click being processed has finished.
            try { BeginInvoke(new Action(() => PutCaretIn(instance))); }
            catch (ObjectDisposedException) { }
        };
        monitor.HistoryRequested += (sender, instance) =>
            ShowHistoryFor(SessionName.Resolve(instance.ProcessId, instance.Title, instance.ExePath),
                sender as IWin32Window, ConfigOf(instance.WindowHandle));
        return monitor;
    }

    private SessionTab? TabFor(nint windowHandle)
        => _tabs.TabPages.OfType<SessionTab>().FirstOrDefault(t => t.Host.WindowHandle == windowHandle);

    /// <summary>The hover text for a tab header: the session name from the window's title,
    /// its latest figures, and what closing the tab does.</summary>
    private string BuildTabTip(SessionTab tab)
    {
        string title = Win32.TitleOf(tab.Host.WindowHandle);
        int cut = title.LastIndexOf(" - ", StringComparison.Ordinal);
        // The title is cut at its last " - ". "Bob - MegaMUD" gives "Bob". A " - " at the very
        // start (cut = 0) is not a cut point.
        string name = (cut > 0 ? title[..cut] : title).Trim();
        // Drops a leading player-count percentage from the title.
        name = System.Text.RegularExpressions.Regex.Replace(name, "^\\d+%\\s*", "");
        if (name.Length == 0) name = tab.Text.Trim();

        string? statistics = DescribeMegaMud(tab);
        string close = "Close ✕ releases the window; MegaMUD keeps running";
        return statistics is null ? name + "\n\n" + close : $"{name}\n\n{statistics}\n\n{close}";
    }

    /// <summary>
    /// The latest figures MegaMUD has shown - a tab that has exited keeps its last copy, so the
    /// hover still says something at that point.
    /// </summary>
    private static string? DescribeMegaMud(SessionTab tab)
    {
        MegaMudSnapshot? snap = MegaMudStatsReader.LastKnown(tab.Host.WindowHandle);
        // No snapshot, or one with no figures, gives no figures section in the tip.
        if (snap is null || snap.Figures.Count == 0) return null;
        StringBuilder sb = new();
        void Line(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // The label is left-aligned and padded to 14 characters so the values line up. Blank
            // values are left out.
            sb.AppendLine($"{label,-14}{value}");
        }
        Line("Duration", snap.Duration);
        Line("Exp. made", snap.ExperienceMade);
        Line("Exp. needed", snap.ExperienceNeeded);
        Line("Exp. rate", snap.ExperienceRate);
        Line("Will level in", snap.WillLevelIn);
        Line("Income rate", snap.IncomeRate);
        Line("Moving", snap.Moving);
        Line("Attacking", snap.Attacking);
        Line("Resting", snap.Resting);
        Line("Killed", snap.Killed);
        Line("Health low", snap.HealthLow);
        Line("Mana low", snap.ManaLow);
        Line("People seen", snap.PeopleSeen);
        return sb.Length == 0 ? null : sb.ToString().TrimEnd();
    }

    private void ShowMonitor()
    {
        // Self-healing: a disposed monitor is rebuilt before it is touched.
        if (_monitor.IsDisposed)
        {
            Log.Warn("Session monitor had been disposed; rebuilding it", "main");
            _monitor = BuildMonitor();
        }
        _monitor.ShowMonitor();
    }

    /// <summary>
    /// Moves the selected session's tab one step in the tab bar, never ahead of the
    /// protected tabs.
    /// </summary>
    private void MoveSelectedTab(int by)
    {
        if (_tabs.SelectedTab is not SessionTab tab) return;
        int index = _tabs.TabPages.IndexOf(tab) + by;
        // A step onto a protected tab or past the end is ignored rather than clamped.
        if (index < FirstSessionIndex || index >= _tabs.TabCount) return;
        MoveTabTo(tab.Host.WindowHandle, index);
        _tabs.SelectedTab = tab;   // Ctrl+Shift+PageDown means "follow this tab"
    }

    /// <summary>
    /// Steps to the adjacent tab, wrapping at either end.
    /// </summary>
    private void CycleTab(bool forward)
    {
        int count = _tabs.TabCount;
        if (count < 2) return;
        int from = Math.Max(0, _tabs.SelectedIndex);
        // Adding count before the modulo keeps a backward step from index 0 non-negative. With 5
        // tabs, (0 - 1 + 5) % 5 = 4, so the step wraps to the last tab.
        ActivateTab((from + (forward ? 1 : -1) + count) % count);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.Tab: CycleTab(true); return true;
            case Keys.Control | Keys.Shift | Keys.Tab: CycleTab(false); return true;
            case Keys.Control | Keys.B: CommandBarShortcut(); return true;
            case Keys.Control | Keys.PageDown: _tabs.SelectNext(true); return true;
            case Keys.Control | Keys.PageUp: _tabs.SelectNext(false); return true;
            case Keys.Control | Keys.Shift | Keys.PageDown: MoveSelectedTab(1); return true;
            case Keys.Control | Keys.Shift | Keys.PageUp: MoveSelectedTab(-1); return true;
            default:
                // Ctrl+1..9 activate the visible tab at that position. Ctrl+9 always means
                // the LAST tab. The index is bounds-checked, so a Ctrl+digit with no such tab
                // falls through untouched.
                if ((keyData & Keys.Control) == Keys.Control && (keyData & (Keys.Alt | Keys.Shift)) == 0)
                {
                    Keys key = keyData & Keys.KeyCode;
                    int n = key switch
                    {
                        >= Keys.D1 and <= Keys.D9 => key - Keys.D0,
                        >= Keys.NumPad1 and <= Keys.NumPad9 => key - Keys.NumPad0,
                        _ => 0,
                    };
                    if (n >= 1)
                    {
                        // Ctrl+9 maps to the last tab whatever the count, and Ctrl+1..8 map to
                        // index n-1. With 3 tabs, Ctrl+9 gives index 2, and Ctrl+5 gives index 4,
                        // which is out of range and so reaches the base handler.
                        int index = n == 9 ? _tabs.TabCount - 1 : n - 1;
                        if (index >= 0 && index < _tabs.TabCount)
                        {
                            ActivateTab(index);
                            return true;
                        }
                    }
                }
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    private bool ForegroundIsOurs(IntPtr foreground)
    {
        if (IsDisposed || !IsHandleCreated) return false;
        if (foreground == Handle) return true;   // the manager window itself
        // The session monitor counts as ours too.
        var monitorWindow = _monitor;
        if (monitorWindow is not null && !monitorWindow.IsDisposed && monitorWindow.IsHandleCreated && foreground == monitorWindow.Handle) return true;
        return _tabs.TabPages.OfType<SessionTab>()
            .Any(t => t.Host.WindowHandle == foreground);
    }

    /// <summary>
    /// Switches to a session tab and gives it the keyboard: the manager is restored and
    /// brought forward, then the session - or its command bar, when the caret was there - is
    /// focused.
    /// </summary>
    private void ActivateTab(int index)
    {
        if (index < 0 || index >= _tabs.TabCount) return;
        // Already on this tab and its session already holds the foreground: nothing to do.
        if (_tabs.SelectedIndex == index)
        {
            var current = _tabs.SelectedTab as SessionTab;
            // Reselecting the current tab does nothing only when its session window already has
            // the foreground; otherwise the manager is brought forward again.
            if (current is not null && Win32.GetForegroundWindow() == current.Host.WindowHandle) return;
        }
        // Where the typing cursor was, before the switch does its moving.
        bool barWanted = SessionTab.FocusInCommandBar;
        _tabs.SelectedIndex = index;
        if (_tabs.SelectedTab is not SessionTab tab) return;

        // Attaching to the foreground thread's input lets this process take the foreground.
        nint foreground = Win32.GetForegroundWindow();
        uint owner = Win32.GetWindowThreadProcessId(foreground, out _);
        uint self = Win32.GetCurrentThreadId();
        // Thread input is attached only to another live thread. Attaching to itself, to no thread,
        // or to a hung window's thread is skipped. The detach in finally undoes it only when the
        // attach succeeded.
        bool attached = owner != 0 && owner != self && !Win32.IsHungAppWindow(foreground)
            && Win32.AttachThreadInput(self, owner, true);
        try
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Win32.BringToFront(Handle);
            Activate();
            tab.Host.BringForward(Handle);
            // When the command bar is wanted but cannot take focus, for instance because the
            // session has no bar, the session window gets focus instead.
            if (!barWanted || !tab.FocusCommandBar()) tab.Host.FocusSession();
        }
        finally { if (attached) Win32.AttachThreadInput(self, owner, false); }
        if (barWanted)
        {
            // The command bar is focused again after the current message finishes, in case the
            // activation above moved focus back to the session.
            BeginInvoke(new Action(() => { if (!tab.IsDisposed) tab.FocusCommandBar(); }));
        }
    }

    /// <summary>
    /// Opens the character picker, or refreshes and raises it when it is already open.
    /// </summary>
    private void OpenCharacter()
    {
        var data = GatherCharacters();
        if (data is null) return;
        if (_openDialog is null || _openDialog.IsDisposed)
        {
            _openDialog = new CharacterLauncherDialog(_exePath, data.Value.All, data.Value.Running);
            _openDialog.OpenRequested += chosen =>
            {
                foreach (CharacterEntry entry in chosen) StartCharacter(entry.IniPath, entry.DisplayName);
            };
            _openDialog.BlankRequested += () => StartCharacter(null, "MegaMUD");
            _openDialog.ExecutableChanged += RememberExecutable;
            _openDialog.RefreshRequested += RefreshOpenPickerRunning;
            _openDialog.FormClosed += (_, _) => _openDialog = null;
            // The picker is a tool window, not a modal: it stays open across opens and is
            // refreshed in place below.
            ToolWindowPlacement.Attach(_openDialog, this, "openCharacter");
            _openDialog.Show();
            return;
        }
        _openDialog.SetData(_exePath, data.Value.All, data.Value.Running);
        if (_openDialog.WindowState == FormWindowState.Minimized) _openDialog.WindowState = FormWindowState.Normal;
        _openDialog.Activate();
    }

    private (IReadOnlyList<CharacterEntry> All, HashSet<string> Running)? GatherCharacters()
    {
        IReadOnlyList<RunningInstance> running = MegaMudDiscovery.FindAll();
        var roots = new List<string> { _exePath };
        // Folders of running MegaMUD executables are searched as well as the configured one. Blank
        // paths are skipped.
        roots.AddRange(running.Select(i => i.ExePath).Where(p => !string.IsNullOrWhiteSpace(p))!);
        try
        {
            IReadOnlyList<CharacterEntry> all = CharacterLibrary.Discover(
                roots!, AppSettings.Load().ExtraCharacterFolders);
            HashSet<string> runningNames = CharacterLibrary.RunningConfigNames(
                running.Select(i => i.Title));
            return (all, runningNames);
        }
        catch (Exception ex)
        {
            Log.Error("Could not read the character library", ex, "main");
            Ask("Could not read your characters:\n" + ex.Message, "Open Character",
                icon: MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Re-paints the open picker's running/not-running state from the windows currently on
    /// screen.
    /// </summary>
    private void RefreshOpenPickerRunning()
    {
        if (_openDialog is null || _openDialog.IsDisposed) return;
        try
        {
            HashSet<string> runningNames = CharacterLibrary.RunningConfigNames(
                MegaMudDiscovery.FindAll().Select(i => i.Title));
            _openDialog.SetRunning(runningNames);
        }
        catch (Exception ex) { Log.Debug("Could not refresh the picker's running state: " + ex.Message, "main"); }
    }

    /// <summary>
    /// Called when a character was opened from another MegaMUD executable. Remembered so the
    /// next launch uses the executable the user actually works with.
    /// </summary>
    private void RememberExecutable(string path)
    {
        // The same path, compared without case, is not stored again.
        if (string.Equals(path, _exePath, StringComparison.OrdinalIgnoreCase)) return;
        _exePath = path;
        try
        {
            AppSettings s = AppSettings.Load();
            s.MegaMudPath = _exePath;
            s.Save();
            Log.Info("MegaMUD executable changed to " + _exePath, "main");
        }
        catch (Exception ex) { Log.Warn("Could not remember the MegaMUD path: " + ex.Message, "main"); }
    }

    private void StartCharacter(string? iniPath, string label)
    {
        try
        {
            AddTab(new SessionTab(_exePath, iniPath, label));
            _statusLabel.Text = "Opened " + label;
        }
        catch (Exception ex)
        {
            Log.Error("Failed to open " + label, ex, "main");
            Ask("Failed to open " + label + ":\n" + ex.Message, "Session Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ImportSessions()
    {
        using var dialog = new ImportSessionDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (dialog.Picked != IntPtr.Zero) AdoptByHandle(dialog.Picked);
        else foreach (RunningInstance instance in dialog.Selected) Adopt(instance);
    }

    private void AdoptByHandle(IntPtr hwnd)
    {
        // Find the instance corresponding to this window
        RunningInstance? instance = MegaMudDiscovery.FindAll().FirstOrDefault(i => i.WindowHandle == hwnd);
        if (instance is null)
        {
            Ask("That window is no longer available.", "Grab Session",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Adopt(instance);
    }

    /// <summary>
    /// Adopts the given instance into a tab, ignoring dupes.
    /// </summary>
    /// <param name="instance">the running MegaMUD process</param>
    /// <param name="saved">
    /// The saved session a restore is reclaiming, whose profile the tab takes; <c>null</c> for
    /// an ordinary import.
    /// </param>
    private void Adopt(RunningInstance instance, RestoredSession? saved = null)
    {
        // An instance whose window is already in a tab is refused, so the same window is never
        // docked twice.
        if (_tabs.TabPages.OfType<SessionTab>().Any(t => t.Host.WindowHandle == instance.WindowHandle))
        {
            _statusLabel.Text = $"PID {instance.ProcessId} is already open in a tab.";
            return;
        }
        try
        {
            AddTab(new SessionTab(instance, saved?.ToProfile()));
            _statusLabel.Text = $"Imported PID {instance.ProcessId}";
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to adopt PID {instance.ProcessId}", ex, "main");
            Ask("Could not import that session:\n" + ex.Message, "Import Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ShowSessionStatus(SessionTab tab)
    {
        // With "Scale to ANSI" off the docked display is silently cut off.
        if (!MegaMudSettings.ScalesAnsi(tab.CharacterIni))
        {
            _statusLabel.Text = $"{tab.Text}  -  \"Scale to ANSI\" is off, so the docked view is cut off. " +
                                "Turn it on in MegaMUD's Options > Settings > Display and it will fit the box.";
            _statusLabel.ForeColor = Theme.Warning;
            return;
        }

        int? pid = tab.Host.Process?.Id;
        bool bridged = pid is not null && MmpBridges.IsBridged(pid.Value);
        _statusLabel.Text = bridged
            ? $"{tab.Text}  -  full statistics, live from the MMP bridge"
            : tab.HasStats
                ? $"{tab.Text}  -  full statistics, read from the in-process plugin feed"
                : $"{tab.Text}  -  basic statistics from MegaMUD's status bar.";
    }

    /// <summary>
    /// Asks a session to close and waits up to 20s for it to exit, answering MegaMUD's
    /// "close anyway?" prompt on the way. <b>Returns whether it actually got out.</b>
    ///
    /// Posted rather than sent: SendMessage would stall behind MegaMUD's own save.
    /// </summary>
    private static bool CloseSession(RunningInstance instance)
    {
        try
        {
            using Process process = Process.GetProcessById(instance.ProcessId);
            Win32.PostMessage(instance.WindowHandle, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            // The loop posts WM_CLOSE once, then waits in 250 ms slices for up to 20 s, which is
            // 80 slices. After each slice it presses Yes on any confirmation the process is
            // showing.
            for (int waited = 0; waited < 20000; waited += 250)
            {
                if (ProcessWait.ForExit(process, 250)) return true;
                // MegaMUD asks before closing while connected; that prompt is answered.
                AnswerExitConfirmation((uint)instance.ProcessId);
            }
            Log.Warn($"PID {instance.ProcessId} did not exit within 20s", "proxy");
            return false;
        }
        catch (ArgumentException) { return true; }       // already gone
    }

    /// <summary>
    /// If the process is showing a dialog (#32770) with a Yes button, presses Yes.
    /// </summary>
    private static void AnswerExitConfirmation(uint processId)
    {
        Win32.EnumWindows((hWnd, _) =>
        {
            Win32.GetWindowThreadProcessId(hWnd, out uint owner);
            if (owner != processId) return true;
            // "#32770" is the window class of a standard Win32 dialog box.
            if (Win32.ClassNameOf(hWnd) != "#32770") return true;
            if (!HasYesButton(hWnd)) return true;

            // This posts WM_COMMAND with the Yes id, as if the button were clicked. Returning
            // false ends the enumeration after the first dialog found.
            Win32.PostMessage(hWnd, Win32.WM_COMMAND, new IntPtr(IDYES), IntPtr.Zero);
            return false;
        }, IntPtr.Zero);
    }

    private static bool HasYesButton(nint dialog)
    {
        bool found = false;
        Win32.EnumChildWindows(dialog, (child, _) =>
        {
            // This looks for a child control whose id is IDYES; any dialog without one is left
            // untouched.
            if (Win32.GetDlgCtrlID(child) != IDYES) return true;
            found = true;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    private void UpdateWelcomeVisibility()
    {
        if (IsDisposed) return;
        bool empty = _tabs.TabCount == 0;
        // Nothing is done when both controls already show the right state, which keeps the counts
        // from being recalculated on every change.
        if (_welcome.Visible == empty && _tabs.Visible == !empty) return;

        _welcome.Visible = empty;
        _tabs.Visible = !empty;
        if (empty)
        {
            _welcome.BringToFront();
            RefreshWelcomeCounts();
        }
        else _tabs.BringToFront();
    }

    /// <summary>
    /// Counts what the welcome placard shows: how many characters the library holds, and how
    /// many sessions are running outside this manager.
    /// </summary>
    private void RefreshWelcomeCounts()
    {
        try
        {
            AppSettings settings = AppSettings.Load();
            var roots = new List<string> { _exePath };
            IReadOnlyList<RunningInstance> running = MegaMudDiscovery.FindAll();
            roots.AddRange(running.Select(i => i.ExePath).Where(p => !string.IsNullOrWhiteSpace(p))!);
            int characters = CharacterLibrary.Discover(roots!, settings.ExtraCharacterFolders).Count;
            // Only sessions running outside a manager are counted for the welcome placard.
            int sessions = running.Count(i => !i.IsEmbedded);
            _welcome.ShowCounts(characters, sessions);
        }
        catch (Exception ex)
        {
            Log.Warn("Could not count characters for the welcome page: " + ex.Message, "main");
            _welcome.ShowCounts(0, 0);
        }
    }

    private void AddTab(SessionTab tab)
    {
        tab.SessionExited += (_, _) =>
        {
            _statusLabel.Text = tab.Text + " ended.";
            Log.Info("Session '" + tab.Text + "' ended", "main");
            // A tab taken out of the strip is recorded by its quit, or, released, by the watch.
            if (_tabs.TabPages.Contains(tab)) RecordEndOf(tab);
        };
        // An exited tab of the same character is replaced in place by the new one.
        int ghost = ExitedGhostIndexFor(tab);
        if (ghost >= 0)
        {
            var old = (SessionTab)_tabs.TabPages[ghost];
            // The new tab is inserted at the ghost's index first, which pushes the old tab to
            // ghost+1. Removing the old tab afterwards leaves the new one exactly where the ghost
            // was.
            _tabs.TabPages.Insert(ghost, tab);
            _tabs.TabPages.Remove(old);
            old.Dispose();
        }
        else _tabs.TabPages.Add(tab);
        // The host's exit is posted through its handle, so the handle is made here, on the UI
        // thread: a page not shown yet has none (a restored set opens in the background, and under
        // Mono a tab put in an exited one's place is not shown until selected again).
        _ = tab.Host.Handle;
        tab.Host.SyncPosition();
        // A restored set opens in the background; only an interactive open selects the tab.
        if (_restoringLayout) return;
        _tabs.SelectedTab = tab;
        BeginInvoke(new Action(() =>
        {
            if (tab.IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Win32.BringToFront(Handle);
            Activate();
            tab.Host.BringForward(Handle);
            tab.Host.FocusSession();
        }));
        // Every interactive open saves the layout at once.
        SaveLayout();
    }

    /// <summary>
    /// The index of an exited tab for the same character file as <paramref name="tab"/>, or -1.
    /// </summary>
    private int ExitedGhostIndexFor(SessionTab tab)
    {
        string? ini = tab.CharacterIni;
        // A session with no character file never replaces a ghost, because the match is by file.
        if (string.IsNullOrWhiteSpace(ini)) return -1;
        for (int i = 0; i < _tabs.TabPages.Count; i++)
        {
            if (_tabs.TabPages[i] is SessionTab other && !ReferenceEquals(other, tab)
                && other.IsExited && SamePath(other.CharacterIni, ini))
                return i;
        }
        return -1;
    }

    private static bool SamePath(string? a, string? b)
    {
        // Blank paths never count as equal. If GetFullPath throws, the raw strings are compared
        // instead, without case.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try
        {
            a = Path.GetFullPath(a);
            b = Path.GetFullPath(b);
        }
        catch { }
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private void SyncDockedWindows()
    {
        _tabs.PerformLayout();
        foreach (TabPage page in _tabs.TabPages)
        {
            if (page is SessionTab tab) tab.Host.SyncPosition();
        }
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        SyncSelectedDockedWindow();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        SyncSelectedDockedWindow();
    }

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        SyncDockedWindows();
    }

    private void SyncSelectedDockedWindow()
    {
        _tabs.PerformLayout();
        if (_tabs.SelectedTab is SessionTab tab) tab.Host.SyncPosition();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        BeginInvoke(new Action(() =>
        {
            SyncDockedWindows();
            // Leave the focus alone while the user is reaching for the menu.
            if (ReachingForTheMenu()) return;
            // A command bar that holds the caret keeps it; otherwise activating the manager puts
            // the caret into the session.
            if (ActiveTab?.CommandBarFocused != true) ActiveTab?.Host.FocusSession();
        }));
    }

    /// <summary>
    /// Selects the session's tab and puts the typing cursor into it; a session not docked
    /// here is just brought to the front.
    /// </summary>
    private void PutCaretIn(RunningInstance instance)
    {
        if (IsDisposed) return;
        SessionTab? tab = TabFor(instance.WindowHandle);
        if (tab is null)
        {
            Win32.BringToFront(instance.WindowHandle);
            return;
        }
        if (!ReferenceEquals(_tabs.SelectedTab, tab)) _tabs.SelectedTab = tab;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed || tab.IsDisposed) return;
            bool focused = tab.Host.FocusSession();
            Log.Info("Caret into '" + tab.Text + "': " + (focused ? "yes" : "REFUSED"), "main");
        }));
    }

    /// <summary>Whether one of this process's own dialogs is the foreground window.</summary>
    private static bool ADialogIsWaiting()
    {
        nint foreground = Win32.GetForegroundWindow();
        // With no foreground window, no dialog is considered to be waiting.
        if (foreground == IntPtr.Zero) return false;
        Win32.GetWindowThreadProcessId(foreground, out uint pid);
        // Only dialogs of this process count, so a dialog in another program does not stop the
        // z-order keeper.
        if ((int)pid != Environment.ProcessId) return false;
        return string.Equals(Win32.ClassNameOf(foreground), "#32770", StringComparison.Ordinal);
    }

    /// <summary>Whether a menu is open or the cursor is over the menu strip.</summary>
    private bool ReachingForTheMenu()
    {
        MenuStrip? menu = MainMenuStrip;
        if (menu is null) return false;
        // Any open top-level drop-down counts as reaching for the menu, wherever the cursor is.
        if (menu.Items.OfType<ToolStripMenuItem>().Any(i => i.DropDown.Visible)) return true;
        try
        {
            // The cursor counts as over the strip only when this window is the topmost one at that
            // point, so a window covering the strip does not count.
            if (Win32.TopLevelWindowAt(Cursor.Position) != Handle) return false;
            return menu.Bounds.Contains(PointToClient(Cursor.Position));
        }
        catch (Exception) { return false; }
    }

    private void SetActivePage(SessionTab? page)
    {
        if (ReferenceEquals(_active, page)) return;
        SessionTab? previous = _active;
        _active = page;
        page?.SetActive(true);
        previous?.SetActive(false);
        Win32.RefreshPreviews(Handle);
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_DWMSENDICONICTHUMBNAIL:
                // The largest size wanted: width in the high word, height in the low word.
                SendPreview(true, (int)((long)m.LParam >> 16) & 0xFFFF, (int)(long)m.LParam & 0xFFFF);
                return;
            case WM_DWMSENDICONICLIVEPREVIEWBITMAP:
                SendPreview(false, 0, 0);
                return;
            default:
                base.WndProc(ref m);
                return;
        }
    }

    /// <summary>
    /// Supplies the taskbar thumbnail or live preview, composed from the manager and the
    /// active session.
    /// </summary>
    private void SendPreview(bool thumbnail, int maxWidth, int maxHeight)
    {
        // The time of the request is recorded so the title poll keeps refreshing the previews for
        // the next two seconds.
        _previewAskedAt = Environment.TickCount;
        nint dib = IntPtr.Zero;
        try
        {
            using Bitmap? shot = SessionPreview.Compose(Handle, ActiveTab?.Host.WindowHandle ?? IntPtr.Zero);
            if (shot is null) return;
            // The live preview uses the composed image at full size; the thumbnail is fitted
            // within the size DWM asked for.
            Size size = thumbnail ? SessionPreview.FitWithin(shot.Size, maxWidth, maxHeight) : shot.Size;
            dib = Win32.ToDib(shot, size.Width, size.Height);
            if (dib == IntPtr.Zero) return;
            if (thumbnail) Win32.GiveThumbnail(Handle, dib);
            else Win32.GiveLivePreview(Handle, dib);
        }
        catch (Exception ex)
        {
            Log.Debug("Could not supply a " + (thumbnail ? "thumbnail" : "live preview") + ": " + ex.Message, "preview");
        }
        finally { Win32.FreeBitmap(dib); }
    }

    private void StartTitlePolling()
    {
        _titlePoll.Tick += (_, _) =>
        {
            // This is published before the minimized check, so the poll thread keeps an up-to-date
            // set of pids while the manager is minimized.
            PublishDockedPids();
            if (WindowState == FormWindowState.Minimized) return;
            // The mouse state is sampled once per tick so that every tab is treated alike within
            // one pass.
            bool mouseDown = Win32.MouseButtonDown();
            // The list is copied so that a poll step that changes the tab collection does not
            // break the enumeration.
            foreach (SessionTab tab in _tabs.TabPages.OfType<SessionTab>().ToList())
            {
                try { tab.Host.PollTitle(); }
                catch (Exception ex) { Log.Debug("Title poll failed: " + ex.Message, "main"); }
                try { tab.RefreshMmpBadge(); }
                catch (Exception ex) { Log.Debug("MMP badge refresh failed: " + ex.Message, "main"); }
                // Satellite windows are left alone while a mouse button is down.
                if (!mouseDown)
                {
                    if (!ReferenceEquals(tab, _tabs.SelectedTab))
                    {
                        try { tab.Host.HideStraySatellites(); }
                        catch (Exception ex) { Log.Debug("Stray sweep failed: " + ex.Message, "main"); }
                    }
                    else
                    {
                        try { tab.Host.PlaceShownSatellites(); }
                        catch (Exception ex) { Log.Debug("Satellite placement failed: " + ex.Message, "main"); }
                    }
                }
                try { tab.UpdateCommandBar(); }
                catch (Exception ex) { Log.Debug("Command bar update failed: " + ex.Message, "main"); }
            }
            // Refresh the taskbar previews while they are being asked for.
            if (_previewsOn && (uint)(Environment.TickCount - _previewAskedAt) < 2000u)
                Win32.RefreshPreviews(Handle);
        };
        _titlePoll.Start();
    }

    /// <summary>
    /// Polls the MMP bridges of the docked sessions on a background thread, every 1.5s or
    /// sooner when woken, but no more often than every <see cref="MinMmpPollMs"/>.
    /// </summary>
    private void StartMmpPolling()
    {
        new Thread(() =>
        {
            var sinceLast = Stopwatch.StartNew();
            while (!_mmpPollStop)
            {
                _mmpPollWake.WaitOne(1500);
                // The stop flag is checked again after every wait, because closing the form sets
                // it and then signals the wake event.
                if (_mmpPollStop) return;
                // This enforces at least MinMmpPollMs between passes even when wakes arrive in
                // bursts. If the last pass was 20 ms ago, the thread sleeps 30 ms more before
                // polling.
                int wait = MinMmpPollMs - (int)sinceLast.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
                // The flag is checked again because the sleep may have spanned a close.
                if (_mmpPollStop) return;
                sinceLast.Restart();
                // _dockedPids is a volatile reference replaced whole on the UI thread, so this
                // thread always sees a complete set and never one being built.
                try { MmpBridges.PollAll(_dockedPids); }
                catch (Exception ex) { Log.Debug("MMP poll pass failed: " + ex.Message, "mmp"); }
            }
        })
        { IsBackground = true, Name = "MMP bridge poll" }.Start();
    }

    private static uint ForegroundPid()
    {
        nint foreground = Win32.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return 0;
        Win32.GetWindowThreadProcessId(foreground, out uint pid);
        return pid;
    }

    private SessionStatus RememberStatus(nint window, SessionStatus status)
    {
        _lastStatus[window] = status;
        return status;
    }

    /// <summary>
    /// With no remembered status for this window, the status bar is read afresh.
    /// </summary>
    private SessionStatus LastStatus(nint window)
        => _lastStatus.TryGetValue(window, out SessionStatus? status) ? status : StatusBarReader.Read(window);

    private void PublishDockedPids()
    {
        // A new set is assigned rather than the old one mutated, because the MMP poll thread reads
        // the field concurrently. Tabs whose process is unknown are dropped by OfType<int>.
        _dockedPids = _tabs.TabPages.OfType<SessionTab>()
            .Select(t => t.Host.Process?.Id).OfType<int>().ToHashSet();
    }

    private void OnMmpWake(int pid)
    {
        try { _mmpPollWake.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// An action asked for from inside a session; handled on the UI thread after a short
    /// delay.
    /// </summary>
    private void OnMmpAction(int pid, string action)
    {
        if (InvokeRequired)
        {
            // Actions can arrive from bridge threads and are always handled on the UI thread.
            BeginInvoke(new Action(() => OnMmpAction(pid, action)));
            return;
        }
        // The action runs 250 ms later from a one-shot UI timer, not on the call that delivered
        // it. The timer disposes itself on its first tick.
        var defer = new System.Windows.Forms.Timer { Interval = 250 };
        defer.Tick += (_, _) =>
        {
            defer.Stop();
            defer.Dispose();
            HandleMmpAction(pid, action);
        };
        defer.Start();
    }

    private void HandleMmpAction(int pid, string action)
    {
        // Only the first word of the action decides what is done, without regard to case, so "dock
        // extra" counts as DOCK.
        switch (action.Split(' ')[0].ToUpperInvariant())
        {
            case "UNDOCK":
                MenuUndock(pid);
                return;
            case "DOCK":
                MenuDock(pid);
                return;
            case "CMDBAR":
                ApplyCommandBar(!SessionTab.CommandBarWanted);
                return;
            default:
                Log.Debug($"MMP action '{action}' from PID {pid} not recognized - ignored", "mmp");
                return;
        }
    }

    private void ApplyCommandBar(bool on)
    {
        SessionTab.CommandBarWanted = on;
        try
        {
            AppSettings s = AppSettings.Load();
            s.CommandBar = on;
            s.Save();
        }
        catch (Exception ex) { Log.Warn("Could not remember the command bar setting: " + ex.Message, "main"); }
        foreach (SessionTab tab in _tabs.TabPages.OfType<SessionTab>()) tab.UpdateCommandBar();
        ToolStripMenuItem? item = _commandBarMenuItem;
        // The Checked state is set only when it differs. Setting it raises CheckedChanged, which
        // calls back into this method, and the check stops that from recursing.
        if (item is not null && item.Checked != on) item.Checked = on;
    }

    /// <summary>Ctrl+B: toggles the command bar, moving the caret into it or back to the session.</summary>
    private void CommandBarShortcut()
    {
        // The toggle is computed before ApplyCommandBar flips the shared setting.
        bool on = !SessionTab.CommandBarWanted;
        ApplyCommandBar(on);
        SessionTab? tab = ActiveTab;
        if (tab is null) return;
        if (on)
        {
            Activate();
            if (!tab.FocusCommandBar())
                Log.Debug("Ctrl+B: no command bar under this session - its bridge cannot carry commands", "main");
        }
        else tab.Host.FocusSession();
    }

    private void MenuUndock(int pid)
    {
        SessionTab? tab = _tabs.TabPages.OfType<SessionTab>().FirstOrDefault(t => t.Host.Process?.Id == pid);
        if (tab is null)
        {
            Log.Debug($"MMP UNDOCK for PID {pid}: no tab - already undocked", "mmp");
            return;
        }
        nint hwnd = tab.Host.WindowHandle;
        TearOffTab(tab);
        // Once released, the window's frame is recalculated in place.
        var recalc = new System.Windows.Forms.Timer { Interval = 500 };
        recalc.Tick += (_, _) =>
        {
            recalc.Stop();
            recalc.Dispose();
            if (hwnd != IntPtr.Zero && Win32.IsWindow(hwnd))
                Win32.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                    Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
        };
        recalc.Start();
        MmpBridge? bridge = MmpBridges.For(pid);
        if (bridge is not null) bridge.DockState = MmpBridge.DockUndocked;
    }

    private void MenuDock(int pid)
    {
        // The DOCK request is matched by process id, so a session already in a tab is not adopted
        // twice.
        if (_tabs.TabPages.OfType<SessionTab>().Any(t => t.Host.Process?.Id == pid))
        {
            Log.Debug($"MMP DOCK for PID {pid}: tab exists - already docked", "mmp");
            return;
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        RunningInstance? instance = MegaMudDiscovery.FindAll().FirstOrDefault(r => r.ProcessId == pid);
        if (instance is null)
        {
            Log.Debug($"MMP DOCK for PID {pid}: no MegaMUD window found - ignored", "mmp");
            return;
        }
        Adopt(instance);
        MmpBridge? bridge = MmpBridges.For(pid);
        if (bridge is not null) bridge.DockState = MmpBridge.DockDocked;
    }

    /// <summary>
    /// History entries describing the running sessions of a character, as they stand now.
    /// </summary>
    private IReadOnlyList<HistoryEntry> RunningSessionsFor(string character)
    {
        var entries = new List<HistoryEntry>();
        if (string.IsNullOrWhiteSpace(character)) return entries;
        foreach (var (window, seen) in _watching.ToList())
        {
            if (!string.Equals(seen.Name, character, StringComparison.OrdinalIgnoreCase)) continue;
            SessionTab? tab = TabFor(window);
            try
            {
                // A docked tab's live stats take priority. Otherwise the bridge's stats are used
                // by pid, and a pid of 0 means none.
                SessionStats? stats = tab?.LiveStats ?? (seen.Pid != 0 ? MmpBridges.StatsFor(seen.Pid) : null);
                entries.Add(SessionHistory.EntryFor(stats, seen.Name, tab?.Profile?.Host, DateTime.UtcNow,
                    MegaMudStatsReader.LastKnown(window), seen.FirstSeenUtc, seen.Loop, null, seen.CharacterFile,
                    tab?.StatsSource ?? (stats is null ? "Status Bar" : "MMP Bridge"),
                    seen.Pid != 0 ? MmpBridges.FinalDeathsFor(seen.Pid) : 0));
            }
            catch (Exception ex)
            {
                Log.Debug("Could not describe the running session '" + seen.Name + "': " + ex.Message, "history");
            }
        }
        return entries;
    }

    /// <summary>The lines leading up to now in a session's live statistics, if any.</summary>
    private List<string>? RunUpTo(nint window)
    {
        SessionStats? stats = TabFor(window)?.LiveStats;
        // An undocked window's stats are looked up through its owning process id. A window that
        // has gone yields pid 0 and no stats.
        if (stats is null && window != IntPtr.Zero)
        {
            Win32.GetWindowThreadProcessId(window, out uint pid);
            if (pid != 0) stats = MmpBridges.StatsFor((int)pid);
        }
        if (stats is null) return null;
        IReadOnlyList<string> lines = stats.RunUp();
        // An empty run-up is logged as null rather than as an empty list.
        return lines.Count != 0 ? lines.ToList() : null;
    }

    private Watched? SeenOf(nint window)
        => _watching.TryGetValue(window, out Watched? seen) ? seen : null;

    private void StartFigurePoll()
    {
        _figurePoll.Tick += (_, _) => WatchSessions();
        _figurePoll.Start();
    }

    private void RecordDanger(IReadOnlyList<SessionMoment> moments)
    {
        try
        {
            foreach (DangerEvent danger in _danger.Observe(moments))
            {
                Core.EventLog.Append(new LoggedEvent
                {
                    AtUtc = danger.AtUtc,
                    Character = danger.Character,
                    Kind = danger.Kind,
                    Reason = danger.Reason,
                    Config = ConfigOf(danger.Session),
                    HealthBefore = danger.HealthAtEnd,
                    Doing = danger.Doing,
                    Lines = RunUpTo(danger.Session)
                });
                Log.Warn(danger.Character + ": " + danger.Reason, "events");
            }
        }
        catch (Exception ex) { Log.Warn("Could not record a danger event: " + ex.Message, "events"); }
    }

    /// <summary>
    /// Whether the session's status bar says it is connected; an empty status bar keeps the
    /// last known answer.
    /// </summary>
    private bool IsConnected(nint window, SessionStatus status)
    {
        // An empty status bar says nothing about the connection, so the last known answer is kept,
        // defaulting to connected.
        if (status.Parts.Count == 0) return _lastConnected.GetValueOrDefault(window, true);
        bool connected = SessionRows.IsConnected(status.State);
        _lastConnected[window] = connected;
        return connected;
    }

    private void RecordConnectionChanges(IReadOnlyList<SessionRow> rows)
    {
        DisconnectReport report;
        try { report = _drops.Observe(rows, DateTime.UtcNow); }
        catch (Exception ex)
        {
            Log.Debug("Could not check for disconnections: " + ex.Message, "history");
            return;
        }
        // The taskbar flashes when any session goes quiet. The flash stops only when the quiet
        // count reaches zero.
        if (report.WentQuiet.Count > 0)
        {
            Win32.FlashInTaskbar(Handle);
            _flashing = true;
        }
        StopFlashingIfAllBack(report.QuietCount);

        var changes = new (IReadOnlyList<SessionRow> Rows, string Kind, string Reason)[]
        {
            (report.WentQuiet, "disconnected", "dropped off the BBS"),
            (report.Recovered, "reconnected", "came back")
        };
        foreach (var (changed, kind, reason) in changes)
        {
            foreach (SessionRow row in changed)
            {
                // Rows for windows the watch has not yet recorded are skipped, because they have
                // no name to log under.
                if (!_watching.TryGetValue(row.WindowHandle, out Watched? seen)) continue;
                var logged = new LoggedEvent
                {
                    AtUtc = DateTime.UtcNow,
                    Character = seen.Name,
                    Kind = kind,
                    Reason = reason,
                    Config = ConfigOf(row.WindowHandle),
                    Lines = RunUpTo(row.WindowHandle)
                };
                // Health comes from the bridge when it has a figure, and from MegaMUD's own window
                // otherwise.
                logged.HealthBefore = MmpBridges.HealthPercentFor(row.ProcessId) ?? MegaMudWindows.HealthOf(row.WindowHandle);
                Core.EventLog.Append(logged);
            }
        }
    }

    /// <summary>
    /// One pass over every running session: reads its figures and status, follows its trace
    /// file, records connection changes and dangers, and records the end of sessions that
    /// have gone without a tab.
    /// </summary>
    private void WatchSessions()
    {
        IReadOnlyList<RunningInstance> instances;
        try { instances = MegaMudDiscovery.FindAll(); }
        catch (Exception ex)
        {
            Log.Debug("Could not enumerate sessions: " + ex.Message, "history");
            return;
        }
        _watchPass++;
        int bridgedSeen = 0;
        var alive = new HashSet<nint>();
        var rows = new List<SessionRow>();
        var moments = new List<SessionMoment>();
        DateTime now = DateTime.UtcNow;

        foreach (RunningInstance instance in instances)
        {
            alive.Add(instance.WindowHandle);
            try
            {
                bool bridged = MmpBridges.IsBridged(instance.ProcessId);
                // The session the user is working in is not read from its windows.
                bool inUse = (int)ForegroundPid() == instance.ProcessId && (bridged || Win32.MouseButtonDown());
                // Bridged sessions are read from their windows only every fourth pass.
                bool read = (!bridged || (bridgedSeen++ + _watchPass) % 4 == 0) && !inUse;
                if (read) MegaMudStatsReader.Read(instance.WindowHandle);

                string name = SessionName.Resolve(instance.ProcessId, instance.Title, instance.ExePath);
                if (!_watching.TryGetValue(instance.WindowHandle, out Watched? seen))
                    _watching[instance.WindowHandle] = seen = new Watched(name, now) { Pid = instance.ProcessId };
                else if (seen.Name != name)
                    _watching[instance.WindowHandle] = seen = seen with { Name = name };

                SessionStatus status = read
                    ? RememberStatus(instance.WindowHandle, StatusBarReader.Read(instance.WindowHandle))
                    : LastStatus(instance.WindowHandle);
                MmpBridge? bridge = bridged ? MmpBridges.For(instance.ProcessId) : null;
                // A bridged session reports its connection through the bridge, where nonzero means
                // connected, rather than through its status bar.
                bool connected = bridge is not null ? bridge.Connected != 0 : IsConnected(instance.WindowHandle, status);
                // The tab's dot shows the same connection, bridged or not.
                _lastConnected[instance.WindowHandle] = connected;

                // The loop name is taken from the second status-bar part, and only when that part
                // is non-blank, so the last loop seen is kept otherwise.
                if (status.Parts.Count > 1 && status.Parts[1].Trim().Length > 0)
                    seen.Loop = status.Parts[1].Trim();
                // The character file and trace file are resolved once per window and kept for the
                // session's lifetime.
                if (seen.CharacterFile is null)
                {
                    seen.CharacterFile = ProcessCommandLine.CharacterFileOf(instance.ProcessId);
                    seen.Trace = MegaMudTrace.FileFor(seen.CharacterFile);
                }

                foreach (TraceEvent trace in _traces.NewSince(seen.Trace))
                {
                    var logged = new LoggedEvent
                    {
                        AtUtc = trace.AtUtc,
                        Character = seen.Name,
                        Kind = trace.Kind,
                        Reason = trace.Reason,
                        Config = ConfigOf(instance.WindowHandle)
                    };
                    logged.HealthBefore = MmpBridges.HealthPercentFor(instance.ProcessId) ?? MegaMudWindows.HealthOf(instance.WindowHandle);
                    logged.Lines = RunUpTo(instance.WindowHandle);
                    Core.EventLog.Append(logged);
                    Log.Info(seen.Name + ": " + trace.Reason, "trace");
                }

                rows.Add(new SessionRow(instance.ProcessId, instance.WindowHandle, Array.Empty<string>(), connected, false, "", false, false));
                // A session whose trace file is followed reports its dangers through it.
                if (_traces.IsFollowing(seen.Trace)) continue;
                moments.Add(new SessionMoment(seen.Name, instance.WindowHandle, status.Action ?? status.StatusText,
                    MmpBridges.HealthPercentFor(instance.ProcessId) ?? MegaMudWindows.HealthOf(instance.WindowHandle),
                    connected, now)
                {
                    HangupBelow = MegaMudSettings.HangupBelow(instance.ProcessId)
                });
            }
            catch (Exception ex)
            {
                Log.Debug($"Could not read figures for {instance.WindowHandle}: {ex.Message}", "history");
            }
        }

        RecordConnectionChanges(rows);
        RecordDanger(moments);
        _tabs.Invalidate();

        // Windows not found on this pass have gone. The keys are copied first because the loop
        // removes entries.
        foreach (nint gone in _watching.Keys.Where(h => !alive.Contains(h)).ToList())
        {
            Watched seen = _watching[gone];
            _lastConnected.Remove(gone);
            _danger.Forget(gone);
            _traces.Forget(seen.Trace);
            // A docked session records its own end, and a quit one's is recorded by its quit, with
            // what the watch saw of it.
            if (TabFor(gone) is not null || _quitting.ContainsValue(gone)) continue;
            _watching.Remove(gone);
            try
            {
                SessionStats? stats = seen.Pid != 0 ? MmpBridges.FinalStatsFor(seen.Pid) : null;
                SessionHistory.Append(SessionHistory.EntryFor(stats, seen.Name, null, DateTime.UtcNow,
                    MegaMudStatsReader.LastKnown(gone), seen.FirstSeenUtc, seen.Loop,
                    MegaMudSettings.Player(seen.CharacterFile, seen.FirstSeenUtc), seen.CharacterFile,
                    stats is null ? "Status Bar" : "MMP Bridge",
                    seen.Pid != 0 ? MmpBridges.FinalDeathsFor(seen.Pid) : 0));
            }
            catch (Exception ex)
            {
                Log.Warn("Could not record the end of '" + seen.Name + "': " + ex.Message, "history");
            }
            finally
            {
                // The reader and figure caches are cleared even when writing the history entry
                // fails.
                MegaMudStatsReader.Forget(gone);
                FigureWindows.Forget(gone);
            }
        }
    }

    private void StartLayoutSaver()
    {
        _layoutSave.Tick += (_, _) =>
        {
            // A one-shot timer: it stops before saving, so each burst of moves saves only once.
            _layoutSave.Stop();
            try { SaveLayout(); }
            catch (Exception ex) { Log.Warn("Could not save the layout: " + ex.Message, "main"); }
        };
    }

    /// <summary>
    /// Keeps the selected session's window in front of the manager while the manager is the
    /// active form and no dialog is waiting.
    /// </summary>
    private void StartZOrderKeeper()
    {
        _zOrderKeeper.Tick += (_, _) =>
        {
            // Nothing is reordered while the manager is minimized.
            if (WindowState == FormWindowState.Minimized) return;
            Form? active = ActiveForm;
            // The keeper acts only while the manager itself is the active form, or while no form
            // of this application is active.
            if (active is not null && !ReferenceEquals(active, this)) return;
            if (ADialogIsWaiting()) return;
            SettleWindowOrder();
        };
        _zOrderKeeper.Start();
    }

    private void SettleWindowOrder()
    {
        if (_tabs.SelectedTab is not SessionTab tab) return;
        // Window order is not touched while a mouse button is held, so an ongoing drag is not
        // disturbed.
        if (Win32.MouseButtonDown()) return;
        tab.Host.EnsureInFrontOf(Handle);
    }

    /// <summary>
    /// The index of the first session tab: the protected tabs at the front of the bar stay
    /// ahead of every session.
    /// </summary>
    private int FirstSessionIndex
        => _tabs.TabPages.Cast<TabPage>().TakeWhile(p => _tabs.IsProtected?.Invoke(p) ?? false).Count();

    /// <summary>
    /// Moves the session behind a window to a new position in the tab bar.
    ///
    /// Everything here is visual and self-contained: each tab owns its own host, so a session's
    /// statistics, poll loop and saved profile travel with the tab unchanged. Only the order they
    /// are drawn in differs.
    /// </summary>
    private void MoveTabTo(nint windowHandle, int newIndex)
    {
        SessionTab? tab = _tabs.TabPages.OfType<SessionTab>().FirstOrDefault(t => t.Host.WindowHandle == windowHandle);
        if (tab is null) return;

        int oldIndex = _tabs.TabPages.IndexOf(tab);
        // The new index is clamped between the first session slot and the last tab, so no session
        // can move ahead of the protected tabs. With 2 protected tabs and 6 in all, a request for
        // 0 becomes 2 and a request for 9 becomes 5.
        int clamped = Math.Clamp(newIndex, FirstSessionIndex, _tabs.TabCount - 1);
        if (oldIndex == clamped) return;

        bool wasSelected = ReferenceEquals(_tabs.SelectedTab, tab);
        _tabs.TabPages.Remove(tab);
        _tabs.TabPages.Insert(clamped, tab);
        if (wasSelected) _tabs.SelectedTab = tab;   // removing the tab deselected it; put it back
        SaveLayoutSoon();
    }

    /// <summary>
    /// Saves the layout shortly after the user stops moving tabs, rather than on every
    /// intermediate position.
    /// </summary>
    private void SaveLayoutSoon()
    {
        // Restarting the timer on every call pushes the save 750 ms past the last move.
        _layoutSave.Stop();
        _layoutSave.Start();
    }

    /// <summary>
    /// Releases one session to the desktop: the window is handed back and keeps running.
    ///
    /// <para>
    /// Teardown runs off the UI thread, so the other sessions' monitoring is not frozen
    /// meanwhile.
    /// </para>
    /// </summary>
    private async void TearOffTab(TabPage page)
    {
        if (page is not SessionTab tab) return;

        string name = tab.Text;

        // The session is recorded while the tab still exists and can describe itself.
        RecordRecentlyClosed(tab.ToRestoredSession());
        // Remember the window we are about to surrender, so the
        // release's own end-of-drag notification cannot pull it straight back.
        _recentlyTornOff = tab.Host.WindowHandle;
        _tornOffAt = DateTime.UtcNow;

        // Where the cursor already is, so the window appears under the cursor rather than away
        // from it. Nudged so the grab point remains visible.
        Point cursor = Win32.CursorPosition;
        // The window's origin is put 120 px left of and 12 px above the cursor. Y is clamped at 0,
        // so a cursor at (500, 5) gives (380, 0).
        var placeAt = new Point(cursor.X - 120, Math.Max(0, cursor.Y - 12));

        // The tab is removed on the UI thread before the await, so it is already gone from the bar
        // while the release runs.
        _tabs.TabPages.Remove(tab);

        await Task.Run(() =>
        {
            try { tab.TearOff(placeAt); }
            catch (Exception ex) { Log.Error("Could not release '" + name + "'", ex, "main"); }
        });

        // Dispose runs back on the UI thread after the release, whether the release succeeded or
        // failed.
        tab.Dispose();
        _statusLabel.Text = "Released '" + name + "' to the desktop.";
    }

    /// <summary>
    /// Releases every docked session to the desktop at once, after one confirmation.
    ///
    /// <para>
    /// Each session goes at its own spot, stepped down and along, so the windows do not land
    /// exactly over one another.
    /// </para>
    /// </summary>
    private void ReleaseAllToDesktop()
    {
        List<SessionTab> tabs = _tabs.TabPages.OfType<SessionTab>().ToList();
        if (tabs.Count == 0)
        {
            _statusLabel.Text = "No sessions to release.";
            return;
        }

        if (Ask($"Release all {SessionRows.Plural(tabs.Count, "session")} to the desktop?\n\n" +
                "Each MegaMUD window is handed back to the desktop and keeps running - nothing is " +
                "closed. Drag one onto the manager, or use Previous Sessions, to dock it again.",
                "Release All to Desktop", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
        {
            return;
        }

        RecordRecentlyClosed(tabs.Select(t => t.ToRestoredSession()).ToArray());

        const int stepX = 28;
        const int stepY = 28;
        // The origin is 40 px inside the client area, and each later session lands 28 px further
        // right and down. The third session goes at origin + (56, 56).
        Point origin = PointToScreen(new Point(40, 40));
        var releases = tabs.Select((t, i) => (Tab: t, At: new Point(
            origin.X + (i * stepX), origin.Y + (i * stepY)))).ToList();

        // All released at once, each on its own worker, with a bound on the wait.
        if (!Task.WaitAll(releases.Select(release => Task.Run(() =>
            {
                var (tab, at) = release;
                try { tab.TearOff(at); }
                catch (Exception ex) { Log.Error("Could not release '" + tab.Text + "'", ex, "main"); }
            })).ToArray(), TimeSpan.FromSeconds(15)))
        {
            Log.Warn("Not every session released within 15s", "main");
        }

        foreach (var (tab, _) in releases)
        {
            _tabs.TabPages.Remove(tab);
            tab.Dispose();
        }

        _statusLabel.Text = "Released " + SessionRows.Plural(tabs.Count, "session") + " to the desktop.";
        SaveLayout();
    }

    /// <summary>
    /// Shuts one tab's session down, awaited, records the end of a session it quit, and disposes
    /// the tab afterwards.
    /// Shared by <see cref="QuitSession"/> and <see cref="CloseAllSessions"/>.
    /// </summary>
    private async Task ShutDownAsync(SessionTab tab)
    {
        // The tab is disposed even when its shutdown throws.
        try { await tab.ShutdownAsync(); }
        catch (Exception ex) { Log.Error("Shutting down '" + tab.Text + "' failed", ex, "main"); }
        finally
        {
            // The session the quit ended is recorded once it is over; a window still there was
            // handed back, and the watch records it when it closes.
            if (_quitting.TryGetValue(tab, out nint window) && !Win32.IsWindow(window)) RecordEndOf(tab);
            _quitting.Remove(tab);
            tab.Dispose();
        }
    }

    /// <summary>
    /// Quits one docked session and closes its tab.
    ///
    /// Confirmed first, because unlike <see cref="TearOffTab"/> this actually exits MegaMUD.
    /// The wording says whether the manager started the session or adopted it.
    /// </summary>
    private async void QuitSession(TabPage page)
    {
        if (page is not SessionTab tab) return;

        string prompt = tab.IsAdopted
            ? $"Quit '{tab.Text}'?\n\nThis quits that MegaMUD session. The manager adopted it rather than starting " +
              "it - to keep it running, use Release to Desktop instead."
            : $"Quit '{tab.Text}'?\n\nThis quits that MegaMUD session.";
        if (Ask(prompt, "Quit Session", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes) return;

        RecordRecentlyClosed(tab.ToRestoredSession());
        nint hwnd = tab.Host.WindowHandle;
        // A window that no longer exists yields pid 0, and the close request is then skipped; only
        // the shutdown runs.
        _ = Win32.GetWindowThreadProcessId(hwnd, out uint pid);
        var instance = new RunningInstance((int)pid, hwnd, Win32.TitleOf(hwnd), _exePath);

        // The tab is removed before the awaits, so a second close request cannot reach it.
        _tabs.TabPages.Remove(tab);
        if (!tab.IsExited) _quitting[tab] = hwnd;
        _statusLabel.Text = "Quitting session...";

        // Off the UI thread: the close is asked (and awaited) before the shutdown tears the
        // machinery down.
        if (instance.ProcessId != 0) await Task.Run(() => CloseSession(instance));
        await ShutDownAsync(tab);

        _statusLabel.Text = "Session closed.";
        SaveLayout();   // The closed session is no longer one to restore next time
    }

    /// <summary>
    /// Quits every docked session and closes all of their tabs, after one confirmation.
    /// The sessions are closed one at a time.
    /// </summary>
    private async Task CloseAllSessions()
    {
        List<SessionTab> tabs = _tabs.TabPages.OfType<SessionTab>().ToList();
        if (tabs.Count == 0)
        {
            _statusLabel.Text = "No sessions to close.";
            return;
        }

        if (Ask($"Quit all {SessionRows.Plural(tabs.Count, "session")}?\n\n" +
                "Each is quit and saved - including any this manager adopted rather than started. " +
                "MegaMUD saves slowly, so this goes one at a time and may take a moment.",
                "Quit All Sessions", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes)
        {
            return;
        }

        RecordRecentlyClosed(tabs.Select(t => t.ToRestoredSession()).ToArray());
        var released = new List<(SessionTab Tab, RunningInstance Instance)>();
        foreach (SessionTab tab in tabs)
        {
            nint hwnd = tab.Host.WindowHandle;
            _ = Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            released.Add((tab, new RunningInstance((int)pid, hwnd, Win32.TitleOf(hwnd), _exePath)));
        }

        // Removed from the UI up front and closed in the background.
        foreach (var (tab, instance) in released)
        {
            _tabs.TabPages.Remove(tab);
            if (!tab.IsExited) _quitting[tab] = instance.WindowHandle;
        }

        int total = released.Count;
        int done = 0;
        foreach (var (tab, instance) in released)
        {
            done++;
            // The counter is 1-based: the first of three shows "Closing 1 of 3".
            _statusLabel.Text = $"Closing {done} of {total}: {tab.Text.TrimStart('*', ' ')}...";
            if (instance.ProcessId != 0) await Task.Run(() => CloseSession(instance));
            await ShutDownAsync(tab);
        }

        _statusLabel.Text = "Closed " + SessionRows.Plural(total, "session") + ".";
        SaveLayout();   // The closed sessions are no longer ones to restore next time
    }

    private static void OpenLogFolder()
    {
        try
        {
            string? dir = Path.GetDirectoryName(Log.Path);
            Directory.CreateDirectory(dir!);
            Process.Start(FolderWindow.For(dir!));
        }
        catch (Exception ex) { Log.Error("Could not open log folder", ex, "main"); }
    }

    /// <summary>
    /// <paramref name="startup" /> is <c>true</c> for the quiet check at launch,
    /// <c>false</c> for the explicit menu item (which reports even "you're up to date").
    /// </summary>
    private async Task CheckForUpdatesAsync(bool startup)
    {
        try
        {
            Updater.CheckResult result = await Updater.CheckAsync();
            if (IsDisposed) return;
            Updater.Manifest? update = result.Update;
            if (update is null)
            {
                // The quiet check at launch reports nothing when there is no update to offer.
                if (!startup)
                {
                    MessageBox.Show(this,
                        result.Status == Updater.CheckStatus.UpToDate
                            ? "You're on the latest version (" + Updater.Current.ToString(3) + ")."
                            : "Couldn't check for updates - no published release could be reached. Try again later.",
                        "MegaMUD Manager", MessageBoxButtons.OK,
                        result.Status == Updater.CheckStatus.UpToDate ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
                return;
            }

            // Never a silent background install - ask first, and show what it concerns.
            string notes = string.IsNullOrWhiteSpace(update.Notes)
                ? "" : "\n\n" + update.Notes;
            if (MessageBox.Show(this,
                    $"MegaMUD Manager {update.Version} is available (you have {Updater.Current.ToString(3)}).{notes}\n\nDownload and install it now?",
                    "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;

            string previous = _statusLabel.Text;
            _statusLabel.Text = "Downloading update...";
            // Progress<int> captures the UI context, so the status label is updated on the UI
            // thread.
            var progress = new Progress<int>(pct =>
            {
                if (!IsDisposed) _statusLabel.Text = $"Downloading update... {pct}%";
            });
            string? installer = await Updater.DownloadAsync(update, progress);
            if (IsDisposed) return;
            _statusLabel.Text = previous;
            if (installer is null)
            {
                MessageBox.Show(this, "The update could not be downloaded. Try again later.",
                    "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A started installer closes the manager.
            if (Updater.LaunchInstaller(installer)) { Close(); return; }    // installer takes over
            MessageBox.Show(this, "The installer was downloaded to:\n" + installer +
                "\n\nbut could not be started - run it manually.", "Update",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Log.Debug("Update check failed: " + ex.Message, "update");
            // A startup check that cannot reach the update site is not worth an alert; an
            // explicit check from the menu reports it.
            if (!startup)
            {
                MessageBox.Show(this, "Couldn't check for updates right now - the update site could not be reached. Try again later.",
                    "MegaMUD Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e, nameof(e));

        // Done first, while every session's figures are still available.
        RecordHistoryForOpenSessions();

        _zOrderKeeper.Stop();
        _titlePoll.Stop();
        // The open sessions are recorded above; the watch records no more of them.
        _figurePoll.Stop();
        _layoutSave.Stop();
        try { if (!_monitor.IsDisposed) _monitor.StopRefreshing(); } catch (Exception ex) { Log.Warn("Could not stop the monitor refresh: " + ex.Message, "main"); }

        // Saved before anything is released, so the layout still lists the open sessions.
        try { SaveLayout(); } catch (Exception ex) { Log.Error("Could not save the layout on exit", ex, "main"); }

        _dragTracker.Stop();
        _dragWatcher.Dispose();
        _overlay.Dispose();

        // Every session is released at once, off the UI thread, with one bound on the wait.
        if (!Task.WaitAll(_tabs.TabPages.OfType<SessionTab>().ToList().Select(tab => Task.Run(() =>
        {
            try { tab.Host.Detach(null, false); }
            catch (Exception ex) { Log.Error("Could not release '" + tab.Text + "' on exit", ex, "main"); }
        })).ToArray(), TimeSpan.FromSeconds(15)))
        {
            Log.Warn("Not every session released within 15s; the watchdog will repair the rest", "main");
        }
        // Disposing the bridge is started and not awaited, so closing does not block on it.
        _ = _bridge.DisposeAsync().AsTask();
        // The flag is set before the wake, so the woken thread sees it on its next check and
        // exits.
        _mmpPollStop = true;
        try { _mmpPollWake.Set(); }               // wake a sleeping poller so it sees _mmpPollStop
        catch (ObjectDisposedException) { }
        _hotkeys?.Dispose();
        _hotkeys = null;

        // The count is read after the releases; the tabs are not removed here.
        Log.Info($"Manager exiting; released {_tabs.TabCount} session(s)", "main");
        base.OnFormClosing(e);
    }

    /// <summary>What the figure poll knows about one running session.</summary>
    private sealed record Watched(string Name, DateTime FirstSeenUtc)
    {
        public int Pid { get; set; }
        public string? Loop { get; set; }
        public string? CharacterFile { get; set; }
        public string? Trace { get; set; }
    }
}
