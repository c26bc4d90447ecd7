/*
 * Creates one hidden top-level window whose procedure turns Windows messages into .NET events:
 * tray icon callbacks, hotkey presses, the taskbar's re-creation, and setting or display changes.
 * HotKeys registers against Handle and subscribes to HotKey. Any message not returned early,
 * including one whose handler threw, ends in DefWindowProc. The window lives until Dispose.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Breeze.Shell;

/// <summary>
/// A hidden window of the shell's own, through P/Invoke, that is never shown. It is the target of the tray icon's messages and of
/// global hotkeys, and hears the taskbar and display notices Windows broadcasts, all on the thread that owns the icon.
/// </summary>
internal sealed class MessageWindow : IDisposable
{
    /// <summary>The tray icon's callback message, in the app's own range.</summary>
    public const uint IconMessage = PInvoke.WM_APP + 1;

    /// <summary>
    /// Held in a field for the window's lifetime so the garbage collector does not collect the
    /// delegate that Windows calls back into.
    /// </summary>
    private readonly WNDPROC procedure;
    private readonly uint taskbarCreated;

    /// <summary>Where hotkeys and the tray icon's messages are sent.</summary>
    public Windows.Win32.Foundation.HWND Handle { get; }

    /// <summary>
    /// The tray icon's notice (the low word of <c>lParam</c>) and the point carried in <c>wParam</c>.
    /// </summary>
    public event Action<uint, int, int>? IconEvent;

    /// <summary>
    /// RegisterHotKey, delivered as a <c>WM_HOTKEY</c> into the window's own thread, with the message's own <c>wParam</c> (the id), nothing else is carried by it.
    /// </summary>
    public event Action<int>? HotKey;

    /// <summary>
    /// Windows re-broadcasts it when the taskbar comes back after a crash of explorer.exe under the name registered below.
    /// </summary>
    public event Action? TaskbarCreated;

    /// <summary>
    /// A setting, the display, or its DPI changed.
    /// </summary>
    public event Action? DisplayChanged;

    public unsafe MessageWindow()
    {
        procedure = WindowProcedure;
        // Windows returns a process-wide id for the name, or zero on failure; the default branch
        // checks for zero so message 0 is never taken for it.
        taskbarCreated = PInvoke.RegisterWindowMessage("TaskbarCreated");

        var instance = (Windows.Win32.Foundation.HINSTANCE)Marshal.GetHINSTANCE(typeof(MessageWindow).Module);
        fixed (char* className = "BreezeShellWindow")
        {
            var windowClass = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = procedure,
                hInstance = instance,
                lpszClassName = (PCWSTR)className,
            };
            PInvoke.RegisterClassEx(windowClass);
            // Zero size and never shown; having no parent makes it a top-level window, which
            // receives broadcasts such as TaskbarCreated and WM_SETTINGCHANGE that a message-only
            // window would not.
            Handle = PInvoke.CreateWindowEx(
                dwExStyle: WINDOW_EX_STYLE.WS_EX_LEFT,
                lpClassName: (PCWSTR)className,
                lpWindowName: (PCWSTR)className,
                dwStyle: WINDOW_STYLE.WS_OVERLAPPED,
                X: 0, Y: 0, nWidth: 0, nHeight: 0,
                hWndParent: Windows.Win32.Foundation.HWND.Null,
                hMenu: default,
                hInstance: instance,
                lpParam: null);
        }
    }

    private LRESULT WindowProcedure(Windows.Win32.Foundation.HWND hwnd, uint message, Windows.Win32.Foundation.WPARAM wParam, LPARAM lParam)
    {
        try
        {
            switch (message)
            {
                case IconMessage:
                    {
                        // The coordinates are signed 16-bit halves, so on a monitor left of the
                        // primary a low word of 0xFFF6 becomes x = -10 rather than 65526.
                        var x = unchecked((short)((nint)wParam.Value & 0xFFFF));
                        var y = unchecked((short)((nint)(wParam.Value >> 16) & 0xFFFF));
                        // Only the low word of lParam is passed on; the high word is dropped.
                        IconEvent?.Invoke((uint)(lParam.Value & 0xFFFF), x, y);
                        return (LRESULT)0;
                    }

                case PInvoke.WM_HOTKEY:
                    // wParam carries the id given to RegisterHotKey, which HotKeys uses to find
                    // the action.
                    HotKey?.Invoke((int)wParam.Value);
                    return (LRESULT)0;

                case PInvoke.WM_SETTINGCHANGE or PInvoke.WM_DISPLAYCHANGE or PInvoke.WM_DPICHANGED:
                    DisplayChanged?.Invoke();
                    // break rather than return, so DefWindowProc still handles these messages
                    // after the subscribers run.
                    break;

                default:
                    // Compared here because a registered message id is known only at run time and
                    // cannot be a case label.
                    if (message == taskbarCreated && taskbarCreated != 0)
                    {
                        TaskbarCreated?.Invoke();
                        return (LRESULT)0;
                    }
                    break;
            }
        }
        catch (Exception exception)
        {
            // an exception must not escape into Windows; the default handling still runs
            Log.Write($"message {message}: {exception}");
        }

        return PInvoke.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>Destroys the window where the app itself shuts down, instead of leaving it registered for the rest of the session.</summary>
    public void Dispose()
    {
        // Only the window is destroyed; the window class stays registered.
        if (!Handle.IsNull) { PInvoke.DestroyWindow(Handle); }
    }
}
