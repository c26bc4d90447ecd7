/*
 * Holds all client state for one signed-in session and the operations that change it: sign-in and
 * sign-out, the time list with its running timers, editing and deleting entries, logging time,
 * adding cards with details, the inbox and search. Every network call goes through a single
 * ApiClient. Each async operation records api.Generation before it awaits and, through IsCurrent,
 * discards its result if the session changed or the user signed out in the meantime. Reads of the
 * time list are numbered with timeLoadId and timeRefreshes, so a write that lands during a read
 * causes a second read instead of leaving a stale list on screen. Edits to an entry are chained
 * through entrySave and notes go through noteSave, so SaveTypedAsync can await everything still
 * being sent.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Breeze.Core;

/// <summary>
/// Properties are set through SetProperty, which raises PropertyChanged only when the new value
/// differs under the default equality comparer. For that reason the lists are never changed in
/// place; each change assigns a new list so the view notices it.
/// </summary>
public sealed class AppModel : ObservableObject
{
    /// <summary>
    /// The single client for every request. Its Generation identifies the current session and is
    /// compared in IsCurrent.
    /// </summary>
    private readonly ApiClient api;
    private readonly ISignIn signIn;
    private readonly IPlatform platform;

    /// <summary>
    /// The handler is passed on to ApiClient unchanged; leaving it null lets ApiClient make its own
    /// choice.
    /// </summary>
    public AppModel(AppEnvironment environment, Preferences preferences,
        ITokenStore tokens, ISignIn signIn, IPlatform platform,
        HttpMessageHandler? handler = null)
    {
        Environment = environment;
        Preferences = preferences;
        this.signIn = signIn;
        this.platform = platform;
        api = new ApiClient(environment, tokens, handler);
        // When ApiClient raises SignedOut, the model clears its state exactly as it does after a
        // manual sign-out.
        api.SignedOut += DidSignOut;
    }

    public AppEnvironment Environment { get; }
    public Preferences Preferences { get; }

    /// <summary>
    /// The tabs are listed in the fixed order Time, Tasks, Inbox, and hidden ones are dropped.
    /// Search is never in this list, even though IsShown always accepts it.
    /// </summary>
    public IReadOnlyList<Side> ShownTabs =>
        new[] { Side.Time, Side.Tasks, Side.Inbox }.Where(IsShown).ToList();

    /// <summary>
    /// Search can never be hidden. Any other side is hidden when Preferences.HiddenTabs contains
    /// its Sides.Key string.
    /// </summary>
    public bool IsShown(Side side) =>
        side == Side.Search || !Preferences.HiddenTabs.Contains(Sides.Key(side));

    // MARK: State

    private AuthState auth;
    public AuthState Auth { get => auth; set => SetProperty(ref auth, value); }

    private Side tab;
    public Side Tab { get => tab; set => SetProperty(ref tab, value); }

    private Me? me;
    public Me? Me { get => me; set => SetProperty(ref me, value); }

    private Bootstrap? bootstrap;
    public Bootstrap? Bootstrap { get => bootstrap; set => SetProperty(ref bootstrap, value); }
    /// <summary>
    /// UTC time of the last bootstrap that loaded. RefreshTeamIfStaleAsync reloads the team data
    /// when this is null or older than TeamMaxAge; for example, a value 11 minutes old triggers a
    /// reload.
    /// </summary>
    private DateTime? teamLoadedAt;
    private static readonly TimeSpan TeamMaxAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The entries whose timers are running. They come only from the first page of each time-list
    /// read.
    /// </summary>
    private IReadOnlyList<TimeEntry> running = Array.Empty<TimeEntry>();
    public IReadOnlyList<TimeEntry> Running { get => running; set => SetProperty(ref running, value); }
    private IReadOnlyList<TimeEntry> entries = Array.Empty<TimeEntry>();
    public IReadOnlyList<TimeEntry> Entries { get => entries; set => SetProperty(ref entries, value); }
    /// <summary>
    /// Cursor for the next page of entries. Null means the list is complete, and Days uses that to
    /// decide whether the last day shows its footer.
    /// </summary>
    private string? nextCursor;
    public string? NextCursor { get => nextCursor; set => SetProperty(ref nextCursor, value); }
    private bool entriesLoaded;
    public bool EntriesLoaded { get => entriesLoaded; set => SetProperty(ref entriesLoaded, value); }
    /// <summary>
    /// Guards LoadMoreEntriesAsync so that a second call made while a page is loading returns at
    /// once.
    /// </summary>
    private bool entriesLoadingMore;
    public bool EntriesLoadingMore { get => entriesLoadingMore; set => SetProperty(ref entriesLoadingMore, value); }
    /// <summary>
    /// Set when a page requested by LoadMoreEntriesAsync fails. Apply clears it on the next full
    /// read.
    /// </summary>
    private bool entriesMoreFailed;
    public bool EntriesMoreFailed { get => entriesMoreFailed; set => SetProperty(ref entriesMoreFailed, value); }

    /// <summary>
    /// Added cards are history, so they load one page at a time and
    /// grow as you ask for more. Only the top of the list is polled.
    /// </summary>
    private IReadOnlyList<AddedCard> added = Array.Empty<AddedCard>();
    public IReadOnlyList<AddedCard> Added { get => added; set => SetProperty(ref added, value); }
    private string? addedCursor;
    public string? AddedCursor { get => addedCursor; set => SetProperty(ref addedCursor, value); }
    private bool addedLoaded;
    public bool AddedLoaded { get => addedLoaded; set => SetProperty(ref addedLoaded, value); }
    private bool addedLoadingMore;
    public bool AddedLoadingMore { get => addedLoadingMore; set => SetProperty(ref addedLoadingMore, value); }
    private bool addedMoreFailed;
    public bool AddedMoreFailed { get => addedMoreFailed; set => SetProperty(ref addedMoreFailed, value); }
    /// <summary>
    /// Id of the card created or patched by the most recent AddTaskAsync that finished in its own
    /// session.
    /// </summary>
    private int? justAddedId;
    public int? JustAddedId { get => justAddedId; set => SetProperty(ref justAddedId, value); }

    private string? problem;
    public string? Problem { get => problem; set => SetProperty(ref problem, value); }

    /// <summary>
    /// True when Problem came from an OfflineException. A later quiet success clears only problems
    /// of that kind and leaves other messages on screen.
    /// </summary>
    private bool problemIsConnection;

    private bool isBusy;
    public bool IsBusy { get => isBusy; set => SetProperty(ref isBusy, value); }

    private DateTimeOffset now = DateTimeOffset.Now;
    public DateTimeOffset Now { get => now; set => SetProperty(ref now, value); }

    /// <summary>
    /// The last link in the chain of entry writes started by SaveEntryDraft. Each new write awaits
    /// the one before it, and SaveTypedAsync awaits this one.
    /// </summary>
    private Task? entrySave;

    /// <summary>
    /// Asks the view to move the cursor to the entry field.
    /// </summary>
    private int focusRequest;
    /// <summary>
    /// A counter the view watches. AddTaskAsync increments it after each send so the view returns
    /// the cursor to the entry field.
    /// </summary>
    public int FocusRequest { get => focusRequest; set => SetProperty(ref focusRequest, value); }
    private int? editingEntryId;
    public int? EditingEntryId
    {
        get => editingEntryId;
        // Written by hand because changing the id also rebuilds EntryDraft from the matching
        // entry, looking in Running first and then in Entries. An id that matches no entry gives a
        // null draft. Setting the same value returns early, so an open draft with unsaved edits is
        // not rebuilt. This setter never saves the old draft; OpenEntry does that before it
        // changes the id.
        set
        {
            if (editingEntryId == value) return;
            editingEntryId = value;
            EntryDraft = value is { } id
                ? Running.Concat(Entries).FirstOrDefault(e => e.Id == id) is { } entry
                    ? new EntryDraft(entry)
                    : null
                : null;
            // The change is raised by hand here because the field was assigned directly rather
            // than through SetProperty.
            OnPropertyChanged();
        }
    }

    private EntryDraft? entryDraft;
    public EntryDraft? EntryDraft
    {
        get => entryDraft;
        // Only the EditingEntryId setter replaces the draft.
        private set => SetProperty(ref entryDraft, value);
    }

    private AwayTime? awayQuestion;
    public AwayTime? AwayQuestion { get => awayQuestion; set => SetProperty(ref awayQuestion, value); }

    private TimeEntry? entryToDelete;
    public TimeEntry? EntryToDelete { get => entryToDelete; set => SetProperty(ref entryToDelete, value); }

    private TaskDraft draft = new TaskDraft();
    /// <summary>
    /// Replaced only on sign-out or through ReplaceDraft. Edits made by the pickers change the same
    /// object.
    /// </summary>
    public TaskDraft Draft { get => draft; private set => SetProperty(ref draft, value); }

    private TimeDraft timeDraft = new TimeDraft();
    public TimeDraft TimeDraft { get => timeDraft; private set => SetProperty(ref timeDraft, value); }

    private PickerKind? openPicker;
    public PickerKind? OpenPicker { get => openPicker; set => SetProperty(ref openPicker, value); }

    private IReadOnlyList<InboxItem> inbox = Array.Empty<InboxItem>();
    public IReadOnlyList<InboxItem> Inbox { get => inbox; set => SetProperty(ref inbox, value); }
    private bool inboxHasMore;
    public bool InboxHasMore { get => inboxHasMore; set => SetProperty(ref inboxHasMore, value); }
    private bool inboxLoadingMore;
    public bool InboxLoadingMore { get => inboxLoadingMore; set => SetProperty(ref inboxLoadingMore, value); }
    private bool inboxMoreFailed;
    public bool InboxMoreFailed { get => inboxMoreFailed; set => SetProperty(ref inboxMoreFailed, value); }
    private bool inboxFailed;
    public bool InboxFailed { get => inboxFailed; set => SetProperty(ref inboxFailed, value); }
    /// <summary>
    /// The filter that the rows currently in Inbox were loaded for. LoadInboxAsync compares it with
    /// InboxFilter so rows from another filter are never mixed in.
    /// </summary>
    private InboxFilter inboxRowsFilter = InboxFilter.All;
    private bool inboxLoaded;
    public bool InboxLoaded { get => inboxLoaded; set => SetProperty(ref inboxLoaded, value); }

    /// <summary>
    /// How many notifications a page holds, learned from a page that
    /// had more after it.
    /// </summary>
    private int inboxPageSize = 15;

    private InboxFilter inboxFilter = InboxFilter.All;
    public InboxFilter InboxFilter { get => inboxFilter; set => SetProperty(ref inboxFilter, value); }
    /// <summary>
    /// Incremented by every LoadInboxAsync call. A first-page load whose number is no longer the
    /// latest writes nothing, and LoadMoreInboxAsync stops when a new load has started.
    /// </summary>
    private int inboxLoadId;
    private int unreadCount;
    public int UnreadCount { get => unreadCount; set => SetProperty(ref unreadCount, value); }
    /// <summary>
    /// When true, loading, the inbox, read marks and search skip the network, and SearchAsync
    /// returns DemoSearch.
    /// </summary>
    public bool DemoMode { get; set; }
    public IReadOnlyList<SearchResult> DemoSearch { get; set; } = Array.Empty<SearchResult>();

    private string searchQuery = "";
    public string SearchQuery { get => searchQuery; set => SetProperty(ref searchQuery, value); }
    private ImmutableHashSet<string> searchTypes = ImmutableHashSet.Create<string>();
    public ImmutableHashSet<string> SearchTypes { get => searchTypes; set => SetProperty(ref searchTypes, value); }

    /// <summary>
    /// The cards of each project's board, loaded once and kept.
    /// </summary>
    private ImmutableDictionary<int, IReadOnlyList<BoardCard>> projectTasks =
        ImmutableDictionary<int, IReadOnlyList<BoardCard>>.Empty;
    /// <summary>
    /// Stored per project id through SetItem, so a second load of the same board replaces its list.
    /// </summary>
    public ImmutableDictionary<int, IReadOnlyList<BoardCard>> ProjectTasks
    { get => projectTasks; private set => SetProperty(ref projectTasks, value); }

    /// <summary>
    /// Ids of the projects whose board is being loaded. A call for an id already in this set
    /// returns at once.
    /// </summary>
    private ImmutableHashSet<int> loadingTasks = ImmutableHashSet.Create<int>();
    public ImmutableHashSet<int> LoadingTasks
    { get => loadingTasks; private set => SetProperty(ref loadingTasks, value); }
    /// <summary>
    /// Blocks overlapping StartTimerAsync calls; a call made while another is running returns false
    /// without sending anything.
    /// </summary>
    private bool startingTimer;
    /// <summary>
    /// The source for the sign-in in progress, kept so CancelSignIn can stop it. It is null when no
    /// sign-in is running.
    /// </summary>
    private CancellationTokenSource? signInCancel;
    /// <summary>
    /// Incremented when a time-list read starts and, through TimeChanged, after each write or page
    /// append. A read whose number is no longer the latest does not Apply its result.
    /// </summary>
    private int timeLoadId;
    /// <summary>
    /// Incremented only when a read starts. When a read finds itself stale and this still matches,
    /// no newer read is running, so that read asks again. If a newer read has started, that newer
    /// read brings the fresh answer, and the stale one just stops.
    /// </summary>
    private int timeRefreshes;
    /// <summary>
    /// The last note send started by SaveRunningNote. StopAsync and SaveTypedAsync await it.
    /// </summary>
    private Task? noteSave;

    // MARK: Authentication

    public async Task StartAsync()
    {
        // With no stored session the state becomes SignedOut and no request is made.
        if (!api.HasSession)
        {
            Auth = AuthState.SignedOut;
            return;
        }
        Auth = AuthState.SignedIn;
        await RefreshAllAsync();
    }

    public async Task SignInAsync(bool create = false)
    {
        // A second call made while a sign-in is running does nothing.
        if (Auth == AuthState.SigningIn) return;
        Auth = AuthState.SigningIn;
        Problem = null;
        // The source is disposed when the method ends. The finally clears the field only if it
        // still holds this source, so it never removes a newer sign-in's source.
        using var cancel = new CancellationTokenSource();
        try
        {
            signInCancel = cancel;
            // AuthorizeAsync returns the sign-in parameters, ExchangeAsync trades them for tokens,
            // and Store keeps the tokens. Any failure returns the state to SignedOut; a
            // cancellation leaves no Problem.
            var parameters = await signIn.AuthorizeAsync(create, cancel.Token);
            api.Store(await api.ExchangeAsync(parameters));
            Auth = AuthState.SignedIn;
            await RefreshAllAsync();
        }
        catch (OperationCanceledException)
        {
            Auth = AuthState.SignedOut;
        }
        catch (Exception e)
        {
            Auth = AuthState.SignedOut;
            // An exception with an empty message shows no problem text at all.
            Problem = string.IsNullOrEmpty(e.Message) ? null : e.Message;
        }
        finally
        {
            if (signInCancel == cancel) signInCancel = null;
        }
    }

    public void CancelSignIn() => signInCancel?.Cancel();

    public async Task SignOutAsync()
    {
        // The revoke request starts first, then local state is cleared at once without waiting on
        // the network. The revoke is awaited last, so any failure from it surfaces to the caller
        // after the local sign-out has already happened.
        var revoke = api.RevokeAndClearAsync();
        DidSignOut();
        await revoke;
    }

    public async Task<string?> DeleteAccountAsync(int accountId)
    {
        // The account to delete must be the signed-in Me; otherwise the message is returned and no
        // request is sent. Null means success, and any other value is the text to show.
        if (Auth != AuthState.SignedIn || Me?.Id != accountId)
        {
            return "You are signed in to another account now. Nothing was deleted.";
        }
        var session = api.Generation;
        try
        {
            await api.SendAsync<AccountDeleted>("DELETE", "me",
                new Dictionary<string, object?> { ["confirm"] = true });
        }
        catch (Exception e)
        {
            return string.IsNullOrEmpty(e.Message) ? "Something went wrong." : e.Message;
        }
        // If the session changed while the delete was in flight, the newer session's state is left
        // alone. Otherwise the session is dropped through api.ForgetSession and the local state is
        // cleared.
        if (!IsCurrent(session)) return null;
        api.ForgetSession();
        DidSignOut();
        return null;
    }

    /// <summary>
    /// Resets every piece of session data to its starting value, so nothing from the account
    /// remains on screen. It is also the handler for api.SignedOut. Tab, Preferences, DemoMode,
    /// IsBusy and the load counters are not reset.
    /// </summary>
    private void DidSignOut()
    {
        Auth = AuthState.SignedOut;
        Me = null;
        Bootstrap = null;
        teamLoadedAt = null;
        Running = Array.Empty<TimeEntry>();
        Entries = Array.Empty<TimeEntry>();
        NextCursor = null;
        EntriesLoaded = false;
        Added = Array.Empty<AddedCard>();
        AddedCursor = null;
        AddedLoaded = false;
        // Setting this to null also clears EntryDraft through its setter, without saving the
        // draft.
        EditingEntryId = null;
        Draft = new TaskDraft();
        TimeDraft = new TimeDraft();
        Inbox = Array.Empty<InboxItem>();
        InboxLoaded = false;
        UnreadCount = 0;
        ProjectTasks = ImmutableDictionary<int, IReadOnlyList<BoardCard>>.Empty;
        LoadingTasks = ImmutableHashSet.Create<int>();
        OpenPicker = null;
        SearchQuery = "";
        SearchTypes = ImmutableHashSet.Create<string>();
        AwayQuestion = null;
        EntryToDelete = null;
        RunningNote = null;
        JustAddedId = null;
        Problem = null;
        EntriesMoreFailed = false;
        AddedMoreFailed = false;
        InboxHasMore = false;
        InboxMoreFailed = false;
        InboxFailed = false;
        InboxFilter = InboxFilter.All;
        // The rows filter is reset along with the visible filter, so the first inbox load after
        // signing in never treats the empty rows as belonging to another filter.
        inboxRowsFilter = InboxFilter.All;
    }

    // MARK: Loading

    public async Task RefreshAllAsync()
    {
        // Skipped in demo mode and when no one is signed in. IsBusy stays true until the repeat
        // read and the unread count have also finished.
        if (DemoMode || Auth != AuthState.SignedIn) return;
        IsBusy = true;
        try
        {
            var session = api.Generation;
            var timeAgain = false;
            // The four reads start together, and Task.WhenAll throws if any of them fails. In that
            // case none of the assignments below run, so a half-finished round never shows, and
            // AttemptAsync reports the problem.
            await AttemptAsync(async () =>
            {
                var me = api.GetAsync<Me>("me");
                var bootstrap = api.GetAsync<Bootstrap>("bootstrap");
                // Both counters are incremented before the read starts, so any write that finishes
                // while it is in flight makes this read stale.
                var timeLoad = ++timeLoadId;
                var timeRefresh = ++timeRefreshes;
                var time = LoadTimeListAsync(0);
                var added = api.GetAsync<AddedList>("my/cards");
                await Task.WhenAll(me, bootstrap, time, added);
                if (!IsCurrent(session)) return;
                Me = me.Result;
                Bootstrap = bootstrap.Result;
                teamLoadedAt = DateTime.UtcNow;
                // A write while this was in flight means the answer
                // is from before the write; asking again is how the
                // write shows itself.
                if (timeLoad == timeLoadId) Apply(time.Result);
                else timeAgain = timeRefresh == timeRefreshes;
                Added = added.Result.Items;
                AddedCursor = added.Result.NextCursor;
                AddedLoaded = true;
                // Runs after Bootstrap is set, so the saved destination can be checked against the
                // projects that just arrived.
                RestoreDestination();
            });
            // The repeat read happens outside AttemptAsync, and only when this round's time read
            // was stale and no newer read has started.
            if (timeAgain) await RefreshTimeAsync();
            await RefreshUnreadCountAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the time list again, as far down as is shown now.
    /// </summary>
    public async Task RefreshTimeAsync()
    {
        // Reloads the team data first if it is stale, then the added cards, then the time list.
        // The time list is read down to at least the number of entries shown now, so pages the
        // user scrolled to stay loaded. Errors are quiet.
        if (DemoMode || Auth != AuthState.SignedIn) return;
        await RefreshTeamIfStaleAsync();
        await ReloadAddedAsync();
        // Captured before any await, so the depth reflects what was shown when the refresh was
        // asked for.
        var shown = Entries.Count;
        var session = api.Generation;
        var load = ++timeLoadId;
        var refresh = ++timeRefreshes;
        var again = false;
        await AttemptAsync(async () =>
        {
            var list = await LoadTimeListAsync(shown);
            if (!IsCurrent(session)) return;
            // A change began while this was in flight, so what came
            // back may predate it: asking again is how it shows.
            if (load != timeLoadId)
            {
                again = refresh == timeRefreshes;
                return;
            }
            Apply(list);
        }, quiet: true);
        // The repeat calls the whole method again, including the team and added-card checks. It
        // repeats as long as writes keep arriving during reads.
        if (again) { await RefreshTimeAsync(); return; }
        await RefreshUnreadCountAsync();
    }

    /// <summary>
    /// Pages on from the first page while three conditions hold: a cursor remains, fewer than 20
    /// pages have been read, and either fewer entries than shown have arrived or the last entry has
    /// no date or is dated today or later. Day strings are compared ordinally. For example, with
    /// shown at 0 and a first page whose last entry is from yesterday, one page is enough; if that
    /// last entry is from today, the next page is fetched.
    /// </summary>
    private async Task<TimeList> LoadTimeListAsync(int shown)
    {
        var first = await api.GetAsync<TimeList>("my/time_entries");
        var items = new List<TimeEntry>(first.Items);
        var cursor = first.NextCursor;
        // Today's total needs all of today's entries, so paging goes
        // on until the list reaches an earlier day.
        var today = Dates.DayString(DateTime.Today);
        var pages = 1;
        while (cursor is { } pending && pages < 20 &&
               (items.Count < shown ||
                (items.Count > 0 &&
                 (items[^1].LoggedDate is not { } last ||
                  string.CompareOrdinal(last, today) >= 0))))
        {
            var page = await api.GetAsync<TimeList>("my/time_entries",
                new Dictionary<string, string> { ["after"] = pending });
            items.AddRange(page.Items);
            cursor = page.NextCursor;
            pages++;
        }
        // The running entry comes from the first page only.
        return new TimeList { Running = first.Running, Items = items, NextCursor = cursor };
    }

    /// <summary>
    /// Returns early when both Me and Bootstrap are loaded and less than TeamMaxAge old. Each read
    /// is quiet, so a failed read keeps the old value. Only a bootstrap that arrives resets the
    /// age.
    /// </summary>
    public async Task RefreshTeamIfStaleAsync()
    {
        if (Auth != AuthState.SignedIn) return;
        if (Bootstrap != null && Me != null &&
            teamLoadedAt is { } loaded && DateTime.UtcNow - loaded < TeamMaxAge)
            return;
        var first = Bootstrap == null;
        var session = api.Generation;
        var me = Quietly(api.GetAsync<Me>("me"));
        var bootstrap = Quietly(api.GetAsync<Bootstrap>("bootstrap"));
        await Task.WhenAll(me, bootstrap);
        if (!IsCurrent(session)) return;
        var newMe = me.Result;
        if (newMe != null) Me = newMe;
        if (bootstrap.Result is { } fresh)
        {
            Bootstrap = fresh;
            teamLoadedAt = DateTime.UtcNow;
            // Only the first bootstrap restores the saved destination. Later reloads leave the
            // user's current picks alone.
            if (first) RestoreDestination();
        }
    }

    /// <summary>
    /// Turns any exception from the call, cancellation included, into a null result.
    /// </summary>
    private static async Task<T?> Quietly<T>(Task<T> call) where T : class
    {
        try { return await call; } catch (Exception) { return null; }
    }

    /// <summary>
    /// The cursor is captured when the call starts. If the request fails, EntriesMoreFailed is set.
    /// A page that arrives after a refresh has replaced the cursor is dropped, because it no longer
    /// continues the list on screen. Entries whose id is already shown are skipped.
    /// </summary>
    public async Task LoadMoreEntriesAsync()
    {
        var cursor = NextCursor;
        if (cursor == null || EntriesLoadingMore) return;
        EntriesLoadingMore = true;
        try
        {
            var session = api.Generation;
            var page = await Quietly(api.GetAsync<TimeList>("my/time_entries",
                new Dictionary<string, string> { ["after"] = cursor }));
            if (page == null)
            {
                if (IsCurrent(session)) EntriesMoreFailed = true;
                return;
            }
            if (!IsCurrent(session) || cursor != NextCursor) return;
            var shown = Entries.Select(e => e.Id).ToHashSet();
            var combined = new List<TimeEntry>(Entries);
            combined.AddRange(page.Items.Where(e => !shown.Contains(e.Id)));
            Entries = combined;
            NextCursor = page.NextCursor;
            // Marks any time read still in flight as stale, so it cannot overwrite the longer list
            // with a shorter one.
            TimeChanged();
        }
        finally
        {
            EntriesLoadingMore = false;
        }
    }

    /// <summary>
    /// A result addressed to a previous session finds nothing to write.
    /// </summary>
    private bool IsCurrent(int session) => session == api.Generation && Auth == AuthState.SignedIn;

    /// <summary>
    /// Increments timeLoadId only. A read already in flight then finds itself stale and, since
    /// timeRefreshes is unchanged, asks again.
    /// </summary>
    private void TimeChanged() => timeLoadId++;

    /// <summary>
    /// Replaces the time state with a fresh read and clears the load-more failure. An entry being
    /// edited that no longer appears anywhere is closed; setting the id to null also drops its
    /// draft without saving it.
    /// </summary>
    private void Apply(TimeList list)
    {
        Running = list.Running;
        Entries = list.Items;
        NextCursor = list.NextCursor;
        EntriesLoaded = true;
        EntriesMoreFailed = false;
        if (EditingEntryId is { } editing &&
            !Running.Concat(Entries).Any(e => e.Id == editing))
            EditingEntryId = null; // gone from the list
    }

    /// <summary>
    /// Returns true when the work completes. Non-quiet work clears Problem on success and shows its
    /// error on failure. Quiet work shows no errors, and on success it clears only a connection
    /// problem. For example, a quiet poll that succeeds after an offline error removes the offline
    /// message but leaves an earlier server error in place. Errors are not shown once the user has
    /// signed out.
    /// </summary>
    private async Task<bool> AttemptAsync(Func<Task> work, bool quiet = false)
    {
        try
        {
            await work();
            if (!quiet || problemIsConnection)
            {
                Problem = null;
                problemIsConnection = false;
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // Not an error: keep what is showing.
            return false;
        }
        catch (Exception e)
        {
            if (!quiet && Auth == AuthState.SignedIn)
            {
                // A server ApiException shows its own message; any other exception shows a fixed
                // generic message.
                Problem = e is ApiException ? e.Message : "Something went wrong.";
                problemIsConnection = e is OfflineException;
            }
            return false;
        }
    }

    /// <summary>
    /// Both permissions default to true until Me has loaded.
    /// </summary>
    public bool CanTrackTime => Me?.CanTrackTime ?? true;
    public bool CanSeeEstimates => Me?.CanSeeEstimates ?? true;

    /// <summary>
    /// The most recently started running entry.
    /// </summary>
    public TimeEntry? PrimaryTimer => Running.MaxBy(e => e.StartedAt ?? DateTimeOffset.MinValue);

    /// <summary>
    /// An entry with no start time counts its stored minutes. Otherwise the elapsed time is Now
    /// minus the start, floored at zero. For example, a start of 10:00 with Now at 10:02:30 gives
    /// 150 seconds. Now is a property set by callers, not a live clock read.
    /// </summary>
    public long ElapsedSeconds(TimeEntry entry)
    {
        if (entry.StartedAt is not { } started) return entry.Minutes * 60L;
        return Math.Max(0, (long)(Now - started).TotalSeconds);
    }

    /// <summary>
    /// Whole minutes only: 150 seconds shows as the duration of 2 minutes.
    /// </summary>
    public string? TimerTitle =>
        PrimaryTimer is { } timer
            ? Durations.HoursMinutes((int)(ElapsedSeconds(timer) / 60))
            : null;

    /// <summary>
    /// Groups in the order entries come back, newest day first. A date
    /// that will not parse keeps "No date" as its heading.
    /// </summary>
    public IReadOnlyList<EntryDay> Days
    {
        // Groups entries by LoggedDate, with a missing date keyed as an empty string, and keeps
        // the groups in the order their first entry appears. Running timers add their whole
        // elapsed minutes to the group of their own day; a running timer with no date counts
        // toward today. A running timer only counts when a group for its day exists in Entries.
        get
        {
            var order = new List<string>();
            var groups = new Dictionary<string, List<TimeEntry>>();
            foreach (var entry in Entries)
            {
                var key = entry.LoggedDate ?? "";
                if (!groups.TryGetValue(key, out var day))
                {
                    order.Add(key);
                    groups[key] = day = new();
                }
                day.Add(entry);
            }
            // Running timers count toward the day they are logged on.
            var today = Dates.DayString(Now.LocalDateTime);
            return order.Select(key =>
            {
                var day = groups[key];
                var label = Dates.Day(key) is { } date
                    ? Dates.Heading(date, Now.LocalDateTime)
                    : "No date";
                var timing = Running.Where(e => (e.LoggedDate ?? today) == key)
                    .Sum(e => (int)(ElapsedSeconds(e) / 60));
                // Only the last group hides its footer, and only while more pages remain, since
                // those pages may hold more entries from that same day.
                return new EntryDay(key, label, day.Sum(e => e.Minutes) + timing, day,
                    Complete: NextCursor == null || key != order[^1]);
            }).ToList();
        }
    }

    /// <summary>
    /// Minutes logged today, running timers counted in whole minutes.
    /// </summary>
    public int TodayMinutes
    {
        // Example: entries of 30 and 45 minutes dated today, plus a running timer started 12
        // minutes 40 seconds ago, give 30 + 45 + 12 = 87.
        get
        {
            var today = Dates.DayString(Now.LocalDateTime);
            return Entries.Where(e => e.LoggedDate == today).Sum(e => e.Minutes) +
                   Running.Where(e => (e.LoggedDate ?? today) == today)
                       .Sum(e => (int)(ElapsedSeconds(e) / 60));
        }
    }

    /// <summary>
    /// Returns true only when the start request and its follow-up succeed. A card id wins over a
    /// project id. Billable is sent inverted as notbillable, and null leaves it out. Errors are
    /// shown to the user.
    /// </summary>
    public async Task<bool> StartTimerAsync(TimeTarget target, string? note = null, bool? billable = null, string? clientId = null)
    {
        if (startingTimer) return false;
        startingTimer = true;
        try
        {
        // Only what is set is sent.
        var body = new Dictionary<string, object?>();
        if (target.CardId is { } cardId) body["card_id"] = cardId;
        else if (target.ProjectId is { } projectId) body["project_id"] = projectId;
        if (!string.IsNullOrEmpty(note)) body["description"] = note;
        if (billable is { } flag) body["notbillable"] = !flag;
        if (clientId != null) body["client_id"] = clientId;
        var session = api.Generation;
        return await AttemptAsync(async () =>
        {
            var start = await api.SendAsync<EntryAnswer>("POST", "my/timer/start", body);
            if (!IsCurrent(session)) return;
            // Any time read in flight becomes stale and will read again, so it cannot hide the new
            // timer.
            TimeChanged();
            // The started entry shows at once, before the list is
            // read again.
            if (start.Entry is { IsRunning: true } started &&
                !Running.Any(e => e.Id == started.Id))
            {
                Running = [.. Running, started];
            }
            // Moving Now to the present keeps the elapsed values computed from the current time
            // instead of an older tick.
            Now = DateTimeOffset.Now;
            await RefreshTimeAsync();
        }, quiet: false);
        }
        finally
        {
            startingTimer = false;
        }
    }

    /// <summary>
    /// A note send already in flight finishes first. A note still waiting for this entry is then
    /// cleared and sent, unless its trimmed text equals the current description. Only after that is
    /// the stop request sent.
    /// </summary>
    public async Task StopAsync(TimeEntry entry)
    {
        // A note still waiting for this entry goes out before the stop.
        if (noteSave != null) await noteSave;
        if (RunningNote is { } pending && pending.Id == entry.Id)
        {
            RunningNote = null;
            if (pending.Text.Trim() != (entry.Description ?? ""))
                await SendNoteAsync(entry, pending);
        }
        var session = api.Generation;
        await AttemptAsync(async () =>
        {
            var answer = await api.SendAsync<EntryAnswer>("POST", $"my/time_entries/{entry.Id}/stop");
            if (!IsCurrent(session)) return;
            TimeChanged();
            // Editing closes if it was this entry, because the draft was built from the running
            // version of the entry.
            if (EditingEntryId == entry.Id) EditingEntryId = null;
            // The stopped entry comes back, so it moves from the
            // running group to the list without waiting for the poll.
            if (answer.Entry is { IsRunning: false } stopped)
            {
                Running = Running.Where(e => e.Id != stopped.Id).ToList();
                var list = Entries.ToList();
                // An entry already listed is replaced in place; otherwise the stopped entry is
                // inserted.
                var existing = list.FindIndex(e => e.Id == stopped.Id);
                if (existing >= 0)
                {
                    list[existing] = stopped;
                }
                else
                {
                    // Not listed yet: it goes in at the first dated entry.
                    var logged = list.FindIndex(e => e.LoggedDate != null);
                    // If no entry has a date, the stopped entry is added at the end of the list.
                    list.Insert(logged >= 0 ? logged : list.Count, stopped);
                }
                Entries = list;
            }
            await RefreshTimeAsync();
        });
    }

    /// <summary>
    /// A note typed for an entry and not sent yet.
    /// </summary>
    public (int Id, string Text)? RunningNote { get; set; }

    /// <summary>
    /// Starts a new timer with the same target, note and billable state. No client id is sent.
    /// </summary>
    public Task ContinueEntryAsync(TimeEntry entry) =>
        StartTimerAsync(entry.Target, entry.Description, !entry.Notbillable);

    public Project? EntryProject => FindProject(EntryDraft?.ProjectId);

    /// <summary>
    /// Clears a task that belongs to another project, then saves the draft straight away.
    /// </summary>
    public void SetEntryProject(Project? project)
    {
        if (EntryDraft is not { } draft) return;
        draft.ProjectId = project?.Id;
        if (draft.Task is { } task && task.ProjectId != project?.Id) draft.Task = null;
        SaveEntryDraft();
    }

    /// <summary>
    /// A task from another project moves the draft to that project. A null task clears the task and
    /// keeps the project.
    /// </summary>
    public void SetEntryTask(TaskRef? task)
    {
        if (EntryDraft is not { } draft) return;
        if (task?.ProjectId is { } projectId &&
            projectId != draft.ProjectId) draft.ProjectId = projectId;
        draft.Task = task;
        SaveEntryDraft();
    }

    /// <summary>
    /// Closes the open entry, which starts its save, then starts any pending note. It then waits
    /// for the note send and the entry-save chain, so everything typed has been sent when this
    /// returns.
    /// </summary>
    public async Task SaveTypedAsync()
    {
        OpenEntry(null);
        SaveRunningNote();
        if (noteSave != null) await noteSave;
        if (entrySave != null) await entrySave;
    }

    /// <summary>
    /// The pending note is cleared before sending. It is dropped if its entry is no longer listed,
    /// and nothing is sent if the trimmed text equals the current description.
    /// </summary>
    public void SaveRunningNote()
    {
        if (RunningNote is not { } pending) return;
        RunningNote = null;
        if (Running.Concat(Entries).FirstOrDefault(e => e.Id == pending.Id) is not { } entry)
            return;
        if (pending.Text.Trim() == (entry.Description ?? "")) return;
        // Kept so that StopAsync and SaveTypedAsync can wait for it.
        noteSave = SendNoteAsync(entry, pending);
    }

    /// <summary>
    /// If the update fails, the note becomes pending again, unless a newer note has been typed in
    /// the meantime.
    /// </summary>
    private async Task SendNoteAsync(TimeEntry entry, (int Id, string Text) pending)
    {
        if (!await UpdateAsync(entry,
                new() { ["description"] = pending.Text.Trim() }))
        {
            // Kept to send again unless a newer note is waiting.
            if (RunningNote == null) RunningNote = pending;
        }
    }

    /// <summary>
    /// The current draft is saved before the switch, so leaving an entry writes its edits.
    /// </summary>
    public void OpenEntry(int? id)
    {
        SaveEntryDraft();
        EditingEntryId = id;
    }

    /// <summary>
    /// Compares the draft's Fields with its Saved values and sends only the keys that differ. For
    /// example, a changed note and a changed billable flag send description and notbillable. If
    /// there is no draft, the entry is no longer listed, or nothing changed, no request is made.
    /// </summary>
    public void SaveEntryDraft()
    {
        if (EntryDraft is not { } draft) return;
        if (Running.Concat(Entries).FirstOrDefault(e => e.Id == draft.EntryId) is not { } entry)
            return;
        var now = draft.Fields;
        var before = draft.Saved;
        var changes = new Dictionary<string, object?>();
        if (now.Note != before.Note) changes["description"] = now.Note;
        // A change to either one sends both. A null task sends card_id as null, which detaches the
        // card.
        if (now.ProjectId != before.ProjectId || now.TaskId != before.TaskId)
        {
            // Project and task are sent together.
            changes["card_id"] = now.TaskId;
            changes["project_id"] = now.ProjectId;
        }
        if (now.Billable != before.Billable) changes["notbillable"] = !now.Billable;
        if (!entry.IsRunning)
        {
            // A running entry keeps its day and time.
            if (now.Day != before.Day) changes["logged_date"] = now.Day;
            // Time text that does not parse sends no minutes.
            if (now.TimeText != before.TimeText && Durations.Parse(now.TimeText) is { } minutes)
            {
                changes["minutes"] = minutes;
            }
        }
        if (changes.Count == 0) return;
        // Committed now because more can change while this is in
        // flight; a failed write takes back only what it wrote. New
        // writes wait for a write already in flight.
        draft.Saved = now;
        // The id is captured so a failed write reverts only a draft that still belongs to this
        // entry.
        var id = draft.EntryId;
        var previous = entrySave;
        entrySave = Save();
        async Task Save()
        {
            if (previous != null) await previous;
            // The values to revert are computed by EntryDraft.Reverting from the current Saved,
            // the values written here and the values before them. A draft opened for another entry
            // in the meantime is left alone.
            if (!await UpdateAsync(entry, changes) &&
                EntryDraft is { } current && current.EntryId == id)
            {
                current.Saved = EntryDraft.Reverting(current.Saved, now, before);
            }
        }
    }

    /// <summary>
    /// An empty set of changes returns true without a request. If the session changed, or the
    /// answer carries no entry, the result still counts as success but nothing is written locally.
    /// </summary>
    public async Task<bool> UpdateAsync(TimeEntry entry, Dictionary<string, object?> changes)
    {
        if (changes.Count == 0) return true;
        var session = api.Generation;
        return await AttemptAsync(async () =>
        {
            var answer = await api.SendAsync<EntryAnswer>("PATCH", $"my/time_entries/{entry.Id}", changes);
            if (!IsCurrent(session) || answer.Entry is not { } replaced) return;
            TimeChanged();
            // A date change moves the entry to its own group
            // wherever that lands.
            if (changes.ContainsKey("logged_date"))
                await RefreshTimeAsync();
            else
                Replace(replaced);
        });
    }

    /// <summary>
    /// Swaps the server's copy into whichever list holds that id, whether Running, Entries or both.
    /// </summary>
    private void Replace(TimeEntry entry)
    {
        if (Running.Any(e => e.Id == entry.Id))
            Running = Running.Select(e => e.Id == entry.Id ? entry : e).ToList();
        if (Entries.Any(e => e.Id == entry.Id))
            Entries = Entries.Select(e => e.Id == entry.Id ? entry : e).ToList();
    }

    /// <summary>
    /// The entry is removed locally only after the server confirms the delete. No refresh follows.
    /// </summary>
    public async Task DeleteAsync(TimeEntry entry)
    {
        var session = api.Generation;
        await AttemptAsync(async () =>
        {
            await api.SendAsync<DeletedAnswer>("DELETE", $"my/time_entries/{entry.Id}");
            if (!IsCurrent(session)) return;
            TimeChanged();
            Running = Running.Where(e => e.Id != entry.Id).ToList();
            Entries = Entries.Where(e => e.Id != entry.Id).ToList();
            if (EditingEntryId == entry.Id) EditingEntryId = null;
        });
    }

    /// <summary>
    /// A blank note is left out.
    /// </summary>
    public Task<bool> LogTimeAsync(int cardId, int minutes, DateTime day, string note,
        bool billable, string clientId)
    {
        // The client id is always sent with the body. The note is sent exactly as given, so
        // callers trim it first.
        var body = new Dictionary<string, object?>
        {
            ["minutes"] = minutes,
            ["logged_date"] = Dates.DayString(day),
            ["notbillable"] = !billable,
            ["client_id"] = clientId
        };
        if (note.Length > 0) body["description"] = note;
        return AttemptAsync(async () =>
        {
            await api.SendAsync<EntryAnswer>("POST", $"cards/{cardId}/time_entries", body);
            TimeChanged();
            await RefreshTimeAsync();
        });
    }

    /// <summary>
    /// Shifts each started time forward by the span it overlapped the
    /// away window, and returns the timers that could not be moved.
    /// </summary>
    public async Task<IReadOnlyList<int>> RemoveAwayTimeAsync(AwayTime away)
    {
        // Null Timers means every running timer is shifted. The updates run one after another,
        // each through UpdateAsync, and the id of every timer whose update failed is returned.
        var missed = new List<int>();
        foreach (var entry in Running.ToList())
        {
            if (away.Timers is { } ids && !ids.Contains(entry.Id)) continue;
            if (entry.StartedAt is not { } startedAt) continue;
            // Timers without a start time were skipped above, so only real start times are
            // shifted.
            var shifted = StartWithoutAway(startedAt, away.Since, away.Back);
            if (!await UpdateAsync(entry,
                    new() { ["started_at"] = Dates.Iso(shifted) }))
                missed.Add(entry.Id);
        }
        // Now is updated so the elapsed times reflect the shifted starts right away.
        Now = DateTimeOffset.Now;
        return missed;
    }

    /// <summary>
    /// A start before the away window moves on by the time away; a
    /// start inside it moves to the return.
    /// </summary>
    public static DateTimeOffset StartWithoutAway(
        DateTimeOffset startedAt, DateTimeOffset awaySince, DateTimeOffset back)
    {
        // With an away window from 12:00 to 13:00: a start at 10:00 has a gap of 1 hour and
        // becomes 11:00. A start at 12:30 has a gap of 30 minutes and becomes 13:00. A start at
        // 13:30 stays as it is. A window whose start is after its end gives a zero gap, so nothing
        // moves.
        if (startedAt >= back) return startedAt;
        var from = startedAt > awaySince ? startedAt : awaySince;
        var gap = back - from;
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        var shifted = startedAt + gap;
        // A start inside the window lands exactly on the return time; the cap keeps every result
        // at the return time or earlier.
        return shifted < back ? shifted : back;
    }

    public Project? TimeProject => FindProject(TimeDraft.ProjectId);

    /// <summary>
    /// Billable follows the project's IsBillable, and no project means billable. A task from
    /// another project and any shown problem are cleared.
    /// </summary>
    public void SetTimeProject(Project? project)
    {
        TimeDraft.ProjectId = project?.Id;
        TimeDraft.Billable = project?.IsBillable ?? true;
        if (TimeDraft.Task is { } task && task.ProjectId != project?.Id) TimeDraft.Task = null;
        TimeDraft.Problem = null;
    }

    /// <summary>
    /// A task from another project switches the project through SetTimeProject, which also resets
    /// billable. If that project is not in Projects, the project becomes null while the task is
    /// kept.
    /// </summary>
    public void SetTimeTask(TaskRef? task)
    {
        if (task is { ProjectId: { } projectId } &&
            projectId != TimeDraft.ProjectId)
            SetTimeProject(FindProject(projectId));
        TimeDraft.Task = task;
        TimeDraft.Problem = null;
    }

    /// <summary>
    /// Clears the form after a send, but only if it is still the same
    /// form, and keeps what was typed into it since.
    /// </summary>
    private void Sent(TimeDraft draft, TimeDraft form)
    {
        // If the draft was replaced during the send, for example by ReplaceTimeDraft or by signing
        // out, the new draft is left alone.
        if (TimeDraft != draft) return;
        var next = new TimeDraft();
        // Example: the sent note was "fix" and the user has since typed "fix bug"; the fresh form
        // keeps "fix bug".
        if (draft.Note != form.Note) next.Note = draft.Note;
        if (draft.TimeText != form.TimeText) next.TimeText = draft.TimeText;
        TimeDraft = next;
    }

    /// <summary>
    /// A draft that logs time needs parsed minutes and a task before anything is sent; a draft that
    /// does not log starts a timer instead. A second call made while sending returns at once, and
    /// the fields are read from a snapshot.
    /// </summary>
    public async Task SubmitTimeDraftAsync()
    {
        var draft = TimeDraft;
        if (draft.IsSending) return;
        if (draft.Logs &&
            draft.Minutes is null)
        {
            draft.Problem = "Type the time as 1:30, 90m or 1.5h.";
            return;
        }
        if (draft.Logs && draft.Task == null)
        {
            draft.Problem = "Logged time needs a task.";
            return;
        }
        // The day is held before the entry key is computed, so the key covers the day that is
        // actually sent.
        draft.HoldDay();
        // Sending the same entry again reuses its id, so the server
        // keeps one; a changed entry gets a new id.
        var key = draft.EntryKey;
        // The first send keeps the draft's existing client id, and resending the same key keeps it
        // too. Only a changed key gets a fresh upper-case GUID.
        if (draft.SentWithId is { } sent && sent != key)
            draft.ClientId = Guid.NewGuid().ToString().ToUpperInvariant();
        draft.SentWithId = key;
        // Everything sent is read from this snapshot, so edits made during the send do not change
        // the request.
        var form = draft.Snapshot();
        draft.IsSending = true;
        try
        {
            // When both the minutes and the task are present, the time is logged and the method
            // returns. Otherwise it falls through to start a timer.
            if (form.Logs) switch ((form.Minutes, form.Task))
            {
                case (int minutes, TaskRef card):
                    if (await LogTimeAsync(card.Id, minutes, form.Day,
                            form.Note.Trim(), form.Billable, form.ClientId))
                        Sent(draft, form);
                    return;
            }
            // A task wins, then a known project; with neither, the timer starts on nothing.
            TimeTarget target = form.Task is { } task
                ? new TimeTarget.OnTask(task.Id, task.Name, task.ProjectId,
                    FindProject(task.ProjectId)?.Name)
                : FindProject(form.ProjectId) is { } project
                    ? new TimeTarget.OnProject(project.Id, project.Name)
                    : TimeTarget.Nothing;
            if (await StartTimerAsync(target, form.Note.Trim(), form.Billable, form.ClientId))
                Sent(draft, form);
        }
        finally
        {
            draft.IsSending = false;
        }
    }

    /// <summary>
    /// Picking the project the entry already has sends nothing. Otherwise the card is detached
    /// along with the project change.
    /// </summary>
    public async Task SetRunningAsync(TimeEntry entry, Project project)
    {
        if (project.Id == entry.Project?.Id) return;
        await UpdateAsync(entry,
            new() { ["project_id"] = project.Id, ["card_id"] = null });
    }

    /// <summary>
    /// Sends the card and its project together, so the entry's project follows the task.
    /// </summary>
    public async Task SetRunningAsync(TimeEntry entry, TaskRef task)
    {
        await UpdateAsync(entry,
            new() { ["card_id"] = task.Id, ["project_id"] = task.ProjectId });
    }

    // MARK: Tasks

    /// <summary>
    /// Three projects the user has logged against, most recent first.
    /// </summary>
    public IReadOnlyList<Project> RecentProjects
    {
        // Takes the first three distinct project ids, looking at running entries first and then
        // the list. Ids missing from Projects are dropped, so fewer than three can come back.
        get
        {
            var ids = new List<int>();
            foreach (var entry in Running.Concat(Entries))
            {
                if (entry.Project?.Id is { } id && !ids.Contains(id)) ids.Add(id);
                if (ids.Count == 3) break;
            }
            return ids.Select(id => FindProject(id)).OfType<Project>().ToList();
        }
    }

    /// <summary>
    /// Up to three recently logged cards, from one project if given.
    /// </summary>
    public IReadOnlyList<TaskRef> RecentTasks(int? projectId)
    {
        // Running entries are checked before listed ones. With a project id, only entries of that
        // project count. Each card appears once, paired with the project of the first entry it was
        // seen on.
        var seen = new List<TaskRef>();
        foreach (var entry in Running.Concat(Entries))
        {
            if (entry.Card is not { } card) continue;
            if (projectId.HasValue && entry.Project?.Id != projectId) continue;
            if (!seen.Any(t => t.Id == card.Id))
                seen.Add(new TaskRef(card.Id, card.Name, entry.Project?.Id));
            if (seen.Count == 3) break;
        }
        return seen;
    }

    /// <summary>
    /// Loads the cards of a project's board, each card once.
    /// </summary>
    public async Task LoadTasksAsync(int projectId)
    {
        // Walks lanes, then stages, then cards, keeping the first copy of any card id that appears
        // more than once. Any failure is swallowed and stores nothing, so a later call tries
        // again.
        if (LoadingTasks.Contains(projectId)) return;
        LoadingTasks = LoadingTasks.Add(projectId);
        try
        {
            var session = api.Generation;
            var board = await api.GetAsync<Board>($"projects/{projectId}/board");
            var seen = new HashSet<int>();
            var cards = new List<BoardCard>();
            foreach (var card in board.Lanes.SelectMany(l => l.Stages).SelectMany(s => s.Cards))
                if (seen.Add(card.Id)) cards.Add(card);
            if (!IsCurrent(session)) return;
            ProjectTasks = ProjectTasks.SetItem(projectId, cards);
        }
        catch
        {
            return;
        }
        finally
        {
            LoadingTasks = LoadingTasks.Remove(projectId);
        }
    }

    /// <summary>
    /// A blank query returns an empty list with no request. At most 12 results are asked for, and
    /// any failure returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LookupCard>> FindTasksAsync(
        string query, int? projectId = null)
    {
        query = query.Trim();
        if (query.Length == 0) return Array.Empty<LookupCard>();
        var parameters = new Dictionary<string, string>
        {
            ["query"] = query,
            ["limit"] = "12"
        };
        if (projectId is { } project) parameters["project_id"] = project.ToString();
        try
        {
            var page = await api.GetAsync<ItemsPage<LookupCard>>("cards/lookup", parameters);
            return page.Items;
        }
        catch
        {
            return Array.Empty<LookupCard>();
        }
    }

    /// <summary>
    /// Returns the first five projects, in bootstrap order, whose names contain the query
    /// regardless of case. A blank query returns an empty list.
    /// </summary>
    public IReadOnlyList<Project> FindProjects(string query)
    {
        query = query.Trim();
        if (query.Length == 0) return Array.Empty<Project>();
        return Projects
            .Where(p => p.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// An empty list until the bootstrap has loaded.
    /// </summary>
    public IReadOnlyList<Project> Projects => Bootstrap?.Projects ?? new List<Project>();

    public Project? FindProject(int? id) =>
        id == null ? null : Projects.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Projects outside any workspace first, then each visible
    /// workspace's projects.
    /// </summary>
    public IReadOnlyList<(string? Name, IReadOnlyList<Project> Projects)> ProjectSections
    {
        // Hidden workspaces are left out entirely, so their projects fall into the first, unnamed
        // section. A project listed in two visible workspaces appears under both. Sections with no
        // projects are omitted.
        get
        {
            var workspaces = (Bootstrap?.Workspaces ?? new List<Workspace>())
                .Where(w => w.Hidden != true).ToList();
            var inWorkspace = workspaces.SelectMany(w => w.ProjectIds).ToHashSet();
            var sections = new List<(string?, IReadOnlyList<Project>)>();
            var unfiled = Projects.Where(p => !inWorkspace.Contains(p.Id)).ToList();
            if (unfiled.Count > 0) sections.Add((null, unfiled));
            foreach (var workspace in workspaces)
            {
                var grouped = Projects.Where(p => workspace.ProjectIds.Contains(p.Id)).ToList();
                if (grouped.Count > 0) sections.Add((workspace.Name, grouped));
            }
            return sections;
        }
    }

    /// <summary>
    /// Null until the bootstrap has loaded or when the id is not found.
    /// </summary>
    public TeamUser? FindUser(int? id) =>
        id == null ? null : Bootstrap?.Users.FirstOrDefault(u => u.Id == id);

    public IReadOnlyList<TeamUser> AssignablePeople
    {
        // Observers are never offered. If the draft's project lists its user ids, only those users
        // remain. Me moves to the front when present; everyone else keeps the bootstrap order.
        get
        {
            IEnumerable<TeamUser> all = (Bootstrap?.Users ?? new List<TeamUser>())
                .Where(u => u.Observer != true);
            // A board may say who can be put on its cards; boards
            // without the list keep everyone.
            if (DraftProject?.UserIds is { } onBoard)
            {
                var allowed = onBoard.ToHashSet();
                all = all.Where(u => allowed.Contains(u.Id));
            }
            var ordered = all.ToList();
            // You first; everyone else keeps the bootstrap order.
            if (Me is not { } me) return ordered;
            return ordered.Where(u => u.Id == me.Id)
                .Concat(ordered.Where(u => u.Id != me.Id))
                .ToList();
        }
    }

    /// <summary>
    /// Statuses that apply to the picked project.
    /// </summary>
    public IReadOnlyList<Breeze.Core.TaskStatus> TaskStatuses =>
        (Bootstrap?.Statuses ?? new List<Breeze.Core.TaskStatus>())
            .Where(s => s.ProjectOnly != true && s.AppliesTo(Draft.ProjectId))
            .ToList();

    /// <summary>
    /// The team-wide tags.
    /// </summary>
    public IReadOnlyList<TaskTag> Tags => Bootstrap?.Tags ?? new List<TaskTag>();

    /// <summary>
    /// Fields are filtered by the draft's project, so this changes whenever the draft's project
    /// changes.
    /// </summary>
    public IReadOnlyList<CustomField> DraftCustomFields =>
        (Bootstrap?.CustomFields ?? new List<CustomField>())
            .Where(f => f.AppliesTo(Draft.ProjectId)).ToList();

    public Project? DraftProject => FindProject(Draft.ProjectId);

    /// <summary>
    /// A card added this session keeps where it went; the pickers
    /// move what the next one does.
    /// </summary>
    public void SetDestination(Project project, Swimlane? swimlane, Stage stage)
    {
        // Once the draft is tied to an added card, its position is fixed. Otherwise both the draft
        // and Preferences take the new place.
        if (Draft.AddedCardId is not null) return;
        Draft.ProjectId = project.Id;
        Draft.SwimlaneId = swimlane?.Id;
        Draft.StageId = stage.Id;
        Preferences.LastProjectId = project.Id;
        Preferences.LastSwimlaneId = swimlane?.Id;
        Preferences.LastStageId = stage.Id;
    }

    /// <summary>
    /// A project may not have the stage that was last used, so the
    /// position is cleared rather than pointing at one that isn't there.
    /// </summary>
    public void SetDraftProject(Project project)
    {
        // Picking the same project, or changing it while tied to an added card, does nothing. The
        // project id is set first, because the custom fields, people and statuses read below all
        // depend on it. Values that do not fit the new project are then removed: custom values for
        // other fields, assignees and subscribers who cannot be put on this board, and a status
        // that does not apply.
        if (project.Id == Draft.ProjectId || Draft.AddedCardId is not null) return;
        Draft.ProjectId = project.Id;
        Draft.SwimlaneId = null;
        Draft.StageId = project.Stages.FirstOrDefault()?.Id;
        var fields = DraftCustomFields.Select(f => f.Id).ToHashSet();
        Draft.CustomValues = Draft.CustomValues.Where(p => fields.Contains(p.Key)).ToImmutableDictionary();
        var assignable = AssignablePeople.Select(u => u.Id).ToHashSet();
        Draft.AssigneeIds = Draft.AssigneeIds.Where(assignable.Contains).ToImmutableHashSet();
        Draft.SubscriberIds = Draft.SubscriberIds.Where(assignable.Contains).ToImmutableHashSet();
        if (Draft.StatusId is { } status &&
            !TaskStatuses.Any(s => s.Id == status)) Draft.StatusId = null;
        Preferences.LastProjectId = project.Id;
        Preferences.LastSwimlaneId = null;
        Preferences.LastStageId = Draft.StageId;
    }

    public void SetDraftSwimlane(Swimlane? swimlane)
    {
        if (Draft.AddedCardId is not null) return;
        Draft.SwimlaneId = swimlane?.Id;
        Preferences.LastSwimlaneId = swimlane?.Id;
    }

    public void SetDraftStage(Stage stage)
    {
        if (Draft.AddedCardId is not null) return;
        Draft.StageId = stage.Id;
        Preferences.LastStageId = stage.Id;
    }

    /// <summary>
    /// Keeps the current pick when its project still exists and still has the chosen stage.
    /// Otherwise it clears the pick and rebuilds it from Preferences. A saved swimlane the project
    /// no longer has leaves the swimlane empty but keeps the stage.
    /// </summary>
    private void RestoreDestination()
    {
        if (DraftProject is { } current &&
            current.Stages.Any(s => s.Id == Draft.StageId)) return;
        Draft.ProjectId = null;
        Draft.SwimlaneId = null;
        Draft.StageId = null;
        // The last place used is looked up by id; a stage the project
        // no longer has leaves nothing picked.
        if (FindProject(Preferences.LastProjectId) is not { } project) return;
        if (project.Stages.FirstOrDefault(s => s.Id == Preferences.LastStageId) is not { } stage)
            return;
        Draft.ProjectId = project.Id;
        Draft.StageId = stage.Id;
        Draft.SwimlaneId = project.Swimlanes
            .FirstOrDefault(s => s.Id == Preferences.LastSwimlaneId)?.Id;
    }

    /// <summary>
    /// Creates the card unless the draft is already tied to one, then sends each detail only if it
    /// differs from what was last sent for this draft. Details go out as a PATCH for the fields,
    /// followed by PUT requests for people, tags, subscribers and custom fields. Failed details are
    /// collected and reported together. When something failed, the draft stays tied to the card;
    /// otherwise it is cleared for the next card.
    /// </summary>
    public async Task AddTaskAsync()
    {
        var draft = Draft;
        var name = draft.Name.Trim();
        // An empty name, or a send already in progress, returns without a message.
        if (name.Length == 0 || draft.IsSending) return;
        if (draft.ProjectId is not { } projectId || draft.StageId is not { } stageId)
        {
            draft.Problem = "Choose where the task goes first.";
            return;
        }
        // The first invalid custom field is named in the message, and nothing is sent.
        if (DraftCustomFields.FirstOrDefault(
                f => !CustomValueIsValid(draft.CustomValues.GetValueOrDefault(f.Id), f.FieldType)) is { } rejected)
        {
            draft.Problem = rejected.FieldType == "date"
                ? $"{rejected.Name}: a date as YYYY-MM-DD."
                : $"{rejected.Name}: a number.";
            return;
        }
        draft.IsSending = true;
        draft.Problem = null;
        var session = api.Generation;
        try
        {
        var form = draft.Snapshot();
        int cardId;
        // A retry after a partial failure skips the create and patches the existing card.
        if (form.AddedCardId is { } existing) cardId = existing;
        else
        {
            var body = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["stage_id"] = stageId,
                // One per card keeps a timed-out request that got
                // through and a retry from creating two cards.
                ["client_id"] = form.ClientId
            };
            if (form.SwimlaneId is { } swimlane) body["swimlane_id"] = swimlane;
            try
            {
                var created = await api.SendAsync<CreatedCard>(
                    "POST", $"projects/{projectId}/cards", body);
                cardId = created.Id;
                // The name is recorded as sent, so the PATCH below does not send it again.
                draft.Sent = draft.Sent.SetItem("name", name);
            }
            catch (Exception e)
            {
                // After a sign-out no message is shown. The finally also leaves IsSending set when
                // the session is no longer current.
                if (!IsCurrent(session)) return;
                draft.Problem =
                    (e is ApiException ? e.Message : "The task was not added.") +
                    " Your task is still here.";
                return;
            }
        }
        var failed = new List<(string What, string Reason)>();
        var fields = new Dictionary<string, object?>();
        var sending = new Dictionary<string, string>();
        // Compares a value with the string last sent under that key, with a missing key counting
        // as an empty string. On a fresh card, empty fields are therefore never sent.
        bool FieldChanged(string key, string value) =>
            value != draft.Sent.GetValueOrDefault(key, "");
        // Adds the field to the PATCH and remembers its value in sending. The value is copied into
        // draft.Sent only if the PATCH succeeds.
        void SentField(string key, string value, Action add)
        {
            if (!FieldChanged(key, value)) return;
            add();
            sending[key] = value;
        }
        // Returns true on success. On failure it adds the detail's name and reason to failed and
        // returns false.
        async Task<bool> Send(string what, string method, string path,
            Dictionary<string, object?> body)
        {
            // Nothing is sent once the session has ended.
            if (!IsCurrent(session)) return false;
            if (await SendDetailAsync(method, path, body, session) is not { } reason)
                return true;
            failed.Add((what, reason));
            return false;
        }
        SentField("name", name, () => fields["name"] = name);
        // The description goes as HTML paragraphs.
        var description = form.Description.Trim();
        SentField("description", description,
            () => fields["description"] = description.Length == 0 ? "" : Html(description));
        // A null status compares as an empty string, so it is sent only if a status had been sent
        // before.
        SentField("status", $"{form.StatusId}", () => fields["status_id"] = form.StatusId);
        // Sent only for users who may see estimates. A cleared estimate goes out as 0.
        if (CanSeeEstimates)
            SentField("estimate", $"{form.EstimateMinutes}",
                () => fields["estimate"] = form.EstimateMinutes.GetValueOrDefault());
        SentField("color", form.Color ?? "", () => fields["color"] = form.Color);
        // A date with a time goes as a timestamp, a date alone as a day.
        var startValue = form.StartDate is { } start
            ? form.StartTime is { } startTime
                ? Dates.Iso(new DateTimeOffset(Dates.At(start, startTime)))
                : Dates.DayString(start)
            : null;
        // A cleared date is sent as an empty string once a date had been sent before.
        SentField("start", startValue ?? "", () => fields["start"] = startValue ?? "");
        var dueValue = form.DueDate is { } due
            ? form.DueTime is { } dueTime
                ? Dates.Iso(new DateTimeOffset(Dates.At(due, dueTime)))
                : Dates.DayString(due)
            : null;
        SentField("due", dueValue ?? "", () => fields["due"] = dueValue ?? "");
        // The PATCH goes only when at least one field changed. On success every field it carried
        // is recorded as sent.
        if (fields.Count > 0 &&
            await Send("details", "PATCH", $"cards/{cardId}",
                fields))
        {
            foreach (var (key, value) in sending) draft.Sent = draft.Sent.SetItem(key, value);
        }
        // Ids are sorted before joining, so {7, 3} becomes "3,7" and picking the same people in
        // another order does not count as a change.
        var people = string.Join(",", form.AssigneeIds.Order());
        if (FieldChanged("people", people) &&
            await Send("people", "PUT", $"cards/{cardId}/members",
                new() { ["user_ids"] = form.AssigneeIds.Order().ToList() }))
            draft.Sent = draft.Sent.SetItem("people", people);
        // A known tag keeps its color, a new one is grey.
        var names = form.TagNames.Order(StringComparer.Ordinal).ToList();
        // The tag names were sorted ordinally above, so the same set of tags always gives the same
        // key.
        var tags = string.Join(",", names);
        if (FieldChanged("tags", tags))
        {
            // The color is taken from the team tag with exactly the same name; any other name is
            // sent as grey.
            var bodies = names.Select(n => new Dictionary<string, object?>
            {
                ["name"] = n, ["color"] = Tags.FirstOrDefault(t => t.Name == n)?.Color ?? "grey"
            }).ToList();
            if (await Send("tags", "PUT", $"cards/{cardId}/tags",
                    new() { ["tags"] = bodies }))
                draft.Sent = draft.Sent.SetItem("tags", tags);
        }
        // Keyed the same way as the assignees, from sorted ids.
        var subscribers = string.Join(",", form.SubscriberIds.Order());
        if (FieldChanged("subscribers", subscribers) &&
            await Send("subscribers", "PUT", $"cards/{cardId}/subscribers",
                new() { ["user_ids"] = form.SubscriberIds.Order().ToList() }))
            draft.Sent = draft.Sent.SetItem("subscribers", subscribers);
        // Blank values are left out and the rest are sorted by field id. For example, {b: "5", a:
        // " "} gives "b=5", so clearing a value and leaving it blank both count as the same state.
        var custom = string.Join(";", form.CustomValues
            .Where(p => p.Value.Trim().Length > 0).OrderBy(p => p.Key)
            .Select(p => $"{p.Key}={p.Value}"));
        if (FieldChanged("custom", custom))
        {
            var values = form.CustomValues.Where(p => p.Value.Trim().Length > 0)
                .OrderBy(p => p.Key)
                .Select(p => new Dictionary<string, object?>
                    { ["field_id"] = p.Key, ["value"] = p.Value })
                .ToList();
            if (await Send("custom fields", "PUT", $"cards/{cardId}/custom_fields",
                    new() { ["values"] = values }))
                draft.Sent = draft.Sent.SetItem("custom", custom);
        }
        // If the session ended during the sends, the draft and the added list are left untouched.
        if (!IsCurrent(session)) return;
        JustAddedId = cardId;
        if (failed.Count > 0)
        {
            // The card exists, so the draft stays tied to it and the
            // next send patches only what this did not save.
            draft.AddedCardId = cardId;
            // Only the first failure's reason is shown; the names of all failed details are
            // listed.
            draft.Problem = $"Added, but not saved: {string.Join(", ", failed.Select(f => f.What))} " +
                            $"({failed[0].Reason}). Try again.";
        }
        else
        {
            // Text typed while this was sending stays for the next card.
            var namedNow = draft.Name == form.Name ? "" : draft.Name;
            var notedNow = draft.Description == form.Description
                ? ""
                : draft.Description;
            // Clears the form for the next card, then puts back the name and description typed
            // during the send. Text that was not changed becomes empty.
            draft.ClearForNext();
            draft.Name = namedNow;
            draft.Description = notedNow;
        }
        // The added list is re-read so the new card appears, then the view is asked to focus the
        // entry field again.
        await ReloadAddedAsync();
        FocusRequest++;
        }
        finally
        {
            // IsSending is cleared only while the session is still current.
            if (IsCurrent(session)) draft.IsSending = false;
        }
    }

    /// <summary>
    /// A 4xx answer is reported as it is; anything else is tried once
    /// more after a second.
    /// </summary>
    private async Task<string?> SendDetailAsync(string method, string path,
        Dictionary<string, object?> body, int session)
    {
        // Returns null on success and a reason otherwise. A 4xx ServerException returns its
        // message at once. Any other failure waits one second and tries once more, so at most two
        // attempts are made. For example, a timeout followed by a 503 returns the message of the
        // second error. A failure that is not an ApiException keeps the reason from before, which
        // starts as "no answer".
        string? why = "no answer";
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(1));
            if (!IsCurrent(session)) return "signed out";
            try
            {
                await api.SendAsync<CreatedCard>(method, path, body);
                return null;
            }
            catch (ServerException e) when (e.Status is >= 400 and < 500) { return e.Message; }
            catch (Exception e) { why = e is ApiException ? e.Message : why; }
        }
        return why;
    }

    /// <summary>
    /// Empty is valid; a date must be YYYY-MM-DD and a number must parse.
    /// </summary>
    public static bool CustomValueIsValid(string? value, string type)
    {
        // Blank values are valid. A date must be four digits, a dash, two digits, a dash and two
        // digits; only that shape is checked. A number must parse under the invariant culture, so
        // "1.5" passes and "1,5" does not. Any other field type is accepted.
        var trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0) return true;
        return type switch
        {
            "date" => System.Text.RegularExpressions.Regex.IsMatch(
                trimmed, @"^\d{4}-\d{2}-\d{2}$"),
            "number" => double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _),
            _ => true
        };
    }

    /// <summary>
    /// Re-reads pages until at least as many cards as shown have arrived. A failed first page keeps
    /// the current list. A failure partway stops paging and keeps the pages that arrived, with the
    /// cursor set after the last of them.
    /// </summary>
    private async Task ReloadAddedAsync()
    {
        if (DemoMode) return;
        // Pages already paged in are read again rather than reset.
        var shown = Added.Count;
        var session = api.Generation;
        var first = await Quietly(api.GetAsync<AddedList>("my/cards"));
        if (first == null) return;
        var items = new List<AddedCard>(first.Items);
        var cursor = first.NextCursor;
        while (items.Count < shown && cursor is { } pending)
        {
            var page = await Quietly(api.GetAsync<AddedList>(
                "my/cards", new Dictionary<string, string> { ["after"] = pending }));
            if (page == null) break;
            items.AddRange(page.Items);
            cursor = page.NextCursor;
        }
        if (!IsCurrent(session)) return;
        Added = items;
        AddedCursor = cursor;
        AddedMoreFailed = false;
        AddedLoaded = true;
    }

    /// <summary>
    /// Previous cards added by this person, one page at a time.
    /// </summary>
    public async Task LoadMoreAddedAsync()
    {
        // Works like LoadMoreEntriesAsync: the cursor is captured at the start, a failure sets
        // AddedMoreFailed, a page is dropped if the cursor moved, and ids already shown are
        // skipped.
        var cursor = AddedCursor;
        if (cursor == null || AddedLoadingMore) return;
        AddedLoadingMore = true;
        try
        {
            var session = api.Generation;
            var page = await Quietly(api.GetAsync<AddedList>("my/cards",
                new Dictionary<string, string> { ["after"] = cursor }));
            if (page == null)
            {
                if (IsCurrent(session)) AddedMoreFailed = true;
                return;
            }
            if (!IsCurrent(session) || cursor != AddedCursor) return;
            var shown = Added.Select(c => c.Id).ToHashSet();
            var combined = new List<AddedCard>(Added);
            combined.AddRange(page.Items.Where(c => !shown.Contains(c.Id)));
            Added = combined;
            AddedCursor = page.NextCursor;
        }
        finally
        {
            AddedLoadingMore = false;
        }
    }

    /// <summary>
    /// Each non-empty line becomes an escaped paragraph.
    /// </summary>
    public static string Html(string text)
    {
        // Splits on line breaks and drops empty lines. A line made only of spaces is kept. The
        // ampersand is escaped first so the entities added after it are not escaped twice. For
        // example, "a<b\n\nc" becomes "<p>a&lt;b</p><p>c</p>".
        var escaped = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => "<p>" + line
                .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</p>");
        return string.Concat(escaped);
    }

    /// <summary>
    /// Handed to the operating system.
    /// </summary>
    public void Open(AddedCard card) => platform.Open(Environment.TaskUrl(card.ProjectId, card.Id));

    /// <summary>
    /// Does nothing unless the entry has both a card and a project.
    /// </summary>
    public void OpenTask(TimeEntry entry)
    {
        if (entry.Card is { } card && entry.Project is { } project)
            platform.Open(Environment.TaskUrl(project.Id, card.Id));
    }

    public void CopyLink(AddedCard card) =>
        platform.Copy(Environment.TaskUrl(card.ProjectId, card.Id).ToString());

    /// <summary>
    /// A path is resolved against WebBase by the usual relative-URI rules.
    /// </summary>
    public void OpenBreeze(string? path = null) => platform.Open(
        path is null ? Environment.WebBase : new Uri(Environment.WebBase, path));

    public void OpenSearchInBreeze(string query, IEnumerable<string> types) =>
        platform.Open(SearchUrl(Environment.WebBase, query, types));

    /// <summary>
    /// Types are sorted ordinally so the same set always gives the same URL. For example, the query
    /// "a b" with the types task and project gives
    /// "search?q=a%20b&amp;items%5B%5D=project&amp;items%5B%5D=task".
    /// </summary>
    public static Uri SearchUrl(Uri webBase, string query, IEnumerable<string> types)
    {
        var parameters = new List<string> { "q=" + Uri.EscapeDataString(query) };
        parameters.AddRange(types.Order(StringComparer.Ordinal)
            .Select(t => Uri.EscapeDataString("items[]") + "=" + Uri.EscapeDataString(t)));
        return new Uri(webBase, "search?" + string.Join("&", parameters));
    }

    /// <summary>
    /// A failed count leaves the old value in place. A count that arrives after the session changed
    /// is dropped.
    /// </summary>
    public async Task RefreshUnreadCountAsync()
    {
        if (DemoMode || Auth != AuthState.SignedIn) return;
        var session = api.Generation;
        var count = await Quietly(api.GetAsync<UnreadCount>("notifications/count"));
        if (count is not null && IsCurrent(session)) UnreadCount = count.Count;
    }

    /// <summary>
    /// Loads the first page of notifications for the chosen filter.
    /// </summary>
    public async Task LoadInboxAsync()
    {
        // Clears rows that belong to another filter and a previous failure before loading, so
        // stale content is not shown. Only the newest load in the current session sets
        // InboxLoaded, and it sets InboxFailed when its request failed.
        if (DemoMode) return;
        inboxLoadId++;
        var load = inboxLoadId;
        var filter = InboxFilter;
        if (filter != inboxRowsFilter)
        {
            // Rows of another filter go.
            Inbox = Array.Empty<InboxItem>();
            InboxHasMore = false;
            InboxLoaded = false;
        }
        if (InboxFailed)
        {
            InboxFailed = false;
            InboxLoaded = false;
        }
        var session = api.Generation;
        var stayedReachable = await AttemptAsync(async () =>
        {
            var page = await api.GetAsync<InboxPage>("notifications",
                new Dictionary<string, string> { ["filter"] = filter.ToString().ToLowerInvariant(), ["page"] = "1" });
            if (!IsCurrent(session) || load != inboxLoadId) return;
            Inbox = page.Items;
            inboxRowsFilter = filter;
            InboxHasMore = page.HasMore ?? false;
            // A page with more after it tells the page size.
            if (InboxHasMore && page.Items.Count > 0) inboxPageSize = page.Items.Count;
            InboxMoreFailed = false;
            if (page.UnreadCount is { } count) UnreadCount = count;
        });
        // A newer load or another session owns what is shown now.
        if (load != inboxLoadId || !IsCurrent(session)) return;
        InboxFailed = !stayedReachable;
        InboxLoaded = true;
    }

    /// <summary>
    /// Begins at the page after those on screen.
    /// </summary>
    public async Task LoadMoreInboxAsync()
    {
        // Starts at the page after the rows shown. For example, 30 rows at 15 per page starts at
        // page 3, and 31 rows also starts at page 3. Up to five pages are read until one brings
        // rows not already shown. A change of session, filter or first-page load stops the loop
        // without writing anything.
        if (!InboxHasMore || InboxLoadingMore) return;
        InboxLoadingMore = true;
        try
        {
            var filter = InboxFilter;
            var load = inboxLoadId;
            var session = api.Generation;
            var page = Inbox.Count / inboxPageSize + 1;
            // A page can bring nothing new; up to five are tried for
            // one that does.
            for (var steps = 0; steps < 5; steps++, page++)
            {
                var loaded = await Quietly(api.GetAsync<InboxPage>("notifications",
                    new Dictionary<string, string>
                    {
                        ["filter"] = filter.ToString().ToLowerInvariant(),
                        ["page"] = page.ToString()
                    }));
                if (!IsCurrent(session) || filter != InboxFilter || load != inboxLoadId) return;
                if (loaded == null)
                {
                    InboxMoreFailed = true;
                    return;
                }
                var shown = Inbox.Select(n => n.Id).ToHashSet();
                var fresh = loaded.Items.Where(n => !shown.Contains(n.Id)).ToList();
                Inbox = Inbox.Concat(fresh).ToList();
                InboxHasMore = loaded.HasMore ?? false;
                if (loaded.UnreadCount is { } count) UnreadCount = count;
                // Stops once new rows arrive or the server reports nothing more.
                if (fresh.Count > 0 || !InboxHasMore) return;
            }
        }
        finally
        {
            InboxLoadingMore = false;
        }
    }

    /// <summary>
    /// Errors are shown to the user. After success every row is marked read; under the Unread
    /// filter the list is emptied instead.
    /// </summary>
    public async Task MarkAllReadAsync()
    {
        var session = api.Generation;
        await AttemptAsync(async () =>
        {
            await api.SendAsync<MarkAnswer>("POST", "notifications/mark_all");
            if (!IsCurrent(session)) return;
            UnreadCount = 0;
            Inbox = Inbox.Select(n => n with { Marked = true }).ToList();
            if (InboxFilter == InboxFilter.Unread)
            {
                Inbox = Array.Empty<InboxItem>();
                InboxHasMore = false;
            }
        });
    }

    /// <summary>
    /// Opens the notification on the web and marks it read.
    /// </summary>
    public async Task OpenAsync(InboxItem item)
    {
        // The page opens first; a notification without a known path opens the notifications page.
        OpenBreeze(WebPath(item) ?? "notifications");
        await SetReadAsync(item, true);
    }

    /// <summary>
    /// Checks card, then message, then note. For example, card 5 in project 2 with comment 9 gives
    /// "projects/2/cards/5#comment_9".
    /// </summary>
    public static string? WebPath(InboxItem item)
    {
        if (item.CardId is { } card && item.ProjectId is { } project)
            return $"projects/{project}/cards/{card}"
                + (item.CommentId is { } comment ? $"#comment_{comment}" : "");
        if (item.RoomId is { } room && item.MessageId is { } message)
            return $"messages/{room}/room_messages/{message}";
        if (item.NoteId is { } note && item.ProjectId is { } noteProject)
            return $"projects/{noteProject}/notes/{note}";
        return null;
    }

    /// <summary>
    /// A row already in the wanted state returns at once. The row is marked straight away and
    /// reverted if the request fails. In demo mode only the local mark changes. Under the Unread
    /// filter, a row is removed only after the server confirms it was read.
    /// </summary>
    public async Task SetReadAsync(InboxItem item, bool read)
    {
        if (item.Marked == read) return;
        SetMarked(item.Id, read);
        if (DemoMode) return;
        var session = api.Generation;
        var answer = await Quietly(api.SendAsync<MarkAnswer>("PATCH", $"notifications/{item.Id}",
            new Dictionary<string, object?> { ["marked"] = read }));
        if (!IsCurrent(session)) return;
        if (answer == null)
        {
            SetMarked(item.Id, !read);
            return;
        }
        if (answer.UnreadCount is { } count) UnreadCount = count;
        // Marking it read removes a notification the filter was showing.
        if (read && InboxFilter == InboxFilter.Unread)
            Inbox = Inbox.Where(n => n.Id != item.Id).ToList();
    }

    /// <summary>
    /// Rebuilds the list with only the row with this id changed.
    /// </summary>
    private void SetMarked(int id, bool marked) =>
        Inbox = Inbox.Select(n => n.Id == id ? n with { Marked = marked } : n).ToList();

    /// <summary>
    /// A blank query returns an empty list with no request. Types are sent in ordinal order, and
    /// any failure returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SearchResult>> SearchAsync(
        string query, IReadOnlySet<string> types)
    {
        if (DemoMode) return DemoSearch;
        query = query.Trim();
        if (query.Length == 0) return Array.Empty<SearchResult>();
        var body = new Dictionary<string, object?> { ["query"] = query };
        if (types.Count > 0)
            body["items"] = types.Order(StringComparer.Ordinal).ToList();
        return (await Quietly(
            api.SendAsync<SearchPage>("POST", "search/quick", body)))?.Items
            ?? new List<SearchResult>();
    }

    /// <summary>
    /// Every destination is a web page; a result without one opens
    /// the web start page.
    /// </summary>
    public void Open(SearchResult result)
    {
        // Falls back to the web start page when WebPath finds no destination for the result.
        if (WebPath(result) is { } path) OpenBreeze(path);
        else OpenBreeze();
    }

    /// <summary>
    /// A card link uses the card's own project, or the result's project if the card has none, and
    /// adds a comment anchor for comment results. Projects, messages with a room, and notes with a
    /// project have their own paths; anything else returns null.
    /// </summary>
    public static string? WebPath(SearchResult result)
    {
        if (result.Card is { } card && (card.ProjectId ?? result.ProjectId) is { } project)
            return $"projects/{project}/cards/{card.Id}"
                + (result.Type == "comment" ? $"#comment_{result.ResultId}" : "");
        return result.Type switch
        {
            "project" => $"projects/{result.ResultId}",
            "message" when result.RoomId is { } room =>
                $"messages/{room}/room_messages/{result.ResultId}",
            "note" when result.ProjectId is { } noteProject =>
                $"projects/{noteProject}/notes/{result.ResultId}",
            _ => null
        };
    }

    public void ReplaceDraft(TaskDraft draft) => Draft = draft;
    /// <summary>
    /// Replacing the time draft while a submit is in flight makes Sent leave the new draft alone.
    /// </summary>
    public void ReplaceTimeDraft(TimeDraft draft) => TimeDraft = draft;
    /// <summary>
    /// Exposes the session number so callers can tell whether a result still belongs to the current
    /// session.
    /// </summary>
    public int SessionGeneration => api.Generation;
}
