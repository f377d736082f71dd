using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;
using MegaMudManager.Core;
using MegaMudManager.Native;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MegaMudManager.Gui;

/// <summary>
/// A Chrome-style tab control: every tab gets a little X that releases its
/// window to the desktop, middle-clicking a tab does the same, right-clicking
/// opens a menu, and dragging a tab reorders it or tears it off.
///
/// Which tabs are protected is the host's business, not ours: a protected tab
/// gets no close box, no menu and cannot be dragged.
/// </summary>
public sealed class ClosableTabControl : TabControl
{
    const int CloseBoxSize = 14;
    const int CloseBoxPadding = 6;

    /// <summary>How far from the strip, in pixels, a drag has to go before
    /// releasing it tears the tab off.</summary>
    const int TearOffThreshold = 40;

    const int WmEraseBkgnd = 0x0014;

    TabPage? _dragging;
    Point _dragOrigin;
    /// <summary>A tab is being dragged in from another window - show where it
    /// will land.</summary>
    bool _dropTarget;

    /// <summary>Whether the pointer rests on a close box rather than the tab
    /// itself - the tip says something different for each.</summary>
    bool _hoverIsClose;

    Point _hoverAt;

    /// <summary>Whether the tip is up - it is a window in its own right, so
    /// nothing but this flag brings it back down.</summary>
    bool _tipShown;

    /// <summary>Whether the scroller's dark theme has been applied yet - it
    /// appears only once the tabs overflow.</summary>
    bool _scrollerThemed;

    [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(nint hWnd, string appName, string? subIdList);

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ShowDropTarget
    {
        get => _dropTarget;
        set
        {
            if (_dropTarget == value)
            {
                return;
            }
            _dropTarget = value;
            Invalidate();
        }
    }

    public event EventHandler<TabPage>? TabCloseRequested;
    public event EventHandler<TabPage>? TabTornOff;
    /// <summary>Hand the tab's window back to the desktop.</summary>
    public event EventHandler<TabPage>? TabReleaseRequested;

    /// <summary>The tab's connection-state dot. The control does not know what
    /// colour anything is - that is the host's.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<TabPage, Color>? DotColour { get; set; }

    /// <summary>Whether this tab may be closed, released or dragged at all.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<TabPage, bool>? IsProtected { get; set; }

    bool IsProtectedAt(int index)
        => index >= 0 && index < TabPages.Count && (IsProtected?.Invoke(TabPages[index]) ?? false);

    /// <summary>
    /// The tab's menu - release its window to the desktop, or quit the
    /// session inside it.
    /// </summary>
    void ShowTabMenu(int index, Point at)
    {
        var page = TabPages[index];
        var menu = new ContextMenuStrip();
        menu.Items.Add("Release to Desktop", null,
            (_, _) => TabReleaseRequested?.Invoke(this, page));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit Session", null,
            (_, _) => TabCloseRequested?.Invoke(this, page));
        // Disposal is posted rather than done inline. Disposing the menu inside its own Closed
        // event could run before a clicked item's handler fires.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        Theme.Apply(menu);
        menu.Show(this, at);
    }

    /// <summary>
    /// The scroller Windows builds once the tabs overflow does not theme
    /// itself, so it is looked up among the children and given the dark
    /// theme the first time it is there.
    /// </summary>
    void ThemeScrollerIfPresent()
    {
        // When no scroller is found, this runs again on every layout until one appears after the
        // tabs overflow.
        if (_scrollerThemed || !Theme.IsDark || !IsHandleCreated)
        {
            return;
        }
        // The walk stops at the first up-down child. Only then is the flag set, so later layouts
        // keep looking until the scroller exists.
        Win32.EnumChildWindows(Handle, (child, _) =>
        {
            if (Win32.ClassNameOf(child) != "msctls_updown32")
            {
                return true;
            }
            SetWindowTheme(child, "DarkMode_Explorer", null);
            _scrollerThemed = true;
            return false;
        }, IntPtr.Zero);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        ThemeScrollerIfPresent();
    }

