using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// Hosts a MegaMUD main window over a tab of the manager.
///
/// The window stays a top-level popup owned by the manager's form (GWLP_HWNDPARENT)
/// rather than being reparented, so it survives the manager being killed. Its
/// resize and system-menu frame is stripped while docked, its caption and menu are
/// kept, and it is kept positioned over the tab area. Every window MegaMUD owns is
/// enumerated so it can be hidden between tabs and brought back.
/// </summary>
public sealed class MegaMudHost : Panel
{
    public const string MainWindowClass = "MMMAIN";

    private const string LogSource = "host";

    // The frame has to go before the window is placed, or Windows puts it back.
    private static readonly long StripStyles = Win32.WS_SYSMENU | Win32.WS_THICKFRAME | Win32.WS_MINIMIZEBOX | Win32.WS_MAXIMIZEBOX;
    private static readonly long AddStyles = Win32.WS_POPUP | Win32.WS_VISIBLE | Win32.WS_CLIPSIBLINGS;

    public Process Process { get; private set; }
    public nint WindowHandle { get; private set; } = IntPtr.Zero;
    public bool IsEmbedded => WindowHandle != IntPtr.Zero && Win32.IsWindow(WindowHandle);

    /// <summary>
    /// Whether this host launched the process or adopted one that already existed.
    /// Leaving a session and closing the program are different decisions when the
    /// user was already using MegaMUD.
    /// </summary>
    public bool OwnsProcess { get; private set; } = true;

    /// <summary>
    /// Every MegaMudHost currently holding a MegaMUD window. Static so the shutdown
    /// path can find them.
    /// </summary>
    private static readonly HashSet<MegaMudHost> Live = new();
    private static readonly object LiveGate = new();

    private static void Register(MegaMudHost host)
    {
        lock (LiveGate) Live.Add(host);
    }

    private static void Unregister(MegaMudHost host)
    {
        lock (LiveGate) Live.Remove(host);
        // The record is rewritten after every removal, so it never lists a window this process has
        // let go.
        RecordDockedState();
    }

    /// <summary>
    /// Undo every docking this process is holding, so MegaMUD lands back on the
    /// desktop looking as it did before the manager touched it. The docked record is
    /// cleared only when every window was released.
    /// </summary>
    public static void DetachAllHostedWindows()
    {
        MegaMudHost[] snapshot;
        // A snapshot is taken because Detach calls Unregister, which changes Live while it is
        // being iterated.
        lock (LiveGate) snapshot = Live.ToArray();

        var allReleased = true;
        foreach (var host in snapshot)
        {
            // Passing raise=false keeps the desktop's stacking order as it is while every window
            // is released during shutdown.
            try { host.Detach(null, false); }
            catch (Exception ex)
            {
                allReleased = false;
                Log.Error("Emergency detach failed", ex, LogSource);
            }
        }

        if (snapshot.Length > 0)
            Log.Info($"Emergency detach released {snapshot.Length} window(s)", LogSource);

        // The record is kept when any release threw, so those windows can still be repaired at the
        // next start. An empty Live set also clears it.
        if (allReleased)
        {
            DockedState.Clear(null);
            return;
        }

        Log.Warn("Keeping the docked record: not every window was released", LogSource);
    }

    /// <summary>
    /// Persist the docked windows with their original style and bounds, so an orphan
    /// can be repaired if this process dies while holding one.
    /// </summary>
    private static void RecordDockedState()
    {
        MegaMudHost[] snapshot;
        lock (LiveGate) snapshot = Live.ToArray();

        var windows = new List<DockedWindow>();
        foreach (var host in snapshot)
        {
            // Released windows and windows not yet captured are left out, so the record lists only
            // windows that really are docked.
            if (host.WindowHandle == IntPtr.Zero || host._detached) continue;

            var bounds = host._originalBounds;
            windows.Add(new DockedWindow
            {
                OwnerProcessId = Environment.ProcessId,
                Handle = host.WindowHandle.ToInt64(),
                OriginalStyle = host._originalStyle,
                X = bounds.X,
                Y = bounds.Y,
                Width = bounds.Width,
                Height = bounds.Height,
                Label = host.Title.TabLabel,
            });
        }

        // The record is written even when empty, replacing any earlier list.
        DockedState.Record(windows, null);
    }

    /// <summary>Raised when embedding completes.</summary>
    public event EventHandler Embedded;

    public event EventHandler EmbedFailed;

    /// <summary>Fired when the MegaMUD process exits, so the session can close.</summary>
    public event EventHandler SessionExited;

    /// <summary>
    /// Fired when the window's title changes. MegaMUD carries the character and
    /// server in its title bar, so this is how a tab gets its name.
    /// </summary>
    public event EventHandler<SessionTitle> TitleChanged;

    /// <summary>
    /// What MegaMUD says it is doing, read from its own title bar.
    /// </summary>
    public SessionTitle Title { get; private set; } = SessionTitle.Parse(null);

    string _lastTitle = "";

