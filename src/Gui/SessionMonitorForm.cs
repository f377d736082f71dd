using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// The Session Monitor: a <see cref="SessionOverview"/> in a window of its own beside the
/// manager, passing on what is asked of it. Closing it only hides it, because the overview
/// goes on watching for sessions that drop while it is out of sight.
/// </summary>
public sealed class SessionMonitorForm : Form
{
    private readonly SessionOverview _overview;

    /// <summary>Raised when a docked row is dragged to a new place among the docked sessions.</summary>
    public event EventHandler<(nint Handle, int ToIndex)>? ReorderRequested;
    public event EventHandler<DisconnectReport>? SessionsWentQuiet;
    public event EventHandler<RunningInstance>? DockRequested;
    public event EventHandler? CommandBarToggleRequested;
    public event EventHandler<RunningInstance>? SessionSelected;
    public event EventHandler<RunningInstance>? ReleaseRequested;
    public event EventHandler<RunningInstance>? SessionClicked;
    public event EventHandler<RunningInstance>? HistoryRequested;

    public SessionMonitorForm(Func<IReadOnlyList<nint>> dockedProvider, Func<int, bool> pluginFedProvider)
    {
        Text = "Session Monitor";
        ClientSize = new Size(1080, 380);

        _overview = new SessionOverview
        {
            Dock = DockStyle.Fill,
            DockedProvider = dockedProvider,
            PluginFedProvider = pluginFedProvider,
        };
        // Every request is passed on with this window as the sender, so what opens in answer
        // (the history window) can take the monitor as its owner.
        _overview.ReorderRequested += (_, move) => ReorderRequested?.Invoke(this, move);
        _overview.SessionsWentQuiet += (_, report) => SessionsWentQuiet?.Invoke(this, report);
        _overview.DockRequested += (_, instance) => DockRequested?.Invoke(this, instance);
        _overview.CommandBarToggleRequested += (_, _) => CommandBarToggleRequested?.Invoke(this, EventArgs.Empty);
        _overview.SessionSelected += (_, instance) => SessionSelected?.Invoke(this, instance);
        _overview.ReleaseRequested += (_, instance) => ReleaseRequested?.Invoke(this, instance);
        _overview.SessionClicked += (_, instance) => SessionClicked?.Invoke(this, instance);
        _overview.HistoryRequested += (_, instance) => HistoryRequested?.Invoke(this, instance);
        Controls.Add(_overview);

        // The manager themes only its own window; this one is separate.
        Theme.Apply(this);
    }

    /// <summary>Select the row of the session with this window.</summary>
    public void SelectSession(nint windowHandle) => _overview.SelectSession(windowHandle);

    /// <summary>Show the monitor, or bring it back from wherever it was left.</summary>
    public void ShowMonitor()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    public void StopRefreshing() => _overview.StopRefreshing();

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Win32.UseDarkTitleBar(Handle, Theme.IsDark);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // Closed by the user it is hidden, not destroyed. The closing is still raised, so the
        // place it was left in is remembered.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
