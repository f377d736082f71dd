// Part of the stand-in for the game client, for trying the manager on Linux: the Windows API calls
// it makes. App.config maps user32.dll to libwin32stub.so (stubs/win32), so these reach that
// library under Mono; the stub_* calls exist only there.
using System.Runtime.InteropServices;

namespace ClientStandIn;

/// <summary>The few Windows calls the stand-in needs, with their standard signatures.</summary>
internal static class Win32
{
    public const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CAPTION = 0x00C00000,
        WS_SYSMENU = 0x00080000, WS_THICKFRAME = 0x00040000, WS_MINIMIZEBOX = 0x00020000,
        WS_MAXIMIZEBOX = 0x00010000;
    public const int SW_HIDE = 0, SW_SHOW = 5;
    public const uint MF_STRING = 0, MF_POPUP = 0x10, MF_CHECKED = 8, MF_UNCHECKED = 0;
    public const uint WM_CLOSE = 0x0010, WM_COMMAND = 0x0111, PM_REMOVE = 1;
    public const uint SB_SETPARTS = 0x0404, SB_SETTEXTW = 0x040B;
    public const int IDYES = 6, IDNO = 7;

    /// <summary>A queued message, laid out as Windows has it on x64 (48 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX, ptY;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parentOrOwner, nint menuOrId, nint instance, nint param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SetWindowTextW(nint hwnd, string text);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    public static extern nint CreateMenu();

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenuW(nint menu, uint flags, nuint idOrSubmenu, string? text);

    [DllImport("user32.dll")]
    public static extern uint CheckMenuItem(nint menu, uint id, uint flags);

    /// <summary>SB_SETPARTS: the right edge of each part.</summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern nint SendMessageW(nint hwnd, uint message, nint wParam, int[] lParam);

    /// <summary>SB_SETTEXTW: one part's text.</summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    public static extern nint SendMessageW(nint hwnd, uint message, nint wParam, string lParam);

    [DllImport("user32.dll")]
    public static extern bool PeekMessageW(out MSG msg, nint hwnd, uint filterMin, uint filterMax, uint remove);

    /// <summary>Raise the start and end of a title-bar drag of the window, as a person dragging it
    /// would, so the manager's drag-to-dock can be tried.</summary>
    [DllImport("libwin32stub.so")]
    public static extern void stub_begin_drag(nint hwnd);

    [DllImport("libwin32stub.so")]
    public static extern void stub_end_drag(nint hwnd);

    /// <summary>Moves the pretend cursor the manager reads at the end of a drag.</summary>
    [DllImport("libwin32stub.so")]
    public static extern void stub_set_cursor(int x, int y);
}
