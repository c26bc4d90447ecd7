/*
 * Describes a custom field definition whose optional project list limits which projects it applies
 * to.
 */
namespace Breeze.Core;

/// <summary>A custom field definition.</summary>
public sealed record CustomField
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>select | text | value (Time Value — a number)</summary>
    public string FieldType { get; init; } = "text";
    /// <summary>Valid option values for select fields.</summary>
    public List<string>? Options { get; init; }
    public List<int>? ProjectIds { get; init; }

    /// <summary>
    /// Null or empty ProjectIds means every project, even a null projectId; otherwise projectId
    /// must be listed, so null fails.
    /// </summary>
    public bool AppliesTo(int? projectId)
        => ProjectIds is not { Count: > 0 } || (projectId.HasValue && ProjectIds.Contains(projectId.Value));
}
