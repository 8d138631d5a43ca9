// Replacement standing in for the Utilities.DotNet library, written from its callers in this repository.

using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Utilities.DotNet.XML;

/// <summary>
/// Reading of XML elements and attributes. Values are read with the invariant culture and the XML
/// schema formats; a missing mandatory item or a value that cannot be read throws
/// <see cref="XmlFileProcessingException"/> located at the element.
/// </summary>
public static partial class XmlUtilities
{
    #region Attributes

    /// <summary>
    /// Gets the value of a mandatory attribute.
    /// </summary>
    /// <param name="normalize">Whether leading and trailing white space is removed and inner runs of
    /// white space are reduced to one space.</param>
    /// <param name="isPositionalInfo">Whether the error for a missing attribute tells the position of
    /// the element in the file.</param>
    public static string MandatoryAttribute(this XElement element, XName name, bool normalize = false, bool isPositionalInfo = true)
    {
        XAttribute attribute = element.Attribute(name)
            ?? throw new XmlFileProcessingException($"Missing attribute '{name}' in element '{element.Name}'", isPositionalInfo ? element : null);
        return normalize ? Normalize(attribute.Value) : attribute.Value;
    }

    /// <summary>
    /// Gets the value of an optional attribute, or <paramref name="defaultValue"/> when it is missing.
    /// </summary>
    public static string? OptionalAttribute(this XElement element, XName name, string? defaultValue = null)
    {
        return element.Attribute(name)?.Value ?? defaultValue;
    }

    public static bool MandatoryAttributeBool(this XElement element, XName name)
    {
        return ParseBool(element, name, element.MandatoryAttribute(name));
    }

    /// <summary>
    /// Gets the value of an optional boolean attribute, or null when it is missing.
    /// </summary>
    public static bool? OptionalAttributeBool(this XElement element, XName name)
    {
        string? text = element.OptionalAttribute(name);
        return text is null ? null : ParseBool(element, name, text);
    }

    public static bool OptionalAttributeBool(this XElement element, XName name, bool defaultValue)
    {
        return element.OptionalAttributeBool(name) ?? defaultValue;
    }

    public static int MandatoryAttributeInt(this XElement element, XName name, EIntParseOptions options = EIntParseOptions.Default)
    {
        return ParseInt(element, name, element.MandatoryAttribute(name), options);
    }

    public static int OptionalAttributeInt(this XElement element, XName name, int defaultValue)
    {
        string? text = element.OptionalAttribute(name);
        return text is null ? defaultValue : ParseInt(element, name, text, EIntParseOptions.Default);
    }

    public static uint OptionalAttributeUInt(this XElement element, XName name, uint defaultValue)
    {
        string? text = element.OptionalAttribute(name);
        if (text is null)
        {
            return defaultValue;
        }

        if (!uint.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint value))
        {
            throw InvalidValue(element, name, text);
        }

        return value;
    }

    public static double MandatoryAttributeDouble(this XElement element, XName name)
    {
        return ParseDouble(element, name, element.MandatoryAttribute(name));
    }

    public static double OptionalAttributeDouble(this XElement element, XName name, double defaultValue)
    {
        string? text = element.OptionalAttribute(name);
        return text is null ? defaultValue : ParseDouble(element, name, text);
    }

    /// <summary>
    /// Gets the value of an optional GUID attribute, or <paramref name="defaultValue"/> when it is missing.
    /// </summary>
    public static Guid? OptionalAttributeGuid(this XElement element, XName name, Guid? defaultValue = null)
    {
        string? text = element.OptionalAttribute(name);
        if (text is null)
        {
            return defaultValue;
        }

        if (!Guid.TryParse(text.Trim(), out Guid value))
        {
            throw InvalidValue(element, name, text);
        }

        return value;
    }

    /// <summary>
    /// Gets the value of a mandatory attribute holding the name of a member of <typeparamref name="TEnum"/>.
    /// </summary>
    public static TEnum MandatoryAttributeEnum<TEnum>(this XElement element, XName name, bool ignoreCase = false) where TEnum : struct, Enum
    {
        return ParseEnum<TEnum>(element, name, element.MandatoryAttribute(name), ignoreCase);
    }

    /// <summary>
    /// Gets the value of an optional enumeration attribute, or null when it is missing.
    /// </summary>
    public static TEnum? OptionalAttributeEnum<TEnum>(this XElement element, XName name, bool ignoreCase = false) where TEnum : struct, Enum
    {
        string? text = element.OptionalAttribute(name);
        return text is null ? null : ParseEnum<TEnum>(element, name, text, ignoreCase);
    }

    #endregion

    #region Elements

    /// <summary>
    /// Gets the only child element named <paramref name="name"/>, which must exist.
    /// </summary>
    public static XElement MandatoryUniqueElement(this XElement element, XName name)
    {
        return element.OptionalUniqueElement(name)
            ?? throw new XmlFileProcessingException($"Missing element '{name}' in element '{element.Name}'", element);
    }

    /// <summary>
    /// Gets the only child element named <paramref name="name"/>, or null when there is none.
    /// </summary>
    public static XElement? OptionalUniqueElement(this XElement element, XName name)
    {
        XElement? found = null;
        foreach (XElement child in element.Elements(name))
        {
            if (found is not null)
            {
                throw new XmlFileProcessingException($"Repeated element '{name}' in element '{element.Name}'", child);
            }

            found = child;
        }

        return found;
    }

    /// <summary>
    /// Gets the text of the only child element named <paramref name="name"/>, or
    /// <paramref name="defaultValue"/> when there is none.
    /// </summary>
    public static string? OptionalUniqueElementText(this XElement element, XName name, string? defaultValue = null)
    {
        return element.OptionalUniqueElement(name)?.Value ?? defaultValue;
    }

    #endregion

    #region Implementation

    private static string Normalize(string text)
    {
        return WhiteSpaceRegex().Replace(text.Trim(), " ");
    }

    private static bool ParseBool(XElement element, XName name, string text)
    {
        try
        {
            return XmlConvert.ToBoolean(text.Trim().ToLowerInvariant());
        }
        catch (FormatException e)
        {
            throw InvalidValue(element, name, text, e);
        }
    }

    private static int ParseInt(XElement element, XName name, string text, EIntParseOptions options)
    {
        if (!ParserUtilities.TryParseInt(text.Trim(), options, out int value))
        {
            throw InvalidValue(element, name, text);
        }

        return value;
    }

    private static double ParseDouble(XElement element, XName name, string text)
    {
        if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw InvalidValue(element, name, text);
        }

        return value;
    }

    private static TEnum ParseEnum<TEnum>(XElement element, XName name, string text, bool ignoreCase) where TEnum : struct, Enum
    {
        // Only member names are accepted, not numbers.
        string trimmed = text.Trim();
        if (trimmed.Length == 0 || char.IsDigit(trimmed[0]) || trimmed[0] == '-' || trimmed[0] == '+' ||
            !Enum.TryParse(trimmed, ignoreCase, out TEnum value))
        {
            throw InvalidValue(element, name, text);
        }

        return value;
    }

    private static XmlFileProcessingException InvalidValue(XElement element, XName name, string text, Exception? innerException = null)
    {
        return new XmlFileProcessingException($"Invalid value '{text}' of attribute '{name}' in element '{element.Name}'", element, innerException);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhiteSpaceRegex();

    #endregion
}
