/*
 * Derives a node fingerprint from four hardware identifier strings. The constructor trims each one
 * and normalizes the comma-separated network interface list. IsValid requires at least two
 * non-blank parts, and NodeId hashes all four with SHA-256 into a 32-byte NodeId on every read, or
 * returns null when the info is invalid.
 */
using System.Text;
using System.Security.Cryptography;

namespace Vallarix.LMS.NodeInfo;

public class ComputerInfo : INodeInfo
{
    public string ProcessorId { get; }

    public string MotherboardId { get; }

    public string SystemDriveId { get; }

    public string NetIfIds { get; }

    public NodeId NodeId => CalculateNodeId();

    public bool IsValid => CheckHasAtLeast2Components();

    public ComputerInfo(
        string processorId,
        string motherboardId,
        string systemDriveId,
        string netIfIds)
    {
        this.ProcessorId = processorId?.Trim();
        this.MotherboardId = motherboardId?.Trim();
        this.SystemDriveId = systemDriveId?.Trim();
        this.NetIfIds = ComputerInfo.CleanupNetIfIds(netIfIds);
    }

    private static string CleanupNetIfIds(string netIfIds)
    {
        var trimmed = netIfIds?.Trim();
        if (trimmed != null)
        {
            // Empty entries are dropped and the rest sorted, so list order does not change the
            // hash; for example, " b, ,a" becomes "a,b".
            var processed = trimmed.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).Order();
            trimmed = string.Join(",", processed);
        }
        return trimmed;
    }

    private NodeId CalculateNodeId()
    {
        if (!this.IsValid)
        {
            return null;
        }
        // A null part becomes empty text. The separators keep each part in its own position, so
        // "A" as the processor ID hashes differently from "A" as the motherboard ID.
        var data = $"{this.ProcessorId}|{this.MotherboardId}|{this.SystemDriveId}|{this.NetIfIds}";
        var hashedComponentInfo = SHA256.HashData(Encoding.UTF8.GetBytes(data));
        return new NodeId(hashedComponentInfo);
    }

    private bool CheckHasAtLeast2Components()
    {
        var components = new List<string> { this.ProcessorId, this.MotherboardId, this.SystemDriveId, this.NetIfIds };
        // Whitespace-only values count as missing.
        var definedComponents = components.Count(c => !string.IsNullOrWhiteSpace(c));
        return definedComponents >= 2;
    }
}
