/*
 * Describes one global search hit as an immutable record, filled by System.Text.Json through the
 * parameterless constructor and init properties.
 */
using System.Text.Json.Serialization;

namespace Breeze.Core;

// One hit in the global search. `Type` is the server's kind of hit. Everything else is optional:
// which members come back depends on the type (a page has `ProjectId`, a card has `Card`, a room
// has `RoomId`).
public sealed record SearchResult
{
    /// <summary>
    /// Starting Type at empty keeps it non-null when a hit arrives without a type; its Key then
    /// reads like "-5".
    /// </summary>
    public SearchResult() => Type = "";

    /// <summary>
    /// `with` copies go through this constructor, so a new property must be copied here too or
    /// `with` leaves it at its default.
    /// </summary>
    private SearchResult(SearchResult original)
    {
        Type = original.Type;
        ResultId = original.ResultId;
        Title = original.Title;
        Label = original.Label;
        Snippet = original.Snippet;
        Place = original.Place;
        ProjectId = original.ProjectId;
        Card = original.Card;
        RoomId = original.RoomId;
    }

    public string Type { get; init; }

    [JsonPropertyName("id")]
    public int ResultId { get; init; }

    public List<TextRun>? Title { get; init; }
    public string? Label { get; init; }
    public List<TextRun>? Snippet { get; init; }
    public List<string>? Place { get; init; }
    public int? ProjectId { get; init; }
    public CardRef? Card { get; init; }
    public int? RoomId { get; init; }

    // A stable identity for keying lists. Different kinds of hit have their own id spaces on the
    // server, so the type has to ride along.
    [JsonIgnore]
    public string Key => $"{Type}-{ResultId}";

    public sealed record CardRef
    {
        public int Id { get; init; }
        public int? ProjectId { get; init; }
        public string? Name { get; init; }
    }
}

/// <summary>A run of a hit's title or snippet; <see cref="Highlight"/> marks the part that matched the query.</summary>
public sealed record TextRun
{
    public string Text { get; init; } = "";
    public bool? Highlight { get; init; }
}
