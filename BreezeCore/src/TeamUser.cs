/*
 * Describes a team member with an optional observer flag, email, initials and display color.
 */
namespace Breeze.Core;

public sealed record TeamUser
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>Observer users can see but not edit.</summary>
    public bool? Observer { get; init; }
    public string? Email { get; init; }
    public string? Initials { get; init; }
    public string? Color { get; init; }
}
