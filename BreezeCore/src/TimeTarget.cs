/*
 * Models the timer's attachment as a closed set of records, and derives the label, card id and
 * project id by matching on the case.
 */
namespace Breeze.Core;

// What a running timer is attached to: a task, a project without a task, or nothing.
public abstract record TimeTarget
{
    // The state on its own, for when the timer is attached to nothing.
    public static TimeTarget Nothing { get; } = new None();

    /// <summary>
    /// A task reads like "Site › Fix login"; null names are skipped, so a task with neither name
    /// gives an empty label.
    /// </summary>
    public string Label => this switch
    {
        OnTask t => string.Join(" › ", new[] { t.ProjectName, t.Name }.Where(s => s is not null)),
        OnProject p => p.Name + " · no task",
        _ => "No task",
    };

    public int? CardId => this is OnTask t ? t.Id : null;

    public int? ProjectId => this switch
    {
        OnTask t => t.TaskProjectId,
        OnProject p => p.Id,
        _ => null,
    };

    // Details are null where they are unknown.
    public sealed record OnTask(int Id, string? Name, int? TaskProjectId, string? ProjectName) : TimeTarget;
    public sealed record OnProject(int Id, string? Name) : TimeTarget;
    public sealed record None : TimeTarget;
}