    public MegaMudHost()
    {
        // Mixed DPI hosting lets the foreign window keep its own DPI awareness.
        // SetThreadDpiHostingBehavior only exists on Windows 10 1607 and later,
        // so fall back on anything older.
        try { Win32.SetThreadDpiHostingBehavior(Win32.DPI_HOSTING_BEHAVIOR_MIXED); }
        catch (EntryPointNotFoundException) { }

        BackColor = Color.Black;
        SetStyle(ControlStyles.ContainerControl, true);

        _embedTimer.Tick += (_, _) => TryEmbed();
    }

    private readonly System.Windows.Forms.Timer _embedTimer = new()
    {
        // The timer stops the moment the window appears.
        Interval = 250,
    };

    /// <summary>HWNDs of every window MegaMUD owns, captured while docked.</summary>
    private readonly List<nint> _ownedPopups = new();

    public IReadOnlyList<nint> OwnedPopups => _ownedPopups;

    /// <summary>
    /// Re-enumerate every window the hosted MegaMUD window owns.
    /// </summary>
    public void RefreshOwnedPopups()
    {
        if (WindowHandle == IntPtr.Zero) return;

        _ownedPopups.Clear();
        foreach (var child in OwnedWindows.Of(WindowHandle))
            _ownedPopups.Add(child.Handle);
    }

    /// <summary>
    /// Hide the owned windows of a session that is leaving the front, remembering
    /// which of them were showing so they can come back with it.
    /// </summary>
    private bool HideRecordedWindows()
    {
        var anyShown = false;

        // Only while the session is still in front is what is showing its own choice.
        if (Win32.IsWindowVisible(WindowHandle))
        {
            _wanted.Clear();
            foreach (var h in _ownedPopups)
                if (Win32.IsWindow(h) && !MegaMudWindows.IsIncidental(Win32.ClassNameOf(h)) && Win32.IsWindowVisible(h))
                    _wanted.Add(h);
        }

        foreach (var child in OwnedWindows.Of(WindowHandle))
        {
            if (MegaMudWindows.IsIncidental(child.ClassName)) continue;
            if (!Win32.IsWindow(child.Handle) || !Win32.IsWindowVisible(child.Handle)) continue;
            // Every window hidden here also goes into the wanted set, so RestoreSelectedWindows
            // brings it back with the tab.
            _wanted.Add(child.Handle);
            Win32.ShowWindow(child.Handle, Win32.SW_HIDE);
            anyShown = true;
        }

        return anyShown;
    }

    /// <summary>
    /// Make visible again the windows this session should show, as decided from
    /// MegaMUD's own menu selection and the set remembered when it was hidden,
    /// and make sure each lands where it belongs.
    /// </summary>
    private bool RestoreSelectedWindows()
    {
        var anyShown = false;

        var selected = MegaMudMenu.Read(WindowHandle);

        var profilePath = Process == null ? null : ProcessCommandLine.CharacterFileOf(Process.Id);

        foreach (var child in OwnedWindows.Of(WindowHandle))
        {
            if (!Win32.IsWindow(child.Handle) || MegaMudWindows.IsIncidental(child.ClassName)) continue;

            // A window is shown when MegaMUD's menu selects it or when it was showing as the tab
            // left the front. ShouldRestore combines the two.
            if (!MegaMudWindows.ShouldRestore(
                    MegaMudWindows.SelectedInMenu(selected, child.ClassName, child.Caption),
                    _wanted.Contains(child.Handle)))
                continue;

            if (!Win32.IsWindowVisible(child.Handle))
            {
                Win32.ShowWindow(child.Handle, Win32.SW_SHOWNOACTIVATE);
                anyShown = true;
            }

            MegaMudWindows.EnsurePlaced(
                child.Handle, child.ClassName, profilePath,
                IsHandleCreated ? TargetArea() : Rectangle.Empty);
        }

        return anyShown;
    }

    public void SetSessionVisible(bool visible)
    {
        if (_detached) return;
        RefreshOwnedPopups();

        if (visible ? RestoreSelectedWindows() : HideRecordedWindows())
            OwnedWindows.Invalidate();
    }

    /// <summary>
    /// HWNDs hidden while the session is in the background, remembered so they come
    /// back when it returns.
    /// </summary>
    private readonly HashSet<nint> _wanted = new();

    /// <summary>
    /// Hide satellite windows MegaMUD has put on screen for a session that is not in
    /// front. They are recorded so they return with their tab.
    /// </summary>
    public void HideStraySatellites()
    {
        if (_detached) return;
        if (WindowHandle == IntPtr.Zero || !Win32.IsWindow(WindowHandle)) return;
        // A visible main window means its tab is in front, so its satellites belong on screen.
        if (Win32.IsWindowVisible(WindowHandle)) return; // in front: nothing is stray

        var anyHidden = false;
        foreach (var child in OwnedWindows.Of(WindowHandle))
        {
            if (!MegaMudWindows.Satellites.ContainsKey(child.ClassName)) continue;
            if (!Win32.IsWindowVisible(child.Handle)) continue;

            _wanted.Add(child.Handle);
            Win32.ShowWindow(child.Handle, Win32.SW_HIDE);
            anyHidden = true;
            Log.Debug($"Hid a stray {MegaMudWindows.Describe(child.ClassName)} window from a backgrounded session; it returns with its tab", LogSource);
        }

        if (anyHidden) OwnedWindows.Invalidate();
    }

