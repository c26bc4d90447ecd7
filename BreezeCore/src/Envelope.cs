/*
 * Declares the shapes that response JSON is read into: a generic wrapper whose Data holds the
 * payload, the signed-in user's profile with its permission flags, and the startup lists. All
 * properties are init-only, so each value is set once when the object is built.
 */
namespace Breeze.Core;

/// <summary>
/// The server wraps every response in <c>{ "data": … }</c>.
/// </summary>
public sealed class Envelope<T>
{
	public T? Data { get; init; }
}

/// <summary>The signed-in user.</summary>
public sealed record Me
{
	public int Id { get; init; }

	public string Name { get; init; } = "";

	public string Email { get; init; } = "";

	/// <summary>
	/// These flags are null when the response leaves them out, so callers can tell an absent flag
	/// from false.
	/// </summary>
	public bool? AppleLinked { get; init; }

	public bool? CanTrackTime { get; init; }

	public bool? CanSeeTimetracking { get; init; }

	public bool? CanSeeEstimates { get; init; }

	public bool? Observer { get; init; }
}

/// <summary>
/// The data read at startup. Every collection is non-null; an empty list is
/// how the server says "none".
/// </summary>
public sealed record Bootstrap
{
	public List<Workspace> Workspaces { get; init; } = [];

	public List<Project> Projects { get; init; } = [];

	public List<TeamUser> Users { get; init; } = [];

	public List<TaskStatus> Statuses { get; init; } = [];

	public List<TaskTag> Tags { get; init; } = [];

	public List<CustomField> CustomFields { get; init; } = [];
}
