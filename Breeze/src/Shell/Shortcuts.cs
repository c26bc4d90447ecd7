/*
 * Describes a global shortcut as a value that round-trips through a stored text code and shows a
 * readable label, and registers shortcuts with Windows on the hidden message window. For each id,
 * HotKeys tracks whether a registration is live and which action it runs; the window's HotKey
 * event looks the id up and runs that action. Set always drops the old registration first, refuses
 * a shortcut that would type a character unless told otherwise, and reports the outcome.
 */
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Breeze.Shell;

/// <summary>
/// A global shortcut: the modifiers and a virtual key, stored as a code such as <c>ctrl+alt+84</c>.
/// </summary>
public readonly record struct Shortcut(bool Control, bool Alt, bool Shift, uint Key)
{
    public static Shortcut TrackTime { get; } = new(true, true, false, 0x54); // T
    public static Shortcut NewTask { get; } = new(true, true, false, 0x4E);   // N

    /// <summary>What the person sees, such as Ctrl+Alt+T.</summary>
    public string Label
    {
        get
        {
            var parts = new List<string>();
            if (Control) { parts.Add("Ctrl"); }
            if (Alt) { parts.Add("Alt"); }
            if (Shift) { parts.Add("Shift"); }
            // Modifiers always come first, in the order Ctrl, Alt, Shift, so TrackTime reads
            // Ctrl+Alt+T.
            parts.Add(KeyName(Key));
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Uses the same order with lowercase names and the key in decimal, so TrackTime becomes
    /// ctrl+alt+84, which Parse reads back.
    /// </summary>
    public string Code => $"{(Control ? "ctrl+" : "")}{(Alt ? "alt+" : "")}{(Shift ? "shift+" : "")}{Key}";

    public static Shortcut? Parse(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) { return null; }
        // The last part must be a decimal number, so ctrl+alt+T gives null; names match exactly
        // and case-sensitively, and unknown parts are ignored, so Ctrl+84 has no Control.
        var parts = code.Split('+');
        return uint.TryParse(parts[^1], out var key)
            ? new Shortcut(parts.Contains("ctrl"), parts.Contains("alt"), parts.Contains("shift"), key)
            : null;
    }

    /// <summary>The name of a virtual key, as shown in <see cref="Label"/>.</summary>
    public static string KeyName(uint key) => key switch
    {
        >= 0x30 and <= 0x39 => ((char)key).ToString(),
        >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x70 and <= 0x87 => $"F{key - 0x6F}",
        0x20 => "Space",
        _ => $"Key {key}",
    };
}

/// <summary>
/// Global hotkeys, pressed anywhere, registered on the message window with <c>MOD_NOREPEAT</c>.
/// </summary>
internal sealed class HotKeys
{
    private readonly MessageWindow window;
    private readonly Dictionary<int, Action> actions = new();
    private readonly HashSet<int> registered = new();

    public HotKeys(MessageWindow window)
    {
        this.window = window;
        // An id with no stored action, because it failed, was refused or was turned off, is
        // ignored when the window reports it.
        window.HotKey += id => { if (actions.TryGetValue(id, out var action)) { action(); } };
    }

    /// <summary>Turns the hotkey with this id off or back on, with whatever it is to activate, and says how that went.</summary>
    public State Set(int id, Shortcut shortcut, bool enabled, Action action, bool evenIfItTypes = false)
    {
        // The old registration goes first, so a repeated Set with a new shortcut replaces it and
        // one with enabled false just clears it.
        if (registered.Remove(id)) { PInvoke.UnregisterHotKey(window.Handle, id); }
        actions.Remove(id);
        if (!enabled) { return State.Off; }
        // Checked before registering, so a shortcut that types a character is never registered and
        // gets no action.
        if (!evenIfItTypes && TypesCharacter(shortcut)) { return State.TypesALetter; }

        var modifiers = HOT_KEY_MODIFIERS.MOD_NOREPEAT;
        if (shortcut.Control) { modifiers |= HOT_KEY_MODIFIERS.MOD_CONTROL; }
        if (shortcut.Alt) { modifiers |= HOT_KEY_MODIFIERS.MOD_ALT; }
        if (shortcut.Shift) { modifiers |= HOT_KEY_MODIFIERS.MOD_SHIFT; }

        // When Windows refuses the combination, the id stays unregistered and no action is stored.
        if (!PInvoke.RegisterHotKey(window.Handle, id, modifiers, shortcut.Key)) { return State.TakenElsewhere; }
        registered.Add(id);
        actions[id] = action;
        return State.On;
    }

    public enum State { Off, On, TypesALetter, TakenElsewhere }

    /// <summary>
    /// Whether the shortcut would type a character on the current keyboard layout (AltGr combinations count).
    /// </summary>
    public static unsafe bool TypesCharacter(Shortcut shortcut)
    {
        var layout = PInvoke.GetKeyboardLayout(0);
        // The high bit, 0x80, marks a key as held; for each modifier, both the generic key and one
        // side-specific key are set.
        var state = stackalloc byte[256];
        if (shortcut.Control)
        {
            state[(int)VIRTUAL_KEY.VK_CONTROL] = 0x80;
            state[(int)VIRTUAL_KEY.VK_LCONTROL] = 0x80;
        }
        if (shortcut.Alt)
        {
            // Alt is marked on the right side, so together with Ctrl the state matches AltGr, and
            // characters typed through AltGr are caught.
            state[(int)VIRTUAL_KEY.VK_MENU] = 0x80;
            state[(int)VIRTUAL_KEY.VK_RMENU] = 0x80;
        }
        if (shortcut.Shift)
        {
            state[(int)VIRTUAL_KEY.VK_SHIFT] = 0x80;
            state[(int)VIRTUAL_KEY.VK_LSHIFT] = 0x80;
        }

        var scan = PInvoke.MapVirtualKeyEx(shortcut.Key, MAP_VIRTUAL_KEY_TYPE.MAPVK_VK_TO_VSC, layout);
        var buffer = stackalloc char[8];
        // ToUnicodeEx returns a negative length for a dead key, the number of characters written
        // for a normal key, and zero when nothing is produced.
        var length = PInvoke.ToUnicodeEx(shortcut.Key, scan, state, (PWSTR)buffer, 8, 0x4, layout);
        return length != 0 && (length < 0 || buffer[0] >= 0x20); // a dead key or a printable character; a control character does not count
    }
}
