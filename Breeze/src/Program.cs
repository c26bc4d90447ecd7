/*
 * A later launch hands its activation to the copy already running and exits with 0. The first copy
 * installs any waiting update, then starts WinUI with a dispatcher-backed synchronization context
 * so that awaits resume on the UI thread.
 */
using Breeze;
using Breeze.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Windows.Win32;
using WinRT;

namespace Breeze;

/// <summary>
/// Entry Point
/// </summary>
public static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ComWrappersSupport.InitializeComWrappers();
        
        Breeze.Shell.DownloadBuild.Start();
        Notifications.Register();
        if(HandedOver())return 0;
        Breeze.Shell.DownloadBuild.InstallWaitingUpdate();
        
        Application.Start(_=>{SynchronizationContext.SetSynchronizationContext(
        new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));new App();
         });
         return 0;
    }
    

    static bool HandedOver()
    {
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        // The first process to claim the key becomes main, and every later one sees IsCurrent as
        // false.
        var main = AppInstance.FindOrRegisterForKey("breeze");
        if (main.IsCurrent) return false;
        // Another copy is already running: stop listening for notifications here
        // and hand this activation over to it.
        try { AppNotificationManager.Default.Unregister(); } catch (Exception) { }
        // Lets the running copy bring its window to the front for this activation.
        PInvoke.AllowSetForegroundWindow(main.ProcessId);
        var done = new System.Threading.ManualResetEventSlim();
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await main.RedirectActivationToAsync(activation); }
            finally { done.Set(); }
        });
        // The redirect runs on the thread pool while this thread waits at most ten seconds, and
        // true is returned even if the wait times out.
        done.Wait(TimeSpan.FromSeconds(10));
        return true;
    }
}
