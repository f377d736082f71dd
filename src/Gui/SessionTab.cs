using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// One session in the manager: a tab holding the <see cref="MegaMudHost"/> that MegaMUD's
/// window is kept over, and under it the command bar, one input line whose text goes to the
/// game through the session's MMP bridge. The tab is named from MegaMUD's title once a
/// character is logged in, so it reads as the character rather than as the program.
/// </summary>
public sealed class SessionTab : TabPage
{
    private const string BridgeSource = "MMP Bridge";
    private const string PluginSource = "Plugin Feed";
    private const string StatusBarSource = "Status Bar";

    /// <summary>
    /// Worn in front of the tab text while the session has a live MMP bridge. Whoever needs the
    /// plain name trims it off again.
    /// </summary>
    private const string MmpBadge = "* ";

    private const string Prompt = "Command:";

    /// <summary>Whether the typing cursor is in some session's command bar; see <see cref="FocusInCommandBar"/>.</summary>
    private static bool _caretInBar;

    private readonly Panel _bar = new() { Dock = DockStyle.Bottom, Padding = new Padding(4, 3, 4, 3) };
    private readonly Label _barNote = new() { Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted };
    private readonly TextBox _barInput = new() { Dock = DockStyle.Fill };

    private readonly string _exePath;
    private readonly int _processId;
    private string _label;
    private bool _badged;

    /// <summary>
    /// What the bar says about the bridge. A failed send says something else until the next
    /// change of the bridge or the next command that goes through.
    /// </summary>
    private string _barState = "";

    /// <summary>
    /// Whether a tab shows its command bar. Set before the first tab is built, since each tab
    /// reads it as it builds its bar; changed for all of them through <see cref="UpdateCommandBar"/>.
    /// </summary>
    public static bool CommandBarWanted { get; set; }

    /// <summary>
    /// Whether the typing cursor is in a command bar now. Read before switching tabs, so the
    /// caret can land in the new tab's bar when that is where it was.
    /// </summary>
    public static bool FocusInCommandBar => _caretInBar;

    /// <summary>The plugin feed's stats for a process id, when that feed is running.</summary>
    public static Func<int, SessionStats?>? PluginStatsFor { get; set; }

    public MegaMudHost Host { get; }

    /// <summary>The server profile a restored session came back with; null otherwise.</summary>
    public Profile? Profile { get; }

    /// <summary>The character file MegaMUD was started with, when there was one.</summary>
    public string? CharacterIni { get; }

    /// <summary>Taken from a MegaMUD that was already running, rather than started here.</summary>
    public bool IsAdopted { get; }

    /// <summary>MegaMUD has exited; the tab stays until it is closed or a new start replaces it.</summary>
    public bool IsExited { get; private set; }

    /// <summary>Raised on the UI thread when the MegaMUD process exits.</summary>
    public event EventHandler? SessionExited;

    /// <summary>Start a new MegaMUD, with <paramref name="characterIniPath"/> when given, and dock it.</summary>
    public SessionTab(string exePath, string? characterIniPath, string label)
        : this(label, exePath)
    {
        CharacterIni = characterIniPath;
        Host.Launch(exePath, characterIniPath);
        _processId = Host.Process.Id;
        UpdateCommandBar();
    }

    /// <summary>Dock a MegaMUD that is already running.</summary>
    public SessionTab(RunningInstance instance, Profile? profile)
        : this(SessionTitle.Parse(instance.Title).TabLabel, instance.ExePath)
    {
        Profile = profile;
        IsAdopted = true;
        _processId = instance.ProcessId;
        // The command line names the character file exactly; a restored profile only remembers it.
        CharacterIni = ProcessCommandLine.CharacterFileOf(instance.ProcessId) ?? profile?.IniPath;
        Host.Adopt(instance);
        UpdateCommandBar();
    }

    private SessionTab(string label, string exePath)
        : base(label)
    {
        _label = label;
        _exePath = exePath;

        Host = new MegaMudHost { Dock = DockStyle.Fill };
        Host.TitleChanged += (_, title) =>
        {
            // Before login the title names only the program or the configuration, and the label
            // the tab was opened with says more than that.
            if (title.HasCharacter) _label = title.TabLabel;
            ShowLabel();
        };
        Host.SessionExited += (_, _) =>
        {
            IsExited = true;
            UpdateCommandBar();
            SessionExited?.Invoke(this, EventArgs.Empty);
        };

        _barInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressed, or the text box beeps at the Enter it has no use for.
            e.SuppressKeyPress = true;
            SendTyped();
        };
        _barInput.GotFocus += (_, _) => _caretInBar = true;
        _barInput.LostFocus += (_, _) => _caretInBar = false;
        _bar.Height = _barInput.PreferredHeight + _bar.Padding.Vertical;
        _bar.Controls.Add(_barInput);
        _bar.Controls.Add(_barNote);
        Theme.Apply(_bar);