    /// <summary>At debug level, logs how often the strip is invalidated and,
    /// for the first few, the stack that asked for it.</summary>
    int _invalidations, _reportedAt, _stacksLogged;

    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        // Nothing is counted unless debug logging is on, so the stack capture costs nothing in
        // normal runs.
        if (Log.MinimumLevel > LogLevel.Debug)
        {
            return;
        }
        _invalidations++;
        // Only the first five invalidations log a stack, so a repaint storm cannot flood the log.
        if (_stacksLogged < 5)
        {
            _stacksLogged++;
            Log.Debug("tab strip invalidated by:\n" + Environment.StackTrace, scope: "paint");
        }
        var now = Environment.TickCount;
        // A zero start time means no window has begun yet. The first invalidation only starts the
        // clock; counts are reported from the next five-second mark on.
        if (_reportedAt == 0)
        {
            _reportedAt = now;
            return;
        }
        // The subtraction is unchecked and read as unsigned, so the five-second test still holds
        // when TickCount wraps past int.MaxValue.
        if ((uint)unchecked(now - _reportedAt) >= 5000u)
        {
            Log.Info($"tab strip: {_invalidations} invalidations in the last {(now - _reportedAt) / 1000.0:F1}s", scope: "paint");
            _invalidations = 0;
            _reportedAt = now;
        }
    }

    /// <summary>The text the tip shows for a tab. Set by the host.</summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<TabPage, string>? TipFor { get; set; }

    /// <summary>Index under the close box currently being hovered, or -1 - the
    /// X draws red while the mouse is inside it.</summary>
    int _hotCloseIndex = -1;

    /// <summary>Where a drag would land - the drop target, not the tab being
    /// dragged.</summary>
    int _dropIndex = -1;

    /// <summary>The strip's own tip window, positioned at the pointer.</summary>
    readonly TipWindow _tip = new();

    /// <summary>How long the pointer rests on a tab or its X before the tip
    /// comes up.</summary>
    readonly System.Windows.Forms.Timer _hoverTimer = new() { Interval = 450 };

    /// <summary>The tab or close box the pointer is resting on, or -1 - a tip
    /// has to start over every time either changes.</summary>
    int _hoverTarget = -1;

    public ClosableTabControl()
    {
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        // The horizontal padding widens each tab by the close box size, leaving room for the X
        // beside the text.
        Padding = new Point(CloseBoxSize, 3);
        _hoverTimer.Tick += (_, _) =>
        {
            _hoverTimer.Stop();
            // The hovered index may be stale if tabs were removed while the timer ran, so it is
            // checked before use.
            if (_hoverTarget < 0 || _hoverTarget >= TabPages.Count)
            {
                return;
            }
            var page = TabPages[_hoverTarget];
            // The tip uses the host's text first. If that is empty, it falls back to the page's
            // tooltip, and if that is blank, to the tab text.
            var text = _hoverIsClose
                ? "Release to the desktop (MegaMUD keeps running)"
                : (TipFor?.Invoke(page) is { Length: > 0 } tip
                    ? tip
                    : string.IsNullOrWhiteSpace(page.ToolTipText) ? page.Text : page.ToolTipText);
            // The tip is offset below and right of where the hover began, not where the pointer is
            // now, so it does not sit under the cursor.
            _tip.ShowAt(text, PointToScreen(new Point(_hoverAt.X + 12, _hoverAt.Y + 22)));
            _tipShown = true;
        };
    }

    void HideTip()
    {
        if (!_tipShown)
        {
            return;
        }
        _tip.HideTip();
        _tipShown = false;
    }

    /// <summary>The box sits at the tab's right edge, vertically centred.</summary>
    Rectangle CloseBoxFor(int index)
    {
        var r = GetTabRect(index);
        return new Rectangle(r.Right - CloseBoxSize - CloseBoxPadding,
            r.Top + (r.Height - CloseBoxSize) / 2,
            CloseBoxSize, CloseBoxSize);
    }

    /// <summary>The background is painted in OnPaint, so erasing is skipped.</summary>
    protected override void WndProc(ref Message m)
    {
        // Returning 1 reports the background as erased. Together with the full clear in OnPaint,
        // this keeps the strip from flashing.
        if (m.Msg == WmEraseBkgnd)
        {
            m.Result = new IntPtr(1);
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // The strip fills its whole rect, so a repaint owes a full clear or
        // the old paint survives wherever the tabs do not reach.
        e.Graphics.Clear(Theme.Background);
        base.OnPaint(e);
        if (_dropTarget)
        {
            // A tab from another window is being dragged over - highlight the strip.
            var r = TabCount > 0 ? new Rectangle(0, 0, Width, GetTabRect(0).Bottom + 2) : new Rectangle(0, 0, Width, 28);
            using var wash = new System.Drawing.SolidBrush(Color.FromArgb(40, Theme.Accent));
            using var edge = new System.Drawing.Pen(Theme.Accent, 2);
            e.Graphics.FillRectangle(wash, r);
            e.Graphics.DrawRectangle(edge, r);
        }
    }

    /// <summary>Drawn into a cached bitmap first, then blitted in one op, so
    /// the tab's parts never show up one after another.</summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (e.Index < 0 || e.Index >= TabPages.Count)
        {
            return;
        }
        var r = GetTabRect(e.Index);
        if (r.Width <= 0 || r.Height <= 0)
        {
            return;
        }
        // The canvas only grows, to the largest tab drawn so far, and is never shrunk. Smaller
        // tabs use its top-left corner.
        if (_tabCanvas == null || _tabCanvas.Width < r.Width || _tabCanvas.Height < r.Height)
        {
            _tabCanvas?.Dispose();
            _tabCanvas = new Bitmap(Math.Max(r.Width, 1), Math.Max(r.Height, 1));
        }
        using (var graphics = Graphics.FromImage(_tabCanvas))
        {
            // The shift moves tab-strip coordinates onto the bitmap's origin, so a tab at X 120
            // draws at X 0 on the canvas.
            DrawTab(graphics, e, new Point(-r.X, -r.Y));
        }
        // Only the tab-sized corner of the canvas is copied, because the canvas may be larger than
        // this tab.
        e.Graphics.DrawImage(_tabCanvas, r, new Rectangle(0, 0, r.Width, r.Height), GraphicsUnit.Pixel);
    }

    /// <summary>Reused across tabs; only ever drawn synchronously inside
    /// OnDrawItem, so no two draws collide on it.</summary>
    Bitmap? _tabCanvas;

    /// <param name="shift">offset from tab-strip coordinates to the
    /// off-screen bitmap's own.</param>
    void DrawTab(Graphics graphics, DrawItemEventArgs e, Point shift)
    {
        var page = TabPages[e.Index];
        var rect = GetTabRect(e.Index);
        rect.Offset(shift);
        var selected = SelectedIndex == e.Index;
        using (var background = new SolidBrush(
            _dragging == page ? Theme.Accent
            : selected ? Theme.Surface
            : Theme.IsDark ? Theme.Background : Theme.SurfaceAlt))
        {
            graphics.FillRectangle(background, rect);
        }

        // The state dot and the close box, or neither for a protected tab.
        var locked = IsProtectedAt(e.Index);
        int textLeft;
        if (locked)
        {
            textLeft = rect.X + 10;
        }
        else
        {
            var dot = new Rectangle(rect.X + 6, rect.Y + (rect.Height - 8) / 2, 8, 8);
            using (var brush = new SolidBrush(DotColour?.Invoke(page) ?? Theme.Muted))
            {
                graphics.FillEllipse(brush, dot);
                textLeft = dot.Right + 5;
            }
        }
        // A protected tab has no X, so its text may run to 8 px short of the right edge. Other
        // tabs stop 2 px left of the close box.
        var closeLeft = locked ? rect.Right - 8 : rect.Right - CloseBoxSize - CloseBoxPadding - 2;
        var textRect = new Rectangle(textLeft, rect.Y, closeLeft - textLeft, rect.Height);
        TextRenderer.DrawText(graphics, page.Text, Font, textRect,
            selected ? Theme.Foreground : Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (locked)
        {
            return;
        }

        var close = CloseBoxFor(e.Index);
        close.Offset(shift);
        var hot = _hotCloseIndex == e.Index;
        if (hot)
        {
            using var fill = new SolidBrush(Color.FromArgb(70, Theme.Offline));
            graphics.FillRectangle(fill, close);
        }
        using var stroke = new Pen(hot ? Theme.Offline : Theme.Muted, 1.6f);
        const int arm = 4;
        graphics.DrawLine(stroke, close.Left + arm, close.Top + arm, close.Right - arm, close.Bottom - arm);
        graphics.DrawLine(stroke, close.Right - arm, close.Top + arm, close.Left + arm, close.Bottom - arm);
        // The marker is drawn only on unprotected tabs, because protected tabs return above.
        DrawDropMarker(graphics, e.Index, rect);
    }

    /// <summary>
    /// Where a dragged tab would land - a bar with a droplet at each end, at
    /// the left edge of the target tab, or the right edge of the last tab
    /// when the drop is past the end.
    /// </summary>
    void DrawDropMarker(Graphics g, int index, Rectangle tab)
    {
        if (_dragging == null || _dropIndex < 0)
        {
            return;
        }
        var atDrop = index == _dropIndex;
        // A slot equal to the tab count means past the end, so the marker goes on the last tab's
        // right edge.
        var trailing = _dropIndex >= TabPages.Count && index == TabPages.Count - 1;
        if (!atDrop && !trailing)
        {
            return;
        }
        var x = trailing ? tab.Right - 5 - 2 : tab.Left + 5 + 2;
        var top = tab.Top + 2;
        var bottom = tab.Bottom - 2;
        // The smoothing mode is restored afterwards because the Graphics draws the other tab parts
        // too.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var line = new Pen(Theme.Accent, 3))
        {
            g.DrawLine(line, x, top, x, bottom);
        }
        using (var fill = new SolidBrush(Theme.Accent))
        {
            g.FillPolygon(fill, new[] { new Point(x - 5, top), new Point(x + 5, top), new Point(x, top + 5) });
            g.FillPolygon(fill, new[] { new Point(x - 5, bottom), new Point(x + 5, bottom), new Point(x, bottom - 5) });
        }
        g.SmoothingMode = smoothing;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseMove(e);

        var hot = -1;
        // The loop skips protected tabs, so they never show a hot X. This matches OnMouseDown,
        // which ignores their close box.
        for (var i = 0; i < TabPages.Count; i++)
        {
            if (IsProtectedAt(i))
            {
                continue;
            }
            if (CloseBoxFor(i).Contains(e.Location))
            {
                hot = i;
                break;
            }
        }
        if (hot != _hotCloseIndex)
        {
            var previous = _hotCloseIndex;
            _hotCloseIndex = hot;
            // Only the two affected tabs are repainted. The bounds check guards an index left over
            // from a tab that has since been removed.
            if (previous >= 0 && previous < TabCount) Invalidate(GetTabRect(previous), false);
            if (hot >= 0 && hot < TabCount) Invalidate(GetTabRect(hot), false);
        }

        // The tip tracks whatever tab the pointer is resting on, including
        // its X - moving between two resets the clock, since that is a
        // different thing to have hovered.
        var target = _dragging == null ? (hot >= 0 ? hot : IndexOfTabAt(e.Location)) : -1;
        // Moving between a tab's body and its X counts as a new target even when the index is
        // unchanged.
        if (target != _hoverTarget || (hot >= 0) != _hoverIsClose)
        {
            _hoverTarget = target;
            _hoverIsClose = hot >= 0;
            _hoverAt = e.Location;
            HideTip();
            _hoverTimer.Stop();
            if (target >= 0)
            {
                _hoverTimer.Start();
            }
        }

        if (_dragging == null || e.Button != MouseButtons.Left)
        {
            return;
        }
        // On the strip, the drag shows an insertion marker. Off the strip, the marker is dropped
        // and the cursor shows whether releasing would tear off.
        if (IndexOfTabAt(e.Location) >= 0)
        {
            Cursor = Cursors.SizeWE;
            var drop = InsertionIndexAt(e.Location);
            if (drop != _dropIndex)
            {
                var previous = _dropIndex;
                _dropIndex = drop;
                InvalidateDropSlot(previous);
                InvalidateDropSlot(drop);
                var dragIndex = TabPages.IndexOf(_dragging);
                if (dragIndex >= 0) Invalidate(GetTabRect(dragIndex), false);
            }
        }
        else
        {
            // Past the strip - the drop is a tear-off, so the marker goes.
            if (_dropIndex != -1)
            {
                var previous = _dropIndex;
                _dropIndex = -1;
                InvalidateDropSlot(previous);
            }
            Cursor = IsTearOff(e.Location) ? Cursors.Hand : Cursors.Default;
        }
    }

    /// <summary>Repaints the tab that would carry a drop at this target,
    /// mapping "past the last tab" to the real last.</summary>
    void InvalidateDropSlot(int drop)
    {
        if (drop < 0 || TabCount == 0)
        {
            return;
        }
        var target = drop >= TabCount ? TabCount - 1 : drop;
        if (target >= 0 && target < TabCount)
        {
            Invalidate(GetTabRect(target), false);
        }
    }

    /// <summary>The slot the dragged tab would land in if released here,
    /// insert-before: left of a tab's midpoint reads as before it.</summary>
    int InsertionIndexAt(Point p)
    {
        // A tab can never land ahead of a protected first tab.
        var first = (IsProtectedAt(0) ? 1 : 0);
        for (var i = 0; i < TabPages.Count; i++)
        {
            var r = GetTabRect(i);
            if (p.X < r.Left + r.Width / 2)
            {
                return Math.Max(i, first);
            }
        }
        // Right of every tab's midpoint means appending after the last tab.
        return TabPages.Count;
    }

    int IndexOfTabAt(Point location)
    {
        for (var i = 0; i < TabPages.Count; i++)
        {
            if (GetTabRect(i).Contains(location))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Far enough above or below the strip counts as a tear-off.</summary>
    bool IsTearOff(Point location)
    {
        var strip = TabCount > 0 ? GetTabRect(0) : Rectangle.Empty;
        // With no tabs, the strip rectangle is empty, so the distance is measured from Y 0.
        return Math.Abs(location.Y - strip.Top) > TearOffThreshold
            || location.Y > strip.Bottom + TearOffThreshold;
    }

    void MoveTab(int from, int to)
    {
        if (from < 0 || to < 0 || from == to)
        {
            return;
        }
        var page = TabPages[from];
        // Remove comes before insert, which is why callers pass the post-removal index.
        TabPages.RemoveAt(from);
        TabPages.Insert(to, page);
        SelectedTab = page;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverTimer.Stop();
        _hoverTarget = -1;
        HideTip();
        if (_hotCloseIndex == -1)
        {
            return;
        }
        var previous = _hotCloseIndex;
        _hotCloseIndex = -1;
        // A previous index at or past the current count belongs to a removed tab and has nothing
        // to repaint.
        if (previous < TabCount) Invalidate(GetTabRect(previous), false);
    }

    protected override CreateParams CreateParams
    {
        get => base.CreateParams;
    }

    /// <summary>
    /// Mono's tab control, when the selected page goes while a control on it (the command bar)
    /// has the focus, takes the focus and reads the page it is losing, which is already gone.
    /// </summary>
    protected override void OnEnter(EventArgs e)
    {
        if (MonoRuntime.Present && SelectedIndex >= TabCount) return;
        base.OnEnter(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Any press cancels a pending or visible tip.
        _hoverTimer.Stop();
        HideTip();

        // The close X and a middle click release the tab; a right click opens
        // its menu. Protected tabs take none of these.
        if (e.Button == MouseButtons.Left)
        {
            for (var i = 0; i < TabPages.Count; i++)
            {
                if (IsProtectedAt(i))
                {
                    continue;
                }
                if (CloseBoxFor(i).Contains(e.Location))
                {
                    TabReleaseRequested?.Invoke(this, TabPages[i]);
                    return;
                }
            }
        }
        if (e.Button == MouseButtons.Middle)
        {
            for (var i = 0; i < TabPages.Count; i++)
            {
                if (IsProtectedAt(i))
                {
                    continue;
                }
                if (GetTabRect(i).Contains(e.Location))
                {
                    TabReleaseRequested?.Invoke(this, TabPages[i]);
                    return;
                }
            }
        }
        if (e.Button == MouseButtons.Right)
        {
            var index = IndexOfTabAt(e.Location);
            if (index >= 0 && !IsProtectedAt(index))
            {
                ShowTabMenu(index, e.Location);
                return;
            }
        }
        // The left-click close-box check runs first, so a press on the X releases the tab and
        // never starts a drag.
        if (e.Button == MouseButtons.Left)
        {
            var index = IndexOfTabAt(e.Location);
            if (index >= 0 && !IsProtectedAt(index))
            {
                // A protected tab is not a drag source.
                _dragging = TabPages[index];
                _dragOrigin = e.Location;
            }
        }
        // The base call runs only when no release or menu was triggered, so selection changes only
        // for plain clicks.
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Drag state is copied and cleared first so every exit path, including the tear-off
        // return, leaves no drag or drop marker behind.
        var dragging = _dragging;
        var dropAt = _dropIndex;
        _dragging = null;
        _dropIndex = -1;
        Cursor = Cursors.Default;

        // A release off the strip tears the tab off only if it is also far enough away and the
        // pointer actually moved; otherwise it falls through to a reorder or nothing.
        if (dragging != null && e.Button == MouseButtons.Left
            && IndexOfTabAt(e.Location) < 0 && IsTearOff(e.Location)
            && _dragOrigin != e.Location)
        {
            // The tab is repainted before the event is raised, since the handler may remove or
            // move it and the drag highlight would otherwise stay on it.
            Invalidate();
            TabTornOff?.Invoke(this, dragging);
            return;
        }
        else if (dragging != null && dropAt >= 0)
        {
            // The drop is an insert point, not an index to move TO - once
            // the dragged tab has left its slot, every index after it has
            // shifted down a place.
            var from = TabPages.IndexOf(dragging);
            // Removing the dragged tab shifts every later index down one, so a drop slot past it
            // maps one lower. Dragging index 1 to slot 4 moves it to index 3, just before the tab
            // that held slot 4.
            var to = dropAt > from ? dropAt - 1 : dropAt;
            MoveTab(from, to);
        }
        if (dragging != null)
        {
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    /// <summary>Asks the host to close the selected tab, unless it is protected.</summary>
    public void RequestCloseSelected()
    {
        var page = SelectedTab;
        // This repeats the protection check directly, because there is no index for IsProtectedAt
        // here.
        if (page is not null && !(IsProtected?.Invoke(page) ?? false))
        {
            TabCloseRequested?.Invoke(this, page);
        }
    }

    /// <summary>Rotates the selection forwards or backwards, wrapping around.</summary>
    public void SelectNext(bool forward)
    {
        if (TabCount == 0)
        {
            return;
        }
        // Adding the count before the modulo keeps the result non-negative. Going back from index
        // 0 out of 4 gives (0 - 1 + 4) % 4 = 3.
        SelectedIndex = (SelectedIndex + (forward ? 1 : -1) + TabCount) % TabCount;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hoverTimer.Dispose();
            _tip.Dispose();
            _tabCanvas?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The tab's tip as a window of its own, so it can carry the theme's
    /// colours and be placed at the pointer.
    /// </summary>
    sealed class TipWindow : Form
    {
        readonly Label _label;

        const uint SwpNoActivate = 0x0010;
        const uint SwpShowWindow = 0x0040;
        const int SwShowNoActivate = 4;
        const int WS_EX_TOPMOST = 0x00000008;
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_NOACTIVATE = 0x08000000;

        readonly System.Windows.Forms.Timer _autoHide = new() { Interval = 15000 };

        public TipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Border;
            _label = new Label
            {
                AutoSize = true,
                Location = new Point(1, 1),
                BackColor = Theme.Surface,
                ForeColor = Theme.Foreground,
                Padding = new Padding(8, 6, 8, 6),
                MaximumSize = new Size(560, 0),
            };
            Controls.Add(_label);
            _autoHide.Tick += (_, _) => HideTip();
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return cp;
            }
        }

        public void ShowAt(string text, Point screen)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                HideTip();
                return;
            }
            _label.Text = text;
            // The extra 2 px leave a 1 px border all round, painted by the form's border-coloured
            // background showing past the label at (1,1).
            ClientSize = _label.PreferredSize + new Size(2, 2);
            Location = OnScreen(screen, Size);

            // Shown without activation only - it must never steal the
            // keyboard from the tab strip.
            if (!IsHandleCreated)
            {
                // Creating the handle here is needed because ShowWindow and SetWindowPos act on it
                // directly, bypassing Show.
                CreateControl();
            }
            Win32.ShowWindow(Handle, SwShowNoActivate);
            // Raising the tip as topmost without activating it keeps it above the host without
            // taking focus.
            Win32.SetWindowPos(Handle, HwndTopmost, Location.X, Location.Y, Width, Height, SwpNoActivate | SwpShowWindow);
            // The restart gives each new tip a fresh 15 seconds before it hides itself.
            _autoHide.Stop();
            _autoHide.Start();
        }

        public void HideTip()
        {
            _autoHide.Stop();
            if (Visible)
            {
                Hide();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _autoHide.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>Keeps the tip on the working area, flipping it above the
        /// pointer when there is no room below.</summary>
        static Point OnScreen(Point at, Size size)
        {
            var area = Screen.FromPoint(at).WorkingArea;
            var x = Math.Max(area.Left, Math.Min(at.X, area.Right - size.Width));
            var y = at.Y;
            if (y + size.Height > area.Bottom)
            {
                // When there is no room below, the tip flips above the pointer. The 34 px clears
                // the 22 px downward offset plus a margin.
                y = at.Y - size.Height - 34;
            }
            // The top clamp is applied last, so a tip taller than the work area stays pinned to
            // its top.
            return new Point(x, Math.Max(area.Top, y));
        }

        static readonly IntPtr HwndTopmost = new(-1);
    }
}
