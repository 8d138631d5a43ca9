/*
 * Checks that ComputerInfo gives the same NodeId despite surrounding spaces and a different NIC
 * order, and a different one when one component changes. It also checks that the NodeId is null
 * when too few components are given, and that NodeId accepts only 32-byte values.
 */
using Vallarix.LMS.NodeInfo;

namespace Vallarix.LMS.NodeInfo.Tests;

public class NodeIdTests
{
    [Fact]
    public void SameMachineDataGivesSameIdAndOneChangedComponentAnother()
    {
        var a = new ComputerInfo("CPU-1", "MB-1", "DISK-1", "nic-b, nic-a,");
        var b = new ComputerInfo(" CPU-1 ", "MB-1", "DISK-1", "nic-a,nic-b");
        var c = new ComputerInfo("CPU-1", "MB-2", "DISK-1", "nic-a,nic-b");

        Assert.Equal(a.NodeId, b.NodeId);
        Assert.NotEqual(a.NodeId, c.NodeId);
        Assert.Equal(a.NodeId, new NodeId(a.NodeId.EncodedValue));
    }

    [Fact]
    public void NodeWithFewerThanTwoComponentsHasNoId()
    {
        // Only the CPU value is non-blank here, which counts as fewer than two components.
        var info = new ComputerInfo("CPU-1", " ", null, "");
        Assert.False(info.IsValid);
        Assert.Null(info.NodeId);
    }

    [Fact]
    public void NodeIdRefusesValueThatIsNot32Bytes()
    {
        Assert.Throws<ArgumentException>(() => new NodeId(new byte[31]));
        Assert.Throws<ArgumentException>(() => new NodeId(Convert.ToBase64String(new byte[33])));
    }
}
