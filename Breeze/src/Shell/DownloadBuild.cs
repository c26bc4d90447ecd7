/*
 * Ties the app's lifecycle to Velopack and the Windows App SDK. Start hands control to Velopack's
 * hooks first, InstallWaitingUpdate then installs an update that Updates fetched earlier, before
 * any window exists, and Register records the link scheme with Windows. At uninstall, Velopack
 * calls back into Uninstall, which uses LinkEntry to find the registry key for the link and then
 * clears what the app left behind. Each step has its own try, so one failure does not stop the
 * rest.
 */
using System.IO;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Velopack;

namespace Breeze.Shell;

/// <summary>
/// The build you download, where you do not have to do anything: it updates itself, registers its own link, and at uninstall takes
/// the registry entries, the login startup, the notifications, and the log with it.
/// </summary>
internal static class DownloadBuild
{
    /// <summary>
    /// Parent key that LinkEntry searches and under which Uninstall deletes the entry it finds.
    /// </summary>
    private const string Entries = @"Software\Microsoft\WindowsAppRuntimeApplications";
    /// <summary>
    /// The link's scheme, pm.breeze.windows, which is used for registering, unregistering and every
    /// registry lookup.
    /// </summary>
    private static string Scheme => AppEnvironment.CallbackScheme;
    private static string Icon => Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");

    /// <summary>
    /// Lets Velopack run its own install, update and uninstall hooks before anything else gets to run; updates are not applied on their own here.
    /// </summary>
    public static void Start() => VelopackApp.Build()
        .SetAutoApplyOnStartup(false)
        .OnBeforeUninstallFastCallback(_ => Uninstall())
        .Run();

    /// <summary>If <see cref="Updates"/> got something in the background, install it now and start the new version, before a window exists.</summary>
    public static void InstallWaitingUpdate()
    {
        try
        {
            // Only a plain launch installs; a start through the link or any other activation kind
            // returns here and keeps running the current version.
            if (AppInstance.GetCurrent().GetActivatedEventArgs().Kind != ExtendedActivationKind.Launch)
            { return; }
            var manager = new UpdateManager(Updates.Source);
            // Null when no downloaded update is waiting, in which case startup simply continues.
            if (manager.UpdatePendingRestart is not { } asset) { return; }
            Log.Write($"update: installing {asset.Version} at start");
            // Skip(1) drops the executable path at index 0, so the restarted version gets this
            // start's arguments, such as --login.
            manager.ApplyUpdatesAndRestart(asset, Environment.GetCommandLineArgs().Skip(1).ToArray());
        }
        catch (Exception exception) { Log.Write("update at start: " + exception.Message); }
    }

    /// <summary>Our own link, where the OS needs to know this app opens that link.</summary>
    public static void Register()
    {
        try { ActivationRegistrationManager.RegisterForProtocolActivation(Scheme, Icon, "Breeze", Environment.ProcessPath!); }
        catch (Exception exception) { Log.Write("link: " + exception.Message); }
    }

    /// <summary>
    /// Runs when the person uninstalls us: the link's registration, the startup item, the notifications and the log folder go,
    /// each one on a best-effort basis.
    /// </summary>
    private static void Uninstall()
    {
        // Looked up before the unregister call below, while the registration it searches for is
        // still in place; a null result leaves only the scheme key check.
        var entry = LinkEntry();          // where Windows lists the link

        try { ActivationRegistrationManager.UnregisterForProtocolActivation(Scheme, Environment.ProcessPath!); }
        catch (Exception) { } // best effort

        try
        {
            if (entry is not null)
            {
                Registry.CurrentUser.DeleteSubKeyTree($@"{Entries}\{entry}", throwOnMissingSubKey: false);
                using var registered = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true);
                registered?.DeleteValue(entry, throwOnMissingValue: false);
            }

            // the link's own key goes only when nothing is left under it
            bool empty;
            // A missing key leaves empty false, so nothing is deleted; a key that still has
            // subkeys is kept.
            using (var link = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{Scheme}"))
            { empty = link is not null && link.SubKeyCount == 0; }
            if (empty)
            { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{Scheme}", throwOnMissingSubKey: false); }
        }
        catch (Exception) { }

        try { LoginStart.Remove(); }
        catch (Exception) { }

        try { AppNotificationManager.Default.UnregisterAll(); }
        catch (Exception) { }

        try { Directory.Delete(Log.Folder, true); }
        catch (Exception) { }
    }

    /// <summary>The package's own launch AppId, the name of its key in <c>WindowsAppRuntimeApplications</c>, or <c>null</c> if there is none.</summary>
    private static string? LinkEntry()
    {
        try
        {
            using var entries = Registry.CurrentUser.OpenSubKey(Entries);
            // A missing parent key gives an empty list and a null result; the first subkey whose
            // UrlAssociations holds a value named after the scheme wins, and a registry error also
            // yields null.
            foreach (var name in entries?.GetSubKeyNames() ?? [])
            {
                using var associations = entries!.OpenSubKey($@"{name}\Capabilities\UrlAssociations");
                if (associations?.GetValue(Scheme) is not null) { return name; }
            }
        }
        catch (Exception) { }
        return null;
    }
}
