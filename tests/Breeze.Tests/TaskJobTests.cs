/*
 * These tests add tasks through the model's draft and check the card the service stores. They
 * cover full details, a partial failure retried on the same card, validation before anything is
 * sent, and switching projects, which prunes the draft. They also cover paging of just-added
 * cards, opening and copying card links, and listing and searching a board's tasks.
 * FillEveryDetail fills a draft valid for project 1 that several tests then change.
 */
using System.Collections.Immutable;
using Breeze.Core;

namespace Breeze.Tests;

public class TaskJobTests : ServerTests
{
    /// <summary>
    /// This sets the destination to project 1's second swimlane and stage, checked later as 22 and
    /// 12, and fills every field. The padded name and the multi-line description with angle
    /// brackets exercise trimming and escaping.
    /// </summary>
    void FillEveryDetail()
    {
        var website = Model.FindProject(1)!;
        Model.SetDestination(website, website.Swimlanes[1], website.Stages[1]);
        var draft = Model.Draft;
        draft.Name = " Launch checklist ";
        draft.Description = "Check links\nCheck <forms>";
        draft.AssigneeIds = [1, 2];
        draft.SubscriberIds = [2];
        draft.StartDate = new DateTime(2026, 12, 21);
        draft.DueDate = new DateTime(2026, 12, 24);
        // DueTime is minutes after midnight: 17 * 60 = 1020, which is 17:00, combined with DueDate
        // as local time in the check on the stored due value.
        draft.DueTime = 17 * 60;
        draft.StatusId = 2;
        draft.TagNames = ["urgent", "launch"];
        draft.EstimateMinutes = 90;
        draft.Color = "#f97316";
        // Custom values are keyed by field id. The validation test shows field 1 must be a number.
        draft.CustomValues = ImmutableDictionary<int, string>.Empty.Add(1, "1500").Add(2, "2026-12-24");
    }