    /// <summary>
    /// Re-place visible satellite windows of the session in front that have
    /// collapsed to a sliver.
    /// </summary>
    public void PlaceShownSatellites()
    {
        if (_detached) return;
        if (WindowHandle == IntPtr.Zero || !Win32.IsWindow(WindowHandle)) return;
        if (!Win32.IsWindowVisible(WindowHandle)) return;
        if (!IsHandleCreated) return;

        string profilePath = null;
        foreach (var child in OwnedWindows.Of(WindowHandle))
        {
            if (!MegaMudWindows.Satellites.ContainsKey(child.ClassName)) continue;
            if (!Win32.IsWindowVisible(child.Handle)) continue;
            // Windows 80 pixels wide or wider count as properly placed. A failed rect read is
            // skipped too, not treated as collapsed.
            if (!Win32.GetWindowRect(child.Handle, out var rc) || rc.Width >= MegaMudWindows.Degenerate) continue;

            // The command line is read at most once per call, and only when some window actually
            // needs placing.
            profilePath ??= Process == null ? null : ProcessCommandLine.CharacterFileOf(Process.Id);
            MegaMudWindows.EnsurePlaced(child.Handle, child.ClassName, profilePath, TargetArea());
        }
    }

    /// <summary>
    /// The owned windows of this session that are not incidental, with their
    /// description and whether they are showing.
    /// </summary>
    public IEnumerable<(string Label, nint Handle, bool IsMenu)> Satellites()
    {
        RefreshOwnedPopups();
        foreach (var h in _ownedPopups)
        {
            if (!Win32.IsWindow(h)) continue;
            var cls = Win32.ClassNameOf(h);
            if (MegaMudWindows.IsIncidental(cls)) continue;
            yield return (MegaMudWindows.Describe(cls), h, Win32.IsWindowVisible(h));
        }
    }

    /// <summary>
    /// Human-readable dump of the hosted window, for the in-app dock check.
    /// </summary>
    public string DescribeState()
    {
        var sb = new StringBuilder();
        if (WindowHandle == IntPtr.Zero)
        {
            sb.AppendLine("  not embedded");
            return sb.ToString();
        }

        var style = Win32.ReadWindowLong(WindowHandle, Win32.GWL_STYLE);
        Win32.GetWindowRect(WindowHandle, out var rc);
        Win32.GetClientRect(WindowHandle, out var cc);
        var parent = Win32.GetParent(WindowHandle);
        nint menu = Win32.GetMenu(WindowHandle);

        Check("NOT reparented (survives a kill)", (style & Win32.WS_CHILD) == 0,
              $"style=0x{style & 0xFFFFFFFFL:X8} owner=0x{parent:X}");
        Check("MENU KEPT while docked", menu != IntPtr.Zero, $"hmenu=0x{menu:X}");
        Check("WS_CAPTION kept (dark menu bar)", (style & Win32.WS_CAPTION) != 0);
        Check("WS_THICKFRAME cleared", (style & Win32.WS_THICKFRAME) == 0);
        Check("WS_VISIBLE set", (style & Win32.WS_VISIBLE) != 0);

        var area = IsHandleCreated ? TargetArea() : Rectangle.Empty;
        Check("size matches the tab area", rc.Width == area.Width && rc.Height == area.Height,
              $"megamud={rc.Width}x{rc.Height} tab={area.Width}x{area.Height}");
        Check("aligned over the tab area", rc.Left == area.X && rc.Top == area.Y,
              $"window=({rc.Left},{rc.Top}) tab=({area.X},{area.Y})");
        Check("does NOT cover the tab strip", TabStripClear(rc), "the strip must stay visible or there are no tabs to click");
        sb.AppendLine($"  window rect = {rc}");

        RefreshOwnedPopups();
        sb.AppendLine($"  owned popups tracked: {_ownedPopups.Count}");
        foreach (var h in _ownedPopups)
            sb.AppendLine($"    0x{h:X}  class={Win32.ClassNameOf(h),-20} visible={Win32.IsWindowVisible(h)}");

        return sb.ToString();

        void Check(string name, bool ok, string detail = "")
            => sb.AppendLine($"  [{(ok ? "PASS" : "FAIL")}] {name,-28} {detail}");
    }

