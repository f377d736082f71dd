using System.Runtime.InteropServices;
using System.Text;

namespace MegaMudManager.Native;

/// <summary>
/// The Windows calls the manager makes, and the small helpers built on them. Callers import it
/// with <c>using static</c>.
///
/// <para>One import per Windows function, the Unicode <c>W</c> entry point where there is a
/// choice, so the set of entry points stays small and standard.</para>
/// </summary>
public static class Win32
{
    // -----------------------------------------------------------------
    //  Types
    // -----------------------------------------------------------------

    /// <summary>The native RECT: four ints in this order, since it is also embedded in other
    /// marshalled structs.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;

        /// <summary>Rectangles are written into diagnostics as they are.</summary>
        public override readonly string ToString() => $"({Left},{Top})-({Right},{Bottom})";
    }

    /// <summary>Called once per window by EnumWindows/EnumChildWindows; false stops the walk.</summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>Called for each event a SetWinEventHook hook asked for.</summary>
    public delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint threadId, uint timeMs);

    /// <summary>Called for each key event a WH_KEYBOARD_LL hook sees; lParam points at the
    /// event, whose first int is the virtual-key code.</summary>
    public delegate nint LowLevelKeyboardProc(int code, nint wParam, nint lParam);

    // -----------------------------------------------------------------
    //  Constants
    // -----------------------------------------------------------------

    // Window styles are long: they are combined with ReadWindowLong's long result, and WS_POPUP
    // does not fit an int.
    public const long WS_CAPTION = 0x00C00000L;
    public const long WS_CHILD = 0x40000000L;
    public const long WS_CLIPSIBLINGS = 0x04000000L;
    public const long WS_MAXIMIZEBOX = 0x00010000L;
    public const long WS_MINIMIZEBOX = 0x00020000L;
    public const long WS_POPUP = 0x80000000L;
    public const long WS_SYSMENU = 0x00080000L;
    public const long WS_THICKFRAME = 0x00040000L;
    public const long WS_VISIBLE = 0x10000000L;

    public const int GWL_STYLE = -16;
    /// <summary>For a top-level window this slot holds the owner, not a parent.</summary>
    public const int GWLP_HWNDPARENT = -8;

    public const uint GW_HWNDPREV = 3;
    public const uint GW_OWNER = 4;

    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_FRAMECHANGED = 0x0020;
    public const uint SWP_SHOWWINDOW = 0x0040;
    public static readonly nint HWND_TOP = 0;

    public const int SW_HIDE = 0;
    public const int SW_SHOWNOACTIVATE = 4;
    private const int SW_RESTORE = 9;

    public const uint WM_CLOSE = 0x0010;
    public const uint WM_COMMAND = 0x0111;
    public const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;

    public const uint MF_BYPOSITION = 0x0400;
    public const uint MF_CHECKED = 0x0008;

    public const uint MEM_COMMIT = 0x1000;
    public const uint MEM_RESERVE = 0x2000;
    public const uint MEM_RELEASE = 0x8000;
    public const uint PAGE_READWRITE = 0x04;

    /// <summary>Makes PrintWindow capture DirectX/DWM-drawn content too.</summary>
    public const uint PW_RENDERFULLCONTENT = 2;

    public const int DPI_HOSTING_BEHAVIOR_MIXED = 1;

    public const uint EVENT_SYSTEM_MOVESIZESTART = 0x000A, EVENT_SYSTEM_MOVESIZEEND = 0x000B, WINEVENT_OUTOFCONTEXT = 0;
    public const int WH_KEYBOARD_LL = 13;
    public const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

    private const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04;
    private const uint GA_ROOT = 2;
    private const uint SMTO_ABORTIFHUNG = 0x0002;

    private const int DWMWA_FORCE_ICONIC_REPRESENTATION = 7;
    private const int DWMWA_HAS_ICONIC_BITMAP = 10;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_COLOR_DEFAULT = unchecked((int)0xFFFFFFFF);

    private const uint FLASHW_STOP = 0, FLASHW_TRAY = 0x2, FLASHW_TIMER = 0x4;

    // -----------------------------------------------------------------
    //  Window tree and enumeration
    // -----------------------------------------------------------------

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint cmd);

    /// <summary>The parent of a child window, the owner of a popup, otherwise zero.</summary>
    [DllImport("user32.dll")]
    public static extern nint GetParent(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint SetParent(nint child, nint newParent);

    [DllImport("user32.dll")]
    public static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool IsHungAppWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    public static extern int GetDlgCtrlID(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsChild(nint parent, nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hWnd, uint flags);

    /// <summary>The top-level window under a screen point, zero if none.</summary>
    public static nint TopLevelWindowAt(Point screenPoint)
        => GetAncestor(WindowFromPoint(screenPoint), GA_ROOT);

    /// <summary>Whether <paramref name="hWnd"/> is <paramref name="ancestor"/> or sits in its
    /// tree of child windows.</summary>
    public static bool IsSelfOrDescendant(nint hWnd, nint ancestor)
        => hWnd == ancestor || IsChild(ancestor, hWnd);

    // -----------------------------------------------------------------
    //  Text and class
    // -----------------------------------------------------------------

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetClassName(nint hWnd, StringBuilder className, int maxCount);

    /// <summary>The window's text, "" when it has none or is gone. GetWindowText sends nothing
    /// to another process's window, so a hung session cannot stall the caller.</summary>
    public static string TitleOf(nint hWnd)
    {
        var text = new StringBuilder(512);
        return GetWindowText(hWnd, text, text.Capacity) > 0 ? text.ToString() : "";
    }

    /// <summary>The window's class name, "" when it is gone.</summary>
    public static string ClassNameOf(nint hWnd)
    {
        // 256 is the longest class name Windows allows.
        var name = new StringBuilder(257);
        return GetClassName(hWnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    // -----------------------------------------------------------------
    //  Styles, position and regions
    // -----------------------------------------------------------------

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    /// <summary>A window long: the style with <see cref="GWL_STYLE"/>, the owner with
    /// <see cref="GWLP_HWNDPARENT"/>.</summary>
    public static long ReadWindowLong(nint hWnd, int index) => GetWindowLongPtr(hWnd, index);

    /// <summary>Writes a window long and returns the previous value; with
    /// <see cref="GWLP_HWNDPARENT"/> it sets or clears the owner.</summary>
    public static long WriteWindowLong(nint hWnd, int index, long value)
        => SetWindowLongPtr(hWnd, index, (nint)value);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindowCall(nint hWnd, int cmdShow);

    /// <summary>Shows or hides a window. Under Mono this process's own forms are X windows that the
    /// Windows stand-in only records, so they are shown or hidden through Mono instead.</summary>
    public static bool ShowWindow(nint hWnd, int cmdShow) => MonoForms.ShowWindow(hWnd, cmdShow) ?? ShowWindowCall(hWnd, cmdShow);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hWnd, nint region, bool redraw);

    [DllImport("user32.dll")]
    private static extern int GetWindowRgn(nint hWnd, nint region);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint gdiObject);

    /// <summary>Limits the window to a width x height region from its top-left corner, so its
    /// frame lines never show past that area.</summary>
    public static void ClipWindowEdges(nint hWnd, int width, int height)
    {
        nint region = CreateRectRgn(0, 0, width, height);
        // The window owns the region once it is set; only a refused one is ours to delete.
        if (SetWindowRgn(hWnd, region, true) == 0) DeleteObject(region);
    }

    /// <summary>Removes any window region, so the whole window shows again.</summary>
    public static void ClearWindowRegion(nint hWnd) => SetWindowRgn(hWnd, 0, true);

    /// <summary>Whether a window region is set.</summary>
    public static bool HasWindowRegion(nint hWnd)
    {
        // GetWindowRgn copies into a region of ours; a result of 0 (ERROR) means none is set.
        nint copy = CreateRectRgn(0, 0, 0, 0);
        try { return GetWindowRgn(hWnd, copy) != 0; }
        finally { DeleteObject(copy); }
    }

    // -----------------------------------------------------------------
    //  Menus
    // -----------------------------------------------------------------

    [DllImport("user32.dll")]
    public static extern IntPtr GetMenu(nint hWnd);

    [DllImport("user32.dll")]
    public static extern bool SetMenu(nint hWnd, nint menu);

    [DllImport("user32.dll")]
    public static extern bool DrawMenuBar(nint hWnd);

    [DllImport("user32.dll")]
    public static extern int GetMenuItemCount(nint menu);

    /// <summary>The command id; uint.MaxValue for a submenu, 0 for a separator.</summary>
    [DllImport("user32.dll")]
    public static extern uint GetMenuItemID(nint menu, int pos);

    [DllImport("user32.dll")]
    public static extern uint GetMenuState(nint menu, uint item, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetSubMenu(nint menu, int pos);

    [DllImport("user32.dll", EntryPoint = "GetMenuStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetMenuString(nint menu, uint item, StringBuilder text, int maxCount, uint flags);

    /// <summary>The text of the item at a position, accelerator ampersands included; "" for a
    /// separator or a position that does not exist.</summary>
    public static string MenuTextAt(nint menu, int pos)
    {
        var text = new StringBuilder(256);
        return GetMenuString(menu, (uint)pos, text, text.Capacity, MF_BYPOSITION) > 0 ? text.ToString() : "";
    }

    // -----------------------------------------------------------------
    //  Messages
    // -----------------------------------------------------------------

    [DllImport("user32.dll", EntryPoint = "PostMessageW", ExactSpelling = true)]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam,
        uint flags, uint timeoutMs, out nint result);

    /// <summary>Sends a message and waits for the answer, but gives up (false) after
    /// <paramref name="timeoutMs"/> or at once when the target is hung.</summary>
    public static bool TrySendMessage(nint hWnd, uint msg, nint wParam, nint lParam, out nint result, uint timeoutMs)
        => SendMessageTimeout(hWnd, msg, wParam, lParam, SMTO_ABORTIFHUNG, timeoutMs, out result) != 0;

    // -----------------------------------------------------------------
    //  Focus, foreground and input
    // -----------------------------------------------------------------

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("user32.dll")]
    public static extern nint GetFocus();

    [DllImport("user32.dll")]
    public static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Restores a minimized window, raises it and gives it the foreground.</summary>
    public static void BringToFront(nint hWnd)
    {
        // SW_RESTORE would also un-maximize, so only a minimized window is restored.
        if (IsIconic(hWnd)) ShowWindow(hWnd, SW_RESTORE);
        SetForegroundWindow(hWnd);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GUITHREADINFO info);

    /// <summary>The focus window of the thread that owns <paramref name="hWnd"/>: focus in
    /// another process is not visible through GetFocus on this thread.</summary>
    public static nint FocusedWindowForThreadOf(nint hWnd)
    {
        uint thread = GetWindowThreadProcessId(hWnd, out _);
        // Thread 0 would ask about the foreground thread instead; a gone window has no focus.
        if (thread == 0) return 0;
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        return GetGUIThreadInfo(thread, ref info) ? info.hwndFocus : 0;
    }

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>Whether a mouse button is held anywhere on the desktop right now (high bit set).</summary>
    public static bool MouseButtonDown()
        => GetAsyncKeyState(VK_LBUTTON) < 0 || GetAsyncKeyState(VK_RBUTTON) < 0 || GetAsyncKeyState(VK_MBUTTON) < 0;

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    /// <summary>The cursor position in screen coordinates.</summary>
    public static Point CursorPosition
    {
        get
        {
            GetCursorPos(out var point);
            return point;
        }
    }

    // -----------------------------------------------------------------
    //  Hooks
    // -----------------------------------------------------------------

    [DllImport("user32.dll")]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc callback,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hook);

    /// <summary>The native MSG that PeekMessage fills.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public Point pt;
    }

    /// <summary>A look at this thread's messages: a thread hands its out-of-context win event
    /// hooks their events only while it takes its messages.</summary>
    [DllImport("user32.dll", EntryPoint = "PeekMessageW", ExactSpelling = true)]
    public static extern bool PeekMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", ExactSpelling = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint GetModuleHandle(string? name);

    // -----------------------------------------------------------------
    //  Process memory
    // -----------------------------------------------------------------

    [DllImport("kernel32.dll")]
    public static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    public static extern nint VirtualAllocEx(nint process, nint address, nint size, uint allocationType, uint protect);

    [DllImport("kernel32.dll")]
    public static extern bool VirtualFreeEx(nint process, nint address, nint size, uint freeType);

    [DllImport("kernel32.dll")]
    public static extern bool ReadProcessMemory(nint process, nint baseAddress, byte[] buffer, nint size, out nint bytesRead);

    // -----------------------------------------------------------------
    //  Files and DPI
    // -----------------------------------------------------------------

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool DeleteFileW(string path);

    /// <summary>Missing before Windows 10 1607: callers catch EntryPointNotFoundException.</summary>
    [DllImport("user32.dll")]
    public static extern int SetThreadDpiHostingBehavior(int value);

    // -----------------------------------------------------------------
    //  DWM: dark frames and taskbar previews
    // -----------------------------------------------------------------

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hWnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmInvalidateIconicBitmaps(nint hWnd);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetIconicThumbnail(nint hWnd, nint bitmap, uint flags);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetIconicLivePreviewBitmap(nint hWnd, nint bitmap, nint clientOrigin, uint flags);

    private static void SetDwmInt(nint hWnd, int attribute, int value)
        => DwmSetWindowAttribute(hWnd, attribute, ref value, sizeof(int));

    public static void UseDarkTitleBar(nint hWnd, bool dark)
        => SetDwmInt(hWnd, DWMWA_USE_IMMERSIVE_DARK_MODE, dark ? 1 : 0);

    /// <summary>A black outline instead of the system's accent one, which would otherwise frame a
    /// docked session inside the black host (Windows 11); false gives the default back.</summary>
    public static void UseDarkBorder(nint hWnd, bool dark)
        => SetDwmInt(hWnd, DWMWA_BORDER_COLOR, dark ? 0 : DWMWA_COLOR_DEFAULT);

    /// <summary>Asks DWM to request the taskbar thumbnail and live preview from the window
    /// (WM_DWMSENDICONICTHUMBNAIL / WM_DWMSENDICONICLIVEPREVIEWBITMAP) instead of drawing its own.</summary>
    public static void SupplyOwnPreviews(nint hWnd, bool on)
    {
        SetDwmInt(hWnd, DWMWA_FORCE_ICONIC_REPRESENTATION, on ? 1 : 0);
        SetDwmInt(hWnd, DWMWA_HAS_ICONIC_BITMAP, on ? 1 : 0);
    }

    /// <summary>Drops DWM's cached previews, so it asks for fresh ones.</summary>
    public static void RefreshPreviews(nint hWnd) => DwmInvalidateIconicBitmaps(hWnd);

    public static void GiveThumbnail(nint hWnd, nint dib) => DwmSetIconicThumbnail(hWnd, dib, 0);

    public static void GiveLivePreview(nint hWnd, nint dib) => DwmSetIconicLivePreviewBitmap(hWnd, dib, 0, 0);

    /// <summary>The image scaled to width x height as a GDI bitmap handle, for DWM; the caller
    /// frees it with <see cref="FreeBitmap"/>.</summary>
    public static nint ToDib(Bitmap image, int width, int height)
    {
        using var scaled = new Bitmap(image, width, height);
        return scaled.GetHbitmap();
    }

    /// <summary>Frees a handle from <see cref="ToDib"/>; zero (no bitmap made) is allowed.</summary>
    public static void FreeBitmap(nint dib)
    {
        if (dib != 0) DeleteObject(dib);
    }

    // -----------------------------------------------------------------
    //  Taskbar flashing
    // -----------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public int cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    private static void Flash(nint hWnd, uint flags)
    {
        var info = new FLASHWINFO { cbSize = Marshal.SizeOf<FLASHWINFO>(), hwnd = hWnd, dwFlags = flags };
        FlashWindowEx(ref info);
    }

    /// <summary>Flashes the taskbar button until <see cref="StopFlashing"/>: the manager stops it
    /// itself when every session is back.</summary>
    public static void FlashInTaskbar(nint hWnd) => Flash(hWnd, FLASHW_TRAY | FLASHW_TIMER);

    public static void StopFlashing(nint hWnd) => Flash(hWnd, FLASHW_STOP);

    // -----------------------------------------------------------------
    //  Capture
    // -----------------------------------------------------------------

    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint hWnd, nint hdc, uint flags);
}
