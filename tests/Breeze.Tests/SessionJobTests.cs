/*
 * These tests follow an AppModel session against the test service through its whole life. They
 * cover the first sign-in load, restoring saved tokens in a fresh model, sign-out and account
 * deletion, and token renewal before a call or after a 401. They also cover a renewal the server
 * refuses, an unreachable service and a cancelled sign-in. Each test works through the inherited
 * Model, the Tokens store it shares with every model it creates, and the Service data the server
 * answers from.
 */
using Breeze.Core;

namespace Breeze.Tests;

public class SessionJobTests : ServerTests
{
    [Fact]
    public async Task SignInLoadsEverything()
    {
        await SignInAsync();
        Assert.Equal("Alex Rivera", Model.Me!.Name);
        Assert.Equal(["Website", "Mobile app", "Old site"], Model.Projects.Select(p => p.Name));
        Assert.Equal(4, Model.Entries.Count);
        Assert.True(Model.EntriesLoaded && Model.AddedLoaded);
        Assert.Equal(3, Model.UnreadCount);
        Assert.Null(Model.Problem);
    }

    [Fact]
    public async Task TheSessionIsRestoredAtStart()
    {
        // A model made before any sign-in finds no saved pair, so StartAsync leaves it signed out.
        var before = NewModel();
        await before.StartAsync();
        Assert.Equal(AuthState.SignedOut, before.Auth);

        await SignInAsync();
        // SignInAsync saved tokens into the same Tokens store, so a brand-new model restores the
        // account and its entries at start without signing in again.
        var restarted = NewModel();
        await restarted.StartAsync();
        Assert.Equal(AuthState.SignedIn, restarted.Auth);
        Assert.Equal("Alex Rivera", restarted.Me!.Name);
        Assert.NotEmpty(restarted.Entries);
    }

    [Fact]
    public async Task SignOutClearsEverythingAndRevokesTheSession()
    {
        await SignInAsync();
        // The pair is kept before signing out because Load returns null afterwards. Its refresh
        // token is then exchanged directly through ApiClient to show the server now answers 400.
        var pair = Tokens.Load()!;
        await Model.SignOutAsync();
        Assert.Equal(AuthState.SignedOut, Model.Auth);
        Assert.Null(Model.Me);
        Assert.Empty(Model.Entries);
        Assert.Null(Tokens.Load());
        var renewal = () => new ApiClient(Environment, Tokens).ExchangeAsync(new Dictionary<string, string>
            { ["grant_type"] = "refresh_token", ["refresh_token"] = pair.RefreshToken });
        Assert.Equal(400, (await Assert.ThrowsAsync<ServerException>(renewal)).Status);
    }

    [Fact]
    public async Task DeleteAccountOnlyForTheSignedInAccount()
    {
        await SignInAsync();
        // Deleting another id returns a non-null result and keeps the session. Deleting the
        // signed-in id returns null, signs out and marks user 1 deleted, after which a new sign-in
        // is refused with a problem.
        Assert.NotNull(await Model.DeleteAccountAsync(2));
        Assert.Equal(AuthState.SignedIn, Model.Auth);

        Assert.Null(await Model.DeleteAccountAsync(Model.Me!.Id));
        Assert.Equal(AuthState.SignedOut, Model.Auth);
        Assert.True(Service.Data.Users.Single(u => u.Id == 1).Deleted);
        await Model.SignInAsync();
        Assert.Equal(AuthState.SignedOut, Model.Auth);
        Assert.Contains("refused", Model.Problem);
    }

    [Fact]
    public async Task AnExpiredTokenIsRenewedBeforeTheCall()
    {
        await SignInAsync();
        // The saved pair is copied with an expiry five seconds in the past, so the next call has
        // to renew before it is sent.
        var stale = Tokens.Load()! with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-5) };
        Tokens.Save(stale);
        await Model.RefreshTimeAsync();
        Assert.NotEqual(stale.AccessToken, Tokens.Load()!.AccessToken);
        Assert.Null(Model.Problem);
    }

    [Fact]
    public async Task A401RenewsOnceAndRetries()
    {
        await SignInAsync();
        // Only the access token is spoiled and the refresh token stays good, so the server answers
        // 401 and the model renews and retries. Single shows the retry made exactly one timer.
        Tokens.Save(Tokens.Load()! with { AccessToken = "no longer valid" });
        Model.TimeDraft.Note = "after renewal";
        await Model.SubmitTimeDraftAsync();
        Assert.Equal("after renewal", Assert.Single(Model.Running).Description);
        Assert.NotEqual("no longer valid", Tokens.Load()!.AccessToken);
    }

    [Fact]
    public async Task ARefusedRenewalSignsOut()
    {
        await SignInAsync();
        // The expiry is an hour ahead, so no renewal happens before the call. The 401 then leads
        // to a renewal the server refuses, which clears tokens, user and session.
        Tokens.Save(new TokenPair("no longer valid", "nor this", DateTimeOffset.UtcNow.AddHours(1)));
        await Model.RefreshAllAsync();
        Assert.Equal(AuthState.SignedOut, Model.Auth);
        Assert.Null(Tokens.Load());
        Assert.Null(Model.Me);
    }

    [Fact]
    public async Task AnUnreachableServiceKeepsTheSessionAndSaysSo()
    {
        await SignInAsync();
        // With the server stopped, refresh ends in OfflineException. The session, tokens and the
        // four loaded entries remain, and Problem holds that exception's default message.
        await StopServerAsync();
        await Model.RefreshAllAsync();
        Assert.Equal(AuthState.SignedIn, Model.Auth);
        Assert.NotNull(Tokens.Load());
        Assert.Equal(new OfflineException().Message, Model.Problem);
        Assert.Equal(4, Model.Entries.Count);

        // A failed page load only sets EntriesMoreFailed and keeps the entries already shown.
        await Model.LoadMoreEntriesAsync();
        Assert.True(Model.EntriesMoreFailed);
        Assert.Equal(4, Model.Entries.Count);
    }

    [Fact]
    public async Task ACancelledSignInLeavesNoProblem()
    {
        // WaitingSignIn never finishes on its own. The sign-in task is left unawaited so Auth can
        // be seen as SigningIn before CancelSignIn ends it with no Problem.
        var model = new AppModel(Environment, new Preferences(new MemorySettings()), Tokens, new WaitingSignIn(), Platform);
        var signIn = model.SignInAsync();
        Assert.Equal(AuthState.SigningIn, model.Auth);
        model.CancelSignIn();
        await signIn;
        Assert.Equal(AuthState.SignedOut, model.Auth);
        Assert.Null(model.Problem);
    }

    sealed class WaitingSignIn : ISignIn
    {
        public async Task<IReadOnlyDictionary<string, string>> AuthorizeAsync(bool create, CancellationToken cancel)
        {
            // The infinite delay can end only through the cancellation token, which throws; the
            // following throw just satisfies the return type.
            await Task.Delay(Timeout.Infinite, cancel);
            throw new InvalidOperationException();
        }
    }
}
