/*
 * Describes a project with its stages, swimlanes, colors and member ids for JSON exchange; the
 * computed display color is left out of serialization.
 */
using System.Text.Json.Serialization;

namespace Breeze.Core;

public sealed record Project
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public bool? IsBillable { get; init; }
    public List<Stage> Stages { get; init; } = new();
    public List<Swimlane> Swimlanes { get; init; } = new();
    public string? Color { get; init; }
    /// <summary>
    /// Preferred over Color when building ColorText; if both are null, ColorText is null.
    /// </summary>
    public string? IndexColor { get; init; }
    /// <summary>Users assigned to the project. May be absent — treat as "unknown".</summary>
    public List<int>? UserIds { get; init; }

    /// <summary>A displayable color for this project.</summary>
    [JsonIgnore]
    public string? ColorText => IndexColor ?? Color;
}
