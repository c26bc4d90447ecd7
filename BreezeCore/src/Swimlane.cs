/*
 * Holds a project swimlane's id and name, listed in Project.Swimlanes.
 */
namespace Breeze.Core;

public sealed record Swimlane
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
}
