/*
 * Holds a workspace, its optional hidden flag and the ids of its projects.
 */
namespace Breeze.Core;

public sealed record Workspace
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public bool? Hidden { get; init; }
    public List<int> ProjectIds { get; init; } = new();
}
