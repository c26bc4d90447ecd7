/*
 * Sends authenticated JSON requests to the service's mobile API and turns each answer into a
 * decoded value or a typed exception. A call notes the session generation and gets a pair that is
 * at least a minute from expiry. It then performs the request and, on a 401, renews once through a
 * single shared renewal task and retries. The token store, the generation counter and the
 * in-flight renewal are the shared state. Every path that replaces or ends a session bumps the
 * generation and drops the renewal, so answers that arrive for an older generation are discarded
 * rather than stored.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Breeze.Core;

/// <summary>
/// Talks to the server through the mobile API. The only place that attaches the bearer token, retries
/// alone, carries the client and timezone headers, and decides what a failed call <em>means</em>.
/// Every other part of the app speaks domain types.
/// </summary>
/// <param name="environment">Where to talk to.</param>
/// <param name="tokens">Where this user's tokens live right now.</param>
/// <param name="handler">A replacement transport for tests; production and previews leave it out.</param>
public sealed partial class ApiClient(AppEnvironment environment, ITokenStore tokens, HttpMessageHandler? handler = null)
{
    /// <summary>
    /// Read on every call rather than cached here, so a pair saved or cleared through the store is
    /// what the next request uses.
    /// </summary>
    private readonly ITokenStore tokens = tokens;
    /// <summary>
    /// Pooled connections are recycled after five minutes, so a long-running client picks up DNS
    /// changes instead of holding one connection forever.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
        // A request that runs past twenty seconds surfaces as a TaskCanceledException wrapping a
        // TimeoutException, which SendRawAsync turns into OfflineException.
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>Which deployment, client identifier and version this at runtime sends.</summary>
    public AppEnvironment Environment { get; } = environment;

    /// <summary>
    /// Raised, on the thread that noticed, when the server has refused the refresh token or the
    /// refresh token is gone — so the session really is dead. Unsolicited cancellation is never this.
    /// </summary>
    public event Action? SignedOut;

    /// <summary>Whether there are any tokens at all. Only the <i>right</i> to call is offered.</summary>
    public bool HasSession => tokens.Load() != null;

    /// <summary>
    /// A number that changes exactly when the session changes in a way that invalidates what was
    /// asked of the old one — <see cref="ForgetSession"/>, a new sign-in, a revocation, a server
    /// refusal. A caller notes it before an await and discards the answer if it has moved on.
    /// </summary>
    public int Generation { get; private set; }

    /// <summary>Perform a GET and decode its <c>data</c>.</summary>
    public Task<T> GetAsync<T>(string path, IReadOnlyDictionary<string, string>? query = null) =>
        CallAsync<T>(HttpMethod.Get, path, query, null);

    /// <summary>
    /// Perform a write with a JSON body and decode the <c>data</c> the server answers with.
    /// A <c>204</c> decodes only as a type that accepts a null <c>data</c>.
    /// </summary>
    public Task<T> SendAsync<T>(string method, string path, IReadOnlyDictionary<string, object?>? body = null) =>
        CallAsync<T>(new HttpMethod(method), path, null, body ?? new Dictionary<string, object?>());

    /// <summary>
    /// Shared by GET and writes; the same method, path, query and body are replayed unchanged if
    /// the first attempt meets a 401.
    /// </summary>
    private async Task<T> CallAsync<T>(HttpMethod method, string path,
        IReadOnlyDictionary<string, string>? query,
        IReadOnlyDictionary<string, object?>? body)
    {
        // Snapshot of the session this call belongs to; every later comparison against Generation
        // asks whether a sign-out, sign-in or revocation happened during an await.
        var session = Generation;

        // A miss at the refresh window is answered quietly and once, by whichever call asked first.
        var pair = await ValidPairAsync();
        // The first attempt uses whatever pair ValidPairAsync produced, which may already be a
        // renewed one.
        var (data, status) = await PerformAsync(method, path, query, body, pair.AccessToken);
        if (status == 401)
        {
            // The user has already decided: don't resurrect what they walked away from, and don't
            // cache the new pair under a session that is no longer theirs.
            if (session != Generation) throw new OperationCanceledException();
            // The access token went stale under us; refresh once, and if the server is truly refusing,
            // the whole session dies and the caller is told with one clean signal.
            pair = await RefreshAsync(pair);
            // The renewal itself may have raced a session change, so the check is repeated before
            // the retry spends the new token.
            if (session != Generation) throw new OperationCanceledException();
            (data, status) = await PerformAsync(method, path, query, body, pair.AccessToken);
        }

        // Anything outside 200–299 is a failure, including a second 401 from the retry.
        if (status is < 200 or >= 300)
        {
            // A 401 here means even the renewed token was refused, so the session is treated as
            // dead.
            if (status == 401)
            {
                // Only the session this call started under is torn down; if Generation moved,
                // clearing would wipe a newer session's tokens.
                if (session == Generation) SignOutLocally();
                throw new SignedOutException();
            }
            // All other failures keep the status and whatever error text the body carries.
            throw ServerError(status, data);
        }
        // A 204 carries no body: a type that accepts a null data gets null, any other fails to
        // decode below.
        if (status == 204 && default(T) is null) return default!;

        try
        {
            // The body is expected as an envelope whose data member holds the result; a literal
            // JSON null decodes to no envelope and reports "empty".
            var env = JsonSerializer.Deserialize<Envelope<T>>(data, Json.Options);
            return env != null ? env.Data : throw new DecodingException("empty");
        }
        catch (JsonException e)
        { throw new DecodingException(e.Message); }
    }

    /// <summary>The components exact, in a fixed order, each escaped — the text the server signs.</summary>
    public static string QueryString(IReadOnlyDictionary<string, string> query) =>
        string.Join("&", query.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>
    /// Builds one request with all the standard headers; it never retries, leaving 401 handling to
    /// CallAsync.
    /// </summary>
    private async Task<(byte[] Data, int Status)> PerformAsync(HttpMethod method, string path,
        IReadOnlyDictionary<string, string>? query,
        IReadOnlyDictionary<string, object?>? body, string token)
    {
        // ApiBase ends with a slash, so a relative path like "projects" is appended under it; a
        // path starting with "/" would replace the base's own path instead.
        var url = new Uri(Environment.ApiBase, path);
        // An empty query adds no "?" at all, rather than a bare trailing one.
        if (query is { Count: > 0 })
            url = new Uri(url + "?" + QueryString(query));
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Every API request carries the client header and the device's current time zone, read
        // fresh each time so a zone change applies to the next call.
        request.Headers.Add("X-Breeze-Client", AppEnvironment.ClientHeader);
        request.Headers.Add("X-Breeze-Timezone", TimeZones.Current);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // SendAsync always passes a body, an empty dictionary serialising as {}, while GETs pass
        // null and so carry no content.
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json.Options), Encoding.UTF8, "application/json");
        return await SendRawAsync(request);
    }

    /// <summary>
    /// Returns any status the server answered with; only transport failures become exceptions here.
    /// </summary>
    private async Task<(byte[] Data, int Status)> SendRawAsync(HttpRequestMessage request)
    {
        try
        {
            // The response body is read fully into memory before the response is disposed.
            using var response = await http.SendAsync(request);
            return (await response.Content.ReadAsByteArrayAsync(), (int)response.StatusCode);
        }
        // A cancellation is the caller's business and carries nothing worth reporting; only a
        // genuine transport failure is a condition the app shows, and it always offers a retry.
        catch (TaskCanceledException e) when (e.InnerException is TimeoutException) { throw new OfflineException(); }
        catch (HttpRequestException) { throw new OfflineException(); }
    }

    /// <summary>
    /// Prefers the server's own code and message, falling back to a generic message keyed by
    /// status.
    /// </summary>
    private static ServerException ServerError(int status, byte[] data)
    {
        // Both shapes the platform uses: the OAuth endpoint's own, and the API envelope's.
        try
        {
            // A body that is empty or not JSON throws JsonException, caught below, and yields the
            // generic error.
            using var doc = JsonDocument.Parse(data);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var error))
            {
                // The API envelope shape: {"error":{"code":"x","message":"y"}} gives code x and
                // message y.
                if (error.ValueKind == JsonValueKind.Object &&
                    error.TryGetProperty("code", out var code) &&
                    error.TryGetProperty("message", out var message))
                    return new ServerException(status, code.GetString() ?? "", message.GetString() ?? "");
                // The OAuth shape: {"error":"x","error_description":"y"} gives code x and message
                // y, or the generic message when the description is absent.
                if (error.ValueKind == JsonValueKind.String)
                {
                    string? description = doc.RootElement.TryGetProperty("error_description", out var d)
                        && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
                    return new ServerException(status, error.GetString() ?? "",
                        description ?? $"Breeze could not do that ({status}).");
                }
            }
        }
        catch (JsonException) { }
        // Example: a 502 with an HTML body gives code "http_502" and "Breeze could not do that
        // (502)."
        return new ServerException(status, $"http_{status}", $"Breeze could not do that ({status}).");
    }

    /// <summary>Store a pair, under a generation that marks the session as replaced.</summary>
    public void Store(TokenPair pair)
    {
        // Saved before the generation moves, so a call that notes the new generation always finds
        // this pair in the store.
        tokens.Save(pair);
        Generation++;
        // Dropping the shared renewal means no later call can join one begun for the previous
        // session.
        refreshing = null;
    }

    // The one renewal everything shares. A deliberate sign-out, revocation or session change
    // invalidates it through the generation check before caching or clearing anything.
    private Task<TokenPair>? refreshing;

    /// <summary>
    /// Renews ahead of time: a pair expiring in ninety seconds is used as is, one expiring in
    /// forty-five is renewed first, as is one already expired.
    /// </summary>
    private async Task<TokenPair> ValidPairAsync()
    {
        // No stored pair at all means signed out, without contacting the server.
        var pair = tokens.Load() ?? throw new SignedOutException();
        if (pair.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(60))
            return pair;
        return await RefreshAsync(pair);
    }

    private async Task<TokenPair> RefreshAsync(TokenPair stale)
    {
        // A renewal already in flight answers for us; later callers don't start a second one either —
        // joining one already running and starting one are the same thing for the app.
        if (refreshing is { } inflight)
            return await inflight;
        // A sibling may have renewed while this call was being decided: use what is stored.
        var current = tokens.Load();
        // A different access token in the store means a sibling already renewed, so its pair is
        // reused instead of spending the refresh token again.
        if (current != null && current.AccessToken != stale.AccessToken)
            return current;
        // No token at all to refresh with is not a dead network — it is a signed-out app.
        if (stale.RefreshToken is not { } refreshToken)
        {
            // A pair with nothing to renew with ends the session locally and announces it.
            SignOutLocally();
            throw new SignedOutException();
        }
        // The generation is captured before the exchange starts, so RenewAsync can tell whether
        // its answer still belongs to this session.
        var session = Generation;
        var renewal = RenewAsync(refreshToken, session);
        // Published so concurrent callers await this same task instead of starting another
        // exchange.
        refreshing = renewal;
        // The field is cleared only if it still holds this renewal; Store, ForgetSession or a
        // sign-out may already have dropped or replaced it.
        try { return await renewal; }
        finally { if (refreshing == renewal) refreshing = null; }
    }

    /// <summary>
    /// Exchanges the refresh token for a fresh pair and stores it only if the session it was asked
    /// for is still current.
    /// </summary>
    private async Task<TokenPair> RenewAsync(string refreshToken, int session)
    {
        try
        {
            var fresh = await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
            });
            // Deliberate sign-out or a new session beat the exchange and its response — don't
            // cache the renewal and don't tell the session that died it just happened.
            if (session != Generation || tokens.Load() == null)
            {
                // The fresh pair is revoked in the background, not awaited, so an unwanted renewal
                // does not stay valid on the server.
                _ = RevokeQuietlyAsync(fresh);
                // Cancellation rather than SignedOutException, because this session was ended
                // deliberately and SignedOut must not fire again.
                throw new OperationCanceledException();
            }
            // Replaces the stored pair, so later ValidPairAsync calls and joined callers see the
            // renewed tokens.
            tokens.Save(fresh);
            return fresh;
        }
        catch (ServerException e) when (e.Status is 400 or 401)
        {
            // Unless that answer was for a session the caller already replaced or walked away
            // from — in which case there is no credential of theirs left to honour.
            if (session == Generation) SignOutLocally();
            // A 400 or 401 from the exchange counts as the server refusing the refresh token;
            // other server errors and offline failures propagate unchanged and keep the session.
            throw new SignedOutException();
        }
    }

    /// <summary>
    /// Erase this install's tokens and ask the server to forget them, never raising an error that
    /// could strand the signed-out state.
    /// </summary>
    public async Task RevokeAndClearAsync()
    {
        // Bumped before anything else so a renewal in flight finds a moved generation and revokes
        // its result instead of saving it.
        Generation++;
        refreshing = null;
        // Loaded before clearing, since the pair is needed for the revoke request; SignedOut is
        // not raised on this path.
        var pair = tokens.Load();
        tokens.Clear();
        if (pair != null) await RevokeQuietlyAsync(pair);
    }

    /// <summary>Tell the server a pair is gone; whatever answers, the caller has already let go.</summary>
    private async Task RevokeQuietlyAsync(TokenPair pair)
    {
        // Revokes the refresh token when there is one, since that is what can mint new access;
        // with no refresh token the access token is sent with the hint access_token.
        var fields = new Dictionary<string, string>
        {
            ["client_id"] = Environment.ClientId,
            ["token"] = pair.RefreshToken ?? pair.AccessToken,
            ["token_type_hint"] = pair.RefreshToken == null ? "access_token" : "refresh_token",
        };
        // No bearer header is attached: the client identifier and token in the form body identify
        // what to revoke.
        try
        {
            // Goes to the auth host, not the API base, and Form sorts the fields as client_id,
            // token, token_type_hint.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Environment.AuthBase, "oauth/revoke"));
            request.Content = new StringContent(Form(fields), Encoding.UTF8, "application/x-www-form-urlencoded");
            request.Headers.Add("X-Breeze-Client", AppEnvironment.ClientHeader);
            // Succeed or fail, nobody is waiting on the answer.
            await SendRawAsync(request);
        }
        catch (Exception) { /* Signed out locally already; nobody is waiting on this. */ }
    }

    /// <summary>
    /// Trade a sign-in's parameters, or a refresh token, for a new pair at the auth host's token
    /// endpoint. Nothing is stored here: the caller decides whether the pair still belongs.
    /// </summary>
    public async Task<TokenPair> ExchangeAsync(IReadOnlyDictionary<string, string> fields)
    {
        var form = new Dictionary<string, string>(fields) { ["client_id"] = Environment.ClientId };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Environment.AuthBase, "oauth/token"));
        request.Content = new StringContent(Form(form), Encoding.UTF8, "application/x-www-form-urlencoded");
        request.Headers.Add("X-Breeze-Client", AppEnvironment.ClientHeader);
        var (data, status) = await SendRawAsync(request);
        if (status is < 200 or >= 300) throw ServerError(status, data);
        try
        {
            var answer = JsonSerializer.Deserialize<TokenAnswer>(data, Json.Options)
                ?? throw new DecodingException("empty");
            return new TokenPair(answer.AccessToken, answer.RefreshToken,
                DateTimeOffset.UtcNow.AddSeconds(answer.ExpiresIn));
        }
        catch (JsonException e)
        { throw new DecodingException(e.Message); }
    }

    /// <summary>The token endpoint's answer, without the API's envelope.</summary>
    private sealed record TokenAnswer(string AccessToken, string RefreshToken, int ExpiresIn, string? TokenType);

    /// <summary>
    /// Let go of this session with nothing asked of the server and nothing broadcast — used when
    /// signing in discovers an earlier installation that was never removed, so the two cannot
    /// race each other.
    /// </summary>
    public void ForgetSession()
    {
        // Same reset as SignOutLocally, minus the SignedOut event.
        tokens.Clear();
        Generation++;
        refreshing = null;
    }

    /// <summary>
    /// Reached only when the server or the store shows the session is dead; the event fires after
    /// tokens, generation and renewal are reset, so handlers already see no session.
    /// </summary>
    private void SignOutLocally()
    {
        tokens.Clear();
        Generation++;
        refreshing = null;
        SignedOut?.Invoke();
    }

    /// <summary>A form body, fields in order, escaped, joined — never via a dictionary's own order.</summary>
    public static string Form(IReadOnlyDictionary<string, string> fields) =>
        string.Join("&", fields.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
}
