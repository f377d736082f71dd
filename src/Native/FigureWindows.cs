using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>
/// Opens the player-statistics panels a session needs — once, and only when they are actually
/// closed. The figures are read from those panels, so a column whose window is shut can only be
/// zeroes.
/// </summary>
public static class FigureWindows
{
    /// <summary>The panels whose contents feed the manager's catalog of figures.</summary>
    public static readonly string[] Wanted = ["Player statistics", "Session statistics", "Time Analysis"];

    /// <summary>Main windows already handled in this process, so a window the player deliberately
    /// closed is not reopened.</summary>
    private static readonly HashSet<nint> Asked = [];
    private static readonly object Gate = new();

    /// <summary>
    /// The panels from <see cref="Wanted"/> that the View menu lists but that are not showing.
    /// Pure: the decision is separated from the clicking so it is testable — an open window is
    /// left alone, because a click toggles and would close it.
    /// </summary>
    public static IReadOnlyList<string> Missing(IReadOnlyList<MegaMudWindowItem> menu)
    {
        ArgumentNullException.ThrowIfNull(menu);
        return Wanted.Where(name => menu.Any(item =>
            item.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !item.Showing)).ToList();
    }

    /// <summary>
    /// Opens whichever of the wanted panels are not open, once per process per MegaMUD. Returns
    /// how many it opened, so the caller logs the change of state rather than steady state.
    /// </summary>
    public static int Ensure(nint mainWindow)
    {
        // A zero or dead handle is never recorded in the asked set, so a later call with a live
        // handle still gets its one attempt.
        if (mainWindow == nint.Zero || !Win32.IsWindow(mainWindow)) return 0;
        // The handle is claimed before the menu is read, so a failed read or an empty result still
        // counts as asked and is not retried until Forget.
        lock (Gate)
            if (!Asked.Add(mainWindow)) return 0;

        var missing = new List<string>();
        try
        {
            // The menu is read first and only the panels reported as not showing are clicked,
            // since a click toggles and would close an open panel.
            missing.AddRange(Missing(MegaMudMenu.Read(mainWindow)));
        }
        catch (Exception ex)
        {
            Log.Debug("Could not read the View menu to open the figure windows: " + ex.Message, "figures");
            return 0;
        }
        // Nothing was closed, so nothing is logged; only an actual change of state reaches the
        // log.
        if (missing.Count == 0) return 0;

        foreach (var name in missing)
            MegaMudMenu.Set(mainWindow, name, true);
        Log.Info("Opened " + missing.Count + " of MegaMUD's own window(s) once, so this session's figures can be read: " +
            string.Join(", ", missing) + ". Closing them in MegaMUD's View menu closes them for good.", "figures");
        return missing.Count;
    }

    /// <summary>
    /// Shows again, without activating them, any hidden dialog owned by the main window whose
    /// panel name (<see cref="MegaMudManager.Core.SessionVitals.PanelName"/>) is one of the
    /// <see cref="Wanted"/> figure windows. Returns how many it put back.
    /// </summary>
    public static int ShowAnyLeftHidden(nint mainWindow)
    {
        // A dead handle returns zero without touching the owned-window list.
        if (mainWindow == nint.Zero || !Win32.IsWindow(mainWindow)) return 0;
        var shown = 0;
        try
        {
            foreach (var window in OwnedWindows.Of(mainWindow))
            {
                // Only hidden dialog windows are candidates.
                if (window.ClassName != "#32770" || Win32.IsWindowVisible(window.Handle)) continue;
                // Caption and menu entry are compared through their column names, so a panel
                // matches however either side words the rest of its text.
                var panel = SessionVitals.PanelName(window.Caption);
                // Restore it only when it is one of the wanted figure panels.
                if (!Wanted.Any(name => MegaMudMenu.ColumnName(name).Equals(panel, StringComparison.OrdinalIgnoreCase))) continue;
                // Shown without activation so the restored panel does not take focus from whatever
                // the player is using.
                Win32.ShowWindow(window.Handle, Win32.SW_SHOWNOACTIVATE);
                shown++;
            }
        }
        catch (Exception ex)
        {
            // A failure part way through keeps the count of panels already restored, and the cache
            // is still invalidated below.
            Log.Debug("Could not restore a hidden figure window: " + ex.Message, "figures");
        }
        // The owned-window list is only invalidated when a visibility actually changed.
        if (shown > 0) OwnedWindows.Invalidate();
        return shown;
    }

    /// <summary>Forget what was already asked of a MegaMUD — it closed or lost its window, so a
    /// fresh instance that happens to reuse the handle is asked again.</summary>
    public static void Forget(nint mainWindow)
    {
        // Removing a handle that was never asked is harmless.
        lock (Gate) Asked.Remove(mainWindow);
    }
}
