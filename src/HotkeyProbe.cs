using MegaMudManager.Gui;

namespace MegaMudManager;

/// <summary>
/// Installs the tab keyboard hook with inert callbacks and reports whether it took.
/// </summary>
public static class HotkeyProbe
{
    public static int Run()
    {
        Probe.AttachConsoleIfNeeded();
        // The callbacks do nothing, so pressing hotkeys while the probe runs has no effect; only
        // whether the hook installed is checked.
        using var hotkeys = new TabHotkeys(_ => false, () => 0, _ => { }, _ => { }, null);
        Console.WriteLine(hotkeys.Installed
            ? "PASS: keyboard hook installed and will be removed on dispose."
            : "FAIL: keyboard hook did not install.");
        return hotkeys.Installed ? 0 : 1;
    }
}
