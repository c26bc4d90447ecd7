/*
 * Records that carry time-tracking payloads as deserialized JSON, mostly plain init-only shapes.
 * Properties marked JsonIgnore are computed from the other properties on each read and are never
 * serialized. TimeEntry builds its display text from Description, Card and Project: Title picks
 * the note first, then the task, then the project, and Place adds only what Title left out. Its
 * Target prefers the task over the project when aiming a new timer. AddedCard joins the location
 * names it knows into one line.
 */
using System.Text.Json.Serialization;

namespace Breeze.Core;

/// <summary>A label in Kanboard's global catalogue. Colour is a name like "blue" or hex.</summary>
public sealed record TaskTag
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string? Color { get; init; }
}

/// <summary>Shape Kanboard uses for lists that arrive as "id → name" maps.</summary>
public sealed record NamedRef
{
    /// <summary>
    /// Used for both the task and the project of a time entry, so Title, Place and Target read the
    /// same two fields from either one.
    /// </summary>
    public int Id { get; init; }
    public string Name { get; init; } = "";
}

/// <summary>
/// One time entry. Kanboard hands back minutes and an id but no title — for a task entry the
/// description is usually empty and the task lives under <see cref="Card"/>, which is why
/// <see cref="Title"/> falls back to it.
/// </summary>
public sealed record TimeEntry
{
    public int Id { get; init; }
    public int Minutes { get; init; }
    public string? LoggedDate { get; init; }
    /// <summary>Optional note. Not part of every payload.</summary>
    public string? Description { get; init; }
    /// <summary>True = free time, doesn't count as billable.</summary>
    public bool Notbillable { get; init; }
    /// <summary>Set while the timer is running; holds the moment it was started.</summary>
    public string? Started { get; init; }
    /// <summary>When the timer started.</summary>
    public string? Start { get; init; }
    /// <summary>When the timer stopped.</summary>
    public string? End { get; init; }

    /// <summary>The task being timed, when there is one.</summary>
    public NamedRef? Card { get; init; }
    /// <summary>The project, when there is one.</summary>
    public NamedRef? Project { get; init; }
    /// <summary>True when the entry's project is one the user is no longer in.</summary>
    public bool? Restricted { get; init; }

    /// <summary>Whether the entry is still clocking.</summary>
    [JsonIgnore] public bool IsRunning => Started is not null;
    /// <summary>
    /// <see cref="Started"/> as an instant. Kept off the DTO (it stays the raw string) and
    /// computed on demand.
    /// </summary>
    [JsonIgnore] public DateTimeOffset? StartedAt => Started is null ? null : Dates.Parse(Started);

    /// <summary>
    /// What the log says the entry was for. The note is the better headline when both note
    /// and task exist.
    /// </summary>
    [JsonIgnore] public string Title =>
        !string.IsNullOrEmpty(Description) ? Description! : Card?.Name ?? Project?.Name ?? "No task";

    /// <summary>
    /// Where the entry sits, as a second line under <see cref="Title"/>; only what the title
    /// doesn't already say.
    /// </summary>
    [JsonIgnore] public string Place
    {
        get
        {
            // Restricted is nullable, so only an explicit true takes this branch; false or a
            // missing value fall through to the normal place line.
            if (Restricted == true) return "A project you are no longer in";

            // When a note exists it became the Title, so the place line must name the task itself;
            // without a note the task already is the Title and is left out here.
            var desc = !string.IsNullOrEmpty(Description);
            // Example: project Web, task Login and no note give Title Login and Place Web; with
            // the note Call, Place becomes Web › Login. A task with no project and no note yields
            // an empty line, because Title already says everything.
            return (Project, Card) switch
            {
                ({ } p, { } t) => desc ? $"{p.Name} › {t.Name}" : p.Name,
                ({ } p, null) => desc ? $"{p.Name} · no task" : "No task",
                (null, { } t) => desc ? t.Name : "",
                (null, null) => desc ? "No task" : "",
            };
        }
    }

    /// <summary>What Start/Stop should aim at when minting a similar entry from this one.</summary>
    [JsonIgnore] public TimeTarget Target =>
        Card is { } t
            ? new TimeTarget.OnTask(t.Id, t.Name, Project?.Id, Project?.Name)
            : Project is { } p
                ? new TimeTarget.OnProject(p.Id, p.Name)
                : TimeTarget.Nothing;
}

/// <summary>
/// A page of time entries: entries that are still clocking pulled out ahead
/// of the page, plus a cursor for paging.
/// </summary>
public sealed record TimeList
{
    /// <summary>
    /// Both lists start empty, so a payload that leaves out either key still gives callers a list
    /// to loop over.
    /// </summary>
    public List<TimeEntry> Running { get; init; } = new();
    public List<TimeEntry> Items { get; init; } = new();
    /// <summary>Pass back to fetch the following page.</summary>
    public string? NextCursor { get; init; }
}

/// <summary>
/// What start/stop and related methods give back: the entry they acted on.
/// </summary>
public sealed record EntryAnswer
{
    /// <summary>
    /// Nullable, so callers must handle an answer that carries no entry.
    /// </summary>
    public TimeEntry? Entry { get; init; }
}

/// <summary>
/// A task as search returns it, with the project it belongs to.
/// </summary>
public sealed record LookupCard
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// A non-nullable int, so a result without a project id reads as 0.
    /// </summary>
    public int ProjectId { get; init; }
    public string? ProjectName { get; init; }
}

/// <summary>What task creation gives back. The confirmation line names the task in place.</summary>
public sealed record AddedCard
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public int ProjectId { get; init; }
    public string? ProjectName { get; init; }
    /// <summary>Often empty when the project defines no default column.</summary>
    public string? StageName { get; init; }
    /// <summary>
    /// Place below drops null or empty names. Project Web, no lane and column Backlog give Web ›
    /// Backlog, and no known names give an empty string.
    /// </summary>
    public string? SwimlaneName { get; init; }
    public string? CreatedAt { get; init; }
    /// <summary>Where the task landed — project › lane › column, joined when we know each one.</summary>
    [JsonIgnore] public string Place =>
        string.Join(" › ", new[]{ ProjectName, SwimlaneName, StageName }
            .Where(s => !string.IsNullOrEmpty(s)));
}
