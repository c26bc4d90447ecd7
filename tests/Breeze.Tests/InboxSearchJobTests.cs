/*
 * Checks the inbox, the unread count and search against the in-memory test server, with every test
 * signing in through the harness first. The harness starts that server with an inbox page size of
 * 2, so the first load shows two notifications and each LoadMoreInboxAsync adds up to two more.
 * The expected ids, paths and titles follow from the data the server starts with, so changing that
 * data changes these assertions. Opened links are read back from PlatformDouble.Opened.
 */
using Breeze.Core;

namespace Breeze.Tests;

public class InboxSearchJobTests : ServerTests
{
    [Fact]
    public async Task InboxLoadFilterAndLoadMore()
    {
        await SignInAsync();
        await Model.LoadInboxAsync();
        Assert.Equal([706, 705], Model.Inbox.Select(n => n.Id));
        Assert.True(Model.InboxHasMore);
        await Model.LoadMoreInboxAsync();
        // Two more pages of two bring the list down to 701, and after this third page InboxHasMore
        // turns false.
        await Model.LoadMoreInboxAsync();
        Assert.Equal([706, 705, 704, 703, 702, 701], Model.Inbox.Select(n => n.Id));
        Assert.False(Model.InboxHasMore);

        Model.InboxFilter = InboxFilter.Unread;
        // Reloading with the Unread filter replaces the list rather than appending to it: the
        // first page of two unread is 705 and 702, and OpenANotification needs one
        // LoadMoreInboxAsync to reach the third unread one.
        await Model.LoadInboxAsync();
        Assert.Equal([705, 702], Model.Inbox.Select(n => n.Id));
        Assert.True(Model.InboxLoaded && !Model.InboxFailed);
    }

    [Fact]
    public async Task MarkOneAndMarkAll()
    {
        await SignInAsync();
        Model.InboxFilter = InboxFilter.Unread;
        await Model.LoadInboxAsync();
        // Marking 705 read takes it out of the unread list at once, and the count drops from 3
        // (705, 702 and the unread one on the next page) to 2.
        await Model.SetReadAsync(Model.Inbox[0], true);
        Assert.Equal([702], Model.Inbox.Select(n => n.Id));
        Assert.Equal(2, Model.UnreadCount);

        Model.InboxFilter = InboxFilter.All;
        await Model.LoadInboxAsync();
        // Under the All filter an item marked unread stays in the list with Marked false, and the
        // count rises back from 2 to 3.
        await Model.SetReadAsync(Model.Inbox.Single(n => n.Id == 706), false);
        Assert.False(Model.Inbox.Single(n => n.Id == 706).Marked);
        Assert.Equal(3, Model.UnreadCount);

        await Model.MarkAllReadAsync();
        Assert.All(Model.Inbox, n => Assert.True(n.Marked));
        Assert.Equal(0, Model.UnreadCount);
        // Asking the server again still gives 0, so MarkAllReadAsync changed the server's data and
        // not only the loaded items.
        await Model.RefreshUnreadCountAsync();
        Assert.Equal(0, Model.UnreadCount);

        // A server that answers the mark with 204 and no body has still marked everything.
        await Model.SetReadAsync(Model.Inbox[0], false);
        // The unread mark just above leaves one unread item on the server for quiet to mark; the
        // NoContent handler empties only the answer whose path ends in notifications/mark_all.
        var quiet = NewModel(new NoContent("notifications/mark_all"));
        // NewModel hands quiet the same Tokens store that Model signed in with, which is why no
        // SignInAsync is called for it.
        await quiet.StartAsync();
        await quiet.LoadInboxAsync();
        await quiet.MarkAllReadAsync();
        Assert.Null(quiet.Problem);
        Assert.All(quiet.Inbox, n => Assert.True(n.Marked));
        Assert.Equal(0, quiet.UnreadCount);
    }

    [Fact]
    public async Task OpenANotification()
    {
        await SignInAsync();
        Model.InboxFilter = InboxFilter.Unread;
        await Model.LoadInboxAsync();
        await Model.LoadMoreInboxAsync();
        // Iterates over a copy, because each OpenAsync takes the opened item out of the unread
        // list, as Assert.Empty below shows.
        foreach (var item in Model.Inbox.ToList()) await Model.OpenAsync(item);
        // A task opens its card, a message opens its room message, and a comment opens its card
        // with a comment fragment; the fragment is appended because PathAndQuery leaves it out.
        Assert.Equal(["projects/2/cards/103", "messages/501/room_messages/401", "projects/1/cards/101#comment_201"],
            Platform.Opened.Select(u => u.PathAndQuery.TrimStart('/') + u.Fragment));
        Assert.Empty(Model.Inbox);
        Assert.Equal(0, Model.UnreadCount);
    }

    [Fact]
    public async Task UnreadCountFollowsTheServer()
    {
        await SignInAsync();
        // Marked defaults to false, so this adds one unread notification straight into the
        // server's data; 4 is the three unread ones plus this one, with no inbox load in between.
        Service.Data.Notifications.Add(new BreezeServer.Notification { Id = 800, UserId = 1, CardId = 101, ProjectId = 1 });
        await Model.RefreshUnreadCountAsync();
        Assert.Equal(4, Model.UnreadCount);
    }

    [Fact]
    public async Task SearchWithTypesAndOpenAResult()
    {
        await SignInAsync();
        var all = await Model.SearchAsync("login", new HashSet<string>());
        // An empty type set searches every kind, and each result's Key is its kind and id.
        Assert.Equal(["task-101", "comment-201", "note-301", "message-401"], all.Select(r => r.Key));
        // The surrounding spaces are trimmed, and the types task and project narrow the results to
        // the one task; its Title is split into runs, with the matched word highlighted.
        var tasks = await Model.SearchAsync(" login ", new HashSet<string> { "task", "project" });
        var hit = Assert.Single(tasks);
        Assert.Equal(["Fix ", "login"], hit.Title!.Select(r => r.Text));
        Assert.True(hit.Title![1].Highlight);
        Assert.Equal(["Website"], hit.Place);
        Assert.Empty(await Model.SearchAsync("  ", new HashSet<string>()));

        foreach (var result in all) Model.Open(result);
        Assert.Equal(["projects/1/cards/101", "projects/1/cards/101#comment_201", "projects/1/notes/301", "messages/501/room_messages/401"],
            Platform.Opened.Select(u => u.PathAndQuery.TrimStart('/') + u.Fragment));
        Model.OpenSearchInBreeze("fix login", ["task", "project"]);
        // The item types come out sorted, project before task, although they were passed task
        // first; the space is encoded as %20 and the brackets as %5B%5D.
        Assert.Equal("/search?q=fix%20login&items%5B%5D=project&items%5B%5D=task", Platform.Opened[^1].PathAndQuery);
    }
}
