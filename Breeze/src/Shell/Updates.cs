/*
 * Where the downloaded build looks for new versions, and the check in the background that fetches
 * one; DownloadBuild.InstallWaitingUpdate installs what was fetched at the next start.
 */
using Velopack;

namespace Breeze.Shell;

internal static class Updates
{
    /// <summary>The update feed: BREEZE_UPDATES when set, else the one beside the web app.</summary>
    public static string Source =>
        Environment.GetEnvironmentVariable("BREEZE_UPDATES") is { Length: > 0 } source
            ? source
            : new Uri(AppEnvironment.Production.WebBase, "downloads/windows").ToString();

    /// <summary>Checks once, and downloads a newer version if there is one; only an installed build updates.</summary>
    public static async Task CheckInBackgroundAsync()
    {
        try
        {
            var manager = new UpdateManager(Source);
            if (!manager.IsInstalled) return;
            if (await manager.CheckForUpdatesAsync() is not { } update) return;
            await manager.DownloadUpdatesAsync(update);
            Log.Write($"update: {update.TargetFullRelease.Version} waits for the next start");
        }
        catch (Exception exception) { Log.Write("update check: " + exception.Message); }
    }
}