    [Fact]
    public async Task AddATaskWithEveryDetail()
    {
        await SignInAsync();
        FillEveryDetail();
        await Model.AddTaskAsync();

        Assert.Null(Model.Draft.Problem);
        var card = Service.Data.Cards.Single(c => c.Id == Model.JustAddedId);
        Assert.Equal(("Launch checklist", 1, 12, 22), (card.Name, card.ProjectId, card.StageId, card.SwimlaneId));
        // Each description line becomes its own paragraph, and < and > are HTML-escaped.
        Assert.Equal("<p>Check links</p><p>Check &lt;forms&gt;</p>", card.Description);
        Assert.Equal([1, 2], card.MemberIds);
        Assert.Equal([2], card.SubscriberIds);
        Assert.Equal("2026-12-21", card.Start);
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 24, 17, 0, 0)), DateTimeOffset.Parse(card.Due!));
        Assert.Equal((2, 90, "#f97316"), (card.StatusId, card.Estimate, card.Color));
        // Tags come back ordered by name, each carrying the colour the service gives it.
        Assert.Equal([("launch", "grey"), ("urgent", "red")], card.Tags.Select(t => (t.Name, t.Color)));
        Assert.Equal("1500", card.CustomValues[1]);
        Assert.Equal("Launch checklist", Model.Added[0].Name);
        Assert.Equal("Website › Build › Doing", Model.Added[0].Place);
        // Cleared for the next task, which goes to the same place.
        Assert.Equal(("", 1, 12), (Model.Draft.Name, Model.Draft.ProjectId, Model.Draft.StageId));
        Assert.Equal(1, Model.FocusRequest);
    }

    [Fact]
    public async Task ARetryAfterAFailedDetailSendsOnlyWhatFailed()
    {
        await SignInAsync();
        FillEveryDetail();
        // Person 99 is not on the team, so the card is created but its people fail. The draft
        // keeps AddedCardId, so the retry patches that card and no second card appears.
        Model.Draft.AssigneeIds = [1, 99];
        await Model.AddTaskAsync();
        Assert.Equal("Added, but not saved: people (There is no person 99 on this team.). Try again.", Model.Draft.Problem);
        var id = Model.Draft.AddedCardId;
        Assert.NotNull(id);

        Model.Draft.AssigneeIds = [1];
        await Model.AddTaskAsync();
        Assert.Null(Model.Draft.Problem);
        Assert.Single(Service.Data.Cards, c => c.Name == "Launch checklist");
        Assert.Equal([1], Service.Data.Cards.Single(c => c.Id == id).MemberIds);
        Assert.Null(Model.Draft.AddedCardId);
    }

    [Fact]
    public async Task ATaskNeedsAPlaceAndValidFields()
    {
        await SignInAsync();
        Model.Draft.Name = "Nowhere";
        await Model.AddTaskAsync();
        Assert.Equal("Choose where the task goes first.", Model.Draft.Problem);

        FillEveryDetail();
        // SetItem swaps only field 1 for a non-number. The error names the field, and no card is
        // created.
        Model.Draft.CustomValues = Model.Draft.CustomValues.SetItem(1, "lots");
        await Model.AddTaskAsync();
        Assert.Equal("Budget: a number.", Model.Draft.Problem);
        Assert.DoesNotContain(Service.Data.Cards, c => c.Name == "Launch checklist");
    }

    [Fact]
    public async Task AnotherProjectDropsWhatDoesNotFitIt()
    {
        await SignInAsync();
        FillEveryDetail();
        // Switching to project 2 moves the stage to 14, clears the swimlane and status, keeps only
        // custom field 2, and remembers the project as LastProjectId.
        Model.SetDraftProject(Model.FindProject(2)!);
        Assert.Equal((2, 14, (int?)null), (Model.Draft.ProjectId, Model.Draft.StageId, Model.Draft.SwimlaneId));
        Assert.Equal([2], Model.Draft.CustomValues.Keys);
        Assert.Null(Model.Draft.StatusId);
        Assert.Equal(2, Model.Preferences.LastProjectId);
        // Jo is not on the Website board.
        Model.Draft.AssigneeIds = [1, 3];
        // Moving back to the Website board drops assignee 3 and keeps 1.
        Model.SetDraftProject(Model.FindProject(1)!);
        Assert.Equal([1], Model.Draft.AssigneeIds);
    }

    [Fact]
    public async Task LoadMoreAddedCards()
    {
        await SignInAsync();
        var website = Model.FindProject(1)!;
        Model.SetDestination(website, null, website.Stages[0]);
        // After five adds, Added lists the newest four first. LoadMoreAddedAsync fetches "One",
        // and the null AddedCursor shows nothing is left.
        foreach (var name in new[] { "One", "Two", "Three", "Four", "Five" })
        {
            Model.Draft.Name = name;
            await Model.AddTaskAsync();
        }
        Assert.Equal(["Five", "Four", "Three", "Two"], Model.Added.Select(c => c.Name));
        await Model.LoadMoreAddedAsync();
        Assert.Equal(["Five", "Four", "Three", "Two", "One"], Model.Added.Select(c => c.Name));
        Assert.Null(Model.AddedCursor);
    }

    [Fact]
    public async Task OpenAndCopyATaskLink()
    {
        await SignInAsync();
        var website = Model.FindProject(1)!;
        Model.SetDestination(website, null, website.Stages[0]);
        Model.Draft.Name = "Linked";
        await Model.AddTaskAsync();
        var added = Model.Added[0];
        Model.Open(added);
        Model.CopyLink(added);
        // Links resolve against Base as projects/{project}/cards/{id}. Platform records the opened
        // Uri and the copied string.
        var url = new Uri(Base, $"projects/1/cards/{added.Id}");
        Assert.Equal([url], Platform.Opened);
        Assert.Equal([url.ToString()], Platform.Copied);
    }

    [Fact]
    public async Task TasksOfABoardAndLookup()
    {
        await SignInAsync();
        await Model.LoadTasksAsync(1);
        // Board 1's tasks are expected in the order 102 then 101.
        Assert.Equal([102, 101], Model.ProjectTasks[1].Select(c => c.Id));
        // The search ignores case, since "LOGIN" finds "Fix login". The projectId filter limits
        // results to project 2, which has no match.
        var found = await Model.FindTasksAsync("LOGIN");
        Assert.Equal(("Fix login", "Website"), (found.Single().Name, found.Single().ProjectName));
        Assert.Empty(await Model.FindTasksAsync("login", projectId: 2));
    }
}
