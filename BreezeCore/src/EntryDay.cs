namespace Breeze.Core;

/// <summary>The timesheet's per-day view over a fetched week.</summary>
/// <param name="Id">the working day as <c>yyyy-MM-dd</c></param>
public sealed record EntryDay(
	string Id,
	string Heading,
	int TotalMinutes,
	IReadOnlyList<TimeEntry> Entries,
	bool Complete);
