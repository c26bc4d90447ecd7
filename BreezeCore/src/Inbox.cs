/*
 * The notifications inbox as the server sends it: one page of rows, the unread count, and the
 * answer to a mark.
 */
namespace Breeze.Core;

/// <summary>One notification; what it points at decides where it opens.</summary>
public sealed record InboxItem
{
    public int Id { get; init; }
    /// <summary>True once read.</summary>
    public bool Marked { get; init; }
    public int? CardId { get; init; }
    public int? ProjectId { get; init; }
    public int? CommentId { get; init; }
    public int? RoomId { get; init; }
    public int? MessageId { get; init; }
    public int? NoteId { get; init; }
}

/// <summary>One page of notifications for a filter.</summary>
public sealed record InboxPage
{
    public List<InboxItem> Items { get; init; } = [];
    public bool? HasMore { get; init; }
    public int? UnreadCount { get; init; }
}

/// <summary>The number of unread notifications.</summary>
public sealed record UnreadCount
{
    public int Count { get; init; }
}

/// <summary>What marking one or all notifications gives back.</summary>
public sealed record MarkAnswer
{
    public int? UnreadCount { get; init; }
}
