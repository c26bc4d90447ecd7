/*
 * The Inbox side: the filter (All or Unread) and Mark all read above the notifications, newest
 * first, loaded a page at a time. A row opens its notification on the web, which marks it read; its
 * button and menu mark it read or unread.
 */
using Microsoft.UI.Text;

namespace Breeze.Views;

internal sealed class InboxView : SideView
{
    readonly ListView listView;
    readonly KeyedList list;
    readonly SelectorBar filter = new();
    readonly Grid empty = new() { IsHitTestVisible = false };
    bool updating, loaded;

    public InboxView(PanelRoot root) : base(root)
    {
        listView = Ui.List();
        list = new(listView);

        foreach (var (choice, title) in new[] { (InboxFilter.All, "All"), (InboxFilter.Unread, "Unread") })
            filter.Items.Add(new SelectorBarItem { Text = title, Tag = choice });
        filter.SelectionChanged += (_, _) =>
        {
            if (updating || filter.SelectedItem?.Tag is not InboxFilter chosen || chosen == Model.InboxFilter) return;
            Model.InboxFilter = chosen;
            _ = Model.LoadInboxAsync();
        };
        var header = Ui.Columns(8, "*", "auto");
        header.Margin = new(8, 4, 8, 0);
        header.Children.Add(filter.At(0));
        header.Children.Add(Ui.Subtle("\uE8FB", "Mark all read", () => Model.MarkAllReadAsync()).At(1));
        listView.Header = header;

        LoadWhenNear(listView,
            () => Model.InboxHasMore && !Model.InboxLoadingMore && !Model.InboxMoreFailed,
            Model.LoadMoreInboxAsync);
        Children.Add(listView);
        empty.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(empty);
    }

    public override void Refresh()
    {
        // Each time the inbox is opened, its first page is read again.
        if (!loaded)
        {
            loaded = true;
            _ = Model.LoadInboxAsync();
        }
        updating = true;
        filter.SelectedItem = filter.Items.FirstOrDefault(i => Equals(i.Tag, Model.InboxFilter));
        updating = false;

        foreach (var item in Model.Inbox)
            list.Add($"note-{item.Id}", (item, Model.FindProject(item.ProjectId)?.Name), () => Row(item));
        if (Model.InboxHasMore)
            list.Add($"more-{Model.Inbox.Count}", Model.InboxMoreFailed, () => TimeView.MoreRow(Model.InboxMoreFailed, () =>
            {
                Model.InboxMoreFailed = false;
                _ = Model.LoadMoreInboxAsync();
            }));
        list.Commit();

        var state = Model.InboxFailed ? ("\uE783", "The inbox did not load", "Check your connection; it loads again when you come back to the inbox.")
            : Model.InboxLoaded && Model.Inbox.Count == 0 ? ("\uE8FB", Model.InboxFilter == InboxFilter.Unread ? "Nothing unread" : "No notifications", (string?)null)
            : default;
        empty.Children.Clear();
        if (state.Item2 is { } title) empty.Children.Add(Ui.EmptyState(state.Item1, title, state.Item3));
    }

    ListViewItem Row(InboxItem item)
    {
        var (what, glyph) = item switch
        {
            { CommentId: not null } => ("New comment", "\uE8BD"),
            { MessageId: not null } => ("New message", "\uE8F2"),
            { NoteId: not null } => ("Note", "\uE70B"),
            { CardId: not null } => ("Task update", "\uE73A"),
            _ => ("Notification", "\uEA8F"),
        };
        var grid = Ui.Columns(10, "auto", "auto", "*", "auto");
        grid.Children.Add((item.Marked ? Ui.EmptyDot(8) : Ui.Dot(Theme.AccentBrush, 8)).At(0));
        grid.Children.Add(Ui.Icon(glyph, 14, Theme.Secondary).At(1));
        var place = new[] { Model.FindProject(item.ProjectId)?.Name ?? "", item.CardId is { } card ? $"Task #{card}" : "",
            item.RoomId is { } room ? $"Room #{room}" : "" };
        grid.Children.Add(Ui.Column(0,
            Ui.Text(what, 14, item.Marked ? FontWeights.Normal : FontWeights.SemiBold),
            Ui.PlaceText(place)).At(2));
        var toggle = item.Marked ? "Mark as unread" : "Mark as read";
        grid.Children.Add(Ui.Subtle(item.Marked ? "\uE715" : "\uE8C3", toggle, () => Model.SetReadAsync(item, !item.Marked)).At(3));
        var row = Ui.Item(grid, (System.Action)(() => _ = Model.OpenAsync(item)));
        var menu = new MenuFlyout();
        menu.Items.Add(Ui.MenuItem("Open in Breeze", () => Model.OpenAsync(item), glyph: "\uE8A7"));
        menu.Items.Add(Ui.MenuItem(toggle, () => Model.SetReadAsync(item, !item.Marked)));
        menu.Items.Add(Ui.MenuItem("Mark all read", () => Model.MarkAllReadAsync(), glyph: "\uE8FB"));
        row.ContextFlyout = menu;
        AutomationProperties.SetName(row, $"{what}, {string.Join(", ", place.Where(p => p.Length > 0))}{(item.Marked ? "" : ", unread")}");
        return row;
    }

    public override void Detach()
    {
        loaded = false;
        list.Reset();
    }
}
