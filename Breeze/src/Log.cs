/*
 * Appends timestamped lines to one file under the user's local app data, letting one writer in at
 * a time and starting the file over once it grows past a size limit.
 */
using System.IO;
using Microsoft.UI.Dispatching;

namespace Breeze;

/// <summary>
/// One simple log file in the user's data folder, for diagnosing oddities.
/// Best effort: any failure to write is ignored, never shown and never thrown.
/// </summary>
internal static class Log
{
    public static string Folder { get; } = FindFolder();

    static readonly string File = Path.Combine(Folder, "breeze.log");
    static readonly object Gate = new();

    static string FindFolder()
    {
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"BreezeData");
        System.IO.Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Write(string line)
    {
        var stamp=$"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        lock(Gate)
        {
            // Past 262144 bytes the file is deleted before the append, so the log restarts instead
            // of growing without bound.
            try{var info = new FileInfo(File); if(info.Exists && info.Length> 262144) info.Delete(); System.IO.File.AppendAllText(File,stamp + System.Environment.NewLine); }
            catch { }
        }
    }

    /// <summary>
    /// Wraps an action for the dispatcher so that an exception is logged under its label instead of
    /// escaping the queue.
    /// </summary>
    public static DispatcherQueueHandler Guard(string what, System.Action action)
        => () => {try {action(); } catch(Exception exception) { Write(what+ " failed: " + exception); } };
}