    /// <summary>
    /// Attach to a MegaMUD that was already running, instead of launching one.
    /// </summary>
    public void Adopt(RunningInstance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        if (!Win32.IsWindow(instance.WindowHandle))
            throw new InvalidOperationException("That MegaMUD window no longer exists.");

        try { Process = Process.GetProcessById(instance.ProcessId); }
        catch (ArgumentException) { Process = null; /* no exit event */ }

        // Set before WatchForExit, so closing the tab hands an adopted MegaMUD back instead of
        // closing it.
        OwnsProcess = false;
        WatchForExit();
        Embed(instance.WindowHandle);
        // WindowHandle is set only after Embed. Embed positions through its own argument, and
        // IsEmbedded stays false until the restyle is done.
        WindowHandle = instance.WindowHandle;
        RefreshOwnedPopups();
        StartTitleTracking();
        RecordDockedState();

        Log.Info($"Adopted PID {instance.ProcessId} HWND 0x{instance.WindowHandle:X} - {Title.Description}", LogSource);
        Embedded?.Invoke(this, EventArgs.Empty);
    }

    private void StartTitleTracking()
    {
        // Read the title up front so the tab is named as soon as the window is docked.
        PollTitle();
    }

    /// <summary>Look at the window again and raise <see cref="TitleChanged"/> when its title changed.</summary>
    public void PollTitle()
    {
        if (WindowHandle == IntPtr.Zero || !Win32.IsWindow(WindowHandle)) return;
        SyncPosition();

        var text = Win32.TitleOf(WindowHandle);
        if (text == _lastTitle) return;

        _lastTitle = text;
        Title = SessionTitle.Parse(text);
        TitleChanged?.Invoke(this, Title);
    }

    /// <summary>
    /// Start a fresh MegaMUD against the given character file and capture its window.
    /// </summary>
    public void Launch(string exePath, string characterIniPath = null)
    {
        var psi = new ProcessStartInfo(exePath) { UseShellExecute = false };
        if (!string.IsNullOrWhiteSpace(characterIniPath))
            psi.ArgumentList.Add(characterIniPath);

        Process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to launch " + exePath);
        OwnsProcess = true;
        WatchForExit();

        Log.Info($"Launched {exePath} as PID {Process.Id}", LogSource);

        _attempts = 0;
        _embedTimer.Start();
    }

