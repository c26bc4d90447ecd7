/*
 * Samples the time since the last input every five seconds on the UI dispatcher and turns a long
 * gap into a reported absence. Tick and WillSleep share awaySince: whichever first sees the gap
 * sets it to the time of last input. Tick clears it once input is recent again, reporting through
 * OnReturn. Start must run once; Threshold and IsTimerRunning are read on every tick, so they may
 * change at any time.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;

namespace Breeze.Shell;

/// <summary>
/// Notices time away from the keyboard while a timer is running: once input has been missing for the threshold and then comes back,
/// <see cref="OnReturn"/> gets the time away. Windows' notice that the machine is going to sleep marks the start of the time away too.
/// </summary>
internal sealed class IdleMonitor
{
    private readonly DispatcherQueue dispatcher;
    private DispatcherQueueTimer timer = null!;

    /// <summary>null = off.</summary>
    public TimeSpan? Threshold { get; set; }
    public Func<bool> IsTimerRunning { get; set; } = () => false;

    /// <summary>Called with the start of the time away and the time of return.</summary>
    public Action<System.DateTimeOffset, System.DateTimeOffset> OnReturn { get; set; } = (_, _) => { };

    public IdleMonitor(DispatcherQueue dispatcher) { this.dispatcher = dispatcher; }

    public void Start()
    {
        timer = dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(5);
        timer.Tick += (_, _) => Log.Guard("idle", Tick)();
        timer.Start();

        try
        {
            Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatusChanged += (_, _) =>
            {
                if (Microsoft.Windows.System.Power.PowerManager.SystemSuspendStatus == Microsoft.Windows.System.Power.SystemSuspendStatus.Entering)
                { dispatcher.TryEnqueue(Log.Guard("sleep", WillSleep)); }
            };
        }
        catch (Exception exception) { Log.Write("idle: no sleep notice (" + exception.Message + ")"); } // idle time is still noticed without it
    }

    /// <summary>Windows' going-to-sleep notice, with the machine still awake for it: the time away starts at the last input.</summary>
    private void WillSleep()
    {
        // Nothing is recorded when the feature is off, no timer runs or an absence is already
        // open, so an earlier start is never moved later.
        if (Threshold is null || !IsTimerRunning() || awaySince is not null) { return; }
        awaySince = DateTimeOffset.Now - SinceInput();
        Log.Write($"idle: going to sleep, away since {awaySince:HH:mm:ss}");
    }

    /// <summary>Calls <see cref="OnReturn"/> as if the person had been away for the given minutes, for testing.</summary>
    public void Pretend(int minutes) => OnReturn(DateTimeOffset.Now.AddMinutes(-minutes), DateTimeOffset.Now);

    private DateTimeOffset? awaySince;

    private void Tick()
    {
        // Turning the feature off or stopping the timer drops an open absence without reporting
        // it.
        if (Threshold is not { } threshold || !IsTimerRunning())
        {
            awaySince = null; // nothing is running, so there is nothing to be away
            return;
        }

        var idle = SinceInput();
        var now = DateTimeOffset.Now;
        if (idle >= threshold)
        {
            // ??= keeps the first start, including one set by WillSleep, and dates the gap back to
            // the last input rather than to this tick.
            awaySince ??= now - idle;
            return;
        }

        // input came back: the time away counts when it lasted at least the threshold
        if (awaySince is not { } since) { return; }
        awaySince = null;
        // The return is dated to the input, not the tick: with the last input at 10:00 and a tick
        // at 10:20:03 showing 3 seconds idle, back is 10:20 and twenty minutes are reported.
        var back = now - idle;
        // A shorter absence, possible when WillSleep opened one just before input came back, is
        // dropped.
        if (back - since >= threshold) { OnReturn(since, back); }
    }

    public static unsafe TimeSpan SinceInput()
    {
        var info = new Windows.Win32.UI.Input.KeyboardAndMouse.LASTINPUTINFO { cbSize = (uint)sizeof(Windows.Win32.UI.Input.KeyboardAndMouse.LASTINPUTINFO) };
        // The uint cast takes the difference modulo 2^32, so the result stays right when the tick
        // counters wrap; a failed call reads as no idle time.
        return Windows.Win32.PInvoke.GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds((uint)(Environment.TickCount - info.dwTime)) : TimeSpan.Zero;
    }
}
