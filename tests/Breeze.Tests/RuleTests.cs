/*
 * Tests rules that need no server: reading durations, clock times and days, reverting entry
 * drafts, their keys, and shifting a start past time away. StoreRules also checks that preferences
 * and tokens stored in files survive a reload, using a temporary folder that is deleted after each
 * test.
 */
using Breeze.Core;

namespace Breeze.Tests;

public class DurationRules
{
    /// <summary>
    /// A bare number such as 90 counts as minutes, but a decimal with a point or a comma counts as
    /// hours. 0.01h is 0.6 minutes and comes out as 1, not 0.
    /// </summary>
    [Theory]
    [InlineData("2:30", 150)]
    [InlineData(":30", 30)]
    [InlineData("1h30m", 90)]
    [InlineData("1h30", 90)]
    [InlineData("1.5h", 90)]
    [InlineData("1,5", 90)]
    [InlineData("90", 90)]
    [InlineData("0.01h", 1)]
    public void ParsesEveryForm(string text, int minutes) => Assert.Equal(minutes, Durations.Parse(text));

    /// <summary>
    /// These are refused: 60 in the minutes part, a third part, a unit with no number, two decimal
    /// points, words, and a value as large as 10000 hours.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1:60")]
    [InlineData("1:2:3")]
    [InlineData("h")]
    [InlineData("1.2.3h")]
    [InlineData("soon")]
    [InlineData("10000h")]
    public void RefusesWhatIsNotADuration(string text) => Assert.Null(Durations.Parse(text));
}

public class DateRules
{
    /// <summary>
    /// A lone hour means that hour on the clock, and a point can separate the minutes (9.15 is
    /// 555). pm adds twelve hours (9:30pm is 21×60+30 = 1290), while 12am is 0 and 12 PM stays at
    /// 720; the suffix may be a single letter, in either case, after a space.
    /// </summary>
    [Theory]
    [InlineData("09:30", 570)]
    [InlineData("9", 540)]
    [InlineData("9.15", 555)]
    [InlineData("9:30pm", 1290)]
    [InlineData("9p", 1260)]
    [InlineData("12am", 0)]
    [InlineData("12 PM", 720)]
    public void ReadsClockTimes(string text, int minutes) => Assert.Equal(minutes, Dates.TimeOfDay(text));

    /// <summary>
    /// An hour over 12 with a suffix is refused, 24 is beyond the 24-hour range, and 75 is not a
    /// valid minute.
    /// </summary>
    [Theory]
    [InlineData("13pm")]
    [InlineData("24")]
    [InlineData("9:75")]
    [InlineData("nine")]
    public void RefusesImpossibleTimes(string text) => Assert.Null(Dates.TimeOfDay(text));

    [Fact]
    public void ADayIsTheDayAsWrittenAndNothingElse()
    {
        Assert.Equal(new DateTime(2026, 5, 14), Dates.Day("2026-05-14"));
        Assert.Equal(DateTimeKind.Unspecified, Dates.Day("2026-05-14")!.Value.Kind);
        Assert.Null(Dates.Day("2026-05-14T10:00:00Z"));
        Assert.Null(Dates.Day(null));
    }
}

public class DraftRules
{
    /// <summary>
    /// Builds a FieldSet in positional order; day and time are the same in every case unless a test
    /// passes them.
    /// </summary>
    static EntryDraft.FieldSet Set(string note, int? project, int? task, bool billable = true, string day = "2026-05-14", string time = "1:00")
        => new(note, project, task, billable, day, time);

    [Fact]
    public void RevertingTakesBackOnlyWhatTheServerStillHoldsAsSent()
    {
        var before = Set("a", 1, 10, billable: true);
        var sent = Set("b", 2, 20, billable: false);
        // Since the send, the note was changed again; project, task and billable were not.
        var saved = Set("c", 2, 20, billable: false);
        var result = EntryDraft.Reverting(saved, sent, before);
        Assert.Equal(Set("c", 1, 10, billable: true), result);
    }

    [Fact]
    public void ProjectAndTaskGoBackOnlyTogether()
    {
        var before = Set("a", 1, 10);
        var sent = Set("a", 2, 20);
        // The project still matches the sent 2, but the task is 30 instead of 20, so neither goes
        // back and the result equals saved.
        var saved = Set("a", 2, 30);   // the task moved on after the send
        Assert.Equal(saved, EntryDraft.Reverting(saved, sent, before));
    }

    [Fact]
    public void APickedDayStaysAndPickingTodayFollowsTheCalendar()
    {
        var draft = new TimeDraft { Note = "call" };
        var yesterday = DateTime.Today.AddDays(-1);
        // Yesterday at 15:00 is cut to midnight by HoldDay, and the later Note edit does not move
        // it; the EntryKey ends with that day's string.
        draft.Day = yesterday.AddHours(15);
        draft.HoldDay();
        draft.Note = "call back";
        Assert.Equal(yesterday, draft.Day);
        Assert.EndsWith(Dates.DayString(yesterday), draft.EntryKey);
        draft.Day = DateTime.Today;
        draft.HoldDay();
        Assert.Equal(DateTime.Today, draft.Day);
    }

