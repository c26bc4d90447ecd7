/*
 * Routes notification clicks to one handler that is set later. A shared lock guards both the
 * handler and a list of clicks that arrive before it, and Handle replays that list in arrival
 * order.
 */
using Breeze;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Breeze;

/// <summary>
/// Passes clicks on the app's notifications to a single handler.
/// Clicks that arrive before the handler is set are held until it is.
/// </summary>
internal static class Notifications
{
    static readonly Lock gate = new();
    static Action<AppNotificationActivatedEventArgs> handler=null;
    static readonly List<AppNotificationActivatedEventArgs> early = [];

    /// <summary>
    /// Listens for notification clicks and registers the app with the notification service.
    /// </summary>
    public static void Register()
    {
        // The click handler is attached before Register, the order the notification API expects,
        // and any failure is only logged.
        try{AppNotificationManager.Default.NotificationInvoked += (_,args)=>
                {using (gate.EnterScope()){var handle=handler; if(handle != null)handle(args); else early.Add(args);}};
            AppNotificationManager.Default.Register("Breeze",new Uri(Path.Combine(AppContext.BaseDirectory,"Assets","AppIcon.ico")));}
        catch(Exception exception){Log.Write("notifications: "+exception.Message);}
    }

    /// <summary>
    /// Sets the handler. Clicks that arrived while nothing listened run now.
    /// </summary>
    public static void Handle(Action<AppNotificationActivatedEventArgs> handle)
    {
        // Replay runs under the lock, so a click that arrives meanwhile waits and runs after the
        // held ones.
        using(gate.EnterScope()){handler=handle;foreach (var args in early) handle(args);early.Clear();}
    }
}
