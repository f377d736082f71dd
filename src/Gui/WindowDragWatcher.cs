using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// Reports when a MegaMUD main window starts and stops being dragged by its title bar, so
/// one let go over the manager can be docked. The hook is out of context: the events come
/// through the message loop of the thread that called <see cref="Start"/>, on that thread.
/// </summary>
public sealed class WindowDragWatcher : IDisposable
{
    /// <summary>The event is about the window itself, not one of its parts.</summary>
    private const int OBJID_WINDOW = 0;

    /// <summary>
    /// Held for as long as the hook is: Windows keeps only a pointer to it, and a collected
    /// delegate would crash the next event.
    /// </summary>
    private readonly Win32.WinEventProc _callback;
    private nint _hook;

    /// <summary>
    /// Under Mono the Windows API is the stand-in in stubs/win32, whose message queue Mono's own
    /// message loop never looks at; this timer, ticking in that loop, looks at it (without taking
    /// a message), which is when a hook is handed its events.
    /// </summary>
    private System.Windows.Forms.Timer? _nudge;

    public event EventHandler<WindowDragEventArgs>? DragStarted;
    public event EventHandler<WindowDragEventArgs>? DragEnded;

    public WindowDragWatcher() => _callback = OnWinEvent;

    /// <summary>Install the hook. Every process's windows are watched; only MegaMUD's are reported.</summary>
    public void Start()
    {
        _hook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_MOVESIZESTART, Win32.EVENT_SYSTEM_MOVESIZEEND,
            IntPtr.Zero, _callback, 0, 0, Win32.WINEVENT_OUTOFCONTEXT);
        if (MonoRuntime.Present)
        {
            _nudge = new System.Windows.Forms.Timer { Interval = 50 };
            _nudge.Tick += (_, _) => Win32.PeekMessage(out _, 0, 0, 0, 0); // PM_NOREMOVE
            _nudge.Start();
        }
        if (_hook == IntPtr.Zero)
            Log.Warn("Could not hook window moves; dragging a MegaMUD window onto the manager will not dock it", "drag");
    }

    private void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint threadId, uint timeMs)
    {
        if (idObject != OBJID_WINDOW || Win32.ClassNameOf(hwnd) != MegaMudHost.MainWindowClass) return;

        var args = new WindowDragEventArgs(hwnd, Win32.CursorPosition);
        // An exception must not travel back into Windows through the callback, where it would
        // end the process instead of being reported.
        try
        {
            if (eventType == Win32.EVENT_SYSTEM_MOVESIZESTART) DragStarted?.Invoke(this, args);
            else DragEnded?.Invoke(this, args);
        }
        catch (Exception ex) { Log.Error("A window drag handler failed", ex, "drag"); }
    }

    public void Dispose()
    {
        _nudge?.Dispose();
        if (_hook == IntPtr.Zero) return;
        Win32.UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
    }
}
