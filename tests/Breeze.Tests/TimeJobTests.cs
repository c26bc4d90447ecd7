/*
 * These tests cover time tracking against the test service. They start timers on a task, a project
 * or nothing, then stop and continue them. They edit an entry and watch a rejected edit roll back,
 * delete an entry, log a fixed duration, and check form validation. They also cut away time from a
 * running timer, send the running note and page older entries. Today is a day string compared with
 * entries' LoggedDate.
 */
using Breeze.Core;

namespace Breeze.Tests;

public class TimeJobTests : ServerTests
{
    /// <summary>
    /// Computed once when the class is first used, in the same format Dates gives LoggedDate.
    /// </summary>
    static readonly string Today = Dates.DayString(DateTime.Today);

    [Fact]
    public async Task StartATimerOnATaskOnAProjectOnNothing()
    {
        await SignInAsync();
        // With no TimeText, a submit starts a timer instead of logging time. A task target carries
        // its project 1 and stays billable.
        Model.SetTimeTask(new TaskRef(101, "Fix login", 1));
        await Model.SubmitTimeDraftAsync();
        Model.SetTimeProject(Model.FindProject(2));
        Model.TimeDraft.Note = "Planning";
        // The project-2 timer comes back not billable. The draft is cleared after that submit, so
        // the third submit starts a timer on nothing with an empty note.
        await Model.SubmitTimeDraftAsync();
        await Model.SubmitTimeDraftAsync();

        Assert.Equal(3, Model.Running.Count);
        Assert.Contains(Model.Running, e => e.Card?.Id == 101 && e.Project?.Id == 1 && !e.Notbillable);
        Assert.Contains(Model.Running, e => e.Card == null && e.Project?.Id == 2 && e.Notbillable && e.Description == "Planning");
        Assert.Contains(Model.Running, e => e.Card == null && e.Project == null);
        Assert.All(Model.Running, e => Assert.Equal(Today, e.LoggedDate));
        Assert.Equal("", Model.TimeDraft.Note);
    }

    [Fact]
    public async Task StopMovesTheTimerIntoTheList()
    {
        await SignInAsync();
        await Model.StartTimerAsync(new TimeTarget.OnTask(101, "Fix login", 1, "Website"));
        var running = Assert.Single(Model.Running);
        // Stopping removes the timer from Running and keeps it, no longer running, under the first
        // day, headed "Today".
        await Model.StopAsync(running);
        Assert.Empty(Model.Running);
        Assert.False(Entry(running.Id).IsRunning);
        Assert.Equal("Today", Model.Days[0].Heading);
    }

    [Fact]
    public async Task ContinueStartsTheSameWorkAgain()
    {
        await SignInAsync();
        // Entry 603 is task 103 on project 2, not billable. Continuing starts one new timer with
        // that same target and billing.
        await Model.ContinueEntryAsync(Entry(603));
        var running = Assert.Single(Model.Running);
        Assert.Equal((103, 2, true), (running.Card!.Id, running.Project!.Id, running.Notbillable));
    }

    [Fact]
    public async Task EditAnEntry()
    {
        await SignInAsync();
        Model.OpenEntry(601);
        var draft = Model.EntryDraft!;
        draft.Note = "Login fix";
        // "2h" is stored as 120 minutes. Billable false is stored as Notbillable true, and task
        // 103 brings project 2 with it.
        draft.Day = new DateTime(2026, 12, 11);
        draft.TimeText = "2h";
        draft.Billable = false;
        Model.SetEntryTask(new TaskRef(103, "Push notifications", 2));
        await Model.SaveTypedAsync();

        var saved = Service.Data.TimeEntries.Single(e => e.Id == 601);
        Assert.Equal(("Login fix", "2026-12-11", 120, true, 103, 2),
            (saved.Description, saved.LoggedDate, saved.Minutes, saved.Notbillable, saved.CardId, saved.ProjectId));
        Assert.Equal("Login fix", Entry(601).Description);
        // A successful save closes the editor, so EditingEntryId is null.
        Assert.Null(Model.EditingEntryId);

        Model.OpenEntry(601);
        // Choosing only a project clears the task, so CardId is null and ProjectId is 1.
        Model.SetEntryProject(Model.FindProject(1));
        await Model.SaveTypedAsync();
        saved = Service.Data.TimeEntries.Single(e => e.Id == 601);
        Assert.Equal((null, 1), (saved.CardId, saved.ProjectId));
    }

