namespace Breeze.Core;

/// <summary>
/// The user's current time away — since they turned their timer off, and the span they carried
/// it until — with the timers that were running as data. Presentation is left to others.
/// </summary>
/// <param name="Since">When the user turned their timer off.</param>
/// <param name="Back">
/// When they carried it until — what the server filed the time away at. Distinct from <see cref="Minutes"/>.
/// </param>
public sealed record AwayTime(DateTimeOffset Since, DateTimeOffset Back)
{
    /// <summary>The timers that were running, in the server's order.</summary>
    public IReadOnlyList<int>? Timers { get; init; }

    /// <summary>The length in whole minutes, at least one.</summary>
    public int Minutes => Math.Max(1, (int)(Back - Since).TotalMinutes);

    /// <summary>The length in words.</summary>
    public string Length => Durations.Words(Minutes);
}
