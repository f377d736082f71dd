using System.Runtime.InteropServices;
using MegaMudManager.Core;
using MegaMudManager.Native;

namespace MegaMudManager.Gui;

/// <summary>
/// The tab keys while a docked session has the keyboard. MegaMUD's window belongs to
/// another process, so the manager never sees the keys typed into it; a low-level keyboard
/// hook does. Ctrl+Tab and Ctrl+Shift+Tab cycle the tabs, Ctrl+1..8 pick one, Ctrl+9 the
/// last, and Ctrl+B is the command-bar key - only while <c>foregroundIsOurs</c> says the
/// window in front is the manager's or one of its sessions. A key that is acted on is kept
/// from the window, so it is not handled twice.
///
/// The hook lives on a thread of its own with its own message loop, so a busy UI thread
/// never holds up the desktop's keyboard. The callbacks therefore run off the UI thread.
/// </summary>
public sealed class TabHotkeys : IDisposable
{
    private const string LogSource = "hotkeys";

    private readonly Func<nint, bool> _foregroundIsOurs;
    private readonly Func<int> _tabCount;
    private readonly Action<int> _activate;
    private readonly Action<bool> _cycle;
    private readonly Action? _commandBar;

    /// <summary>
    /// Held for as long as the hook is: Windows keeps only a pointer to it, and a collected
    /// delegate would crash the next key press.
    /// </summary>
    private readonly Win32.LowLevelKeyboardProc _callback;
    private readonly Thread _thread;

    /// <summary>Created on the hook thread, so the loop there can be asked to stop from any other.</summary>
    private Control? _loop;
    private nint _hook;

    /// <summary>Whether the keyboard hook is in place.</summary>
    public bool Installed => _hook != IntPtr.Zero;

    public TabHotkeys(Func<nint, bool> foregroundIsOurs, Func<int> tabCount, Action<int> activate,
        Action<bool> cycle, Action? commandBar)
    {
        _foregroundIsOurs = foregroundIsOurs;
        _tabCount = tabCount;
        _activate = activate;
        _cycle = cycle;
        _commandBar = commandBar;
        _callback = OnKey;

        using var tried = new ManualResetEventSlim();
        _thread = new Thread(() => Run(tried)) { IsBackground = true, Name = "Tab hotkeys" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Whether the hook took is known before the constructor returns.
        tried.Wait();
    }

    private void Run(ManualResetEventSlim tried)
    {
        using var loop = new Control();
        string? failure = null;
        try
        {
            _ = loop.Handle;
            _loop = loop;
            _hook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _callback, Win32.GetModuleHandle(null), 0);
        }
        catch (Exception ex) { failure = ex.Message; }
        finally { tried.Set(); }

        if (_hook == IntPtr.Zero)
        {
            Log.Warn($"No keyboard hook ({failure ?? "refused"}); the tab keys work only while the manager has the keyboard", LogSource);
            return;
        }

        Application.Run();

        Win32.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        // An exception must not travel back into Windows through the callback, where it would
        // end the process instead of being reported.
        try
        {
            if (code >= 0 && (wParam == Win32.WM_KEYDOWN || wParam == Win32.WM_SYSKEYDOWN)
                && TryAct((Keys)Marshal.ReadInt32(lParam)))
                return 1;
        }
        catch (Exception ex) { Log.Error("A tab key failed", ex, LogSource); }
        return Win32.CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// <summary>Act on the key if it is one of the tab keys and ours is the window in front.</summary>
    private bool TryAct(Keys key)
    {
        if (!IsDown(Win32.VK_CONTROL) || IsDown(Win32.VK_MENU)) return false;
        bool shift = IsDown(Win32.VK_SHIFT);

        Action? act = null;
        if (key == Keys.Tab)
        {
            act = () => _cycle(!shift);
        }
        else if (!shift && key == Keys.B && _commandBar is { } commandBar)
        {
            act = commandBar;
        }
        else if (!shift && DigitOf(key) is { } n)
        {
            // Ctrl+9 is the last tab however many there are; a digit past the last tab is not ours.
            int count = _tabCount();
            int index = n == 9 ? count - 1 : n - 1;
            if (index >= 0 && index < count) act = () => _activate(index);
        }

        if (act is null || !_foregroundIsOurs(Win32.GetForegroundWindow())) return false;
        act();
        return true;
    }

    private static int? DigitOf(Keys key) => key switch
    {
        >= Keys.D1 and <= Keys.D9 => key - Keys.D0,
        >= Keys.NumPad1 and <= Keys.NumPad9 => key - Keys.NumPad0,
        _ => null,
    };

    private static bool IsDown(int virtualKey) => Win32.GetAsyncKeyState(virtualKey) < 0;

    /// <summary>Remove the hook: the loop on the hook thread is ended, and it unhooks as it goes.</summary>
    public void Dispose()
    {
        if (_hook == IntPtr.Zero || _loop is null) return;
        _loop.BeginInvoke(new Action(Application.ExitThread));
        _thread.Join(2000);
    }
}
