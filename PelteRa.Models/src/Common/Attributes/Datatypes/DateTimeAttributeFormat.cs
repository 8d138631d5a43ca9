using System.Globalization;

namespace PelteRa.Models.Common.Attributes.Datatypes;

/// <summary>
/// Parsing and formatting helpers for <see cref="EAttributeDataType.DateTime"/> attribute values.
/// Values are stored as UTC on disk; they are shown and parsed in local time for editing.
/// </summary>
public static class DateTimeAttributeFormat
{
	/// <summary>Sentinel for an unset date/time.</summary>
	public static readonly DateTime Unset = default;

	/// <summary>
	/// The default DateTime (year 1, Unspecified) counts as unset, so that moment itself can never
	/// be stored.
	/// </summary>
	public static bool IsSet(DateTime value) => value != Unset;

	/// <summary>Serializes a local or unspecified value to round-trip UTC storage format.</summary>
	public static string Serialize(DateTime value)
	{
		if (!IsSet(value))
		{
			return string.Empty;
		}
		// Unspecified kinds are treated as local in ToUtc, so storage is always UTC with a Z
		// suffix.
		DateTime utc = ToUtc(value);
		return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
	}

	/// <summary>Display string in the user's local time zone.</summary>
	public static string Display(DateTime value)
	{
		if (!IsSet(value))
		{
			return string.Empty;
		}
		DateTime utc = ToUtc(value);
		DateTime local = utc.ToLocalTime();
		return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
	}

	/// <summary>Date-only display string in the user's local time zone.</summary>
	public static string DisplayShort(DateTime value)
	{
		if (!IsSet(value))
		{
			return string.Empty;
		}
		DateTime utc = ToUtc(value);
		DateTime local = utc.ToLocalTime();
		return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	/// <summary>Parses user input as local time and returns UTC. Empty input clears the value.</summary>
	public static bool TryParse(string? text, out DateTime value)
	{
		value = Unset;
		if (string.IsNullOrWhiteSpace(text))
		{
			return true;
		}
		// Unambiguous invariant year-first text is tried first, so stored strings pasted back
		// parse the same in every culture.
		string[] isoFormats = { "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" };
		if (DateTimeOffset.TryParseExact(text.Trim(), isoFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var exact))
		{
			value = exact.UtcDateTime;
			return true;
		}
		// Null or blank text was already accepted above, so Trim here only runs on non-blank text.
		if (DateTimeOffset.TryParse(text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var offset))
		{
			value = offset.UtcDateTime;
			return true;
		}
		return TryParseStored(text, out value);
	}

	/// <summary>Parses invariant round-trip text (disk-stored UTC). Empty input clears the value.</summary>
	public static bool TryParseStored(string? text, out DateTime value)
	{
		value = Unset;
		if (string.IsNullOrWhiteSpace(text))
		{
			return true;
		}
		// AssumeLocal only applies when the text has no zone; a trailing Z or offset still wins.
		if (DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var invariant))
		{
			value = invariant.UtcDateTime;
			return true;
		}
		return false;
	}

	public static DateTime ToUtc(DateTime value)
	{
		if (!IsSet(value))
		{
			return Unset;
		}
		return value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime()
		};
	}

	public static DateTime FromOffset(DateTimeOffset? moment)
	{
		if (!moment.HasValue)
		{
			return Unset;
		}
		return moment.Value.UtcDateTime;
	}
}
