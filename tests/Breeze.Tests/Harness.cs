using System.Web;
using Breeze.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Breeze.Tests;

/// <summary>
/// Each test gets its own stand-in server on a free loopback port, and an AppModel joined to it as
/// the app joins it: the real ApiClient over HTTP, tokens and settings in memory.
/// </summary>
public abstract class ServerTests : IAsyncLifetime
{
    WebApplication server = null!;
    protected Uri Base = null!;
    protected readonly MemoryTokenStore Tokens = new();
    protected readonly PlatformDouble Platform = new();
    protected AppModel Model = null!;
    protected BreezeServer.Store Service => server.Services.GetRequiredService<BreezeServer.Store>();

    protected AppEnvironment Environment => new(new Uri(Base, "api/mobile/v1/"), Base, Base, "breeze-tests");

    public async Task InitializeAsync()
    {
        server = BreezeServer.Server.Build(["--urls", "http://127.0.0.1:0", "--PageSize", "4", "--InboxPageSize", "2"]);
        await server.StartAsync();
        Base = new Uri(server.Urls.First() + "/");
        Model = NewModel();
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    protected Task StopServerAsync() => server.StopAsync();

    protected AppModel NewModel(HttpMessageHandler? handler = null) =>
        new(Environment, new Preferences(new MemorySettings()), Tokens, new BrowserDouble(Environment), Platform, handler);

    protected async Task SignInAsync()
    {
        await Model.SignInAsync();
        Assert.Equal(AuthState.SignedIn, Model.Auth);
    }

    protected TimeEntry Entry(int id) => Model.Running.Concat(Model.Entries).Single(e => e.Id == id);
}

/// <summary>Follows the authorize page's redirect as a browser would, and checks the state that comes back.</summary>
public sealed class BrowserDouble(AppEnvironment environment) : ISignIn
{
    public async Task<IReadOnlyDictionary<string, string>> AuthorizeAsync(bool create, CancellationToken cancel)
    {
        var pkce = new Pkce();
        var url = new Uri(environment.AuthBase, "oauth/authorize?" + ApiClient.QueryString(new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = environment.ClientId,
            ["redirect_uri"] = AppEnvironment.RedirectUri,
            ["code_challenge"] = pkce.Challenge,
            ["code_challenge_method"] = "S256",
            ["state"] = pkce.State,
        }));
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var answer = await http.GetAsync(url, cancel);
        var back = HttpUtility.ParseQueryString(answer.Headers.Location!.Query);
        if (back["state"] != pkce.State) throw new InvalidOperationException("The sign-in came back for another request.");
        if (back["code"] is not { } code) throw new InvalidOperationException("The sign-in was refused: " + back["error"]);
        return new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["code_verifier"] = pkce.Verifier,
            ["redirect_uri"] = AppEnvironment.RedirectUri,
        };
    }
}

/// <summary>Passes requests on to the stand-in and answers those to a path ending in <paramref name="path"/> with 204 and no body, as a server may.</summary>
public sealed class NoContent(string path) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        var answer = await base.SendAsync(request, cancel);
        if (!request.RequestUri!.AbsolutePath.EndsWith(path)) return answer;
        answer.Dispose();
        return new(System.Net.HttpStatusCode.NoContent);
    }
}

/// <summary>Records what the app asked to open or copy.</summary>
public sealed class PlatformDouble : IPlatform
{
    public List<Uri> Opened { get; } = [];
    public List<string> Copied { get; } = [];
    public void Open(Uri url) => Opened.Add(url);
    public void Copy(string text) => Copied.Add(text);
}
