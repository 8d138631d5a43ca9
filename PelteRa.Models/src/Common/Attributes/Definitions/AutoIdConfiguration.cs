using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Utilities.DotNet.XML;

namespace PelteRa.Models.Common.Attributes.Definitions;

/// <summary>
/// A definition of how string attribute values are automatically generated using a specified pattern.
/// </summary>
public sealed class AutoIdConfiguration
{
	#region Constants

	/// <summary>
	/// The default pattern that is used when no explict value is specified.
	/// </summary>
	public const string DEFAULT_PATTERN = "ID-{###}";

	/// <summary>
	/// The tag name of the XML element representing an auto ID configuration.
	/// </summary>
	internal const string TAGNAME = "AutoId";

	/// <summary>
	/// XML attribute names; renaming them breaks reading previously saved files.
	/// </summary>
	private const string PATTERN_ATTRNAME = "pattern";
	private const string SCOPE_ATTRNAME = "scope";

	#endregion

	#region Public properties

	/// <summary>
	/// The scope in which existing values are recognized and taken into account for uniqueness.
	/// </summary>
	public EAutoIdScope Scope { get; set; }

	/// <summary>
	/// The pattern according to which the values are generated.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The default value of this property is <see cref="DEFAULT_PATTERN" />.
	/// </para>
	/// <para>
	/// This string may contain any text which will be also present in each value.
	/// Then, there must be a group of contiguous <c>"#"</c> signs which will be
	/// replaced with decimal numbers in the course of value generation. Each number
	/// will be left-padded with zeros up to the number of the <c>"#"</c> signs in
	/// the group. And then, the rest of the pattern string, if there is any, is
	/// appended to the value to make it complete.
	/// </para>
	/// </remarks>
	public string Pattern { get; set; } = DEFAULT_PATTERN;

	#endregion

	#region Construction and destruction

	/// <summary>
	/// Creates a new instance of the <see cref="AutoIdConfiguration" /> class.
	/// </summary>
	public AutoIdConfiguration()
	{
	}

	/// <summary>
	/// Creates a new instance of the <see cref="AutoIdConfiguration" /> class.
	/// </summary>
	/// <param name="sourceElement">
	/// An XML element which describes the automatic identifier configuration using the same format
	/// as returned by the <see cref="SaveTo" /> method. Must not be <see langword="null" />.
	/// </param>
	/// <exception cref="ArgumentNullException"><paramref name="sourceElement" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	public AutoIdConfiguration(XElement sourceElement)
	{
		// A missing pattern falls back to DEFAULT_PATTERN, and a missing scope falls back to the
		// enum default; both are validated afterwards.
		Pattern = sourceElement.OptionalAttribute(PATTERN_ATTRNAME) ?? DEFAULT_PATTERN;
		Scope = sourceElement.OptionalAttributeEnum<EAutoIdScope>(SCOPE_ATTRNAME) ?? default;

		// Only the pattern is checked here; assigning Pattern later is not validated, so Format
		// and TryMatch check it again on each call.
		if (!IsValidPattern(Pattern))
			throw new XmlFileProcessingException($"Invalid automatic identifier pattern: {Pattern}", sourceElement);
	}

	#endregion

	#region Public methods

	/// <summary>
	/// Exports this instance to an XML element.
	/// </summary>
	/// <param name="targetElement">
	/// The XML element to which this instance will be exported. Must not be <see langword="null" />.
	/// </param>
	/// <exception cref="ArgumentNullException"><paramref name="targetElement" /> is <see langword="null" />.</exception>
	public void SaveTo(XElement targetElement)
	{
		var element = new XElement(TAGNAME);
		element.SetAttributeValue(PATTERN_ATTRNAME, Pattern);
		// A default scope is omitted on save, and a missing scope loads as the default, so the
		// round trip stays the same.
		if (Scope != default)
			element.SetAttributeValue(SCOPE_ATTRNAME, Scope);

		targetElement.Add(element);
	}

