/*
 * Configuration for datatypes that have no constraints: every value validates, nothing is saved,
 * and HasDefaultValues is always true. The constructor picks the datatype from the type argument
 * and throws NotSupportedException for any other type.
 */
using System;

using PelteRa.Models.Common.RichText;
using PelteRa.Models.Issues;


namespace PelteRa.Models.Common.Attributes.Datatypes.Configs.Implementation
{

  internal sealed class UnconstrainedAttributeDatatypeConfig<TValue> : AttributeDatatypeConfig<TValue>
  {
    public override EAttributeDataType Type { get; }

    public override bool HasDefaultValues => true;

    public override IIssueInfo? ValidateValue(TValue value)
    {
      return null;
    }


    internal UnconstrainedAttributeDatatypeConfig()
    {
      // The checks run in order and test whether TValue accepts the candidate type. So TValue
      // object matches DateTime first, while bool gives Boolean.
      if (typeof(TValue).IsAssignableFrom(typeof(DateTime)))
        Type = EAttributeDataType.DateTime;
      else if (typeof(TValue).IsAssignableFrom(typeof(bool)))
        Type = EAttributeDataType.Boolean;
      else if (typeof(TValue).IsAssignableFrom(typeof(RichTextSection)))
        Type = EAttributeDataType.RichText;
      else
        throw new NotSupportedException($"Unsupported unconstrained attribute datatype '{typeof(TValue).FullName}'");
    }


    internal override void SaveTo(System.Xml.Linq.XElement targetElement)
    {
      // Nothing to save
    }
  }

}
