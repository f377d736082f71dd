/*
 * Subscribes counters and console output to a WindowDragWatcher's start and end events, starts it,
 * then keeps the thread pumping messages for the given number of seconds before printing totals.
 * Handlers are attached before Start, and the watcher is disposed when Run returns.
 */
using MegaMudManager.Core;
using MegaMudManager.Gui;
using MegaMudManager.Native;
using System.Runtime.InteropServices;

namespace MegaMudManager;

static class DragProbe
{
    public static int Run(int seconds)
    {
        Probe.AttachConsoleIfNeeded();
        using var watcher = new WindowDragWatcher();
        int starts = 0, ends = 0;
        watcher.DragStarted += (_, e) =>
        {
            starts++;
            Console.WriteLine($"  DRAG START  hwnd=0x{e.WindowHandle:X}  {Win32.TitleOf(e.WindowHandle)}  cursor={e.CursorPosition}");
        };
        watcher.DragEnded += (_, e) =>
        {
            ends++;
            Console.WriteLine($"  DRAG END    hwnd=0x{e.WindowHandle:X}  cursor={e.CursorPosition}");
        };
        watcher.Start();

        Console.WriteLine("Hook installed. Watching for MegaMUD window drags.");
        Console.WriteLine($"Drag a MegaMUD window by its title bar within {seconds}s...");
        Console.WriteLine();

        // Sleeping alone would leave this thread's messages unhandled; DoEvents every 25 ms keeps
        // them moving until the deadline.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(25);
        }

        Console.WriteLine();
        Console.WriteLine($"Drags observed: {starts} start(s), {ends} end(s)");
        // Zero starts cannot tell apart no drag from no delivery, so both causes are printed.
        if (starts == 0)
            Console.WriteLine("No drags seen. Either none happened, or the hook is not delivering.");
        return 0;
    }
}
