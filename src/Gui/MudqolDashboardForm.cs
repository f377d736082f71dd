using MegaMudManager.Core;

namespace MegaMudManager.Gui;

/// <summary>
/// The MUDQOL board for the session in the active tab: a button per command, and the answers
/// it has captured, newest last, each kept until the same command is answered again. An answer
/// older than five minutes is greyed - still worth reading, but no longer the state of things.
/// </summary>
public sealed class MudqolDashboardForm : Form
{
    private readonly Label _session = new() { Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 7, 8, 0) };
    private readonly FlowLayoutPanel _commands = new() { Dock = DockStyle.Top, Height = 112, AutoScroll = true, Padding = new Padding(4) };
    private readonly BufferedListView _tiles = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
    };
    private readonly TextBox _answer = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        WordWrap = false,
        Font = new Font(FontFamily.GenericMonospace, 9f),
    };
    // Once a second: closes a capture whose session went quiet, and greys answers as they age.
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };

    private int _pid;
    private int _staleShown;

    /// <summary>Every live bridge; the one for the session shown is the one commands go to.</summary>
    public Func<IReadOnlyList<MmpBridge>>? AllBridges { get; set; }

    public MudqolDashboardForm()
    {
        Text = "MUDQOL";
        ClientSize = new Size(780, 540);

        ToolTip tips = new();
        foreach (MudqolCommand command in MudqolCommands.All)
        {
            Button button = new() { Text = command.WantsArgs ? command.Name + "..." : command.Name, AutoSize = true, MinimumSize = new Size(84, 28) };
            button.Click += (_, _) => Send(command);
            tips.SetToolTip(button, command.Description);
            _commands.Controls.Add(button);
        }

        _tiles.Columns.Add("Answer to", 150);
        _tiles.Columns.Add("Captured", 80);
        _tiles.SelectedIndexChanged += (_, _) => ShowAnswer();

        Button clear = new() { Text = "Clear answers", AutoSize = true, Dock = DockStyle.Right };
        clear.Click += (_, _) =>
        {
            if (_pid != 0) MudqolBoard.Clear(_pid);
        };
        Panel bottom = new() { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(6) };
        bottom.Controls.Add(clear);

        SplitContainer split = new() { Dock = DockStyle.Fill };
        split.Panel1.Controls.Add(_tiles);
        split.Panel2.Controls.Add(_answer);

        Controls.Add(split);
        Controls.Add(_commands);
        Controls.Add(_session);
        Controls.Add(bottom);
        // Set once laid out: the splitter's distance is clamped to the width it has at the time.
        Load += (_, _) => split.SplitterDistance = 250;
        // Given once on screen: Mono's text box moves its scroll bars while its handle is made,
        // and inside the manager that waits on the X server for good.
        Shown += (_, _) => _answer.ScrollBars = ScrollBars.Both;

        MudqolBoard.TilesChanged += OnTilesChanged;
        _tick.Tick += (_, _) => Tick();
        _tick.Start();

        Theme.Apply(this);
        SetSession(0, "");
    }

    /// <summary>Show the board of the session with process <paramref name="pid"/>; 0 for none.</summary>
    public void SetSession(int pid, string name)
    {
        _pid = pid;
        _session.Text = pid == 0 ? "No session selected - pick a session's tab in the manager." : name;
        _session.ForeColor = pid == 0 ? Theme.Muted : Theme.Foreground;
        _commands.Enabled = pid != 0;
        ShowTiles();
    }

    private void Send(MudqolCommand command)
    {
        MmpBridge? bridge = AllBridges?.Invoke().FirstOrDefault(b => b.ProcessId == _pid);
        if (bridge is null || !bridge.CanSendCommands)
        {
            MessageBox.Show(this, "This session has no MMP bridge that can send commands.",
                "MUDQOL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string args = "";
        if (command.WantsArgs)
        {
            string? typed = TextPrompt.Ask(this, command.Name, $"{command.Description} — {command.Args}:");
            if (typed is null) return;   // cancelled
            args = typed;
        }

        if (!MudqolBoard.Send(bridge, command.Name, args))
        {
            MessageBox.Show(this, "The command could not be queued — the ring is full or the bridge has gone.",
                "MUDQOL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Raised on the thread the game's lines arrive on, so the board is redrawn on ours.</summary>
    private void OnTilesChanged(int pid)
    {
        if (pid != _pid || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(ShowTiles)); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void Tick()
    {
        MudqolBoard.Sweep(DateTime.UtcNow);
        // An answer going stale changes nothing on the board itself, so the count is watched here.
        int stale = MudqolBoard.For(_pid).Count(t => t.IsStale(DateTime.UtcNow));
        if (stale != _staleShown) ShowTiles();
    }

    private void ShowTiles()
    {
        if (IsDisposed) return;
        DateTime now = DateTime.UtcNow;
        IReadOnlyList<MudqolTile> tiles = _pid == 0 ? [] : MudqolBoard.For(_pid);
        // The answer being read stays selected; otherwise the newest one is shown.
        string? reading = (_tiles.SelectedItems.Count > 0 ? _tiles.SelectedItems[0].Tag as MudqolTile : null) is { } t
            ? Key(t) : null;

        _tiles.BeginUpdate();
        try
        {
            _tiles.Items.Clear();
            foreach (MudqolTile tile in tiles)
            {
                bool stale = tile.IsStale(now);
                _tiles.Items.Add(new ListViewItem(
                [
                    (tile.Command + " " + tile.Args).Trim(),
                    tile.CapturedAtUtc.ToLocalTime().ToString("T"),
                ])
                {
                    Tag = tile,
                    ForeColor = stale ? Theme.Muted : Color.Empty,
                });
            }
            ListViewItem? pick = _tiles.Items.Cast<ListViewItem>().FirstOrDefault(i => Key((MudqolTile)i.Tag!) == reading)
                ?? (_tiles.Items.Count > 0 ? _tiles.Items[_tiles.Items.Count - 1] : null);
            if (pick is not null)
            {
                pick.Selected = true;
                pick.EnsureVisible();
            }
        }
        finally { _tiles.EndUpdate(); }

        _staleShown = tiles.Count(tile => tile.IsStale(now));
        ShowAnswer();
    }

    private void ShowAnswer()
    {
        _answer.Text = _tiles.SelectedItems.Count > 0 && _tiles.SelectedItems[0].Tag is MudqolTile tile
            ? tile.RawOutput
            : "";
    }

    /// <summary>An answer is one per command and what it was asked about, as the board keeps them.</summary>
    private static string Key(MudqolTile tile) => (tile.Command + " " + tile.Args).Trim().ToUpperInvariant();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The board is static and outlives this window; it must not keep calling into it.
            MudqolBoard.TilesChanged -= OnTilesChanged;
            _tick.Dispose();
        }
        base.Dispose(disposing);
    }
}
