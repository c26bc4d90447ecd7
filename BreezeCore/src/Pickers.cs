namespace Breeze.Core;

/// <summary>
/// What a picker is for.
/// </summary>
public enum PickerKind { TimeProject, TimeTask, TimeDay, RunningProject, RunningTask, EntryProject, EntryTask, EntryDay, TaskProject, Swimlane, List, Assign, Dates, Status, Tags, Estimate, Color, Custom, Subscribe, SearchTypes }

/// <summary>Which list of the app a picker is reading from and writing to.</summary>
public enum Side { Time, Tasks, Inbox, Search }
