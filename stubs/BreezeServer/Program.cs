/*
 * Stand-in for the project-management service, not the real one: a small server on the
 * framework's own web server that really stores and answers, for running Breeze and its tests
 * without the service. The auth host (authorize page, oauth/token, oauth/revoke) is at the root and
 * the API under api/mobile/v1/. Settings: --urls, --TokenSeconds (access token lifetime),
 * --PageSize (time entries and added cards), --InboxPageSize, --Seed (the seed file).
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;

namespace BreezeServer;

public static class Server
{
    public static void Main(string[] args)
    {
        var app = Build(args);
        app.Start();
        Console.WriteLine($"Breeze stand-in listening on {string.Join(", ", app.Urls)}");
        app.WaitForShutdown();
    }

    /// <summary>The server, ready to start; tests start it on a free loopback port.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.Configure<JsonOptions>(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
        });
        var settings = builder.Configuration;
        var store = new Store(
            Store.Load(settings["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")),
            TimeSpan.FromSeconds(settings.GetValue("TokenSeconds", 3600)));
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        // The authorize page approves the seeded user at once and goes back to the app.
        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
            if (redirect.Length == 0 || q["code_challenge"].ToString().Length == 0 || q["code_challenge_method"] != "S256")
                return Results.BadRequest("redirect_uri and an S256 code_challenge are needed");
            var separator = redirect.Contains('?') ? "&" : "?";
            lock (store)
            {
                if (store.SignInUser.Deleted)
                    return Results.Redirect($"{redirect}{separator}error=access_denied&state={Uri.EscapeDataString(state)}");
                var code = store.Authorize(store.SignInUser.Id, q["code_challenge"]!, redirect, q["client_id"].ToString());
                return Results.Redirect($"{redirect}{separator}code={code}&state={Uri.EscapeDataString(state)}");
            }
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            (string, string, int)? pair;
            lock (store)
                pair = form["grant_type"].ToString() switch
                {
                    "authorization_code" => store.ExchangeCode(form["code"]!, form["code_verifier"]!,
                        form["redirect_uri"]!, form["client_id"]!),
                    "refresh_token" => store.Renew(form["refresh_token"]!),
                    _ => null,
                };
            if (pair is not var (access, refresh, seconds))
                return Results.Json(new { error = "invalid_grant", error_description = "That sign-in is no longer valid." }, statusCode: 400);
            return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = seconds, token_type = "Bearer" });
        });

        app.MapPost("/oauth/revoke", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (store) store.Revoke(form["token"].ToString());
            return Results.Ok();
        });

        Api.Map(app.MapGroup("/api/mobile/v1"), store, settings);
        return app;
    }
}
