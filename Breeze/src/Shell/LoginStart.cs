/*
 * Turns starting at login on and off with one value under the user's Run key. GetAsync combines
 * that value with the flag Windows keeps in StartupApproved\Run. SetAsync writes or deletes the
 * value and reads the result back through GetAsync, and Remove clears both values at uninstall.
 * Both async methods finish synchronously and return completed tasks.
 */
using Microsoft.Win32;

namespace Breeze.Shell;

/// <summary>
/// Runs at Windows login (Preferences, At startup), via the user's own <c>Software\Microsoft\Windows\CurrentVersion\Run</c>.
/// Windows' startup settings can turn it off in <c>StartupApproved\Run</c>, which is only read here.
/// </summary>
internal static class LoginStart
{
    private const string TurnedOffInWindows = "Turned off in Windows. Turn it on in Settings, Apps, Startup.";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name = "Breeze";

    /// <summary>Passed at login, to tell a start at login apart from a person starting the app.</summary>
    public const string Argument = "--login";

    public sealed record State(bool On, bool CanChange, string? Note);

    public static Task<State> GetAsync()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        var on = run?.GetValue(Name) is string;
        // A present value that Windows turned off reads as off and not changeable; a missing value
        // reads as off and changeable, whatever StartupApproved holds.
        return Task.FromResult(on && TurnedOff()
            ? new State(false, false, TurnedOffInWindows)
            : new State(on, true, null));
    }

    /// <summary>
    /// Returns whether the startup item is actually in place afterwards, or why it is not.
    /// </summary>
    public static Task<State> SetAsync(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so a folder name with spaces still parses as one program.
        if (on) { run.SetValue(Name, "\"" + Environment.ProcessPath + "\" " + Argument); }
        else { run.DeleteValue(Name, throwOnMissingValue: false); }
        // Reading back means that turning it on while Windows has the item off returns On false
        // with the note.
        return GetAsync();
    }

    /// <summary>At uninstall: the startup item and its value in Windows' startup settings.</summary>
    public static void Remove()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(Name, throwOnMissingValue: false);
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(Name, throwOnMissingValue: false);
    }

    /// <summary>Each startup item's own setting, in a value the startup screen writes itself: an even number is on, an odd one is off.</summary>
    private static bool TurnedOff()
    {
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        // Only the first byte counts, so 2 is on and 3 is off; a missing, empty or non-binary
        // value reads as on.
        return approved?.GetValue(Name) is byte[] value && value.Length > 0 && value[0] % 2 == 1;
    }
}
