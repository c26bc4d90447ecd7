/*
 * Describes a task status; AppliesTo uses the same project rule as CustomField.
 */
namespace Breeze.Core;

public sealed record TaskStatus
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public bool? ProjectOnly { get; init; }
    public string? Color { get; init; }
    public List<int>? ProjectIds { get; init; }

    /// <summary>
    /// With ProjectIds [3, 7], 7 gives true; 5 or null give false.
    /// </summary>
    public bool AppliesTo(int? projectId)
        => ProjectIds is not { Count: > 0 } || (projectId.HasValue && ProjectIds.Contains(projectId.Value));
}