    [Fact]
    public void TheEntryKeyChangesWithWhatIsTyped()
    {
        var draft = new TimeDraft { Note = "call", TimeText = "1h" };
        var key = draft.EntryKey;
        // Spaces around the time text do not change the key, but changing Billable does.
        draft.TimeText = " 1h ";
        Assert.Equal(key, draft.EntryKey);
        draft.Billable = false;
        Assert.NotEqual(key, draft.EntryKey);
    }
}

public class AwayRules
{
    static readonly DateTimeOffset Noon = new(2026, 5, 14, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(-120, -60)]  // started before the time away: moves on by all of it
    [InlineData(30, 60)]     // started inside it: moves to the return
    [InlineData(90, 90)]     // started after the return: stays
    public void StartWithoutAway(int startedMinutes, int expectedMinutes)
    {
        // Time away runs from 12:00 to 13:00, so a start at 10:00 moves to 11:00, a start at 12:30
        // moves to 13:00, and a start at 13:30 stays.
        var shifted = AppModel.StartWithoutAway(Noon.AddMinutes(startedMinutes), Noon, Noon.AddHours(1));
        Assert.Equal(Noon.AddMinutes(expectedMinutes), shifted);
    }
}

public class StoreRules : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose afterwards, so each test gets
    /// its own empty folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("breeze-tests").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void PreferencesSurviveAReload()
    {
        var path = Path.Combine(folder, "settings.json");
        // No save is called: each setter writes to the file, since the second Preferences reads
        // the values back from the same path.
        var preferences = new Preferences(new FileSettings(path))
        {
            AwayMinutes = 0,
            Accent = AccentChoice.Orange,
            TrackTimeShortcut = false,
            TrackTimeKeys = "ctrl+alt+84",
            HiddenTabs = new HashSet<string> { "time", "inbox" },
            LastProjectId = 7,
        };
        // Setting the value back to null must also reach the file, because the reload expects null
        // rather than 7.
        preferences.LastProjectId = null;

        var again = new Preferences(new FileSettings(path));
        Assert.Equal(0, again.AwayMinutes);
        Assert.Equal(AccentChoice.Orange, again.Accent);
        Assert.False(again.TrackTimeShortcut);
        // NewTaskShortcut was never set, so it reads back its default of true.
        Assert.True(again.NewTaskShortcut);
        Assert.Equal("ctrl+alt+84", again.TrackTimeKeys);
        Assert.True(again.HiddenTabs.SetEquals(["inbox", "time"]));
        Assert.Null(again.LastProjectId);
        // HiddenTabs is stored as a single string, sorted and joined with commas, whatever order
        // the set was built in.
        Assert.Contains("\"inbox,time\"", File.ReadAllText(path));
    }

    [Fact]
    public void AMalformedSettingsFileStartsEmpty()
    {
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, "{ not json");
        // An unparsable file raises no exception; the settings fall back to their defaults, where
        // AwayMinutes is 10.
        Assert.Equal(10, new Preferences(new FileSettings(path)).AwayMinutes);
    }

    [Fact]
    public void TokensSurviveARestartUntilSignOut()
    {
        // The tokens folder does not exist yet, so Save has to create it; with encrypt false the
        // file holds plain JSON.
        var path = Path.Combine(folder, "tokens", "tokens.json");
        var pair = new TokenPair("access", "refresh", new DateTimeOffset(2026, 5, 14, 12, 0, 0, TimeSpan.Zero));
        new FileTokenStore(path, encrypt: false).Save(pair);
        Assert.Equal(pair, new FileTokenStore(path, encrypt: false).Load());

        // Clear leaves a .signed-out marker beside the file; while the marker is there, Load
        // treats a token file written afterwards as signed out and deletes it.
        new FileTokenStore(path, encrypt: false).Clear();
        Assert.True(File.Exists(path + ".signed-out"));
        // A token file that comes back after the sign-out still reads as signed out.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(pair, Json.Options));
        Assert.Null(new FileTokenStore(path, encrypt: false).Load());
        Assert.False(File.Exists(path));

        // Signing in again lifts the marker.
        new FileTokenStore(path, encrypt: false).Save(pair);
        Assert.False(File.Exists(path + ".signed-out"));
        Assert.Equal(pair, new FileTokenStore(path, encrypt: false).Load());
    }

    [Fact]
    public void AnUnreadableTokenFileIsSignedOut()
    {
        var path = Path.Combine(folder, "tokens.json");
        // An empty token file reads as null, with no exception.
        File.WriteAllText(path, "");
        Assert.Null(new FileTokenStore(path, encrypt: false).Load());
    }
}
