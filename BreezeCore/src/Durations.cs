/*
 * Formats and parses durations. Clock, HoursMinutes and Words turn a count into colon or unit
 * text, clamping negatives to zero. Parse relies on MinutesIn, which picks one reading from the
 * characters present: a colon means hours:minutes, an h or m means unit parts, a dot means decimal
 * hours, and anything else must be a whole number of minutes. Parse then rejects values outside
 * zero to MaxMinutes and rounds to whole minutes.
 */
namespace Breeze.Core;

/// <summary>
/// Durations leave the host as <c>H:mm:ss</c>; entries are stored in whole minutes, and
/// <see cref="Parse"/> accepts everything people actually type here.
/// </summary>
public static class Durations
{
	/// <summary>The largest duration accepted, 9999 hours.</summary>
	public const int MaxMinutes = 9999 * 60;

	public static string Clock(long seconds)
	{
		seconds = Math.Max(0, seconds);

		// For example, 3725 seconds gives "1:02:05"; hours are not wrapped at 24.
		return $"{seconds / 3600}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
	}

	/// <summary><c>H:mm</c>, the form a time-entry input uses.</summary>
	public static string HoursMinutes(int minutes)
	{
		minutes = Math.Max(0, minutes);

		return $"{minutes / 60}:{minutes % 60:00}";
	}

	/// <summary><c>1h 30m</c> for human-facing text; compare with <see cref="HoursMinutes"/> for
	/// the colon form.</summary>
	public static string Words(int minutes)
	{
		minutes = Math.Max(0, minutes);

		var hours = minutes / 60;
		var mins = minutes % 60;

		if (hours == 0) return $"{mins}m";
		if (mins == 0) return $"{hours}h";

		return $"{hours}h {mins}m";
	}

	/// <summary><c>2:30</c>, <c>1h30m</c>, <c>1.5h</c>.</summary>
	public static int? Parse(string text)
	{
		var minutes = MinutesIn(text);

		// A value above MaxMinutes (599,940) gives null rather than being clamped.
		if (minutes is not { } count || double.IsNaN(count) || double.IsInfinity(count) || count < 0 || count > MaxMinutes) return null;

		// Fractions come from decimal input, such as "0.01h" giving 0.6 minutes, which rounds to
		// 1; a midpoint such as 2.5 rounds to 3.
		return (int)Math.Round(count, MidpointRounding.AwayFromZero);
	}

	static double? MinutesIn(string text)
	{
		// Turning commas into dots lets "1,5" read as 1.5 hours.
		text = text.Trim().ToLowerInvariant().Replace(',', '.');
		if (text.Length == 0) return null;

		if (text.Contains(':'))
		{
			var times = text.Split(':');

			if (times.Length != 2) return null;
			// An empty hours part reads as zero, so ":30" is 30 minutes; NumberStyles.None rejects
			// signs and spaces, so "1: 30" fails.
			if (!int.TryParse(times[0].Length == 0 ? "0" : times[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hours)) return null;
			if (!int.TryParse(times[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var mins)) return null;
			if (hours < 0 || mins < 0 || mins >= 60) return null;

			return hours * 60d + mins;
		}

		// Units are required here: `2.5` means 2.5 hours, handled below.
		if (text.Contains('h') || text.Contains('m'))
		{
			var total = 0d;
			var pending = "";
			var seen = false;

			foreach (var character in text)
			{
				if (char.IsAsciiDigit(character) || character == '.')
				{
					pending += character;
				}
				else if (character is 'h' or 'm')
				{
					// An h or m with no number before it, or a run with two dots such as "1.2.3h",
					// fails to parse and the whole input gives null.
					if (!double.TryParse(pending, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)) return null;

					total += character == 'h' ? value * 60 : value;
					pending = "";
					seen = true;
				}
				else if (character != ' ')
				{
					return null;
				}
			}

			// A trailing number with no unit counts as minutes, so "1h30" gives 90.
			if (pending.Length > 0)
			{
				if (!double.TryParse(pending, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value)) return null;

				total += value;
			}

			return seen ? total : null;
		}

		// A decimal is a count of hours.
		if (text.Contains('.'))
		{
			return double.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var hours) && hours >= 0
				? hours * 60
				: null;
		}

		// A bare integer is read as minutes, so "90" gives 90.
		return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes) && minutes >= 0
			? minutes
			: null;
	}
}
