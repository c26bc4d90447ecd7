/*
 * The app's sign-in: the auth host's authorize page opens in the browser with a PKCE challenge and
 * a state, and the answer comes back as a pm.breeze.windows://oauth/callback activation, which App
 * hands to Complete, whether it reached this copy or was handed over by a second one.
 */
using System.Web;

namespace Breeze.Shell;

internal sealed class BrowserSignIn(AppEnvironment environment, IPlatform platform) : ISignIn
{
    private TaskCompletionSource<Uri>? waiting;

    public async Task<IReadOnlyDictionary<string, string>> AuthorizeAsync(bool create, CancellationToken cancel)
    {
        var pkce = new Pkce();
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = environment.ClientId,
            ["redirect_uri"] = AppEnvironment.RedirectUri,
            ["code_challenge"] = pkce.Challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = pkce.State,
        };
        if (create) query["prompt"] = "create";
        var answer = waiting = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        platform.Open(new Uri(environment.AuthBase, "oauth/authorize?" + ApiClient.QueryString(query)));
        Uri back;
        using (cancel.Register(() => answer.TrySetCanceled(cancel)))
            back = await answer.Task;
        var fields = HttpUtility.ParseQueryString(back.Query);
        // A callback for another request, an old tab say, is not this sign-in's.
        if (fields["state"] != pkce.State) throw new InvalidOperationException("That sign-in was for another request. Try again.");
        if (fields["code"] is not { Length: > 0 } code) throw new InvalidOperationException("The sign-in was not completed. Try again.");
        return new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = pkce.Verifier,
            ["redirect_uri"] = AppEnvironment.RedirectUri,
        };
    }

    /// <summary>The callback activation; false when no sign-in waits for one.</summary>
    public bool Complete(Uri callback) => waiting?.TrySetResult(callback) ?? false;
}
