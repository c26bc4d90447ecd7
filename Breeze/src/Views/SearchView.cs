/*
 * The Search side: the query box with the types picker, and the results of SearchAsync with their
 * place and snippet, the words that matched marked. A result opens on the web; the footer opens the
 * same search in the web app. A search runs a moment after the typing stops, and again when the
 * types change.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Documents;

namespace Breeze.Views;

internal sealed class SearchView : SideView
{
    /// <summary>The kinds of result the types picker offers: the key the service knows, and its label.</summary>
    public static readonly IReadOnlyList<(string, string)> Types =
        [("task", "Tasks"), ("project", "Projects"), ("comment", "Comments"), ("note", "Notes"), ("message", "Messages")];

    readonly ListView listView;
    readonly KeyedList list;
    readonly TextBox query;
    readonly Ui.Choice types = new("Search in", "\uE71C");
    readonly Ui.TextTie queryTie = new();
    readonly Footer footer;
    readonly Grid empty = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
    IReadOnlyList<SearchResult> results = [];
    string searched = "";
    CancellationTokenSource? pending;

    public SearchView(PanelRoot root) : base(root)
    {
        listView = Ui.List();
        list = new(listView);
        query = Ui.Field("Search Breeze");
        query.TextChanged += (_, _) =>
        {
            if (queryTie.Typed(query.Text)) Model.SearchQuery = query.Text;
        };
        query.OnEnter(() => _ = SearchAsync(0));
        Root.Attach(PickerKind.SearchTypes, types.Button);

        var header = Ui.Columns(8, "*", "auto");
        header.Margin = new(12, 8, 12, 4);
        header.Children.Add(query.At(0));
        header.Children.Add(types.Button.At(1));
        listView.Header = header;
        Children.Add(listView);
        Children.Add(empty);

        footer = new Footer(root, new Border(), "Open search in Breeze",
            () => Model.OpenSearchInBreeze(Model.SearchQuery.Trim(), Model.SearchTypes));
        Grid.SetRow(footer, 1);
        Children.Add(footer);
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
    }

    public override Control? MainField => query;

    string Key => Model.SearchQuery.Trim() + "|" + string.Join(",", Model.SearchTypes.Order());

    /// <summary>Searches once the query and types have stayed the same for a moment.</summary>
    async Task SearchAsync(int wait)
    {
        pending?.Cancel();
        var cancel = pending = new CancellationTokenSource();
        var key = Key;
        searched = key;
        try
        {
            await Task.Delay(wait, cancel.Token);
            var found = await Model.SearchAsync(Model.SearchQuery, Model.SearchTypes);
            if (cancel.IsCancellationRequested) return;
            results = found;
            Refresh();
        }
        catch (OperationCanceledException) { }
    }

    public override void Refresh()
    {
        queryTie.Show(query, Model.SearchQuery);
        types.Set(Model.SearchTypes.Count == 0 ? null : string.Join(", ", Types.Where(t => Model.SearchTypes.Contains(t.Item1)).Select(t => t.Item2)), "All");
        if (Key != searched) _ = SearchAsync(300);

        foreach (var result in results)
            list.Add(result.Key, result, () => Row(result));
        list.Commit();
        footer.Refresh();
        empty.Children.Clear();
        if (results.Count == 0)
            empty.Children.Add(Model.SearchQuery.Trim().Length == 0
                ? Ui.EmptyState("\uE721", "Search tasks, projects, comments, notes and messages")
                : Ui.EmptyState("\uE721", "Nothing found", "Try other words, or search in more places."));
    }

    ListViewItem Row(SearchResult result)
    {
        var title = Ui.Text("", 14);
        Runs(title, result.Title, result.Label ?? result.Type);
        var lines = Ui.Column(2, title, Ui.PlaceText(result.Place ?? []));
        if (result.Snippet is { Count: > 0 } snippet)
        {
            var text = Ui.Text("", 12, color: Theme.Secondary, lines: 2);
            Runs(text, snippet, "");
            lines.Children.Add(text);
        }
        var grid = Ui.Columns(10, "*", "auto");
        grid.Children.Add(lines.At(0));
        grid.Children.Add(Ui.Caption(result.Label ?? result.Type).At(1));
        var item = Ui.Item(grid, () => Model.Open(result));
        AutomationProperties.SetName(item, $"{string.Concat((result.Title ?? []).Select(r => r.Text))}, {result.Label ?? result.Type}");
        return item;
    }

    /// <summary>The runs of a title or snippet, the matched ones in bold on the highlight colour.</summary>
    static void Runs(TextBlock block, IReadOnlyList<TextRun>? runs, string fallback)
    {
        if (runs is not { Count: > 0 }) { block.Text = fallback; return; }
        foreach (var run in runs)
        {
            var inline = new Run { Text = run.Text };
            if (run.Highlight == true) inline.FontWeight = FontWeights.SemiBold;
            block.Inlines.Add(inline);
        }
        block.TextHighlighters.Add(Highlighter(block, runs));
    }

    static TextHighlighter Highlighter(TextBlock block, IReadOnlyList<TextRun> runs)
    {
        var highlighter = new TextHighlighter { Background = Theme.Highlight };
        var at = 0;
        foreach (var run in runs)
        {
            if (run.Highlight == true) highlighter.Ranges.Add(new TextRange { StartIndex = at, Length = run.Text.Length });
            at += run.Text.Length;
        }
        return highlighter;
    }
}
