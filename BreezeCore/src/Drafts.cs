/*
 * Holds the state of three screens as observable objects whose setters go through SetProperty, so
 * bound views hear of every change. TaskDraft and TimeDraft each carry a ClientId made from an
 * upper-case GUID, and ClearForNext draws a new one so each task created from the screen has its
 * own identity. TimeDraft works out its day from the calendar unless a day was picked or held, and
 * it keys an entry by its trimmed content plus that day. EntryDraft records an existing entry's
 * fields as Saved when it is built and exposes the current fields through Fields for comparison.
 * Reverting merges a failed send back into Saved one field at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Breeze.Core
  {
  /// <summary>
  /// Points at one existing task.
  /// </summary>
  public sealed record TaskRef( int Id, string Name, int? ProjectId );

  /// <summary>
  /// What the task screen holds while someone is filling it in.
  ///
  /// <see cref="ClientId"/> names the task being created from this screen,
  /// and a fresh one is drawn each time the screen is cleared for the next.
  /// </summary>
  public sealed class TaskDraft : ObservableObject
  {
  private string name = "";
  private string description = "";
  private int? projectId;
  private int? swimlaneId;
  private int? stageId;
  private ImmutableHashSet<int> assigneeIds = [];
  private DateTime? startDate;
  private DateTime? dueDate;
  private int? startTime;
  private int? dueTime;
  private int? statusId;
  private ImmutableHashSet<string> tagNames = [];
  private int? estimateMinutes;
  private string? color;
  private ImmutableDictionary<int, string> customValues =
      ImmutableDictionary<int, string>.Empty;
  private ImmutableHashSet<int> subscriberIds = [];

  /// <summary>
  /// A plain auto-property that raises no change notification. It is drawn once per instance and
  /// changes only when ClearForNext runs or a caller assigns it.
  /// </summary>
  public string ClientId { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();

  public string Name { get => name; set => SetProperty( ref name, value ); }
  public string Description { get => description; set => SetProperty( ref description, value ); }
  public int? ProjectId { get => projectId; set => SetProperty( ref projectId, value ); }
  public int? SwimlaneId { get => swimlaneId; set => SetProperty( ref swimlaneId, value ); }
  public int? StageId { get => stageId; set => SetProperty( ref stageId, value ); }
  public ImmutableHashSet<int> AssigneeIds { get => assigneeIds; set => SetProperty( ref assigneeIds, value ); }
  public DateTime? StartDate { get => startDate; set => SetProperty( ref startDate, value ); }
  public DateTime? DueDate { get => dueDate; set => SetProperty( ref dueDate, value ); }
  public int? StartTime { get => startTime; set => SetProperty( ref startTime, value ); }
  public int? DueTime { get => dueTime; set => SetProperty( ref dueTime, value ); }
  public int? StatusId { get => statusId; set => SetProperty( ref statusId, value ); }
  public ImmutableHashSet<string> TagNames { get => tagNames; set => SetProperty( ref tagNames, value ); }
  public int? EstimateMinutes { get => estimateMinutes; set => SetProperty( ref estimateMinutes, value ); }
  public string? Color { get => color; set => SetProperty( ref color, value ); }
  public ImmutableDictionary<int, string> CustomValues { get => customValues; set => SetProperty( ref customValues, value ); }
  public ImmutableHashSet<int> SubscriberIds { get => subscriberIds; set => SetProperty( ref subscriberIds, value ); }

  public ImmutableDictionary<string, string> Sent { get; set; } = ImmutableDictionary<string, string>.Empty;

  /// <summary>
  /// The task most recently added from this screen.
  /// </summary>
  public int? AddedCardId { get => addedCardId; set => SetProperty( ref addedCardId, value ); }
  private int? addedCardId;

  /// <summary>True while a create is in flight, so Enter and button can't double-send.</summary>
  public bool IsSending { get => isSending; set => SetProperty( ref isSending, value ); }
  private bool isSending;

  /// <summary>Why the last attempt failed, in sentence case for a person, not an error code.</summary>
  public string? Problem { get => problem; set => SetProperty( ref problem, value ); }
  private string? problem;

  /// <summary>
  /// MemberwiseClone copies every field. Later assignments to this draft replace only its own
  /// fields, so the copy keeps the values as they were at the call. The immutable collections it
  /// shares with this draft cannot change underneath it.
  /// </summary>
  public TaskDraft Snapshot()
    => (TaskDraft)MemberwiseClone();

  /// <summary>
  /// Empties the screen for the next task. Project, swimlane and stage stay,
  /// and the next task gets an identity of its own.
  /// </summary>
  public void ClearForNext()
    {
    Name = "";
    Description = "";
    AssigneeIds = [];
    StartDate = null;
    DueDate = null;
    StartTime = null;
    DueTime = null;
    StatusId = null;
    TagNames = [];
    EstimateMinutes = null;
    Color = null;
    CustomValues = ImmutableDictionary<int, string>.Empty;
    SubscriberIds = [];
    // A new ClientId keeps the next create from being taken for the previous one. AddedCardId,
    // IsSending, Problem and Sent are reset alongside it so nothing from the last send carries
    // over.
    ClientId = Guid.NewGuid().ToString().ToUpperInvariant();
    AddedCardId = null;
    IsSending = false;
    Problem = null;
    Sent = ImmutableDictionary<string, string>.Empty;
    }
  }

/// <summary>
/// What the time screen holds while someone is filling it in.
///
/// Nothing here is persisted. A half-typed entry is ordinary screen state, not
/// something that must survive reload, disconnect, or resume.
/// </summary>
public sealed class TimeDraft : ObservableObject
{
  private string note = "";
  private int? projectId;
  private TaskRef? task;
  private DateTime? pickedDay;
  private string timeText = "";
  /// <summary>
  /// New time entries start out billable until someone clears the flag.
  /// </summary>
  private bool billable = true;
  private bool isSending;
  private string? problem;

  /// <summary>Sticky identity for the entry being created from this screen.</summary>
  public string ClientId { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();

  public string Note { get => note; set => SetProperty( ref note, value ); }

  /// <summary>
  /// Which project. A task implies one, so <see cref="Task"/> matters more
  /// than this, but a project with no task is a valid choice and has to be
  /// expressible here too.
  /// </summary>
  public int? ProjectId { get => projectId; set => SetProperty( ref projectId, value ); }

  /// <summary>The suggestion, or null when the note stands alone.</summary>
  public TaskRef? Task { get => task; set => SetProperty( ref task, value ); }

  /// <summary>
  /// How long, exactly as somebody typed it.
  ///
  /// <see cref="Durations"/> is the parser.
  /// </summary>
  public string TimeText
    {
    get => timeText;
    set
      {
      // SetProperty returns true only when the value actually changed. Logs is computed from
      // TimeText and has no setter of its own, so its notification has to be raised here.
      if ( SetProperty( ref timeText, value ) )
        OnPropertyChanged( nameof( Logs ) );
      }
    }

  public bool Billable { get => billable; set => SetProperty( ref billable, value ); }

  /// <summary>Why the last attempt failed, in sentence case for a person, not an error code.</summary>
  public string? Problem { get => problem; set => SetProperty( ref problem, value ); }

  /// <summary>True while a send is in flight.</summary>
  public bool IsSending { get => isSending; set => SetProperty( ref isSending, value ); }

  // Whole local days (midnight), because what gets stored and displayed is the day
  // and never an instant - see Dates. So neither is held at a time of day.
  private DateTime? heldDay;
  /// <summary>
  /// The ContentKey that was current when heldDay was captured. Day trusts heldDay only while the
  /// key still matches.
  /// </summary>
  private string heldFor;

  /// <summary>
  /// The day this log is for. Defaults to today and re-evaluates with it:
  /// holding "today" in a frozen value once left a late-night entry
  /// under 3 a.m. tomorrow.
  /// </summary>
  public DateTime Day
    {
    // A picked day always wins. Otherwise the held day applies only while the typed content is
    // unchanged. For example, HoldDay at 23:59 on the 4th keeps returning the 4th after midnight,
    // but once Note is edited the key no longer matches and Today, the 5th, comes back.
    get => pickedDay ?? (heldDay is DateTime held && heldFor == ContentKey ? held : System.DateTime.Today);
    set
      {
      // Picking today again means "today", not "today, as far as we noticed".
      pickedDay = value.Date == System.DateTime.Today ? null : value.Date;
      // Clearing the hold makes a fresh pick of today follow the calendar instead of an older held
      // value.
      heldDay = null;
      OnPropertyChanged();
      }
    }

  /// <summary>
  /// Fixes the displayed day, so the picker showing it can settle.
  ///
  /// While a picker is open it is showing a day. If the calendar rolls over
  /// underneath it, <see cref="Day"/> re-evaluates, the picker learns of the
  /// new reference date, and its position is recomputed for that day - the
  /// number you were pointing at moves. Keeping the shown day keeps the
  /// picker still, which is the point of having one.
  /// </summary>
  public void HoldDay()
    {
    // For as long as what's been typed is still this entry. Retyping it changes
    // the content key, and the day follows the calendar again.
    heldDay = Day;
    // Recording the key lets Day's getter tell whether the held day still belongs to what is
    // typed.
    heldFor = ContentKey;
    }

  /// <summary>What's typed, so a day computed a second ago isn't mistaken for a different log.</summary>
  string ContentKey => string.Join( "|", Note.Trim(), ProjectId?.ToString() ?? "", Task?.Id.ToString() ?? "", TimeText.Trim(), Billable ? "b" : "n" );

  public string? SentWithId { get; set; }

  /// <summary>
  /// What makes two sends the <i>same</i> entry: everything an entry is, and the day it's for.
  /// </summary>
  public string EntryKey => ContentKey + "|" + Dates.DayString( Day );

  /// <summary>
  /// The time the server will record, or <c>null</c> when <see cref="TimeText"/> doesn't
  /// parse to a positive number of minutes.
  /// </summary>
  public int? Minutes
    => Durations.Parse( TimeText ) is int m && m > 0 ? m : null;

  /// <summary>
  /// Whether anything has been typed into the time box.
  /// </summary>
  public bool Logs => TimeText.Trim().Length > 0;

  /// <summary>
  /// pickedDay, heldDay and heldFor are copied together, so the snapshot's Day resolves the same
  /// way the original's did at the moment of the call.
  /// </summary>
  public TimeDraft Snapshot()
    => (TimeDraft)MemberwiseClone();
}

/// <summary>
/// What the edit screen holds for a time entry that already exists.
/// </summary>
public sealed class EntryDraft : ObservableObject
{
  private string note;
  private int? projectId;
  private TaskRef? task;
  private DateTime day;
  private string timeText;
  private bool billable;

  /// <summary>
  /// Fixed at construction, so edits never point the draft at a different entry.
  /// </summary>
  public int EntryId { get; }

  public string Note { get => note; set => SetProperty( ref note, value ); }
  public int? ProjectId { get => projectId; set => SetProperty( ref projectId, value ); }
  public TaskRef? Task { get => task; set => SetProperty( ref task, value ); }
  public DateTime Day { get => day; set => SetProperty( ref day, value ); }
  public string TimeText { get => timeText; set => SetProperty( ref timeText, value ); }
  public bool Billable { get => billable; set => SetProperty( ref billable, value ); }

  /// <summary>The fields as the server last had them.</summary>
  public FieldSet Saved { get; set; }

  /// <summary>
  /// Takes back a send that failed: every field the server still holds as it was sent
  /// goes back to what it was before, and anything changed since is left alone.
  /// Project and task go back together.
  /// </summary>
  public static FieldSet Reverting( FieldSet saved, FieldSet sent, FieldSet before )
    {
    // Starts from what the server holds now and changes only the fields that still match what was
    // sent. For example, with Note "a" before, "b" sent and "b" saved, the result's Note is "a".
    // If saved were "c", it would stay "c" because it changed after the send.
    var result = saved;
    if ( saved.Note == sent.Note )
      result = result with { Note = before.Note };
    // Project and task are compared and restored as a pair. This way a reverted task is never
    // paired with a project that was saved later.
    if ( saved.ProjectId == sent.ProjectId && saved.TaskId == sent.TaskId )
      result = result with { ProjectId = before.ProjectId, TaskId = before.TaskId };
    if ( saved.Billable == sent.Billable )
      result = result with { Billable = before.Billable };
    if ( saved.Day == sent.Day )
      result = result with { Day = before.Day };
    if ( saved.TimeText == sent.TimeText )
      result = result with { TimeText = before.TimeText };
    return result;
    }

  /// <summary>What's on the screen now, in the shape it is compared in.</summary>
  public FieldSet Fields
    => new( Note.Trim(), ProjectId, Task?.Id, Billable, Dates.DayString( Day ), TimeText.Trim() );

  /// <summary>
  /// Every setter raises a notification here, so a listener attached later sees none of these
  /// initial values as changes.
  /// </summary>
  public EntryDraft( TimeEntry entry )
    {
    EntryId = entry.Id;
    Note = entry.Description ?? "";
    ProjectId = entry.Project?.Id;
    var card = entry.Card;
    // The task reference borrows the entry's project, so its ProjectId is null whenever the entry
    // has no project.
    Task = card is not null ? new TaskRef( card.Id, card.Name, entry.Project?.Id ) : null;
    DateTime? logged = entry.LoggedDate is null ? null : Dates.Day( entry.LoggedDate );
    // Falls back in order: the logged date parsed by Dates.Day, then the local date of StartedAt,
    // then today when the entry has neither.
    Day = logged ?? entry.StartedAt?.LocalDateTime.Date ?? DateTime.Today;
    // The time is shown in the text form from Durations.HoursMinutes, which is the same form
    // Fields trims and compares.
    TimeText = Durations.HoursMinutes( entry.Minutes );
    // The entry stores the negative flag, so the screen shows its inverse.
    Billable = !entry.Notbillable;
    // Taken after every field has been set, so Saved equals Fields at the start and any later
    // difference comes from an edit.
    Saved = Fields;
    }

  /// <summary>
  /// As a record it compares by value, so two sets are equal only when all six fields match. Day is
  /// held as a string from Dates.DayString and TimeText as trimmed text, which keeps the time of
  /// day and surrounding spaces out of the comparison.
  /// </summary>
  public sealed record FieldSet(
      string Note,
      int? ProjectId,
      int? TaskId,
      bool Billable,
      string Day,
      string TimeText );
}
  }
