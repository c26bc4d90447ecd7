using System.Text.Json.Serialization;

namespace Breeze.Core;

/// <summary>
/// Response of <see cref="AppModel.AddTaskAsync"/>: the card just
/// created. Capture <see cref="Id"/>; later <c>add_card</c> calls can set
/// <c>above_card_id</c> to this value to keep the new card directly above it.
/// </summary>
public sealed record CreatedCard
{
	/// <summary>The id of the card just created.</summary>
	[JsonPropertyName("id")]
	public required int Id { get; init; }

	/// <summary>
	/// True when an identical card was created moments ago and that card was
	/// returned instead of creating another. Absent/null on a genuine create.
	/// </summary>
	[JsonPropertyName("replayed")]
	public bool? Replayed { get; init; }
}

/// <summary>
/// Response of <see cref="AppModel.LoadMoreAddedAsync"/>: cards the agent
/// added within the window, newest first.
/// </summary>
public sealed record AddedList
{
	/// <summary>Cards the agent added, newest first. When the page was full, use <see cref="NextCursor"/> to fetch the next one.</summary>
	[JsonPropertyName("items")]
	public required List<AddedCard> Items { get; init; }

	/// <summary>
	/// Cursor for the next page. Absent/null on the last page. Pass it back
	/// verbatim to fetch the next page; the query must stay the same.
	/// </summary>
	[JsonPropertyName("next_cursor")]
	public string? NextCursor { get; init; }
}

/// <summary>A page of items.</summary>
public sealed record ItemsPage<T>
{
	/// <summary>The items of the page.</summary>
	[JsonPropertyName("items")]
	public required List<T> Items { get; init; }
}

/// <summary>Response of <see cref="AppModel.DeleteAccountAsync"/>: always <c>deleted: true</c>; a non-2xx response throws <see cref="ApiException"/> instead.</summary>
public sealed record AccountDeleted
{
	/// <summary>Always true on success (the account is gone).</summary>
	[JsonPropertyName("deleted")]
	public bool Deleted { get; init; }
}

/// <summary>Response of <see cref="AppModel.DeleteAsync"/>.</summary>
public sealed record DeletedAnswer
{
	/// <summary>The id of the deleted time entry.</summary>
	[JsonPropertyName("id")]
	public required int Id { get; init; }
}

/// <summary>
/// A card as returned by <see cref="AppModel.LoadTasksAsync"/>.
/// </summary>
public sealed record BoardCard
{
	/// <summary>The card id.</summary>
	[JsonPropertyName("id")]
	public required int Id { get; init; }

	/// <summary>The card's name.</summary>
	[JsonPropertyName("name")]
	public string Name { get; init; } = "";

	/// <summary>The owning project id.</summary>
	[JsonPropertyName("project_id")]
	public int? ProjectId { get; init; }

	/// <summary>The stage the card sits in.</summary>
	[JsonPropertyName("stage_id")]
	public int? StageId { get; init; }
}

/// <summary>
/// Response of <see cref="AppModel.LoadTasksAsync"/>: the agent's cards,
/// grouped by lane (stage).
/// </summary>
public sealed record Board
{
	/// <summary>The board's lanes, each holding its stages.</summary>
	[JsonPropertyName("lanes")]
	public required List<Lane> Lanes { get; init; }

	/// <summary>
	/// A lane of the board, holding its stages.
	/// </summary>
	public sealed record Lane
	{
		/// <summary>The lane's stages.</summary>
		[JsonPropertyName("stages")]
		public required List<LaneStage> Stages { get; init; }
	}

	/// <summary>
	/// A stage's slice of the board. When not every card is shown,
	/// <c>has_more</c> is <c>true</c>.
	/// </summary>
	public sealed record LaneStage
	{
		/// <summary>The stage id.</summary>
		[JsonPropertyName("stage_id")]
		public required int StageId { get; init; }

		/// <summary>The stage's cards.</summary>
		[JsonPropertyName("cards")]
		public required List<BoardCard> Cards { get; init; }

		/// <summary>True when the stage has more cards than shown.</summary>
		[JsonPropertyName("has_more")]
		public bool? HasMore { get; init; }
	}
}
