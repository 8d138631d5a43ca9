using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using System.Globalization;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.AttributeValues;

/// <summary>
/// Defines a value view model for a structured document item element attribute representing a date/time
/// </summary>
public sealed class DateTimeAttributeValueVM : AttributeValueVM<DateTime>
	{
	#region Properties

	/// <summary>
	/// Gets or sets the date portion of the value's date/time in local time, or null when the value is not set.
	/// Setting a date preserves the value's existing time or adopts midnight when none is set
	/// </summary>
	public DateTime? SelectedDate
		{
		get
			{
			// The model stores an unset sentinel rather than null; this maps it to null for the
			// date picker.
			if (!DateTimeAttributeFormat.IsSet(Value))
				{
				return null;
				}

			var local = DateTimeAttributeFormat.ToUtc(Value).ToLocalTime();
			return local.Date;
			}
		set
			{
			// Comparing whole local dates means picking the same day again changes nothing and
			// records no undo step.
			if (Nullable.Equals(SelectedDate, value))
				{
				return;
				}

			if (value is null)
				{
				Value = DateTimeAttributeFormat.Unset;
				}
			else
				{
				// preserve the time of day of current value ; when unset no time is available ; so midnight is used
				var time = DateTimeAttributeFormat.IsSet(Value)
					? DateTimeAttributeFormat.ToUtc(Value).ToLocalTime().TimeOfDay 
					: TimeSpan.Zero;

				var local = value.Value;
				// The combined moment is treated as local time and stored in UTC, so a date picked
				// while daylight saving differs can shift the UTC hour.
				Value = DateTimeAttributeFormat.ToUtc(DateTime.SpecifyKind(local.Date + time, DateTimeKind.Local));
				}

			NotifyParts();

			OnPropertyChanged(nameof(SelectedDate));
			}
		}

	/// <summary>
	/// Gets or sets the time portion of the value's date/time in local time as hh:mm,
	/// an empty string when the value is not set.
	/// Setting a valid time updates the value's time, retaining the existing date when one is set or otherwise adopting today
	/// </summary>
	public string TimeText
		{
		get
			{
			if (!DateTimeAttributeFormat.IsSet(Value))
				{
				return string.Empty;
				}

			return DateTimeAttributeFormat.ToUtc(Value).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
			}
		set
			{
			if (string.Equals(TimeText, value, StringComparison.Ordinal))
				{
				return;
				}

			string text = (value ?? string.Empty).Trim();
			// Clearing the time of an unset value is a no-op; the notifications just redisplay the
			// empty text.
			if (!DateTimeAttributeFormat.IsSet(Value) && text.Length == 0)
				{
				NotifyParts();
				OnPropertyChanged(nameof(TimeText));
				return;
				}

			// Accepts 9:05, 09:05 and 09:05:30; anything else, including a blank on a set value,
			// is rejected and the old time reappears.
			if (!TimeSpan.TryParseExact(text, ["hh\\:mm", "h\\:mm", "hh\\:mm\\:ss"], CultureInfo.InvariantCulture, out var time))
				{
				// revert the (invalid) time text displayed
				NotifyParts();
				OnPropertyChanged(nameof(TimeText));
				return;
				}

			// retain the existing date ; when unset use today
			var baseDate = DateTimeAttributeFormat.IsSet(Value) ? DateTimeAttributeFormat.ToUtc(Value).ToLocalTime().Date : DateTime.Today;
			Value = DateTimeAttributeFormat.ToUtc(DateTime.SpecifyKind(baseDate + time, DateTimeKind.Local));

			NotifyParts();

			OnPropertyChanged(nameof(TimeText));
			}
		}

	/// <summary>
	/// Gets the text displayed for the value date/time in local time as yyyy-MM-dd HH:mm ; an empty string when the value is not set
	/// </summary>
	public string DisplayText => DateTimeAttributeFormat.Display(Value);

	#endregion

	#region Construction

	/// <summary>
	/// Initializes a new instance of the DateTimeAttributeValueVM class
	/// </summary>
	/// <param name="model">Underlying model</param>
	internal DateTimeAttributeValueVM(IDateTimeAttributeValue model)
		: base(model)
		{ }

	#endregion

	#region Methods

	/// <summary>
	/// Gets the displayed value as plain text
	/// </summary>
	/// <returns>The displayed date/time text</returns>
	internal override string? GetPlainText()
		{
		return DisplayText;
		}

	/// <summary>
	/// Called when the underlying model notifies that one of its properties has changed
	/// </summary>
	/// <param name="propertyName">Name of the notified property</param>
	private protected override void OnModelPropertyChangedEvent(string propertyName)
		{
		if (propertyName == nameof(Value))
			{
			// External changes such as undo must refresh all three derived parts, not only Value.
			NotifyParts();
			}
		}

	/// <summary>
	/// Notifies that the value parts have changed so that all are refreshed
	/// </summary>
	private void NotifyParts()
		{
		OnPropertyChanged(nameof(SelectedDate));
		OnPropertyChanged(nameof(TimeText));
		OnPropertyChanged(nameof(DisplayText));
		}

	#endregion
	}
