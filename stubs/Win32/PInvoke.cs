// Stand-in for the declarations Microsoft.Windows.CsWin32 would generate (that package is not
// served here): plain P/Invoke declarations in CsWin32's namespaces and shapes, only the members
// Breeze calls.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.TextServices;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32;

/// <summary>
/// None of these declarations sets SetLastError, unlike CsWin32's declarations for functions such
/// as CreateWindowEx, RegisterClassEx, RegisterHotKey and DestroyWindow. As a result,
/// Marshal.GetLastWin32Error after a failed call here does not report that call's error.
/// </summary>
public static unsafe class PInvoke
{
    public const uint WM_SETTINGCHANGE = 0x001A;
    public const uint WM_CONTEXTMENU = 0x007B;
    public const uint WM_DISPLAYCHANGE = 0x007E;
    public const uint WM_HOTKEY = 0x0312;
    public const uint WM_DPICHANGED = 0x02E0;
    public const uint WM_APP = 0x8000;
    public const uint NIN_SELECT = 0x0400;
    public const uint NIN_KEYSELECT = 0x0401;
    public const uint NOTIFYICON_VERSION_4 = 4;

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AllowSetForegroundWindow(uint dwProcessId);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", ExactSpelling = true)]
    public static extern ushort RegisterClassEx(in WNDCLASSEXW param0);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", ExactSpelling = true)]
    public static extern HWND CreateWindowEx(WINDOW_EX_STYLE dwExStyle, PCWSTR lpClassName, PCWSTR lpWindowName,
        WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, HWND hWndParent, HMENU hMenu,
        HINSTANCE hInstance, void* lpParam);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", ExactSpelling = true)]
    public static extern LRESULT DefWindowProc(HWND hWnd, uint Msg, WPARAM wParam, LPARAM lParam);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(HWND hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(HWND hWnd, int id, HOT_KEY_MODIFIERS fsModifiers, uint vk);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(HWND hWnd, int id);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern HKL GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyExW", ExactSpelling = true)]
    public static extern uint MapVirtualKeyEx(uint uCode, MAP_VIRTUAL_KEY_TYPE uMapType, HKL dwhkl);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte* lpKeyState, PWSTR pwszBuff, int cchBuff, uint wFlags, HKL dwhkl);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out global::System.Drawing.Point lpPoint);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern uint GetDpiForWindow(HWND hwnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(HWND hWnd);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern nint LoadImage(HINSTANCE hInst, string name, GDI_IMAGE_TYPE type, int cx, int cy, IMAGE_FLAGS fuLoad);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern HMENU CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AppendMenu(HMENU hMenu, MENU_ITEM_FLAGS uFlags, nuint uIDNewItem, string? lpNewItem);

    /// <summary>With TPM_RETURNCMD the answer is the chosen item's id, 0 when none.</summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int TrackPopupMenu(HMENU hMenu, TRACK_POPUP_MENU_FLAGS uFlags, int x, int y, int nReserved, HWND hWnd, void* prcRect);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(HMENU hMenu);

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool Shell_NotifyIcon(NOTIFY_ICON_MESSAGE dwMessage, in NOTIFYICONDATAW lpData);
}
