/*
 * Converts between text and dates or clock times. Parse and Iso handle moments and always write
 * UTC with milliseconds, while Day and DayString handle calendar days that carry no time zone.
 * Short, Heading and ClockTime format dates for display in the user's culture. TimeOfDay, At and
 * TimeText convert between typed clock times and minutes past midnight.
 */
using System.Text.RegularExpressions;

namespace Breeze.Core;

/// <summary>
/// Dates arrive as RFC 3339 or naive <c>yyyy-MM-ddTHH:mm:ss+ZZZZ</c> workspace-local (<c>+0000</c>),
/// and go out as UTC <c>.fff</c>.
/// </summary>
public static partial class Dates
{
	public static DateTimeOffset? Parse(string? text)
	{
		// Null or unparseable text gives null instead of throwing, and the invariant culture means
		// the user's locale does not change how text is read.
		return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var moment) ? moment : null;
	}

	public static string Iso(DateTimeOffset date)
	{
		return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A bare <c>yyyy-MM-dd</c> is a workspace day, not a moment; reading it as UTC shifts it for
	/// anyone east of Greenwich.
	/// </summary>
	public static DateTime? Day(string? text)
	{
		// The result carries no offset, so the day stays as written whatever the machine's zone;
		// any other shape, including one with a time part, gives null.
		return DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day) ? day : null;
	}

	public static string DayString(DateTime date)
	{
		return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Whether the culture writes the day before the month.
	/// </summary>
	static bool DayFirst(System.Globalization.CultureInfo culture)
	{
		var pattern = culture.DateTimeFormat.MonthDayPattern;
		var day = pattern.IndexOf('d');
		var month = pattern.IndexOf('M');

		// For example, "d MMMM" gives true and "MMMM d" gives false; if either letter is missing
		// the result is false, so Short uses the month-first form.
		return day >= 0 && month >= 0 && day < month;
	}

	/// <summary><c>Thu 14 May</c> or <c>Thu, May 14</c> depending on the locale.</summary>
	public static string Short(DateTime date, System.Globalization.CultureInfo? culture = null)
	{
		culture ??= System.Globalization.CultureInfo.CurrentCulture;

		return date.ToString(DayFirst(culture) ? "ddd d MMM" : "ddd, MMM d", culture);
	}

	public static string Heading(DateTime day, DateTime? now = null)
	{
		var today = (now ?? DateTime.Now).Date;

		// Only date parts are compared, so any time on today's date matches; passing now fixes the
		// reference day instead of reading the system clock.
		if (day.Date == today) return "Today";
		if (day.Date == today.AddDays(-1)) return "Yesterday";

		return Short(day);
	}

	public static string ClockTime(DateTime date)
	{
		return date.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
	}

	public static bool TwelveHour => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('h');

	/// <summary>The local time that represents <paramref name="minutes"/> past midnight today.</summary>
	public static string TimeText(int minutes)
	{
		return ClockTime(At(DateTime.Today, minutes));
	}

	public static DateTime At(DateTime day, int minutes)
	{
		return day.Date.AddMinutes(minutes);
	}

	/// <summary>A clock time such as <c>09:30</c>, <c>9</c> or <c>9:30pm</c>, in minutes past midnight.</summary>
	[GeneratedRegex(@"^([0-9]{1,2})(?:[:.]([0-9]{2}))?\s*(am|pm|a|p)?$")]
	private static partial Regex TimeOfDayPattern();

	public static int? TimeOfDay(string text)
	{
		// Lower-casing lets "PM" or "Am" match the lower-case suffixes in the pattern; text must
		// not be null.
		var match = TimeOfDayPattern().Match(text.Trim().ToLowerInvariant());

		if (!match.Success || !int.TryParse(match.Groups[1].Value, out var hour)) return null;

		var minute = match.Groups[2].Success ? int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;

		if (match.Groups[3].Success)
		{
			if (hour < 1 || hour > 12) return null;

			// hour % 12 turns 12 into 0 before pm adds 12: "12am" gives 0, "12pm" gives 12 and
			// "9p" gives 21.
			hour = (hour % 12) + (match.Groups[3].Value.StartsWith('p') ? 12 : 0);
		}

		// Without a suffix, an hour of 24 or more fails here; minutes are at most two digits from
		// the regex but 60 to 99 are still rejected.
		if (hour < 0 || hour > 23 || minute < 0 || minute > 59) return null;

		return hour * 60 + minute;
	}
}
