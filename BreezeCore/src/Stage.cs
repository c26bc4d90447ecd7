/*
 * Holds a project stage's id and name, listed in Project.Stages.
 */
namespace Breeze.Core;

public sealed record Stage
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
}
