/*
 * Stand-in for the project-management service, not the real one: everything it knows, kept in
 * memory and started from seed.json. What the app writes is what it reads back.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BreezeServer;

public sealed class User
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool? Observer { get; set; }
    public string? Initials { get; set; }
    public string? Color { get; set; }
    public bool? CanTrackTime { get; set; }
    public bool? CanSeeTimetracking { get; set; }
    public bool? CanSeeEstimates { get; set; }
    public bool Deleted { get; set; }
}

public sealed record Named(int Id, string Name);

public sealed class Project
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool? IsBillable { get; set; }
    public List<Named> Stages { get; set; } = [];
    public List<Named> Swimlanes { get; set; } = [];
    public List<int>? UserIds { get; set; }
    public string? Color { get; set; }
    public string? IndexColor { get; set; }
}

public sealed class Workspace
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool? Hidden { get; set; }
    public List<int> ProjectIds { get; set; } = [];
}

public sealed class Status
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool? ProjectOnly { get; set; }
    public string? Color { get; set; }
    public List<int>? ProjectIds { get; set; }
}

public sealed record Tag(int Id, string Name, string? Color);

public sealed class Field
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string FieldType { get; set; } = "text";
    public List<string>? Options { get; set; }
    public List<int>? ProjectIds { get; set; }
}

public sealed class Card
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int ProjectId { get; set; }
    public int StageId { get; set; }
    public int? SwimlaneId { get; set; }
    public string Description { get; set; } = "";
    public int? StatusId { get; set; }
    public int? Estimate { get; set; }
    public string? Color { get; set; }
    public string? Start { get; set; }
    public string? Due { get; set; }
    public List<int> MemberIds { get; set; } = [];
    public List<int> SubscriberIds { get; set; } = [];
    public List<CardTag> Tags { get; set; } = [];
    public Dictionary<int, string> CustomValues { get; set; } = [];
    public int? CreatedBy { get; set; }
    public string? CreatedAt { get; set; }
    public string? ClientId { get; set; }
}

public sealed record CardTag(string Name, string? Color);
public sealed record Comment(int Id, int CardId, string Text);
public sealed record Note(int Id, int ProjectId, string Title, string Text);
public sealed record Message(int Id, int RoomId, string RoomName, string Text);

public sealed class Entry
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int Minutes { get; set; }
    public string? LoggedDate { get; set; }
    public string? Description { get; set; }
    public bool Notbillable { get; set; }
    public string? Started { get; set; }
    public string? Start { get; set; }
    public string? End { get; set; }
    public int? CardId { get; set; }
    public int? ProjectId { get; set; }
    public string? ClientId { get; set; }
}

public sealed class Notification
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public bool Marked { get; set; }
    public int? CardId { get; set; }
    public int? ProjectId { get; set; }
    public int? CommentId { get; set; }
    public int? RoomId { get; set; }
    public int? MessageId { get; set; }
    public int? NoteId { get; set; }
}

/// <summary>What seed.json holds; the store starts from it.</summary>
public sealed class Seed
{
    public int Me { get; set; }
    public List<User> Users { get; set; } = [];
    public List<Workspace> Workspaces { get; set; } = [];
    public List<Project> Projects { get; set; } = [];
    public List<Status> Statuses { get; set; } = [];
    public List<Tag> Tags { get; set; } = [];
    public List<Field> CustomFields { get; set; } = [];
    public List<Card> Cards { get; set; } = [];
    public List<Comment> Comments { get; set; } = [];
    public List<Note> Notes { get; set; } = [];
    public List<Message> Messages { get; set; } = [];
    public List<Entry> TimeEntries { get; set; } = [];
    public List<Notification> Notifications { get; set; } = [];
}

/// <summary>The service's state, and the sessions it has handed out.</summary>
public sealed class Store(Seed seed, TimeSpan tokenLifetime)
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllBytes(path), Json) ?? throw new InvalidDataException(path);

    public Seed Data { get; } = seed;
    public User SignInUser => Data.Users.First(u => u.Id == Data.Me);

    private int lastId = new[]
    {
        seed.Cards.Select(c => c.Id), seed.TimeEntries.Select(e => e.Id), seed.Notifications.Select(n => n.Id),
    }.SelectMany(ids => ids).DefaultIfEmpty(0).Max();
    public int NextId() => ++lastId;

    // Sign-in: codes waiting to be exchanged, and the pairs handed out.
    private sealed record Grant(int UserId, string Challenge, string RedirectUri, string ClientId, DateTimeOffset Until);
    private sealed record Session(int UserId, string Access, string Refresh, DateTimeOffset Expires);
    private readonly Dictionary<string, Grant> codes = [];
    private readonly List<Session> sessions = [];

    public string Authorize(int userId, string challenge, string redirectUri, string clientId)
    {
        var code = Random();
        codes[code] = new Grant(userId, challenge, redirectUri, clientId, DateTimeOffset.UtcNow.AddMinutes(10));
        return code;
    }

    /// <summary>The pair for a code whose verifier hashes to its challenge; null when refused.</summary>
    public (string Access, string Refresh, int Seconds)? ExchangeCode(string code, string verifier, string redirectUri, string clientId)
    {
        if (!codes.Remove(code, out var grant) || grant.Until < DateTimeOffset.UtcNow) return null;
        var challenge = Convert.ToBase64String(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        if (challenge != grant.Challenge || redirectUri != grant.RedirectUri || clientId != grant.ClientId) return null;
        return Issue(grant.UserId);
    }

    /// <summary>A refresh token is spent once: it and its access token are replaced.</summary>
    public (string Access, string Refresh, int Seconds)? Renew(string refresh)
    {
        var session = sessions.FirstOrDefault(s => s.Refresh == refresh);
        if (session == null) return null;
        sessions.Remove(session);
        return Issue(session.UserId);
    }

    public void Revoke(string token) => sessions.RemoveAll(s => s.Access == token || s.Refresh == token);

    public void RevokeAll(int userId) => sessions.RemoveAll(s => s.UserId == userId);

    /// <summary>The user a live access token belongs to.</summary>
    public User? Bearer(string access) =>
        sessions.FirstOrDefault(s => s.Access == access && s.Expires > DateTimeOffset.UtcNow) is { } session
            ? Data.Users.FirstOrDefault(u => u.Id == session.UserId && !u.Deleted)
            : null;

    private (string, string, int) Issue(int userId)
    {
        var session = new Session(userId, Random(), Random(), DateTimeOffset.UtcNow + tokenLifetime);
        sessions.Add(session);
        return (session.Access, session.Refresh, (int)tokenLifetime.TotalSeconds);
    }

    private static string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
}
