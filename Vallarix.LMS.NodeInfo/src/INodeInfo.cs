namespace Vallarix.LMS.NodeInfo;

/// <summary>
/// Defines the properties an implementation of node information must have.
/// </summary>
public interface INodeInfo
{
    /// <summary>
    /// Provides the unique identifier for the node, if generated, that is, if the node info is valid;
    /// otherwise, null.
    /// </summary>
    NodeId NodeId { get; }

    /// <summary>
    /// Determines whether this node ID and information are valid.
    /// </summary>
    bool IsValid { get; }
}
