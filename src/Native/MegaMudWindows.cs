using System.Drawing;
using MegaMudManager.Core;

namespace MegaMudManager.Native;

/// <summary>What the manager knows about one session's MegaMUD windows: their
/// class names, the View-menu rows naming them, and where to place them.</summary>
public static class MegaMudWindows
{
    // MegaMUD's window class names.
    public const string Main = "MMMAIN";
    public const string Ansi = "MMANSI";
    public const string Talk = "MMTALK";
    public const string Party = "MMPRTY";
    public const string Who = "MMWHO";
    public const string Map = "MMMAP";
    public const string BackScroll = "MMBACK";
    public const string Info = "MMINFO";

    /// <summary>The display name of each satellite window, by class.</summary>
    public static readonly IReadOnlyDictionary<string, string> Satellites =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Talk] = "Conversations",
            [Party] = "Party",
            [Who] = "Who",
            [Map] = "Map",
            [BackScroll] = "Back-Scroll",
            [Info] = "Info",
        };

    /// <summary>The View-menu row that names each window, by class.</summary>
    private static readonly Dictionary<string, string> MenuNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [Talk] = "Conversations",
            [Party] = "Party status",
            [Who] = "Online players",
            [Map] = "Live Map",
        };

    /// <summary>Whether a window's View-menu row says it is showing. Dialogs are
    /// matched by the panel name in their caption. Null where the window is not one
    /// the menu names.</summary>
    public static bool? SelectedInMenu(
        IReadOnlyList<MegaMudWindowItem> menu, string className, string caption)
    {
        ArgumentNullException.ThrowIfNull(menu);

        // Windows with a fixed menu row are matched by name; null here means the menu has no such
        // row.
        if (MenuNames.TryGetValue(className, out var name))
            return menu.FirstOrDefault(item =>
                item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Showing;

        // Dialogs have no fixed row: the panel name from the caption is compared with each row's
        // column name.
        if (className == "#32770")
        {
            var panel = SessionVitals.PanelName(caption);
            return menu.FirstOrDefault(item =>
                MegaMudMenu.ColumnName(item.Name)
                    .Equals(panel, StringComparison.OrdinalIgnoreCase))?.Showing;
        }

        return null;
    }

    /// <summary>Whether a hidden window ought to be shown again: what the View menu
    /// says, or what was remembered where the menu says nothing.</summary>
    public static bool ShouldRestore(bool? selectedInMenu, bool remembered) =>
        selectedInMenu ?? remembered;

    /// <summary>Shows, without activating them, a session's hidden windows that the
    /// View menu marks as selected. Returns how many were shown.</summary>
    public static int ShowHiddenSelected(nint mainWindow)
    {
        if (mainWindow == nint.Zero || !Win32.IsWindow(mainWindow)) return 0;

        var shown = 0;
        try
        {
            var menu = MegaMudMenu.Read(mainWindow);
            foreach (var (handle, className, visible, caption) in OwnedWindows.Of(mainWindow))
            {
                if (IsIncidental(className) || Win32.IsWindowVisible(handle)) continue;
                // Passing remembered as false means a window the menu does not name is never shown
                // by this method.
                if (!ShouldRestore(SelectedInMenu(menu, className, caption), remembered: false)) continue;

                // Shown without activation so focus stays where the user left it.
                Win32.ShowWindow(handle, Win32.SW_SHOWNOACTIVATE);
                shown++;
            }
        }
        catch (Exception ex)
        {
            Log.Debug("Could not put back a session's hidden windows: " + ex.Message, "windows");
        }

        // The shared desktop snapshot now holds stale visibility, so it is dropped to make the
        // next caller re-enumerate.
        if (shown > 0) OwnedWindows.Invalidate();
        return shown;
    }

    /// <summary>The health read from the caption of the session's Party window.
    /// Null when no Party window gives one.</summary>
    public static int? HealthOf(nint sessionWindow)
    {
        var party = OwnedWindows.Of(sessionWindow)
            .Where(w => string.Equals(w.ClassName, Party, StringComparison.OrdinalIgnoreCase));

        // The first Party window whose caption yields a health figure wins; later ones are
        // ignored.
        return party.Select(w => SessionVitals.HealthFrom(w.Caption)).FirstOrDefault(h => h is not null);
    }

    /// <summary>A window narrower than this has not been laid out yet.</summary>
    internal const int Degenerate = 80;

    /// <summary>
    /// The [MegaMud] INI key holding each class's saved rectangle; Info has none, so it only ever
    /// gets the default placement.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PositionKeys =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Main] = "MainWinPos",
            [Talk] = "TalkWinPos",
            [Party] = "PartyWinPos",
            [Who] = "WhoWinPos",
            [Map] = "MapWinPos",
            [BackScroll] = "BackScrollPos",
        };

    /// <summary>Places a window that was never laid out: from its saved position in
    /// the INI file if there is one, otherwise, for a satellite, at a default size
    /// near the top-left of <paramref name="area"/>.</summary>
    public static void EnsurePlaced(nint window, string className, string iniPath, Rectangle area)
    {
        // The saved position is tried first; the default below runs only if the window is still
        // narrower than Degenerate afterwards.
        PlaceIfNeverPlaced(window, className, iniPath);

        if (!Satellites.ContainsKey(className)) return;

        if (!Win32.IsWindow(window) || !Win32.GetWindowRect(window, out var now)) return;
        if (now.Width >= Degenerate) return;

        // Still not laid out: there was no saved position to put it back to.
        if (area.Width <= 0 || area.Height <= 0) return;

        // Class names are matched in upper case, as the constants are, since callers may pass them
        // in any case.
        var size = className.ToUpperInvariant() switch
        {
            Party => new Size(330, 110),
            Who => new Size(330, 260),
            Map => new Size(320, 300),
            BackScroll => new Size(420, 300),
            Info => new Size(320, 220),
            _ => new Size(340, 320),
        };

        // Offset 48,48 from the area's corner; for an area at 0,0 and Party that is a 330x110
        // window at 48,48.
        Win32.SetWindowPos(window, nint.Zero,
            area.X + 48, area.Y + 48, size.Width, size.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);

        Log.Debug($"Placed a never-laid-out {Describe(className)} at a default spot over its session", "host");
    }

    /// <summary>Puts a window that was never laid out at the position saved for its
    /// class in the [MegaMud] section of the given INI file.</summary>
    public static void PlaceIfNeverPlaced(nint window, string className, string iniPath)
    {
        if (window == nint.Zero || !Win32.IsWindow(window)) return;

        if (string.IsNullOrWhiteSpace(iniPath) || !File.Exists(iniPath)) return;
        if (!PositionKeys.TryGetValue(className, out var key)) return;

        // A window that already has a real size is left where it is.
        if (!Win32.GetWindowRect(window, out var now)) return;
        // A width of at least Degenerate means it has been laid out and is left alone.
        if (now.Right - now.Left >= Degenerate) return;

        var wanted = MegaMudConfig.Value(MegaMudConfig.ReadIni(iniPath), "MegaMud", key);
        if (string.IsNullOrWhiteSpace(wanted)) return;

        // Saved as left,top,right,bottom.
        var parts = wanted.Split(',');
        // Anything other than exactly four comma-separated integers is ignored rather than partly
        // applied.
        if (parts.Length != 4) return;

        if (!int.TryParse(parts[0], out var left) || !int.TryParse(parts[1], out var top) ||
            !int.TryParse(parts[2], out var right) || !int.TryParse(parts[3], out var bottom)) return;

        var width = right - left;
        var height = bottom - top;
        // A saved rectangle that is itself too narrow or flat is not applied, so a bad entry
        // cannot keep the window degenerate.
        if (width < Degenerate || height <= 0) return;

        Win32.SetWindowPos(window, nint.Zero, left, top, width, height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
        Log.Debug($"Placed {Describe(className)} at {left},{top} {width}x{height} from {key}", "host");
    }

    /// <summary>
    /// Falls back to the class name itself for windows not listed, so a log line is never blank.
    /// </summary>
    public static string Describe(string className) => className switch
    {
        Main => "Main",
        Ansi => "Terminal",
        _ when Satellites.TryGetValue(className, out var name) => name,
        _ => className,
    };

    /// <summary>True for the windows that need no tracking at all: input
    /// method editors and tooltips come and go constantly and nobody owns them.</summary>
    public static bool IsIncidental(string className) =>
        className is "tooltips_class32" or "IME" or "MSCTFIME UI";

    /// <summary>A session's state read from MegaMUD's status text. "Lost carrier"
    /// style messages read as offline; anything unrecognised is unknown.</summary>
    public static SessionState StateFromStatusText(string statusText)
    {
        if (string.IsNullOrWhiteSpace(statusText)) return SessionState.Unknown;

        // The explicit state words first.
        if (statusText.Contains("OFFLINE:", StringComparison.OrdinalIgnoreCase)) return SessionState.Offline;
        // Checked after OFFLINE: so text holding both words reads as offline.
        if (statusText.Contains("ONLINE:", StringComparison.OrdinalIgnoreCase)) return SessionState.Online;
        if (statusText.Contains("ACTIVE:", StringComparison.OrdinalIgnoreCase)) return SessionState.Active;
        if (statusText.Contains("MANUAL:", StringComparison.OrdinalIgnoreCase)) return SessionState.Manual;

        // Progress words come before the disconnect phrases, so text with both reads as
        // connecting.
        if (statusText.Contains("Logging on", StringComparison.OrdinalIgnoreCase) ||
            statusText.Contains("Connecting", StringComparison.OrdinalIgnoreCase))
            return SessionState.Connecting;

        if (statusText.Contains("Connection terminated", StringComparison.OrdinalIgnoreCase) ||
            statusText.Contains("Disconnected", StringComparison.OrdinalIgnoreCase) ||
            statusText.Contains("No carrier", StringComparison.OrdinalIgnoreCase))
            return SessionState.Offline;

        return SessionState.Unknown;
    }
}
