/*
 * The icon in the notification area, on the hidden MessageWindow: a click shows or hides the panel,
 * the context menu has Settings and Quit, and the icon is added again when the taskbar comes back.
 */
using Windows.Win32;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Breeze.Shell;

internal sealed unsafe class TrayIcon : IDisposable
{
    private readonly MessageWindow window;
    private readonly nint icon = PInvoke.LoadImage(default, Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"),
        GDI_IMAGE_TYPE.IMAGE_ICON, 0, 0, IMAGE_FLAGS.LR_LOADFROMFILE | IMAGE_FLAGS.LR_DEFAULTSIZE);

    public event Action? Clicked;
    public event Action? SettingsChosen;
    public event Action? QuitChosen;

    public TrayIcon(MessageWindow window)
    {
        this.window = window;
        window.IconEvent += (notice, x, y) =>
        {
            if (notice is PInvoke.NIN_SELECT or PInvoke.NIN_KEYSELECT) Clicked?.Invoke();
            else if (notice == PInvoke.WM_CONTEXTMENU) ShowMenu(x, y);
        };
        window.TaskbarCreated += Add;
        Add();
    }

    private NOTIFYICONDATAW Data()
    {
        var data = new NOTIFYICONDATAW
        {
            cbSize = (uint)sizeof(NOTIFYICONDATAW),
            hWnd = window.Handle,
            uID = 1,
            uFlags = NOTIFY_ICON_DATA_FLAGS.NIF_MESSAGE | NOTIFY_ICON_DATA_FLAGS.NIF_ICON | NOTIFY_ICON_DATA_FLAGS.NIF_TIP | NOTIFY_ICON_DATA_FLAGS.NIF_SHOWTIP,
            uCallbackMessage = MessageWindow.IconMessage,
            hIcon = new(icon),
            uVersion = PInvoke.NOTIFYICON_VERSION_4,
        };
        "Breeze".AsSpan().CopyTo(new Span<char>(data.szTip, 128));
        return data;
    }

    private void Add()
    {
        var data = Data();
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_ADD, data);
        // Version 4 sends the select and context-menu notices with the point in wParam, as MessageWindow reads them.
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_SETVERSION, data);
    }

    private void ShowMenu(int x, int y)
    {
        var menu = PInvoke.CreatePopupMenu();
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, 1, "Settings");
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_SEPARATOR, 0, null);
        PInvoke.AppendMenu(menu, MENU_ITEM_FLAGS.MF_STRING, 2, "Quit Breeze");
        // The window comes to the front first, or the menu would not close when clicking elsewhere.
        PInvoke.SetForegroundWindow(window.Handle);
        var chosen = PInvoke.TrackPopupMenu(menu,
            TRACK_POPUP_MENU_FLAGS.TPM_RETURNCMD | TRACK_POPUP_MENU_FLAGS.TPM_RIGHTBUTTON | TRACK_POPUP_MENU_FLAGS.TPM_BOTTOMALIGN,
            x, y, 0, window.Handle, null);
        PInvoke.DestroyMenu(menu);
        if (chosen == 1) SettingsChosen?.Invoke();
        else if (chosen == 2) QuitChosen?.Invoke();
    }

    public void Dispose() => PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_DELETE, Data());
}