	/// <summary>
	/// Formats the specified number using the current pattern.
	/// </summary>
	/// <param name="number">A value to format.</param>
	/// <returns>The resulting formatted value.</returns>
	/// <exception cref="InvalidOperationException"><see cref="Pattern" /> is invalid.</exception>
	public string Format(int number)
	{
		// The pattern is parsed again on each call because Pattern can be set to anything after
		// construction.
		if (!TryParsePattern(Pattern, out string prefix, out int width, out string suffix))
			throw new InvalidOperationException($"Invalid automatic identifier pattern: {Pattern}");

		// The width sets the minimum digit count only. For example "ID-{###}" gives 7 as "ID-007"
		// and 1234 as "ID-1234", and a negative number gives "ID--007".
		return prefix + number.ToString(new string('0', width)) + suffix;
	}

	/// <summary>
	/// Tries to match the specified value using the current pattern and to obtain its embedded index.
	/// </summary>
	/// <param name="value">A value to match, may be <see langword="null" />.</param>
	/// <param name="number">The embedded index if the operation succeeded, zero otherwise.</param>
	/// <returns>
	/// <see langword="true" /> if <paramref name="value" /> is not <see langword="null" /> and it conforms to
	/// <see cref="Pattern" /> and it was possible to finally parse the index embedded therein, otherwise
	/// <see langword="false" />.
	/// </returns>
	public bool TryMatch(string? value, out int number)
	{
		number = 0;

		// The width is ignored when matching, so "ID-7" and "ID-0007" both match "ID-{###}" and
		// give 7.
		if (value is null || !TryParsePattern(Pattern, out string prefix, out int _, out string suffix))
			return false;

		// The value must be longer than prefix plus suffix, so at least one character is left for
		// the number and an empty middle is refused.
		if (value.Length <= prefix.Length + suffix.Length || !value.StartsWith(prefix, StringComparison.Ordinal) || !value.EndsWith(suffix, StringComparison.Ordinal))
			return false;

		// Int32.TryParse uses the current culture and allows a leading sign and surrounding
		// whitespace, so a form such as "ID-+5" still matches. Negative numbers are refused.
		return Int32.TryParse(value.Substring(prefix.Length, value.Length - prefix.Length - suffix.Length), out number) && number >= 0;
	}

	/// <summary>
	/// Checks the specified pattern for validity.
	/// </summary>
	/// <param name="pattern">A pattern to check, may be <see langword="null" />.</param>
	/// <returns><see langword="true" /> if the pattern is valid, <see langword="false" /> otherwise.</returns>
	public static bool IsValidPattern([NotNullWhen(true)] string? pattern)
	{
		return TryParsePattern(pattern, out string _, out int _, out string _);
	}

	#endregion

	#region Private methods

	private static bool TryParsePattern(string? pattern, out string prefix, out int width, out string suffix)
	{
		prefix = String.Empty;
		width = 0;
		suffix = String.Empty;

		if (String.IsNullOrEmpty(pattern))
			return false;

		// Only the first brace of each kind is found here, and the checks that follow require each
		// brace to occur exactly once.
		int start = pattern.IndexOf('{');
		int end = pattern.IndexOf('}');
		// end < start + 2 refuses "{}" and a closing brace that comes before the opening one, so
		// the group holds at least one '#'.
		if (start < 0 || end < start + 2 || pattern.IndexOf('{', start + 1) >= 0 || pattern.IndexOf('}', end + 1) >= 0)
			return false;

		for (int i = start + 1; i < end; i++)
		{
			if (pattern[i] != '#')
				return false;
		}

		prefix = pattern.Substring(0, start);
		// The group width counts the '#' signs between the braces; for "ID-{###}" start is 3, end
		// is 7 and width is 3.
		width = end - start - 1;
		suffix = pattern.Substring(end + 1);

		return true;
	}

	#endregion
}
