/*
 * Preferences reads every key once, when it is constructed, and falls back to a default whenever a
 * key is missing or holds a value of another type. Each setter first updates its field through
 * SetProperty, which raises change notifications and reports whether the value differed. Only then
 * does it write the new value back under the key it was read from. Values are stored in the form
 * they are read: bools and ints as they are, the accent as a lowercase name, and hidden tabs as
 * one comma-joined string.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Breeze.Core;

/// <summary>
/// Where preferences live: a key-value store the platform provides.
/// </summary>
public interface ISettingsStore
{
    object Get(string key);
    void Set(string key, object value);
}

/// <summary>The accent colour the app is drawn in.</summary>
public enum AccentChoice { Blue, Purple, Orange }

/// <summary>
/// The preferences that survive a restart. Every change writes through, so nothing waits for a clean shutdown.
/// </summary>
public sealed class Preferences(ISettingsStore store) : ObservableObject
{
    /// <summary>
    /// Only a stored true counts; a missing key or any non-bool value reads as false.
    /// </summary>
    private bool trayTipDismissed = (store.Get("tip.tray") as bool?) == true;
    /// <summary>
    /// A missing key or a non-bool value gives true, so shortcuts start enabled; the new-task
    /// switch below works the same way.
    /// </summary>
    private bool trackTimeShortcut = (store.Get("shortcut.trackTime") as bool?) ?? true;
    private bool newTaskShortcut = (store.Get("shortcut.newTask") as bool?) ?? true;
    private string trackTimeKeys = store.Get("shortcut.trackTime.keys") as string;
    private string newTaskKeys = store.Get("shortcut.newTask.keys") as string;
    /// <summary>
    /// Defaults to 10 minutes unless the stored value is an int.
    /// </summary>
    private int awayMinutes = (store.Get("away.minutes") as int?) ?? 10;
    /// <summary>
    /// The name is parsed ignoring case, which matches the lowercase names the Accent setter
    /// writes; a missing or unparsable value gives Blue.
    /// </summary>
    private AccentChoice accent = System.Enum.TryParse(store.Get("appearance.accent") as string, true, out AccentChoice a) ? a : AccentChoice.Blue;
    /// <summary>
    /// Splits the stored list on commas and drops empty pieces: "inbox,,search" gives {inbox,
    /// search}, and a missing key gives an empty set.
    /// </summary>
    private IReadOnlySet<string> hiddenTabs =
        new HashSet<string>((store.Get("tabs.hidden") as string ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries));
    private int? lastProjectId = store.Get("task.project") as int?;
    private int? lastSwimlaneId = store.Get("task.swimlane") as int?;
    private int? lastStageId = store.Get("task.stage") as int?;

    public bool TrayTipDismissed
    {
        get => trayTipDismissed;
        set { if (SetProperty(ref trayTipDismissed, value)) store.Set("tip.tray", value); }
    }

    public bool TrackTimeShortcut
    {
        get => trackTimeShortcut;
        set { if (SetProperty(ref trackTimeShortcut, value)) store.Set("shortcut.trackTime", value); }
    }

    public bool NewTaskShortcut
    {
        get => newTaskShortcut;
        set { if (SetProperty(ref newTaskShortcut, value)) store.Set("shortcut.newTask", value); }
    }

    /// <summary>The track-time shortcut's keys; <c>null</c> until chosen.</summary>
    public string TrackTimeKeys
    {
        get => trackTimeKeys;
        set { if (SetProperty(ref trackTimeKeys, value)) store.Set("shortcut.trackTime.keys", value); }
    }

    public string NewTaskKeys
    {
        get => newTaskKeys;
        set { if (SetProperty(ref newTaskKeys, value)) store.Set("shortcut.newTask.keys", value); }
    }

    /// <summary>Minutes of idle before the app treats you as away.</summary>
    public int AwayMinutes
    {
        get => awayMinutes;
        set { if (SetProperty(ref awayMinutes, value)) store.Set("away.minutes", value); }
    }

    public AccentChoice Accent
    {
        get => accent;
        set { if (SetProperty(ref accent, value)) store.Set("appearance.accent", value.ToString().ToLowerInvariant()); }
    }

    /// <summary>
    /// The destinations hidden from the navigation, kept across restarts like the accent.
    /// Setting a different set writes through and announces it.
    /// </summary>
    public IReadOnlySet<string> HiddenTabs
    {
        get => hiddenTabs;
        set
        {
            // SetEquals ignores order and duplicates, so assigning the same tabs in another order
            // neither writes nor raises a change.
            if (hiddenTabs.SetEquals(value)) return;       // an equal set changes nothing
            hiddenTabs = value;
            // The names are sorted before joining so that one set always yields one string: {time,
            // inbox} is stored as "inbox,time".
            store.Set("tabs.hidden", string.Join(",", value.Order()));
            // This is raised by hand because the setter compares sets by content instead of going
            // through SetProperty.
            OnPropertyChanged(nameof(HiddenTabs));
        }
    }

    /// <summary>
    /// The project, swimlane and stage a new task last went to, so quick-tasking into the same
    /// place doesn't take three pickers each time.
    /// </summary>
    public int? LastProjectId
    {
        get => lastProjectId;
        set { if (SetProperty(ref lastProjectId, value)) store.Set("task.project", value); }
    }

    public int? LastSwimlaneId
    {
        get => lastSwimlaneId;
        set { if (SetProperty(ref lastSwimlaneId, value)) store.Set("task.swimlane", value); }
    }

    public int? LastStageId
    {
        get => lastStageId;
        set { if (SetProperty(ref lastStageId, value)) store.Set("task.stage", value); }
    }
}
