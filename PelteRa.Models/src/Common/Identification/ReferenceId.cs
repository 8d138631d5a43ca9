/*
 * Identifies an object by a type tag and a Guid. "*" serves as a wildcard type that matches any
 * tag in equality and is left out of the text form. Parsing accepts "type:guid" or a bare guid,
 * and a bare guid takes the expected type, which defaults to the wildcard.
 */
namespace PelteRa.Models.Common.Identification
{
    public struct ReferenceId : IEquatable<ReferenceId>
    {
        private const string ANY_OBJECT_TYPE_ID = "*";
        public string ObjectTypeId { get; }
        public Guid UniqueId { get; }

        public ReferenceId(string objectType)
        {
            ObjectTypeId = objectType;
            UniqueId = Guid.NewGuid();
        }

        public ReferenceId(string objectType, Guid uniqueId)
        {
            ObjectTypeId = objectType;
            UniqueId = uniqueId;
        }

        public override readonly string ToString()
        {
            return ObjectTypeId == ANY_OBJECT_TYPE_ID ?
                $"{UniqueId}" :
                $"{ObjectTypeId}:{UniqueId}";
        }

        /// <summary>
        /// Example: "*" with Guid G equals "Doc" with G, but "Doc" with G does not equal "Sec" with
        /// G.
        /// </summary>
        public readonly bool Equals(ReferenceId other)
        {
            //if one of the objects' types is "*" a successful comparision is forced
            bool typesMatch = ObjectTypeId == other.ObjectTypeId || ObjectTypeId == ANY_OBJECT_TYPE_ID || other.ObjectTypeId == ANY_OBJECT_TYPE_ID;
            return UniqueId == other.UniqueId && typesMatch;
        }

        public override readonly bool Equals([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] object? obj)
        {
            if (obj is ReferenceId r)
                return Equals(r);
            else return false;
        }

        public static bool operator ==(ReferenceId a, ReferenceId b) => a.Equals(b);

        public static bool operator !=(ReferenceId a, ReferenceId b) => !a.Equals(b);

        /// <summary>
        /// Hashes only UniqueId, so values that compare equal through the wildcard also produce the
        /// same hash.
        /// </summary>
        public override readonly int GetHashCode() => UniqueId.GetHashCode();

        public static ReferenceId Parse(string textValue)
        {
            return Parse(textValue, ANY_OBJECT_TYPE_ID);
        }

        public static ReferenceId Parse(string textValue, string expectedObjTypeId)
        {
            // Splits at the first colon only, so "Doc:G" gives two parts and a bare Guid gives
            // one. Guid.Parse throws FormatException on malformed Guid text.
            string[] parts = textValue.Split(':', 2);

            if (parts.Length == 1)
            {
                return new ReferenceId(expectedObjTypeId, Guid.Parse(parts[0]));
            }

            if (parts.Length != 2)
                throw new ArgumentException("Invalid format for PrimaryId. Expected format: 'ObjectTypeId:UniqueId'");
            return new ReferenceId(parts[0], Guid.Parse(parts[1]));
        }
    }
}
