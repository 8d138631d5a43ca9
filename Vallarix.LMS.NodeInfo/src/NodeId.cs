namespace Vallarix.LMS.NodeInfo;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents an immutable ID for a node, derived from a SHA256 sum.
/// The hexadecimal value to represent a NodeId is possible but not recommended,
/// since Base 64 it's much shorter for representing a SHA256 sum.
/// </summary>
/// <remarks>
/// The only Node ID generation process is currently implemented in the
/// <see cref="ComputerInfo.NodeId"/> property's getter.
/// </remarks>
public sealed class NodeId : IEquatable<NodeId>
{
    private const int NODE_ID_LENGTH = 32;

    /// <summary>
    /// A sequence of exactly 32 bytes.
    /// </summary>
    public IEnumerable<byte> Value { get; }

    /// <summary>
    /// 32 bytes encode to a 44-character Base64 text ending in one "=".
    /// </summary>
    public string EncodedValue => Convert.ToBase64String(this.Value.ToArray());

    /// <param name="value">
    /// A sequence of exactly 32 bytes representing the ID.
    /// </param>
    public NodeId(IEnumerable<byte> value)
    {
        // The sequence is stored as given, not copied, so a caller that later changes its source
        // array changes this ID.
        this.Value = value;
        // Count() enumerates the sequence once more; a lazy sequence is evaluated again each time
        // Value is read.
        if (this.Value.Count() != NODE_ID_LENGTH)
        {
            throw new ArgumentException($"The value must be a {NODE_ID_LENGTH}-byte sequence.");
        }
    }

    /// <summary>
    /// Constructs the ID from the base-64 encoded form
    /// as returned by <see cref="NodeId.EncodedValue"/>.
    /// </summary>
    /// <see cref="NodeId"/>
    /// <seealso cref="NodeId.EncodedValue"/>
    public NodeId(string value)
    {
        // Throws FormatException on invalid Base64 before the length check is reached.
        this.Value = Convert.FromBase64String(value);
        if (this.Value.Count() != NODE_ID_LENGTH)
        {
            throw new ArgumentException($"The value must be a {NODE_ID_LENGTH}-byte sequence.");
        }
    }

    /// <summary>
    /// Performs the comparison between this Node ID and another.
    /// </summary>
    /// <returns>
    /// True if the other object is a <see cref="NodeId"/>, of course,
    /// and if both instances have the same content,
    /// that is, are byte-by-byte equal as the same order.
    /// </returns>
    public bool Equals(NodeId? other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Both sides are checked to be exactly 32 bytes at construction, so content and order
        // decide equality.
        return this.Value.SequenceEqual(other.Value);
    }

    /// <inheritdoc cref="Equals(NodeId?)"/>
    public override bool Equals(object? obj) => this.Equals(obj as NodeId);

    /// <summary>
    /// Calculates the hash of this ID from the content of its inner byte sequence.
    /// </summary>
    /// <returns>
    /// The hash code of the bytes representing this ID.
    /// </returns>
    public override int GetHashCode()
    {
        // Mixes every byte, keeping hash codes consistent with the byte-by-byte Equals.
        var hash = new HashCode();
        foreach (var b in this.Value)
        {
            hash.Add(b);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Provides a string representation of this ID in Base-64 encoding.
    /// </summary>
    /// <returns>
    /// The byte sequence representing this ID encoded in Base-64.
    /// </returns>
    public override string ToString() => this.EncodedValue;
}
