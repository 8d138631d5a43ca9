// Replacement standing in for the I18N.DotNet library, written from its callers in this repository.

namespace I18N.DotNet;

/// <summary>
/// Text that is not formatted: a string literal passed to a localizer.
/// </summary>
public readonly struct PlainString
{
    /// <summary>
    /// Wraps the given text.
    /// </summary>
    public PlainString(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The wrapped text.
    /// </summary>
    public string Value { get; }

    public static implicit operator PlainString(string value) => new(value);

    /// <summary>
    /// A formattable text becomes plain once formatted. This conversion also makes overload
    /// resolution prefer a <see cref="FormattableString"/> overload for interpolated strings.
    /// </summary>
    public static implicit operator PlainString(FormattableString value) => new(value.ToString());

    public override string ToString() => Value ?? string.Empty;
}
