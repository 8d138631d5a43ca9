using System.Xml.Linq;

using Utilities.DotNet.XML;

using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation
{
    internal sealed partial class RealAttributeDefinition
    {
        private static double LoadInitialValueFrom( XElement sourceElement, IAttributeDatatype datatype )
        {
            var initialValue = sourceElement.OptionalAttributeDouble( INITIAL_VALUE_ATTRNAME,
                                                                      DEFAULT_INITIAL_VALUE );
            // Zero from the current name also means absent (it is not written on save), so the
            // legacy name is then read.
            if (initialValue == DEFAULT_INITIAL_VALUE)
                initialValue = sourceElement.OptionalAttributeDouble( INITIAL_VALUE_ATTRNAME_LEGACY,
                                                                      DEFAULT_INITIAL_VALUE );

            return initialValue;
        }
    }
}
