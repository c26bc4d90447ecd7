// Stand-in for the declarations Microsoft.Windows.CsWin32 would generate (that package is not
// served here): the structs, enums and delegates of the called members, in CsWin32's namespaces.
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate LRESULT WNDPROC(HWND param0, uint param1, WPARAM param2, LPARAM param3);

    [StructLayout(LayoutKind.Sequential)]
    public struct WNDCLASSEXW
    {
        public uint cbSize;
        public uint style;
        /// <summary>
        /// CsWin32 types hIcon, hCursor and hbrBackground as HICON, HCURSOR and HBRUSH; here they
        /// are plain nint with the same layout.
        /// </summary>
        public WNDPROC lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public HINSTANCE hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public PCWSTR lpszMenuName;
        public PCWSTR lpszClassName;
        public nint hIconSm;
    }

    public readonly struct HMENU(nint value)
    {
        public readonly nint Value = value;
    }

    /// <summary>
    /// Each enum here lists only a few of the values CsWin32 defines, so any other flag has to be
    /// cast from its number.
    /// </summary>
    [Flags]
    public enum WINDOW_STYLE : uint { WS_OVERLAPPED = 0 }

    [Flags]
    public enum WINDOW_EX_STYLE : uint { WS_EX_LEFT = 0 }

    public enum GDI_IMAGE_TYPE : uint { IMAGE_ICON = 1 }

    [Flags]
    public enum IMAGE_FLAGS : uint { LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40 }

    [Flags]
    public enum MENU_ITEM_FLAGS : uint { MF_STRING = 0, MF_SEPARATOR = 0x800 }

    [Flags]
    public enum TRACK_POPUP_MENU_FLAGS : uint { TPM_RIGHTBUTTON = 0x2, TPM_BOTTOMALIGN = 0x20, TPM_RETURNCMD = 0x100 }
}

namespace Windows.Win32.UI.Input.KeyboardAndMouse
{
    [StructLayout(LayoutKind.Sequential)]
    public struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [Flags]
    public enum HOT_KEY_MODIFIERS : uint { MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000 }

    public enum VIRTUAL_KEY : ushort
    {
        VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12,
        VK_LSHIFT = 0xA0, VK_LCONTROL = 0xA2, VK_RMENU = 0xA5,
    }

    public enum MAP_VIRTUAL_KEY_TYPE : uint { MAPVK_VK_TO_VSC = 0 }
}

namespace Windows.Win32.UI.TextServices
{
    public readonly struct HKL(nint value)
    {
        public readonly nint Value = value;
    }
}

namespace Windows.Win32.UI.Shell
{
    public enum NOTIFY_ICON_MESSAGE : uint { NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4 }

    [Flags]
    public enum NOTIFY_ICON_DATA_FLAGS : uint { NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_SHOWTIP = 0x80 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public unsafe struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public HWND hWnd;
        public uint uID;
        public NOTIFY_ICON_DATA_FLAGS uFlags;
        public uint uCallbackMessage;
        public HICON hIcon;
        public fixed char szTip[128];
        public uint dwState;
        public uint dwStateMask;
        public fixed char szInfo[256];
        /// <summary>The union of uTimeout and uVersion.</summary>
        public uint uVersion;
        public fixed char szInfoTitle[64];
        public uint dwInfoFlags;
        public Guid guidItem;
        public HICON hBalloonIcon;
    }
}
