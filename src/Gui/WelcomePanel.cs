namespace MegaMudManager.Gui;

/// <summary>
/// What the window shows until a session tab replaces it: the handful of things
/// you can do from nothing. Shown on first run and again whenever no sessions
/// are open, so it is never where you are - only where you start.
/// </summary>
public sealed class WelcomePanel : Panel
{
    private readonly Label _title;
    /// <summary>
    /// The hint text is set later by ShowCounts, so the label is a field and starts out empty.
    /// </summary>
    private readonly Label _hint = new()
    {
        AutoSize = false,
        Height = 44,
        Dock = DockStyle.Top,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Theme.Muted,
    };

    /// <summary>Fires when the user asks to be shown their characters.</summary>
    public event EventHandler? OpenCharacterRequested;

    /// <summary>Fires when the user asks to pick up the sessions Windows has open,
    /// instead of only seeing ones the manager started.</summary>
    public event EventHandler? ImportRequested;

    /// <summary>Fires when the user asks for the Session Monitor.</summary>
    public event EventHandler? MonitorRequested;

    public WelcomePanel()
    {
        Dock = DockStyle.Fill;

        // MessageBoxFont can be null, so the control's default font family is used then.
        FontFamily family = SystemFonts.MessageBoxFont?.FontFamily ?? DefaultFont.FontFamily;
        Label title = new()
        {
            Text = "MegaMUD Character Manager",
            Font = new Font(family, 17, FontStyle.Bold),
            AutoSize = false,
            Height = 46,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Foreground,
        };
        _title = title;

        Label body = new()
        {
            Text = "Open your characters in tabs, or drag a MegaMUD window in from the desktop.",
            AutoSize = false,
            Height = 30,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted,
        };

        // An auto-sized flow layout inside a Top-docked panel did not lay out -
        // one button rendered and then vanished on the next layout pass, since a
        // Top-docked panel is only as wide as its contents. Buttons sized in code
        // inside a table that centres them do not go away.
        Button open = new() { Text = "Open Character...", Width = 210, Height = 42, Font = new Font(family, 10.5f, FontStyle.Bold), Margin = new Padding(6) };
        open.Click += (_, _) => OpenCharacterRequested?.Invoke(this, EventArgs.Empty);

        Button import = new() { Text = "Import Running Sessions...", Width = 210, Height = 42, Margin = new Padding(6) };
        import.Click += (_, _) => ImportRequested?.Invoke(this, EventArgs.Empty);

        Button monitor = new() { Text = "Session Monitor", Width = 210, Height = 42, Margin = new Padding(6) };
        monitor.Click += (_, _) => MonitorRequested?.Invoke(this, EventArgs.Empty);

        TableLayoutPanel actions = new()
        {
            Dock = DockStyle.Top,
            Height = 64,
            ColumnCount = 5,
            RowCount = 1,
        };
        // Two 50% columns on either side of three auto-sized columns keep the buttons centred as a
        // group whatever the panel's width.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < 3; i++)
        {
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // Anchor None centres each button inside its own cell instead of stretching it.
        open.Anchor = import.Anchor = monitor.Anchor = AnchorStyles.None;
        actions.Controls.Add(open, 1, 0);
        actions.Controls.Add(import, 2, 0);
        actions.Controls.Add(monitor, 3, 0);

        Panel spacer = new() { Dock = DockStyle.Top, Height = 70 };

        // Top-docked controls stack in reverse order of adding, so the last one added sits
        // highest: spacer, title, body, buttons, then hint at the bottom.
        Controls.Add(_hint);
        Controls.Add(actions);
        Controls.Add(body);
        Controls.Add(title);
        Controls.Add(spacer);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The colour is set again once the handle exists, so a theme applied after construction
        // still reaches the title.
        _title.ForeColor = Theme.Foreground;
    }

    /// <summary>
    /// Say what the manager has to work with right now. A first run with nothing
    /// found is the one that needs the explanation most: the user has not told us
    /// where MegaMUD is yet, and otherwise nothing on screen says that is what to do.
    /// </summary>
    public void ShowCounts(int charactersFound, int sessionsRunning)
    {
        // The patterns are checked in order, so the zero cases must come before the general case.
        _hint.Text =
            (charactersFound, sessionsRunning) switch
            {
                (0, 0) => "No characters found yet. Open Character will ask where MegaMUD is.",
                (var c, 0) => $"{c} character{(c == 1 ? "" : "s")} ready to open.",
                (0, var r) => $"{r} MegaMUD session{(r == 1 ? "" : "s")} already running - import them to take them over.",
                (var c, var r) => $"{c} character{(c == 1 ? "" : "s")} ready to open, and {r} " +
                                  $"session{(r == 1 ? "" : "s")} already running you can import.",
            };
    }
}
