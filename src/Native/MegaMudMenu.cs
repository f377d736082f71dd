namespace MegaMudManager.Native;

/// <summary>One item in MegaMUD's View menu: a window it can show or hide, and whether it is
/// showing now.</summary>
public sealed record MegaMudWindowItem(uint Command, string Name, bool Showing);

/// <summary>Reads and drives the windows MegaMUD opens on the player's behalf, through the items
/// of its own View menu.</summary>
public static class MegaMudMenu
{
    // The View menu's caption. Used to find the menu; never used to decide what a command does.
    private const string ViewMenu = "View";

    // The names MegaMUD gives the items.
    private static readonly string[] Offered =
    {
        "Player statistics",
        "Session statistics",
        "Time Analysis",
        "Exp. Rate Graph",
        "Conversations",
        "Party status",
        "Online players",
        "Live Map",
        "Quick Tools",
    };

    /// <summary>Every window MegaMUD offers. Empty where MegaMUD has been closed, and where it has
    /// no View menu.</summary>
    public static IReadOnlyList<MegaMudWindowItem> Read(IntPtr mainWindow)
    {
        // A handle left over from a closed MegaMUD is no longer a window, so the menu is never
        // asked for.
        if (mainWindow == IntPtr.Zero || !Win32.IsWindow(mainWindow))
            return Array.Empty<MegaMudWindowItem>();

        try
        {
            var view = FindViewMenu(mainWindow);
            if (view == IntPtr.Zero)
                return Array.Empty<MegaMudWindowItem>();

            var windows = new List<MegaMudWindowItem>();
            var count = Win32.GetMenuItemCount(view);

            for (var i = 0; i < count; i++)
            {
                var caption = Clean(Win32.MenuTextAt(view, i));
                if (caption.Length == 0)
                    continue;

                // Matched by prefix, so a caption with text after the name still counts; the item
                // keeps the name from Offered, not the caption.
                var name = Offered.FirstOrDefault(o => caption.StartsWith(o, StringComparison.OrdinalIgnoreCase));
                if (name is null)
                    continue;

                var command = Win32.GetMenuItemID(view, i);
                // GetMenuItemID gives uint.MaxValue for a submenu and 0 for a separator, neither
                // of which can be posted as a command.
                if (command == 0 || command == uint.MaxValue)
                    continue;       // A separator or a submenu; not a command.

                // The item is looked up by position, the same index the caption and command came
                // from.
                var state = Win32.GetMenuState(view, (uint)i, Win32.MF_BYPOSITION);
                if (state == uint.MaxValue)
                    continue;       // No such item.

                windows.Add(new MegaMudWindowItem(command, name, (state & Win32.MF_CHECKED) != 0));
            }

            return windows;
        }
        catch (Exception ex)
        {
            // A menu that changes while it is being walked ends the read with nothing rather than
            // a partial list.
            Core.Log.Debug("Could not read MegaMUD's View menu: " + ex.Message, "windows");
            return Array.Empty<MegaMudWindowItem>();
        }
    }

    /// <summary>Asks MegaMUD to show or hide the named window, exactly as choosing it from its own
    /// View menu does. False when MegaMUD does not offer that window at all.</summary>
    public static bool Toggle(IntPtr mainWindow, string name)
    {
        var item = Read(mainWindow).FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return false;

        // The state logged is the one read just now, so it says which way the toggle should go.
        Core.Log.Info($"Asking MegaMUD to {(item.Showing ? "hide" : "show")} its {item.Name} window", "windows");
        // Posted rather than sent, so a busy MegaMUD never blocks this thread; the change shows
        // only on a later Read.
        Win32.PostMessage(mainWindow, Win32.WM_COMMAND, new IntPtr(item.Command), IntPtr.Zero);
        return true;
    }

    /// <summary>Drives what MegaMUD is showing to match what the tracker wants. Reads afresh first,
    /// so it never acts on a state MegaMUD has already changed itself.</summary>
    public static void Set(IntPtr mainWindow, string name, bool showing)
    {
        // A window MegaMUD does not offer is left alone, and one already in the wanted state is
        // not toggled.
        var item = Read(mainWindow).FirstOrDefault(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (item is not null && item.Showing != showing)
            Toggle(mainWindow, name);
    }

    /// <summary>MegaMUD's View menu, wherever it sits along the menu bar, found by its caption.</summary>
    private static IntPtr FindViewMenu(IntPtr mainWindow)
    {
        var bar = Win32.GetMenu(mainWindow);
        if (bar == IntPtr.Zero)
            return IntPtr.Zero;

        var top = Win32.GetMenuItemCount(bar);
        for (var i = 0; i < top; i++)
        {
            // Accelerator ampersands are dropped first, so "&View" matches.
            if (Clean(Win32.MenuTextAt(bar, i)).Equals(ViewMenu, StringComparison.OrdinalIgnoreCase))
                return Win32.GetSubMenu(bar, i);
        }

        return IntPtr.Zero;
    }

    /// <summary>The short name this app gives each of MegaMUD's windows.</summary>
    public static string ColumnName(string name) => name switch
    {
        "Player statistics" => "Stats",
        "Session statistics" => "Session",
        "Time Analysis" => "Time",
        "Exp. Rate Graph" => "Graph",
        "Conversations" => "Talk",
        "Party status" => "Party",
        "Online players" => "Who",
        "Live Map" => "Map",
        "Quick Tools" => "Tools",
        _ => name,
    };

    // An accelerator MegaMUD has put into a caption is not part of its name.
    private static string Clean(string caption) => caption.Replace("&", "", StringComparison.Ordinal).Trim();
}