    [Fact]
    public async Task AFailedEditIsTakenBack()
    {
        await SignInAsync();
        Model.OpenEntry(601);
        // No save is awaited here. The test polls up to 100 times at 50 ms, about 5 s, until the
        // rejected task 999 rolls back to 101, while the note typed meanwhile survives.
        Model.SetEntryTask(new TaskRef(999, "Gone", 1));
        var draft = Model.EntryDraft!;
        draft.Note = "typed meanwhile";
        for (var wait = 0; wait < 100 && draft.Saved.TaskId != 101; wait++) await Task.Delay(50);
        Assert.Equal((101, 1), (draft.Saved.TaskId, draft.Saved.ProjectId));
        Assert.Equal("That task does not exist.", Model.Problem);
        Assert.Equal(101, Service.Data.TimeEntries.Single(e => e.Id == 601).CardId);
        Assert.Equal("typed meanwhile", draft.Note);
    }

    [Fact]
    public async Task DeleteAnEntry()
    {
        await SignInAsync();
        await Model.DeleteAsync(Entry(602));
        Assert.DoesNotContain(Model.Entries, e => e.Id == 602);
        Assert.DoesNotContain(Service.Data.TimeEntries, e => e.Id == 602);
    }

    [Fact]
    public async Task LogTime()
    {
        await SignInAsync();
        Model.SetTimeTask(new TaskRef(101, "Fix login", 1));
        // "1:30" is 90 minutes and the note is trimmed. Given a time, the submit logs a finished
        // entry for today, starts no timer and clears TimeText.
        Model.TimeDraft.TimeText = "1:30";
        Model.TimeDraft.Note = " Review ";
        await Model.SubmitTimeDraftAsync();

        var logged = Model.Entries.Single(e => e.LoggedDate == Today);
        Assert.Equal((90, "Review", 101), (logged.Minutes, logged.Description, logged.Card!.Id));
        Assert.Empty(Model.Running);
        Assert.Equal(90, Model.TodayMinutes);
        Assert.Equal("", Model.TimeDraft.TimeText);
    }

    [Fact]
    public async Task TheFormSaysWhatIsWrongAndSendsNothing()
    {
        await SignInAsync();
        var entries = Service.Data.TimeEntries.Count;
        Model.SetTimeTask(new TaskRef(101, "Fix login", 1));
        // An unparsable time and then a missing task each set a draft problem, and the service's
        // entry count stays the same.
        Model.TimeDraft.TimeText = "soon";
        await Model.SubmitTimeDraftAsync();
        Assert.Equal("Type the time as 1:30, 90m or 1.5h.", Model.TimeDraft.Problem);

        Model.SetTimeTask(null);
        Model.TimeDraft.TimeText = "1h";
        await Model.SubmitTimeDraftAsync();
        Assert.Equal("Logged time needs a task.", Model.TimeDraft.Problem);
        Assert.Equal(entries, Service.Data.TimeEntries.Count);
    }

    [Fact]
    public async Task RemoveAwayTimeFromRunningTimers()
    {
        await SignInAsync();
        await Model.StartTimerAsync(TimeTarget.Nothing);
        var now = DateTimeOffset.UtcNow;
        // The timer's started_at is set directly to two hours ago. Removing the 30-minute away
        // span from 60 to 30 minutes ago moves the start to 90 minutes ago. The ±1 s range allows
        // for clock drift between the two now readings.
        await Model.UpdateAsync(Model.Running[0], new() { ["started_at"] = Dates.Iso(now.AddHours(-2)) });
        var missed = await Model.RemoveAwayTimeAsync(new AwayTime(now.AddMinutes(-60), now.AddMinutes(-30)));
        Assert.Empty(missed);
        var started = Model.Running[0].StartedAt!.Value;
        Assert.InRange((started - now.AddMinutes(-90)).TotalSeconds, -1, 1);
    }

    [Fact]
    public async Task TheRunningNoteIsSent()
    {
        await SignInAsync();
        await Model.StartTimerAsync(TimeTarget.Nothing);
        var running = Model.Running[0];
        // RunningNote pairs the entry id with its text, and SaveTypedAsync sends the trimmed text
        // both locally and to the service.
        Model.RunningNote = (running.Id, " Writing the report ");
        await Model.SaveTypedAsync();
        Assert.Equal("Writing the report", Model.Running[0].Description);
        Assert.Equal("Writing the report", Service.Data.TimeEntries.Single(e => e.Id == running.Id).Description);
    }

    [Fact]
    public async Task LoadMoreEntries()
    {
        await SignInAsync();
        Assert.NotNull(Model.NextCursor);
        // While NextCursor is set, the last day is not marked Complete. Loading the final page
        // fills it in, clears the cursor and completes the day.
        Assert.False(Model.Days[^1].Complete);
        await Model.LoadMoreEntriesAsync();
        Assert.Equal([602, 601, 603, 605, 604, 606], Model.Entries.Select(e => e.Id));
        Assert.Null(Model.NextCursor);
        Assert.True(Model.Days[^1].Complete);
    }
}
