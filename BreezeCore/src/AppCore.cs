/*
 * Describes the device and the deployment to the server. It covers the device's IANA time zone,
 * each deployment's base addresses and client identifier, the version and build that form the
 * client header, and the titles and keys of the app's surfaces. All of it is static or immutable,
 * so any request can read it at any time without coordination.
 */
using System.Security.Cryptography;

namespace Breeze.Core;

/// <summary>The device's time zone, as the server reads it.</summary>
public static class TimeZones
{
    /// <summary>
    /// The IANA name for this device's time zone, or <c>UTC</c> when none can be found.
    /// </summary>
    public static string Current =>
        TimeZoneInfo.Local.HasIanaId
            ? TimeZoneInfo.Local.Id
            : (TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana) ? iana : "UTC");
}

/// <summary>
/// Which deployment this app talks to and what it tells the server about itself.
/// </summary>
public sealed record AppEnvironment(Uri ApiBase, Uri AuthBase, Uri WebBase, string ClientId)
{
    private static string ReadVersion()
    {
        var version = typeof(AppEnvironment).Assembly.GetName().Version;
        // An assembly with no version falls back to "1.0.0" rather than leaving the header without
        // one.
        return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>Set by the build.</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// Which build of the version this is, from the assembly's <c>BreezeBuild</c> metadata;
    /// <c>1</c> when there is none.
    /// </summary>
    public static string Build { get; } =
        typeof(AppEnvironment).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BreezeBuild")?.Value
        ?? "1";

    /// <summary>Sent with every request, per the API contract.</summary>
    public static string ClientHeader => $"breeze-windows/{Version} ({Build})";

    /// <summary>
    /// The development deployment.
    /// </summary>
    /// <param name="clientIdOverride">An already-resolved client identifier, if any;
    /// null or blank keeps the build's own.</param>
    public static AppEnvironment Development(string? clientIdOverride = null) => new(
        ApiBase: new Uri("https://app.staging.example:3006/api/mobile/v1/"),
        AuthBase: new Uri("https://id.staging.example:3006/"),
        WebBase: new Uri("https://app.staging.example:3006/"),
        ClientId: string.IsNullOrWhiteSpace(clientIdOverride) ? "YOUR_DEVELOPMENT_CLIENT_ID" : clientIdOverride.Trim());

    /// <summary>The released deployment.</summary>
    public static AppEnvironment Production { get; } = new(
        ApiBase: new Uri("https://public.service.example/api/mobile/v1/"),
        AuthBase: new Uri("https://id.service.example/"),
        WebBase: new Uri("https://app.service.example/"),
        ClientId: "YOUR_PRODUCTION_CLIENT_ID");
    /// <summary>
    /// Where sign-in returns; it must stay in step with CallbackScheme and with what the auth
    /// server has registered for this client identifier.
    /// </summary>
    public const string RedirectUri = "pm.breeze.windows://oauth/callback";

    /// <summary>
    /// The scheme part of RedirectUri, before the "://"; changing one without the other breaks the
    /// callback.
    /// </summary>
    public const string CallbackScheme = "pm.breeze.windows";

    /// <summary>The web address of one task, for the copy-link action.</summary>
    public Uri TaskUrl(int projectId, int cardId) => new(WebBase, $"projects/{projectId}/cards/{cardId}");
}

/// <summary>Display titles and keys for the app's surfaces.</summary>
public static class Sides
{
    /// <summary>
    /// Any value not named, Search included, falls through to "Search".
    /// </summary>
    public static string Title(this Side side) => side switch
    {
        Side.Time => "Time",
        Side.Tasks => "Tasks",
        Side.Inbox => "Inbox",
        _ => "Search",
    };

    /// <summary>
    /// The lowercased enum member name, for example Side.Inbox gives "inbox"; renaming a member
    /// changes its key, and the invariant culture keeps the result the same on every machine.
    /// </summary>
    public static string Key(this Side side) => side.ToString().ToLowerInvariant();
}