    /// <summary>
    /// Watching the process covers every way it ends: a clean quit, a crash, or
    /// being closed from the taskbar.
    /// </summary>
    private void WatchForExit()
    {
        if (Process == null) return;   // adopted without a visible process: nothing to watch

        try
        {
            // The PID is read now because Process.Id cannot be read safely once the process object
            // is gone.
            var pid = Process.Id;
            Process.EnableRaisingEvents = true;
            // This handler runs on a thread-pool thread, so SessionExited is marshalled to the UI
            // thread. A host that is disposed or has no handle drops the event.
            Process.Exited += (_, _) =>
            {
                try
                {
                    Log.Info($"MegaMUD PID {pid} exited", LogSource);
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() => SessionExited?.Invoke(this, EventArgs.Empty)));
                }
                catch (ObjectDisposedException) { /* closing anyway */ }
                catch (InvalidOperationException) { /* handle gone mid-shutdown */ }
                catch (Exception ex) { Log.Error("Process exit handler failed", ex, LogSource); }
            };
        }
        catch (Exception ex)
        {
            Log.Warn("Could not watch process for exit: " + ex.Message, LogSource);
        }
    }

    /// <summary>The MegaMUD window belonging to a process, or IntPtr.Zero.</summary>
    public static nint FindMainWindow(int pid)
    {
        nint found = IntPtr.Zero;
        Win32.EnumWindows((h, _) =>
        {
            Win32.GetWindowThreadProcessId(h, out uint owner);
            if ((int)owner != pid || !Win32.IsWindowVisible(h)) return true;
            if (Win32.ClassNameOf(h) != MainWindowClass) return true;
            found = h;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    private int _attempts;

    /// <summary>True once the window has been handed back to the desktop.</summary>
    private bool _detached;

    private void TryEmbed()
    {
        if (Process == null || Process.HasExited) { _embedTimer.Stop(); return; }

        nint hwnd = FindMainWindow(Process.Id);
        if (hwnd == IntPtr.Zero)
        {
            // Each tick is 250 ms, so 80 failed lookups is about 20 seconds before the launch is
            // reported as failed.
            if (++_attempts >= 80)   // ~20s
            {
                _embedTimer.Stop();
                Log.Warn($"No {MainWindowClass} window appeared for PID {Process.Id}", LogSource);
                EmbedFailed?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        _embedTimer.Stop();
        Embed(hwnd);
        WindowHandle = hwnd;
        RefreshOwnedPopups();
        StartTitleTracking();
        RecordDockedState();
        Log.Info($"Embedded HWND 0x{hwnd:X}, {_ownedPopups.Count} owned popup(s)", LogSource);
        Embedded?.Invoke(this, EventArgs.Empty);
    }

    private nint _originalParent;
    private long _originalStyle;
    private Rectangle _originalBounds = Rectangle.Empty;
    private nint _originalMenu;

    private void Embed(nint hwnd)
    {
        // Parent, style, menu and bounds are read before anything is changed. Detach and
        // ShutdownSession write them back as they are.
        _originalParent = Win32.GetParent(hwnd);
        _originalStyle = Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE);
        // Capture the menu before anything touches it, so Detach can hand it back.
        _originalMenu = Win32.GetMenu(hwnd);

        if (Win32.GetWindowRect(hwnd, out var r))
            _originalBounds = new Rectangle(r.Left, r.Top, r.Width, r.Height);

        Log.Debug($"Captured menu 0x{_originalMenu:X} and bounds {_originalBounds} for HWND 0x{hwnd:X}", LogSource);

        // Registration comes before the style change, so an emergency detach can still find a
        // window that is already restyled.
        Register(this);
        // The frame bits are cleared before WS_POPUP is set. PositionChild then sends
        // SWP_FRAMECHANGED so the new frame takes effect as the window is placed.
        long style = (_originalStyle & ~StripStyles) | AddStyles;
        Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, style);
        Win32.UseDarkBorder(hwnd, true);

        PositionChild(hwnd, frameChanged: true, raise: true);
    }

    /// <summary>
    /// Give the window back to the desktop as it was, so closing one session no
    /// longer takes the others with it. Idempotent.
    ///
    /// <paramref name="screenLocation"/>: where to put it. When omitted the original
    /// bounds are used, or a sane default if those were unusable.
    /// </summary>
    public void Detach(Point? screenLocation = null, bool raise = true)
    {
        if (_detached) return;
        // The flag is set before any work, so a second call, or a failure partway through, never
        // runs the release again.
        _detached = true;

        if (WindowHandle == IntPtr.Zero || !Win32.IsWindow(WindowHandle))
        {
            // Gone already.
            StopBeingCountedAsDocked();
            return;
        }

        // Once released, the window is no longer this host's to close, so a later ShutdownSession
        // will not post WM_CLOSE to it.
        OwnsProcess = false;

        // Show the window and its selected satellites before releasing it; a window
        // still hidden when it is released would be left invisible.
        try
        {
            // Only a backgrounded session is hidden. Its satellites come back first, because a
            // window released while still hidden would stay invisible on the desktop.
            if (!Win32.IsWindowVisible(WindowHandle))
            {
                RefreshOwnedPopups();
                if (RestoreSelectedWindows()) OwnedWindows.Invalidate();
                Win32.ShowWindow(WindowHandle, Win32.SW_SHOWNOACTIVATE);
            }
        }
        catch (Exception ex) { Log.Warn($"Could not show 0x{WindowHandle:X} before detaching: {ex.Message}", LogSource); }

        try
        {
            Win32.ClearWindowRegion(WindowHandle);
            Win32.UseDarkBorder(WindowHandle, false);

            // Drop the manager as owner, then restore the original frame and menu.
            Win32.WriteWindowLong(WindowHandle, Win32.GWLP_HWNDPARENT, 0);
            Win32.WriteWindowLong(WindowHandle, Win32.GWL_STYLE, _originalStyle);

            // A window captured with no menu is left without one rather than given a null menu.
            if (_originalMenu != IntPtr.Zero)
            {
                Win32.SetMenu(WindowHandle, _originalMenu);
                Win32.DrawMenuBar(WindowHandle);
                Log.Debug($"Restored menu 0x{_originalMenu:X}", LogSource);
            }

            var bounds = SaneBounds(_originalBounds);
            var loc = screenLocation ?? bounds.Location;
            var target = new Rectangle(loc.X, loc.Y, bounds.Width, bounds.Height);

            // Keep the z-order unless asked to raise.
            uint flags = (raise ? 0 : Win32.SWP_NOZORDER)
                         | Win32.SWP_SHOWWINDOW | Win32.SWP_FRAMECHANGED | Win32.SWP_NOACTIVATE;
            Win32.SetWindowPos(WindowHandle, Win32.HWND_TOP,
                               target.X, target.Y, target.Width, target.Height, flags);
            Win32.ShowWindow(WindowHandle, Win32.SW_SHOWNOACTIVATE);

            Log.Info($"Detached HWND 0x{WindowHandle:X} back to the desktop at {target}", LogSource);
        }
        catch (Exception ex)
        {
            Log.Error("Detach failed", ex, LogSource);
        }
        finally
        {
            // This runs even when restoring failed, so the window is never recorded as docked or
            // acted on again.
            Unregister(this);
            WindowHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Whatever bounds were captured for this window, or a sane default when
    /// nothing useful was captured.
    /// </summary>
    internal static Rectangle SaneBounds(Rectangle bounds)
    {
        // Anything smaller than 500x350 counts as unusable and falls back to a 1024x768 window at
        // (100,100). A window captured at 0x0, or one that was minimised, lands there too.
        if (bounds.Width < 500 || bounds.Height < 350)
            return new Rectangle(100, 100, 1024, 768);

        return bounds;
    }

    /// <summary>
    /// Repair the state left behind when this process died while it held a window:
    /// still owned or parented, a child, without its caption, hidden or clipped.
    ///
    /// Only a window of MegaMUD's main class is touched, because a recorded handle
    /// may have been recycled into anything since it was recorded.
    /// </summary>
    public static bool RepairOrphanedWindow(nint hwnd)
    {
        if (!Win32.IsWindow(hwnd)) return false;

        // A recorded handle may now belong to an unrelated window, so the class name is the only
        // guard before restyling it.
        var className = Win32.ClassNameOf(hwnd);
        if (className != MainWindowClass)
        {
            Log.Warn($"Not repairing 0x{hwnd:X}: it is a '{className}' window, not {MainWindowClass}", LogSource);
            return false;
        }

        long style = Win32.ReadWindowLong(hwnd, Win32.GWL_STYLE);
        bool reparented = Win32.GetParent(hwnd) != IntPtr.Zero;
        bool child = (style & Win32.WS_CHILD) != 0;
        bool frameless = (style & Win32.WS_CAPTION) == 0;
        bool invisible = !Win32.IsWindowVisible(hwnd);
        bool clipped = Win32.HasWindowRegion(hwnd);

        // A window that shows none of the docking marks is left untouched, and false means nothing
        // was repaired.
        if (!reparented && !child && !frameless && !invisible && !clipped)
            return false;

        Win32.ClearWindowRegion(hwnd);
        // Both SetParent and the owner slot are cleared because either one keeps the window tied
        // to a dead manager.
        Win32.SetParent(hwnd, IntPtr.Zero);
        Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, 0);

        // Both WS_CHILD and WS_POPUP are dropped and the full frame is forced on, whatever the
        // window had before. The style it had before docking is not known here, so this rebuilds
        // an ordinary overlapped window rather than restoring it.
        long restored = (style & ~(Win32.WS_CHILD | Win32.WS_POPUP))
                        | Win32.WS_CAPTION | Win32.WS_THICKFRAME
                        | Win32.WS_SYSMENU | Win32.WS_MINIMIZEBOX | Win32.WS_MAXIMIZEBOX
                        | Win32.WS_VISIBLE;
        Win32.WriteWindowLong(hwnd, Win32.GWL_STYLE, restored);

        // SWP_FRAMECHANGED makes Windows recompute the non-client area for the new style without
        // moving the window.
        Win32.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_FRAMECHANGED | Win32.SWP_SHOWWINDOW);

        // And shown: writing the style alone can leave a hidden window invisible.
        Win32.ShowWindow(hwnd, Win32.SW_SHOWNOACTIVATE);

        Log.Info($"Repaired orphaned HWND 0x{hwnd:X}", LogSource);
        return true;
    }

    private void PositionChild(nint hwnd, bool frameChanged = false, bool raise = false)
    {
        // A released window must not be moved, resized or re-registered.
        if (_detached) return;
        if (hwnd == IntPtr.Zero || !Win32.IsWindow(hwnd)) return;

        // A zero-sized client area would place the window at zero size, so nothing moves until
        // layout gives the panel a size.
        if (!IsHandleCreated || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

        var owner = FindForm();
        if (owner is null) return;

        // A window whose tab is not showing is hidden rather than moved.
        if (!ShouldBeOnScreen(owner))
        {
            // Hiding rather than moving keeps the window at its last position for when the tab
            // returns.
            if (Win32.IsWindowVisible(hwnd)) Win32.ShowWindow(hwnd, Win32.SW_HIDE);
            return;
        }

        // Only rewrite the owner when it is actually wrong.
        if (Win32.ReadWindowLong(hwnd, Win32.GWLP_HWNDPARENT) != owner.Handle.ToInt64())
            Win32.WriteWindowLong(hwnd, Win32.GWLP_HWNDPARENT, owner.Handle.ToInt64());

        var area = TargetArea();

        bool haveRect = Win32.GetWindowRect(hwnd, out var have);
        if (!PositionDecision.NeedsMove(
            haveRect ? new Rectangle(have.Left, have.Top, have.Width, have.Height) : Rectangle.Empty,
            area, Win32.IsWindowVisible(hwnd), raise, frameChanged))
            return;

        uint flags = Win32.SWP_SHOWWINDOW | Win32.SWP_NOACTIVATE;
        if (!raise) flags |= Win32.SWP_NOZORDER;
        if (frameChanged) flags |= Win32.SWP_FRAMECHANGED;

        // The region is clipped to the target size before the move, so edges never show outside
        // the tab area even briefly.
        Win32.ClipWindowEdges(hwnd, area.Width, area.Height);

        Win32.SetWindowPos(hwnd, Win32.HWND_TOP, area.X, area.Y, area.Width, area.Height, flags);

        // Read the window back and log when it did not land where it was sent.
        if (Win32.GetWindowRect(hwnd, out var got)
            && (got.Width != area.Width || got.Height != area.Height || got.Left != area.X || got.Top != area.Y))
            Log.Debug($"position wanted ({area.X},{area.Y}) {area.Width}x{area.Height} " +
                $"got ({got.Left},{got.Top}) {got.Width}x{got.Height} " +
                $"[visible={Visible} handle={IsHandleCreated} raise={raise}]", LogSource);
    }

    /// <summary>
    /// Whether the host is actually where the user can see it.
    ///
    /// A TabPage keeps its Visible flag even when it is not the selected one, so the
    /// owning TabControl's SelectedTab decides.
    /// </summary>
    bool ShouldBeOnScreen(Form owner)
    {
        if (owner.WindowState == FormWindowState.Minimized) return false;
        if (!owner.Visible) return false;

        for (Control c = this; c != null; c = c.Parent)
        {
            // The first TabControl found going up decides. The page is on screen only when it is
            // that control's selected tab.
            if (c.Parent is System.Windows.Forms.TabControl tabs)
                return ReferenceEquals(tabs.SelectedTab, c);
        }

        // With no TabControl above it, the host's own Visible flag decides.
        return Visible;
    }

    /// <summary>
    /// The bounds the MegaMUD window should occupy, in screen coordinates: the
    /// TabControl's width from just below its tab strip, down to the TabControl's
    /// bottom when this panel reaches its parent's bottom, otherwise to this panel's.
    /// </summary>
    private Rectangle TargetArea()
    {
        if (IsHandleCreated && ClientSize.Width > 0 && ClientSize.Height > 0)
        {
            var raw = RectangleToScreen(ClientRectangle);

            for (Control c = this; c != null; c = c.Parent)
            {
                if (c.Parent is System.Windows.Forms.TabControl tabs && tabs.IsHandleCreated)
                {
                    var tabRect = tabs.RectangleToScreen(tabs.ClientRectangle);

                    // DisplayRectangle starts below the strip.
                    int stripBottom = tabs.RectangleToScreen(tabs.DisplayRectangle).Top;

                    var parent = Parent;
                    // The one-pixel tolerance covers rounding in screen conversion. A panel flush
                    // with its parent's bottom extends the window to the TabControl's bottom.
                    // Otherwise it stops at the panel's own bottom.
                    int bottom = parent != null && raw.Bottom >= parent.RectangleToScreen(parent.ClientRectangle).Bottom - 1
                        ? tabRect.Bottom
                        : raw.Bottom;

                    // The horizontal extent is the TabControl's client width, not the panel's, so
                    // the window covers the whole tab page width.
                    return Rectangle.FromLTRB(tabRect.Left, stripBottom, tabRect.Right, bottom);
                }
            }

            return raw;
        }

        // Collapsed panels are not a placement area; fall back on the tab display area.
        for (Control c = this; c != null; c = c.Parent)
        {
            if (c.Parent is System.Windows.Forms.TabControl tabs && tabs.IsHandleCreated)
            {
                var tabDisplay = tabs.DisplayRectangle;
                if (tabDisplay.Width > 0 && tabDisplay.Height > 0)
                    return tabs.RectangleToScreen(tabDisplay);
            }
        }

        return RectangleToScreen(ClientRectangle);
    }

    /// <summary>
    /// True when the window's top edge stays clear of the TabControl's tab strip.
    /// </summary>
    private bool TabStripClear(Win32.RECT windowRect)
    {
        for (Control c = this; c != null; c = c.Parent)
        {
            if (c.Parent is System.Windows.Forms.TabControl tabs)
            {
                var tabRect = tabs.RectangleToScreen(tabs.ClientRectangle);
                var disp = tabs.RectangleToScreen(tabs.DisplayRectangle);
                int strip = disp.Top - tabRect.Top;
                // A TabControl with no strip height, such as one with no tabs, cannot be covered.
                if (strip <= 0) return true;
                return windowRect.Top >= tabRect.Top + strip;
            }
        }
        return true;
    }

    public void SyncPosition() => PositionChild(WindowHandle);

    /// <summary>Place the window over its tab, raised, and in front of <paramref name="owner"/>.</summary>
    public void BringForward(nint owner)
    {
        PositionChild(WindowHandle, raise: true);
        EnsureInFrontOf(owner);
    }

    /// <summary>
    /// Raise the window, without activating it, when <paramref name="behind"/> is
    /// currently in front of it.
    /// </summary>
    public void EnsureInFrontOf(nint behind)
    {
        if (WindowHandle == IntPtr.Zero || !Win32.IsWindow(WindowHandle)) return;
        if (!IsHandleCreated || !Visible) return;
        if (!Win32.IsWindowVisible(WindowHandle)) return;

        // Walking up via GW_HWNDPREV visits only windows above this one, so a raise happens only
        // when the window is actually covered.
        for (nint h = Win32.GetWindow(WindowHandle, Win32.GW_HWNDPREV); h != IntPtr.Zero;
             h = Win32.GetWindow(h, Win32.GW_HWNDPREV))
        {
            if (h != behind) continue;

            Win32.SetWindowPos(WindowHandle, Win32.HWND_TOP, 0, 0, 0, 0,
                Win32.SWP_NOACTIVATE | Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
            return;
        }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); PositionChild(WindowHandle); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); PositionChild(WindowHandle); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); PositionChild(WindowHandle); }
    protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); PositionChild(WindowHandle); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); PositionChild(WindowHandle); }
    protected override void OnEnter(EventArgs e) { base.OnEnter(e); FocusSession(); }

    /// <summary>
    /// Give MegaMUD keyboard focus so typed commands reach the session, and
    /// return true only if it actually happened.
    /// </summary>
    public bool FocusSession()
    {
        if (!IsEmbedded) return false;

        var target = TypingTarget();

        uint ourThread = Win32.GetCurrentThreadId();
        uint theirThread = Win32.GetWindowThreadProcessId(WindowHandle, out _);

        // A thread id of 0 means the window is gone or the lookup failed, and there is then no
        // other queue to attach.
        if (theirThread == 0 || theirThread == ourThread)
        {
            Win32.SetFocus(target);
            return Win32.GetFocus() == target;
        }

        // The window belongs to a different input queue, and focus calls only work
        // within one or between attached ones.
        if (!Win32.AttachThreadInput(ourThread, theirThread, true))
        {
            // If attaching fails, focus is still attempted, but false is reported because across
            // threads it cannot take effect.
            Win32.SetFocus(target);
            return false;
        }

        try
        {
            Win32.SetFocus(target);
            return Win32.GetFocus() == target;
        }
        finally
        {
            // Input is always detached in finally. Leaving the queues attached would tie this UI
            // thread to MegaMUD's input.
            Win32.AttachThreadInput(ourThread, theirThread, false);
        }
    }

    /// <summary>
    /// Find MegaMUD's own typing child, the <c>MMANSI</c> window. Falls back to the
    /// session window itself.
    ///
    /// Match the whole class name, not a prefix.
    /// </summary>
    nint TypingTarget()
    {
        nint terminal = IntPtr.Zero;
        Win32.EnumChildWindows(WindowHandle, (child, _) =>
        {
            // Ordinal whole-name match, so a class that merely begins with these letters is not
            // taken as the terminal.
            if (!string.Equals(Win32.ClassNameOf(child), "MMANSI", StringComparison.Ordinal)) return true;
            terminal = child;
            return false;
        }, IntPtr.Zero);

        return terminal != IntPtr.Zero ? terminal : WindowHandle;
    }

    public void ShutdownSession(int timeoutMs = 5000)
    {
        // The timer stops first, so a launch still being waited on cannot embed a window during
        // shutdown.
        _embedTimer.Stop();
        if (_detached) return;

        // An adopted MegaMUD is handed back rather than closed.
        if (!OwnsProcess)
        {
            Detach();
            return;
        }

        // A process that has already exited has no window left to restore. Only the docked
        // bookkeeping is dropped.
        if (Process == null || Process.HasExited)
        {
            StopBeingCountedAsDocked();
            return;
        }

        // A window that is already gone needs nothing.
        if (WindowHandle != IntPtr.Zero && Win32.IsWindow(WindowHandle))
        {
            // Restore the original frame and bounds first and let MegaMUD shut itself down.
            try
            {
                Win32.ClearWindowRegion(WindowHandle);
                // The owner and frame go back before WM_CLOSE, so MegaMUD saves its own window
                // position as an ordinary desktop window.
                Win32.WriteWindowLong(WindowHandle, Win32.GWLP_HWNDPARENT, 0);
                Win32.WriteWindowLong(WindowHandle, Win32.GWL_STYLE, _originalStyle);
                var bounds = SaneBounds(_originalBounds);
                Win32.SetWindowPos(WindowHandle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height,
                                   Win32.SWP_FRAMECHANGED | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            }
            catch (Exception ex) { Log.Debug("Could not restore the frame before closing: " + ex.Message, LogSource); }

            // WM_CLOSE is posted, not sent, so a busy MegaMUD cannot block this thread.
            // WaitForExit then bounds the wait.
            Win32.PostMessage(WindowHandle, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        if (!ProcessWait.ForExit(Process, timeoutMs))
        {
            // After the timeout the whole process tree is killed, with two more seconds allowed
            // for it to end.
            try { Process.Kill(entireProcessTree: true); Process.WaitForExit(2000); }
            catch (Exception ex) { Log.Warn("Kill failed: " + ex.Message, LogSource); }
        }

        StopBeingCountedAsDocked();
    }

    private void StopBeingCountedAsDocked()
    {
        // Clearing the handle stops late window messages acting on a handle that
        // may already have been recycled.
        WindowHandle = IntPtr.Zero;
        Unregister(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first, so no embed tick can fire while the session is being
            // torn down.
            _embedTimer.Dispose();
            // Shutdown runs during disposal, so a tab that is torn down never leaves its MegaMUD
            // docked to a form that is going away.
            ShutdownSession(5000);
            Process?.Dispose();
        }
        base.Dispose(disposing);
    }
}
