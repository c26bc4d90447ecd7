/*
 * One page of search hits; Items starts empty, and HasMore is null when the response leaves it
 * out.
 */
namespace Breeze.Core;

public sealed record SearchPage
{
    public SearchPage() => Items = [];

    public List<SearchResult> Items { get; init; }
    public bool? HasMore { get; init; }
}