        // The bar is added last so it docks first, and the host fills what is left above it:
        // MegaMUD's window then stops at the bar instead of covering it.
        Controls.Add(Host);
        Controls.Add(_bar);
    }

    /// <summary>Stats counted for this session right now, from the MMP bridge or the plugin feed.</summary>
    public SessionStats? LiveStats => Live().Stats;

    /// <summary>Where <see cref="LiveStats"/> come from; null when there are none.</summary>
    public string? StatsSource => Live().Source;

    public bool HasStats => Live().Stats is not null;

    /// <summary>
    /// The stats to keep when the session ends. The bridge banks its numbers for a while after
    /// the process has gone, so they are still there when the exit is recorded.
    /// </summary>
    public SessionStats? FinalStats => Final().Stats;

    public string? FinalSource => Final().Source;

    public int FinalDeaths => MmpBridges.FinalDeathsFor(_processId);

    public bool CommandBarFocused => _barInput.Focused;

    private (SessionStats? Stats, string? Source) Live()
    {
        if (MmpBridges.StatsFor(_processId) is { } bridged) return (bridged, BridgeSource);
        if (PluginStatsFor?.Invoke(_processId) is { } fed) return (fed, PluginSource);
        return (null, null);
    }

    private (SessionStats? Stats, string Source) Final()
    {
        if (MmpBridges.FinalStatsFor(_processId) is { } bridged) return (bridged, BridgeSource);
        if (PluginStatsFor?.Invoke(_processId) is { } fed) return (fed, PluginSource);
        // Nothing was counted here, so what is kept is MegaMUD's own readout.
        return (null, StatusBarSource);
    }

    /// <summary>
    /// Tell the tab whether it is the one in front. Its MegaMUD's own windows leave with it
    /// and come back with it.
    /// </summary>
    public void SetActive(bool active) => Host.SetSessionVisible(active);

    /// <summary>Put the typing cursor in the command bar; false when there is no bar to type in.</summary>
    public bool FocusCommandBar() => _barInput.Focus();

    /// <summary>
    /// Show or hide the bar as <see cref="CommandBarWanted"/> says, and let it say whether this
    /// session's bridge can carry commands.
    /// </summary>
    public void UpdateCommandBar()
    {
        _bar.Visible = CommandBarWanted;
        if (!CommandBarWanted) return;

        MmpBridge? bridge = IsExited ? null : MmpBridges.For(_processId);
        bool canSend = bridge is { CanSendCommands: true };
        string state = canSend ? Prompt
            : bridge is null ? "No MMP bridge in this session - commands cannot be sent from here."
            : "This session's MMP plugin does not take commands.";
        _barInput.Enabled = canSend;
        if (state == _barState) return;
        _barState = state;
        ShowNote(state);
    }

    private void SendTyped()
    {
        string command = _barInput.Text;
        if (string.IsNullOrWhiteSpace(command)) return;

        MmpBridge? bridge = MmpBridges.For(_processId);
        if (bridge is { CanSendCommands: true } && bridge.SendCommand(command))
        {
            _barInput.Clear();
            ShowNote(_barState);
            return;
        }
        // SendCommand refuses when the bridge has gone, the queue is full or the line is too long.
        ShowNote("Not sent - the bridge has gone, its command queue is full, or the command is too long.");
    }

    /// <summary>
    /// The note is as wide as its text and as tall as the bar, so it reads level with what is typed
    /// beside it; an auto-sized label would keep to its text's height at the top of the bar.
    /// </summary>
    private void ShowNote(string text)
    {
        _barNote.Text = text;
        _barNote.Width = _barNote.PreferredWidth;
    }

    /// <summary>Show whether the session is bridged right now, in front of the tab's name.</summary>
    public void RefreshMmpBadge()
    {
        _badged = MmpBridges.IsBridged(_processId);
        ShowLabel();
    }

    private void ShowLabel()
    {
        string text = (_badged ? MmpBadge : "") + _label;
        // Only a real change is written, since every write repaints the tab strip.
        if (Text != text) Text = text;
    }

    /// <summary>
    /// Hand the window back to the desktop, at <paramref name="screenLocation"/> when given.
    /// Runs on a worker thread as well, so it touches the window and none of the controls.
    /// </summary>
    public void TearOff(Point? screenLocation) => Host.Detach(screenLocation);

    /// <summary>
    /// End the session: a launched MegaMUD is closed, an adopted one handed back. Off the UI
    /// thread, because closing waits for the process.
    /// </summary>
    public Task ShutdownAsync() => Task.Run(() => Host.ShutdownSession());

    /// <summary>This session as the layout saves it, so it can be reclaimed or started again.</summary>
    public RestoredSession ToRestoredSession() => new()
    {
        Adopted = IsAdopted,
        ProcessId = _processId,
        Config = Host.Title.ConfigName,
        Character = Host.Title.CharacterName,
        Label = _label,
        ExePath = _exePath,
        Host = Profile?.Host,
        Port = Profile?.Port ?? 0,
        IniPath = CharacterIni,
        ProfileName = Profile?.Name,
    };
}
