using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// Monitor tab: the running MegaMUD sessions, refreshed every two seconds.
/// Double-click or Enter docks the selected session into the manager.
/// </summary>
public sealed class SessionOverview : UserControl
{
    private readonly BufferedListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        GridLines = false,
        HideSelection = false,
        MultiSelect = true,
        ShowItemToolTips = true
    };
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };
    private readonly Label _empty = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.Muted,
        Visible = false,
        Text = "No MegaMUD sessions running.\r\n\r\nOpen a character from the manager, or start MegaMUD yourself\r\nand it will appear here."
    };
    private readonly Label _summary = new()
    {
        Dock = DockStyle.Top,
        Height = 26,
        Padding = new Padding(6, 5, 0, 0),
        Text = "Scanning..."
    };
    private volatile List<RunningInstance> _scanned = [];
    private readonly DisconnectWatch _disconnects = new();
    private readonly HashSet<nint> _known = [];
    private bool _suppressSelection;
    private int? _draggingPid;
    private int _lastAutoScroll;

    /// <summary>Raised with the session to put in the manager.</summary>
    public event EventHandler<RunningInstance>? DockRequested;
    public event EventHandler<RunningInstance>? ReleaseRequested;
    public event EventHandler<RunningInstance>? HistoryRequested;
    public event EventHandler? CommandBarToggleRequested;
    /// <summary>Window handles of the sessions already docked, in display order.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Func<IReadOnlyList<nint>>? DockedProvider { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Func<int, bool>? PluginFedProvider { get; set; }

    /// <summary>Raised when a docked tab is dragged to a new place in the strip.</summary>
    public event EventHandler<(nint Handle, int ToIndex)>? ReorderRequested;
    public event EventHandler<RunningInstance>? SessionSelected;
    /// <summary>Raised on a real click on a row (mouse), as opposed to arrow-key navigation.</summary>
    public event EventHandler<RunningInstance>? SessionClicked;

    private IEnumerable<RunningInstance> Selection =>
        _list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<RunningInstance>();

    /// <summary>
    /// Built fresh on every open. Dock/release and the MegaMUD windows submenu act
    /// on the whole selection, following the first selected row; most other items
    /// need a single session.
    /// </summary>
    private void BuildContextMenu(object? sender, CancelEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        var menu = _list.ContextMenuStrip;
        menu!.Items.Clear();

        void Item(string text, Action act, bool enabled = true)
        {
            var item = new ToolStripMenuItem(text, null, (_, _) => act()) { Enabled = enabled };
            menu!.Items.Add(item);
        }

        var picked = Selection.ToList();
        // Cancelling with no row selected stops an empty menu from opening.
        if (picked.Count == 0) { e.Cancel = true; return; }

        var docked = (DockedProvider?.Invoke() ?? []).ToHashSet();
        var first = picked[0];

        // The first selected row decides between dock and release for the whole selection, even
        // when others are in the opposite state.
        if (docked.Contains(first.WindowHandle))
            Item("Release to desktop" + Plural(picked), () => picked.ForEach(p => ReleaseRequested?.Invoke(this, p)));
        else
            Item("Dock into the manager" + Plural(picked), RaiseDock);
        Item("Bring window to front", () => Win32.BringToFront(first.WindowHandle), picked.Count == 1);
        Item("Session &History", () => HistoryRequested?.Invoke(this, first), picked.Count == 1);

        var commandBar = new ToolStripMenuItem("Command &Input Bar")
        {
            Checked = SessionTab.CommandBarWanted,
            ShortcutKeyDisplayString = "Ctrl+B"
        };
        commandBar.Click += (_, _) => CommandBarToggleRequested?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(commandBar);
        BuildMegaMudWindowMenu(menu, picked);
        menu.Items.Add(new ToolStripSeparator());

        // One lookup, shared by the items below.
        var title = SessionTitle.Parse(first.Title);
        // The lookup runs once at menu open, so the item text and its click use the same value.
        var bbs = title.Config == null ? null : BbsFor(title.Config, first.ExePath);
        Item("Copy BBS address" + (bbs == null ? "" : $"  ({bbs})"),
            () => { if (bbs != null) Clipboard.SetText(bbs); }, picked.Count == 1 && bbs is not null && bbs != "-");
        Item("Open character INI folder", () =>
        {
            var ini = MegaMudConfig.FindCharacterIni(title.Config, first.ExePath);
            if (ini == null) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe")
                {
                    // ArgumentList, not Arguments: the path is passed as its own argument.
                    ArgumentList = { "/select,", ini },
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { Log.Debug($"Could not open INI folder: {ex.Message}", "overview"); }
        }, picked.Count == 1 && title.Config != null);
        Item("Copy character name", () => Clipboard.SetText(
            SessionName.Resolve(first.ProcessId, first.Title, first.ExePath)), picked.Count == 1);
        Item("Copy session details", () => Clipboard.SetText(DetailsFor(picked)), enabled: true);
        menu.Items.Add(new ToolStripSeparator());
        // Bridge state is read when the menu opens; SendCommandTo checks it again, since the
        // bridge can go away while the menu is open.
        var bridge = MmpBridges.For(first.ProcessId);
        var canSend = bridge is { CanSendCommands: true };
        Item("Send command...", () => SendCommandTo(first), picked.Count == 1 && canSend);
        Item("Send to all MMP sessions...", () => SendCommandToAll(),
            MmpBridges.AllAlive().Any(b => b.CanSendCommands));
        menu.Items.Add(new ToolStripSeparator());
        Item("Configure columns...", ShowColumnConfigurator);
        Item("Refresh now", () => Refresh(force: true));
        Theme.Apply(menu);
    }

    private void CompleteReorder(DragEventArgs e)
    {
        _dropIndicator.Hide();
        // The drag payload is the process ID passed to DoDragDrop, not the row; rows can be
        // rebuilt between the start of a drag and the drop.
        if (e.Data?.GetData(typeof(int)) is not int draggedPid) return;

        var draggedRow = RowOf(draggedPid);
        if (draggedRow < 0) return;

        // Where was it let go? The lower half of a row means after it; a blank
        // area gives no row at all.
        var cursor = _list.PointToClient(new Point(e.X, e.Y));
        var hit = _list.GetItemAt(cursor.X, cursor.Y);
        var hitRow = hit?.Index ?? -1;
        // A drop below a row's midpoint counts as after it. For example, on a row with top 40 and
        // height 20, Y = 51 means after and Y = 50 means before.
        var after = hit != null && cursor.Y > hit.Bounds.Top + hit.Bounds.Height / 2;

        var docked = new List<bool>(_list.Items.Count);
        foreach (ListViewItem item in _list.Items)
            docked.Add(item.Tag is RunningInstance s && IsDocked(s));

        // The target is an index among docked sessions only. Undocked rows in between are not
        // counted, and a negative result means no move.
        var toIndex = DropTarget.DockedIndexFor(docked, draggedRow, hitRow, after);
        if (toIndex < 0) return;
        if (_list.Items[draggedRow].Tag is not RunningInstance session) return;

        ReorderRequested?.Invoke(this, (session.WindowHandle, toIndex));

        // Redraw now so the drag reads as a move; the next scan confirms it.
        var dragged = _list.Items[draggedRow];
        _suppressSelection = true;
        try
        {
            _list.BeginUpdate();
            _list.Items.RemoveAt(draggedRow);
            // RowForDockedIndex returns Count when the index is past the last docked row. The Min
            // guards the insert after RemoveAt has shrunk the list by one.
            _list.Items.Insert(Math.Min(RowForDockedIndex(toIndex), _list.Items.Count), dragged);
            _list.EndUpdate();
        }
        finally { _suppressSelection = false; }
    }

    /// <summary>Row index of a session, or -1.</summary>
    private int RowOf(int processId)
    {
        for (var i = 0; i < _list.Items.Count; i++)
            if (_list.Items[i].Tag is RunningInstance s && s.ProcessId == processId) return i;
        return -1;
    }

    /// <summary>The screen row holding the Nth docked session.</summary>
    private int RowForDockedIndex(int dockedIndex)
    {
        var seen = 0;
        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (_list.Items[i].Tag is not RunningInstance s || !IsDocked(s)) continue;
            if (seen == dockedIndex) return i;
            seen++;
        }
        // With fewer docked sessions than dockedIndex, this points past the last row, so callers
        // insert at the end.
        return _list.Items.Count;
    }

    private bool IsDocked(RunningInstance instance)
    {
        // DockedProvider is called afresh on every check. During the loops in CompleteReorder and
        // RowForDockedIndex it runs once per row.
        var docked = DockedProvider?.Invoke() ?? [];
        return docked.Contains(instance.WindowHandle);
    }

    private void SendCommandTo(RunningInstance session)
    {
        var text = TextPrompt.Ask(FindForm(), "Send Command",
            $"Game command for {SessionName.Resolve(session.ProcessId, session.Title, session.ExePath)}:");
        if (text == null) return;

        var bridge = MmpBridges.For(session.ProcessId);
        // SendCommand returning false covers a full ring as well as a gone bridge; both get the
        // same warning.
        if (bridge is not { CanSendCommands: true } || !bridge.SendCommand(text))
            MessageBox.Show(FindForm(), "The command could not be queued - the session's bridge has gone, or its command ring is full.",
                "Send Command", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    /// <summary>
    /// One command typed once, sent to every bridged session that can take commands.
    /// </summary>
    private void SendCommandToAll()
    {
        var targets = MmpBridges.AllAlive().Where(b => b.CanSendCommands).ToList();
        if (targets.Count == 0) return;

        var text = TextPrompt.Ask(FindForm(), "Send to All MMP Sessions",
            $"Game command for all {targets.Count} bridged session(s):");
        if (text == null) return;

        // Count runs SendCommand once per target. A refusal from one does not stop the rest.
        var queued = targets.Count(b => b.SendCommand(text));
        Log.Info($"Command '{text}' sent to {queued}/{targets.Count} bridged session(s)", "mmp");
        if (queued < targets.Count)
            MessageBox.Show(FindForm(),
                $"Sent to {queued} of {targets.Count} sessions; the rest refused " +
                $"(bridge gone or ring full).",
                "Send to All", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void RaiseDock()
    {
        foreach (var item in _list.SelectedItems.Cast<ListViewItem>())
            if (item.Tag is RunningInstance instance) DockRequested?.Invoke(this, instance);
    }

    private void RaiseSelected()
    {
        if (_suppressSelection)
            return;
        if (_list.SelectedItems.Count != 1)
            return;
        if (_list.SelectedItems[0].Tag is RunningInstance instance)
            SessionSelected?.Invoke(this, instance);
    }

    /// <summary>
    /// Scroll the list while a drag hovers near its top or bottom edge. Without this
    /// a strip longer than the visible rows is a dead end: rows out of view could
    /// never be dropped onto.
    /// </summary>
    private void ScrollWhileDragging(Point p)
    {
        if (_list.Items.Count == 0) return;
        // At most one row every 120 ms.
        if (Environment.TickCount - _lastAutoScroll < 120) return;

        const int edge = 24;
        // Within 24 pixels of the top edge scrolls up, and within 24 of the bottom scrolls down;
        // in between nothing moves.
        var direction = p.Y < edge ? -1 : p.Y > _list.ClientSize.Height - edge ? 1 : 0;
        if (direction == 0) return;

        var top = _list.TopItem;
        if (top == null) return;
        var next = Math.Clamp(top.Index + direction, 0, _list.Items.Count - 1);
        if (next != top.Index) _list.TopItem = _list.Items[next];
        _lastAutoScroll = Environment.TickCount;
    }

    /// <summary>Select the session with the given window, scrolling it into view.</summary>
    public void SelectSession(nint windowHandle)
    {
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _list.Items)
            {
                var selected = item.Tag is RunningInstance s && s.WindowHandle == windowHandle;
                item.Selected = selected;
                if (selected)
                    item.EnsureVisible();
            }
        }
        finally { _suppressSelection = false; }
    }

    public SessionOverview()
    {
        BuildColumns(MonitorColumns.Effective(AppSettings.Load().MonitorColumns));

        // The glyphs are drawn once, at the monitor's own size.
        var dot = LogicalToDeviceUnits(12);
        _dots.ImageSize = new Size(dot, dot);
        _dots.Images.Add("offline", Dot(Theme.Offline, dot));
        _dots.Images.Add("online", Dot(Theme.Online, dot));
        _dots.Images.Add("plugin", Dot(Theme.Plugin, dot));
        _list.SmallImageList = _dots;

        _list.AllowColumnReorder = true;
        // The posted call runs after ColumnReordered has returned and the header has actually
        // moved.
        _list.ColumnReordered += (_, _) => BeginInvoke(RememberHeaderDrag);

        Controls.Add(_empty);
        _list.DoubleClick += (_, _) => RaiseDock();

        // Drag a docked tab to a new place in the strip.
        _list.AllowDrop = true;
        _list.ItemDrag += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (e.Item is not ListViewItem { Tag: RunningInstance session }) return;
            if (!IsDocked(session)) return;

            _draggingPid = session.ProcessId;
            // The timer is stopped for the whole modal DoDragDrop so rows keep their indexes until
            // the drop. The restart is skipped if the control was disposed during the drag.
            _refresh.Stop();                      // rows move while the item is held
            try { _list.DoDragDrop(session.ProcessId, DragDropEffects.Move); }
            finally
            {
                _draggingPid = null;
                _dropIndicator.Hide();
                if (!IsDisposed) _refresh.Start();
            }
        };
        _list.DragEnter += (_, e) => e.Effect = DragDropEffects.Move;
        _list.DragOver += (_, e) =>
        {
            e.Effect = DragDropEffects.Move;
            var point = _list.PointToClient(new Point(e.X, e.Y));
            var over = _list.GetItemAt(point.X, point.Y);
            _dropIndicator.ShowAt(_list, over, point);
            ScrollWhileDragging(point);
        };
        _list.DragLeave += (_, _) => _dropIndicator.Hide();
        _list.DragDrop += (_, e) => CompleteReorder(e);

        // The mouse-up at the end of a reorder drag is not a selection.
        _list.MouseUp += (_, e) =>
        {
            // While _draggingPid is set, the button release ends a reorder and must not select or
            // raise a click.
            if (e.Button != MouseButtons.Left || _draggingPid != null)
                return;
            RaiseSelected();
            // RaiseSelected may return early. This repeats its guards so that SessionClicked fires
            // only for exactly one selected session.
            if (!_suppressSelection && _list.SelectedItems.Count == 1
                && _list.SelectedItems[0].Tag is RunningInstance instance)
                SessionClicked?.Invoke(this, instance);
        };
        _list.KeyUp += (_, e) =>
        {
            if (e.KeyCode is Keys.Down or Keys.Up or Keys.PageDown or Keys.PageUp or Keys.Home or Keys.End)
                RaiseSelected();
            if (e.KeyCode == Keys.Enter) RaiseDock();
        };

        _list.ContextMenuStrip = new ContextMenuStrip();
        _list.ContextMenuStrip.Opening += BuildContextMenu;

        var help = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 24,
            Padding = new Padding(6, 4, 0, 0),
            Text = "Double-click a session to dock it, or drag its MegaMUD window onto this manager.  Drag a docked row to reorder its tab."
        };
        Controls.Add(_list);
        Controls.Add(help);
        Controls.Add(_summary);

        _refresh.Tick += (_, _) => Refresh(force: false);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Refresh(force: true);
        _refresh.Start();
    }

    public void StopRefreshing() => _refresh.Stop();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _refresh.Dispose(); _dropIndicator.Dispose(); }
        base.Dispose(disposing);
    }

    // -- Tooltip -------------------------------------------------------

    private string Describe(RunningInstance s, SessionTitle t, SessionStatus st, bool isDocked, string name, List<string> satellites, MmpFacts? mmp = null)
    {
        var lines = new List<string>
        {
            $"{name} ({t.ClassName ?? "class not reported"})",
            $"Config:  {t.Config ?? "-"}",
            $"BBS:     {BbsFor(t.Config, s.ExePath)}",
            $"State:   {(st.State == SessionState.Unknown ? "unknown" : st.State.ToString())}" + (st.Rate == null ? "" : $"   {st.Rate}"),
        };
        if (!string.IsNullOrWhiteSpace(st.StatusText)) lines.Add($"Doing:   {StripStatePrefix(st.StatusText)}");
        lines.Add("Window:  " + (isDocked ? "docked in the manager" : "on the desktop"));

        // MMP is a third source beside the title and the status bar, and the only
        // one that knows what the character is fighting.
        if (mmp is { } m)
        {

            var blk = m.State;
            lines.Add("--- MMP bridge ---");
            lines.Add($"Level:   {blk.Level}   Lives: {blk.Lives}   CPs: {blk.Cps}" + (blk.Gang.Length > 0 ? $"   Gang: {blk.Gang}" : ""));
            lines.Add($"HP:      {blk.CurHp}/{blk.MaxHp}   Mana: {blk.CurMana}/{blk.MaxMana}   AC: {blk.AcNum}/{blk.AcDen}");
            // A negative Need is shown as N/A instead of a number.
            lines.Add($"Exp:     {blk.Exp:N0}   Need: {(blk.Need < 0 ? "N/A" : blk.Need.ToString("N0"))}" + (m.TimeToLevel is { } t2l ? $"   To level: {t2l}" : ""));
            // StatNames and blk.Stats are paired by index. The first six go on the first line and
            // the rest on the second.
            var stats = MmpStateBlock.StatNames.Select((o, i) => $"{o} {blk.Stats[i]}").ToList();
            lines.Add("Stats:   " + string.Join("  ", stats.Take(6)));
            lines.Add("         " + string.Join("  ", stats.Skip(6)));
            if (m.AutoFlagNames.Length > 0) lines.Add("Auto:    " + m.AutoFlagNames);
            if (blk.RoomName.Length > 0) lines.Add("Room:    " + blk.RoomName);

            if (m.PartyText is { } partyText) lines.Add("Party:   " + partyText);
            var doing = new List<string>();
            if (m.Kills > 0) doing.Add($"kills {m.Kills:N0}");
            if (m.Deaths > 0) doing.Add($"deaths {m.Deaths}");
            if (m.Target is { } target) doing.Add($"fighting {target}");
            if (m.RoundTimerText is { } rt) doing.Add($"round {rt}");
            if (m.Encumbered is { } enc) doing.Add(enc.ToLowerInvariant());
            if (m.IdleText is { } idle) doing.Add($"idle {idle}");
            if (doing.Count > 0) lines.Add("Now:     " + string.Join(", ", doing));
        }

        lines.Add($"PID:     {s.ProcessId}");
        if (satellites.Count > 0) lines.Add($"Open:    {string.Join(", ", satellites)}");
        return string.Join(Environment.NewLine, lines);
    }

    private static Bitmap Dot(Color color, int size)
    {
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A quarter of the size is kept blank on each side. For example, at size 12 the dot is 6
        // pixels wide, starting at 3.
        var pad = size / 4;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, pad, pad, size - 2 * pad, size - 2 * pad);
        return bitmap;
    }

    /// <summary>What the user chose, in their order. Empty = the defaults.</summary>
    public List<MonitorColumnSetting> ColumnArrangement => [.. _arrangement];

    /// <summary>Open the configurator against the live arrangement.</summary>
    public void ShowColumnConfigurator()
    {
        var initial = ColumnArrangement;
        using var dialog = new ColumnConfigDialog(initial);
        dialog.ArrangementChanged += (_, arrangement) => ApplyColumnArrangement(arrangement);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            ApplyColumnArrangement(initial);     // put back exactly what it was
    }

    /// <summary>Apply and remember the user's arrangement, rebuilding the header.</summary>
    public void ApplyColumnArrangement(List<MonitorColumnSetting> arrangement)
    {
        ArgumentNullException.ThrowIfNull(arrangement);

        // BuildColumns replaces _active, which makes any scan still in flight re-scan rather than
        // apply rows for the old header.
        BuildColumns(MonitorColumns.Effective(arrangement));
        try
        {
            var settings = AppSettings.Load();
            settings.MonitorColumns = [.. _arrangement];
            settings.Save();
        }
        catch (Exception ex) { Log.Warn($"Could not save the monitor's column arrangement: {ex.Message}", "main"); }
        Refresh(force: true);
    }

    private List<MonitorColumnSetting> _arrangement = [];
    private volatile List<ColumnDef> _active = [];

    /// <summary>Index of the Mana cell for the low-mana tint, or -1 if mana is not shown.</summary>
    private int _manaCell = -1;

    private void BuildColumns(List<MonitorColumnSetting> arrangement)
    {
        _arrangement = arrangement;
        var active = MonitorColumns.Active(arrangement);

        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            _list.Columns.Clear();
            foreach (var column in active)
                _list.Columns.Add(column.DisplayName, LogicalToDeviceUnits(column.Width), column.RightAlign ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        }
        finally { _list.EndUpdate(); }

        // The mana cell index follows the active column order and is -1 when mana is hidden.
        // UpdateRow checks both before tinting.
        _manaCell = active.FindIndex(c => c.Id == "mana");
        _active = active;
    }

    /// <summary>
    /// ColumnReordered fires before the header has moved, so the order is read a
    /// beat later, once it has. The order is taken from Columns, so a drag the list
    /// did not carry out changes nothing.
    /// </summary>
    private void RememberHeaderDrag()
    {
        if (IsDisposed) return;
        var active = _active;
        var draggedOrder = _list.Columns.Cast<ColumnHeader>()
            .OrderBy(c => c.DisplayIndex)
            .Select(c => active[c.Index].Id)
            .ToList();

        // Columns shown after the drag come first, all marked visible. Hidden columns keep their
        // saved settings and order at the end.
        var arrangement = draggedOrder.Select(id => new MonitorColumnSetting(id, true))
            .Concat(_arrangement.Where(s => !draggedOrder.Contains(s.Id)))
            .ToList();

        ApplyColumnArrangement(arrangement);
    }

    private static string Plural(List<RunningInstance> picked) =>
        picked.Count > 1 ? $" ({picked.Count})" : "";

    /// <summary>
    /// Everything known about every selected session, as tab-separated rows that
    /// paste straight into a spreadsheet. Read straight off the windows, not off
    /// the rows, which carry only the configured columns.
    /// </summary>
    private string DetailsFor(List<RunningInstance> picked)
    {
        var sb = new StringBuilder();
        foreach (var s in picked)
        {
            var t = SessionTitle.Parse(s.Title);
            var status = StatusBarReader.Read(s.WindowHandle);
            sb.AppendLine(string.Join("\t",
                SessionName.Resolve(s.ProcessId, s.Title, s.ExePath), t.ClassName ?? "-",
                BbsFor(t.Config, s.ExePath),
                status.State.ToString(), status.Rate ?? "-", status.Action ?? "-",
                s.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        return sb.ToString();
    }

    private static List<(string name, nint handle, bool visible)> SatelliteWindows(nint owner)
    {
        return OwnedWindows.Of(owner)
            .Where(w => !MegaMudWindows.IsIncidental(w.ClassName))
            .Select(w => (name: w.ClassName == "#32770" ? SessionVitals.PanelName(w.Caption) : MegaMudWindows.Describe(w.ClassName),
                          handle: w.Handle, visible: w.Visible))
            .ToList();
    }

    private static void InvalidateSatellites() => OwnedWindows.Invalidate();

    /// <summary>
    /// A session's MegaMUD Windows menu, mirrored as a submenu. The list is read
    /// fresh on every open; each item shows whether the window is showing and
    /// toggles it in every selected session. Player statistics gets a hint when
    /// it is off, because then MegaMUD keeps no statistics for the session.
    /// </summary>
    private void BuildMegaMudWindowMenu(System.Windows.Forms.ContextMenuStrip menu, List<RunningInstance> sessions)
    {
        // The submenu lists the first session's windows and their checked state, but each toggle
        // is applied to every selected session.
        var windows = MegaMudMenu.Read(sessions[0].WindowHandle);
        // Nothing readable = nothing drawn.
        if (windows.Count == 0) return;

        var submenu = new ToolStripMenuItem("MegaMUD windows" + Plural(sessions));
        foreach (var window in windows)
        {
            var name = window.Name;
            var item = new ToolStripMenuItem(name, null,
                (_, _) => ToggleWindow(sessions, name, !window.Showing)) { Checked = window.Showing, CheckOnClick = false };
            if (name == "Player statistics" && !window.Showing)
                item.ToolTipText = "Off, so MegaMUD keeps no statistics for this session and history has none to record.";
            submenu.DropDownItems.Add(item);
        }
        submenu.DropDownItems.Add(new ToolStripSeparator());
        submenu.DropDownItems.Add(new ToolStripMenuItem("Show all", null,
            (_, _) => windows.ToList().ForEach(w => ToggleWindow(sessions, w.Name, true))));
        submenu.DropDownItems.Add(new ToolStripMenuItem("Hide all", null,
            (_, _) => windows.ToList().ForEach(w => ToggleWindow(sessions, w.Name, false))));
        menu.Items.Add(submenu);
    }

    private void ToggleWindow(List<RunningInstance> sessions, string name, bool showing)
    {
        foreach (var session in sessions)
            MegaMudMenu.Set(session.WindowHandle, name, showing);
        // The owned-window cache is cleared so that the forced refresh sees the windows that were
        // just toggled.
        InvalidateSatellites();
        Refresh(force: true);
    }

    /// <summary>
    /// Refresh the rows off the UI thread.
    /// The scan enumerates windows and reads MEGAMUD.INI per session;
    /// doing that on the UI thread froze the form.
    /// </summary>
    public void Refresh(bool force)
    {
        if (!Visible && !force) return;
        if (_scanning) return;
        // A scan started mid-drag would rebuild rows under the held item. The drag's finally block
        // restarts the timer, and the next tick rescans.
        if (_draggingPid != null) return;

        // The docked order is read here, on the UI thread, before the background
        // scan starts.
        var dockedOrder = DockedProvider?.Invoke() ?? [];
        var dockedSet = dockedOrder.ToHashSet();

        // The column set is captured with the scan so the callback can tell whether the header was
        // rebuilt while the scan ran.
        var columns = _active;
        _scanning = true;
        Task.Run(() =>
        {
            List<SessionFacts> facts;
            try
            {
                facts = Gather(dockedSet);
            }
            catch (Exception ex)
            {
                Log.Warn($"Session scan failed: {ex.Message}", "overview");
                facts = [];
            }
            try
            {
                // If the form is already gone, _scanning stays true and no later refresh can
                // start; only a live control ever resets it.
                if (IsDisposed || !IsHandleCreated)
                    return;      // form closing; nothing to update

                BeginInvoke(() =>
                {
                    _scanning = false;
                    // Disposed or mid-drag while the scan ran: applying the rows
                    // now would re-select and re-dock underneath the gesture.
                    if (IsDisposed || _draggingPid != null) return;

                    // A settings save can rebuild the header between the schedule and this
                    // callback; rows built for the old columns must not be applied to the new header.
                    if (!ReferenceEquals(columns, _active))
                    {
                        Refresh(force: true);
                        return;
                    }

                    // _scanned is written by Gather on the worker thread and read here on the UI
                    // thread. The field is volatile and is replaced whole, never mutated, so this
                    // read sees one complete list. ToDictionary throws on a duplicate ProcessId.
                    var sessions = _scanned.ToDictionary(s => s.ProcessId);
                    // Every column and the tooltip come out of the very same scan.
                    ApplyRows(SessionRows.Build(facts, dockedOrder, columns), facts, sessions);
                });
            }
            catch (Exception ex)
            {
                _scanning = false;
                Log.Debug($"Could not post scan results: {ex.Message}", "overview");
            }
        });
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public Func<List<SessionFacts>>? SessionsForProbe { get; set; }

    /// <summary>
    /// Every MegaMUD window, read into plain facts. Runs off the UI thread.
    /// Everything the grid and the tooltip say arrives in this one read.
    /// </summary>
    private List<SessionFacts> Gather(HashSet<nint> docked)
    {
        if (SessionsForProbe is { } probe)
        {
            // With a probe installed, discovery is bypassed. The synthetic titles are "Name
            // (Class)" and the exe path is empty, so anything parsed from them later comes only
            // from this text.
            var fields = probe();
            _scanned = fields.Select(f => new RunningInstance(f.ProcessId, f.WindowHandle,
                f.Name + " (" + f.ClassName + ")", "")).ToList();
            return fields;
        }

        var list = new List<SessionFacts>();
        var sessions = new List<RunningInstance>();
        foreach (var s in MegaMudDiscovery.FindAll())
        {
            sessions.Add(s);
            var t = SessionTitle.Parse(s.Title);
            var status = StatusBarReader.Read(s.WindowHandle);
            var stats = MegaMudStatsReader.Read(s.WindowHandle);
            var name = SessionName.Resolve(s.ProcessId, s.Title, s.ExePath);
            var satellites = SatelliteNames(s.WindowHandle).ToList();
            var isDocked = docked.Contains(s.WindowHandle);
            // A bridge that is no longer alive is treated as absent, so every value below falls
            // back to the status bar and window readers.
            var bridge = s.Bridge is { IsAlive: true } b ? b : null;
            var mmp = bridge == null ? null : MmpFacts.From(bridge, DateTime.UtcNow);

            list.Add(new SessionFacts(
                ProcessId: s.ProcessId, WindowHandle: s.WindowHandle,
                Name: name, ClassName: t.ClassName, Bbs: BbsFor(t.Config, s.ExePath),
                State: bridge == null ? status.State : MmpBridge.MergeState(status.State, bridge.Connected),
                Rate: RateFrom(status, stats),
                Doing: status.Action == null ? StripStatePrefix(status.StatusText) : $"{status.Action} - {StripStatePrefix(status.StatusText)}",
                Health: bridge?.HealthPercent ?? MegaMudWindows.HealthOf(s.WindowHandle),
                Loop: status.Parts.Count > 1 && status.Parts[1].Length > 0 ? status.Parts[1] : null,
                ToLevel: stats.WillLevelIn,
                Satellites: string.Join(", ", satellites),
                IsDocked: isDocked,
                Tooltip: Describe(s, t, status, isDocked, name, satellites, mmp),
                PluginFed: PluginFedProvider?.Invoke(s.ProcessId) == true,
                Mmp: mmp));
        }
        _scanned = sessions;
        return list;
    }

    /// <summary>Apply a scan: in place when the rows are the same, rebuilt when they are not.</summary>
    private void ApplyRows(List<SessionRow> rows, List<SessionFacts> facts, Dictionary<int, RunningInstance> sessions)
    {
        var keys = rows.Select(r => r.ProcessId).ToList();
        // Every row's Tag is a RunningInstance. ApplyRows only ever adds tagged items, so the cast
        // does not fail.
        var existing = _list.Items.Cast<ListViewItem>().Select(i => ((RunningInstance)i.Tag!).ProcessId).ToList();
        var change = ListDiff.Between(existing, keys);

        _list.BeginUpdate();
        // Rebuilding rows and setting Selected would otherwise raise SessionSelected for rows the
        // user never picked.
        _suppressSelection = true;
        try
        {
            // An empty diff means the same process IDs in the same order, so row i maps to item i
            // and no lookup is needed.
            if (change.IsEmpty)
            {
                // Same rows in the same order (the steady state): update cell and grey
                // text in place. No Clear, no allocation, selection and scroll untouched.
                for (var i = 0; i < rows.Count; i++)
                {
                    // The same process can hold another character now, so its row takes this
                    // scan's session.
                    if (sessions.TryGetValue(rows[i].ProcessId, out var now)) _list.Items[i].Tag = now;
                    UpdateRow(_list.Items[i], rows[i]);
                }
            }
            else
            {
                var selected = _list.SelectedItems.Cast<ListViewItem>()
                    .Select(i => ((RunningInstance)i.Tag!).ProcessId).ToHashSet();
                // The top row is restored by index, not by session, so after rows are added or
                // removed above it the view may land on a different session.
                var topIndex = _list.TopItem?.Index ?? 0;
                _list.Items.Clear();
                foreach (var row in rows)
                {
                    // A row without a matching session is dropped. Its Tag would be null, and the
                    // cast in the diff above would fail on the next scan.
                    if (!sessions.TryGetValue(row.ProcessId, out var session)) continue;

                    var item = new ListViewItem(row.Cells.ToArray()) { Tag = session };
                    UpdateRow(item, row);
                    item.Selected = selected.Contains(row.ProcessId);
                    _list.Items.Add(item);
                }
                // Index 0 is already the top after Clear, so only a deeper scroll needs restoring.
                // An index past the new end is ignored.
                if (topIndex > 0 && topIndex < _list.Items.Count)
                    _list.TopItem = _list.Items[topIndex];
            }

            var summary = SessionRows.Summarise(facts);

            // DisconnectWatch sees every applied scan, including the in-place ones, so its timing
            // runs on the refresh cadence.
            var quiet = _disconnects.Observe(rows, DateTime.UtcNow);
            if (quiet.QuietCount > 0)
                summary += "   -   " + SessionRows.Plural(quiet.QuietCount, "session") + " disconnected";
            _summary.Text = summary;
            _summary.ForeColor = quiet.QuietCount > 0 ? Theme.Warning : Theme.Muted;

            _empty.Visible = rows.Count == 0;
            _list.Visible = rows.Count > 0;

            if (quiet.WentQuiet.Count > 0)
                SessionsWentQuiet?.Invoke(this, quiet);

            ForgetWhatHasGone(facts);
        }
        finally
        {
            _list.EndUpdate();
            _suppressSelection = false;
        }
    }

    /// <summary>
    /// Keep the set of known window handles in step with the last scan.
    /// </summary>
    private void ForgetWhatHasGone(List<SessionFacts> facts)
    {
        var alive = facts.Select(f => f.WindowHandle).ToHashSet();
        foreach (var handle in _known.Where(h => !alive.Contains(h)).ToList())
            _known.Remove(handle);
        foreach (var handle in alive)
            _known.Add(handle);
    }

    /// <summary>
    /// Sessions the last scan found disconnected. Raised on the UI thread.
    /// </summary>
    public event EventHandler<DisconnectReport>? SessionsWentQuiet;

    /// <summary>
    /// Rewrite one row's cells, its grey-out, and its status glyph.
    /// Compares before assigning, so an unchanged row is not repainted on every tick.
    /// </summary>
    private void UpdateRow(ListViewItem item, SessionRow row)
    {
        // The bound on both counts tolerates a row whose cell count differs from the item's
        // subitems; extra cells are skipped.
        for (var i = 0; i < row.Cells.Count && i < item.SubItems.Count; i++)
            if (item.SubItems[i].Text != row.Cells[i]) item.SubItems[i].Text = row.Cells[i];

        var back = row.Connected ? _list.BackColor : Theme.OfflineRow;
        if (item.BackColor != back) item.BackColor = back;
        var fore = row.Connected ? Theme.Active : Theme.Offline;
        if (item.ForeColor != fore) item.ForeColor = fore;

        // The plugin glyph wins over connected state, so a plugin-fed session that is offline
        // still shows the plugin dot.
        var glyph = row.PluginFed ? "plugin" : row.Connected ? "online" : "offline";
        if (item.ImageKey != glyph) item.ImageKey = glyph;
        if (item.ToolTipText != row.Tooltip) item.ToolTipText = row.Tooltip;

        // Per-cell colours apply only when UseItemStyleForSubItems is false, so every cell gets
        // the row colours first, and then mana alone turns to the warning colour.
        if (row.ManaLow && _manaCell >= 0 && item.SubItems.Count > _manaCell)
        {
            item.UseItemStyleForSubItems = false;
            foreach (ListViewItem.ListViewSubItem cell in item.SubItems)
            {
                cell.ForeColor = fore;
                cell.BackColor = back;
            }
            item.SubItems[_manaCell].ForeColor = Theme.Warning;
        }
        else item.UseItemStyleForSubItems = true;
    }

    // -- Helpers ------------------------------------------------------

    private string BbsFor(string? config, string exePath)
    {
        if (string.IsNullOrWhiteSpace(config)) return "-";
        // Results, including "-" for a failed lookup, are cached for the life of the control, so
        // an INI edited later is not read again here. The scan's worker and the UI thread both
        // look up, so the cache is locked.
        var key = exePath + "|" + config;
        lock (_bbsCache) if (_bbsCache.TryGetValue(key, out var hit)) return hit;

        string bbs;
        try
        {
            bbs = MegaMudConfig.ResolveBbs(config, exePath)?.Display ?? "-";
        }
        catch (Exception ex)
        {
            Log.Debug($"BBS lookup failed for {config}: {ex.Message}", "overview");
            bbs = "-";
        }
        lock (_bbsCache) _bbsCache[key] = bbs;
        return bbs;
    }

    /// <summary>Case-insensitive cache of BBS addresses by install and config name.</summary>
    private readonly Dictionary<string, string> _bbsCache = new(StringComparer.OrdinalIgnoreCase);
    private bool _scanning;
    private readonly DropIndicator _dropIndicator = new();

    /// <summary>
    /// Names of the windows the session has open: from its own Windows menu when
    /// that is readable, else from its owned windows, with * marking one that is
    /// not visible right now.
    /// </summary>
    private static IEnumerable<string> SatelliteNames(nint owner)
    {
        // The session's Windows menu is preferred and lists only the windows showing. The
        // owned-window fallback also lists hidden ones, marked with *.
        var menu = MegaMudMenu.Read(owner);
        if (menu.Count > 0)
            return menu.Where(w => w.Showing).Select(w => MegaMudMenu.ColumnName(w.Name)).ToList();

        var list = new List<string>();
        foreach (var (name, _, visible) in SatelliteWindows(owner))
            list.Add(visible ? name : name + "*");
        return list.Distinct();
    }

    private readonly ImageList _dots = new() { ColorDepth = ColorDepth.Depth32Bit };

    /// <summary>
    /// The status bar's own rate when it shows one; otherwise MegaMUD's experience
    /// rate, but only while the status bar reports capturing.
    /// </summary>
    private static string? RateFrom(SessionStatus status, MegaMudReport stats)
    {
        // A rate shown on the status bar always wins. The stats rate is used only while some
        // status part contains "Capturing", in any case.
        if (status.Rate is { } rate) return rate;
        if (!status.Parts.Any(p => p.Contains("Capturing", StringComparison.OrdinalIgnoreCase)))
            return null;
        return stats.ExperienceRate;
    }

    /// <summary>
    /// Drop a short "State:" style prefix from the status text.
    /// </summary>
    private static string StripStatePrefix(string status)
    {
        var colon = status.IndexOf(':');
        // Avoid mangling strings that have no "State:" prefix at all.
        return colon >= 0 && colon < 10 ? status[(colon + 1)..].Trim() : status;
    }
}
