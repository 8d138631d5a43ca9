using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;

namespace PelteRa.Assessment.Core.Fta;

/// <summary>
/// Fault Tree file model: the project data (trees, tree context, FMEA items) and the
/// Composite Pattern node model, all encoded positionally with MessagePack.
/// </summary>
[MessagePackObject]
public sealed class AppDataModel
{
    /// <summary>
    /// Serialized from Roots; Roots itself is ignored so the list is written once, at position 0.
    /// </summary>
    [Key(0)] public IEnumerable<NodeBase> Trees => Roots;

    [IgnoreMember] public List<NodeBase> Roots { get; } = new();

    [Key(1)] public TreeContextModel TreeContext { get; set; } = new();
    [Key(2)] public Dictionary<int, FmeaItemModel> FmeaItems { get; set; } = new();

    public AppDataModel() { }

    [SerializationConstructor]
    public AppDataModel(IEnumerable<NodeBase> roots, TreeContextModel treeContext)
    {
        // A null context in the data is replaced with the default, so MissionTime falls back to
        // 1000 hours.
        TreeContext = treeContext ?? new TreeContextModel();
        foreach (var r in roots)
        {
            // Restore parent references after deserialization.
            r.Traverse(n => { foreach (var c in n.Children) c.Parent = n; });
            Roots.Add(r);
        }
        // Resolve EndPoint.Link: serialized as the target's Key and deserialized as a string;
        // translate back to a live NodeBase reference within this project.
        var byKey = new Dictionary<string, NodeBase>(StringComparer.Ordinal);
        // Keys are collected across all roots, so a link may point into another tree; on a
        // duplicate key the later node in traversal order wins.
        foreach (var r in Roots)
            r.Traverse(n => { if (n.Key is not null) byKey[n.Key] = n; });
        foreach (var r in Roots)
            r.Traverse(n =>
            {
                if (n is EndPointNode ep && ep.Link is string key)
                    ep.Link = byKey.TryGetValue(key, out var target) ? target : null;
            });
    }
}

[MessagePackObject]
public sealed class TreeContextModel
{
    [Key(0)] public double MissionTime { get; set; } = 1000.0; // hours
}

[MessagePackObject]
public sealed class FmeaItemModel
{
    [Key(0)] public int Id { get; set; }
    [Key(1)] public string? Name { get; set; }
    [Key(2)] public double ModeRatio { get; set; }
    [Key(3)] public double BaseFit { get; set; }
}

/// <summary>Composite Pattern node model. Union tags fix the binary shapes.</summary>
[MessagePackObject]
[Union(0, typeof(DisjunctiveNode))]
[Union(1, typeof(DiagnosedNode))]
[Union(2, typeof(EndPointNode))]
[Union(3, typeof(ConjunctiveNode))]
public abstract class NodeBase
{
    [IgnoreMember] public NodeBase? Parent { get; set; }

    [Key(0)] public int Id { get; set; }
    [Key(1)] public string? Name { get; set; }
    /// <summary>
    /// Serialized as position 2; the derived serialization constructors copy it into a new list.
    /// </summary>
    [Key(2)] public IReadOnlyList<NodeBase> Children => m_children;
    [Key(3)] public double Lambda { get; set; }        // failure rate, 1/h
    [Key(4)] public string? Description { get; set; }
    [Key(5)] public string? Key { get; set; }
    [Key(6)] public bool Disabled { get; set; }

    /// <summary>Failure rate scaled to FIT (×10⁹); backing store stays <see cref="Lambda"/> (1/h).</summary>
    [IgnoreMember]
    public double Fit
    {
        get => Lambda * 1e9;
        // Example: Fit 100 stores Lambda 1e-7 per hour.
        set => Lambda = value / 1e9;
    }

    [IgnoreMember] public abstract NodeTypeEnum Type { get; }

    protected List<NodeBase> m_children = new();

    /// <summary>Parameterless constructor for the derived node classes. Sets no fields.</summary>
    protected NodeBase() { }

    protected NodeBase(int id, string? name, IReadOnlyList<NodeBase>? children, double lambda,
                       string? description, string? key, bool disabled)
    {
        Id = id;
        Name = name;
        if (children is not null) m_children = new List<NodeBase>(children);
        Lambda = lambda;
        Description = description;
        Key = key;
        Disabled = disabled;
    }

    public void AddChild(NodeBase node)
    {
        node.Parent = this;
        m_children.Add(node);
    }

    public void Traverse(Action<NodeBase> visit)
    {
        visit(this);
        foreach (var c in m_children) c.Traverse(visit);
    }

    /// <summary>Post-order recursive Lambda computation from leaves to root.</summary>
    public void ComputeLambdaRecursive(double missionTime)
    {
        foreach (var c in m_children) c.ComputeLambdaRecursive(missionTime);
        ComputeLambda(missionTime);
    }

    public abstract void ComputeLambda(double missionTime);
}

/// <summary>OR gate: Σ children λ (ignoring disabled children).</summary>
[MessagePackObject]
public sealed class DisjunctiveNode : NodeBase
{
    [IgnoreMember] public override NodeTypeEnum Type => NodeTypeEnum.Disjunctive;

    public DisjunctiveNode() { }

    [SerializationConstructor]
    public DisjunctiveNode(int id, string? name, IReadOnlyList<NodeBase>? children, double lambda,
                           string? description, string? key, bool disabled)
        : base(id, name, children, lambda, description, key, disabled) { }

    public override void ComputeLambda(double missionTime)
    {
        double s = 0.0;
        // An OR gate with no enabled children gets 0.
        foreach (var c in m_children) s += c.Disabled ? 0.0 : c.Lambda;
        Lambda = s;
    }
}

/// <summary>AND gate: Π children λ (disabled children count as 1).</summary>
[MessagePackObject]
public sealed class ConjunctiveNode : NodeBase
{
    [IgnoreMember] public override NodeTypeEnum Type => NodeTypeEnum.Conjunctive;

    public ConjunctiveNode() { }

    [SerializationConstructor]
    public ConjunctiveNode(int id, string? name, IReadOnlyList<NodeBase>? children, double lambda,
                           string? description, string? key, bool disabled)
        : base(id, name, children, lambda, description, key, disabled) { }

    public override void ComputeLambda(double missionTime)
    {
        double p = 1.0;
        // An AND gate with no enabled children gets 1, the empty product. The result multiplies
        // raw rates, so its unit is not 1/h.
        foreach (var c in m_children) p *= c.Disabled ? 1.0 : c.Lambda;
        Lambda = p;
    }
}

/// <summary>
/// Diagnosed node:
///   Lambda = childA·(1−dc) + childA·dc·childB·missionTime, where childA = children[0] Lambda
///   (or 0 if absent or disabled), childB = children[1] Lambda (or 0), dc = children[1].Disabled ? 0 : DiagnosticCoverage.
/// </summary>
[MessagePackObject]
public sealed class DiagnosedNode : NodeBase
{
    [Key(7)] public double DiagnosticCoverage { get; set; } // dc ∈ [0,1]

    [IgnoreMember] public override NodeTypeEnum Type => NodeTypeEnum.Diagnosed;

    public DiagnosedNode() { }

    [SerializationConstructor]
    public DiagnosedNode(int id, string? name, IReadOnlyList<NodeBase>? children, double lambda,
                         string? description, string? key, bool disabled, double coverage)
        : base(id, name, children, lambda, description, key, disabled)
    {
        DiagnosticCoverage = coverage;
    }

    public override void ComputeLambda(double missionTime)
    {
        double a  = m_children.Count > 0 && !m_children[0].Disabled ? m_children[0].Lambda : 0.0;
        double cb = m_children.Count > 1 && !m_children[1].Disabled ? m_children[1].Lambda : 0.0;
        // Disabling the second child turns off the coverage, giving the first child's full rate.
        // Example: a=1e-6, dc=0.9, cb=1e-5, T=1000 gives 1e-7 + 9e-9 = 1.09e-7.
        double dc = m_children.Count > 1 && m_children[1].Disabled ? 0.0 : DiagnosticCoverage;
        Lambda = a * (1.0 - dc) + a * dc * cb * missionTime;
    }
}

/// <summary>Basic event / linked tree / copied event.</summary>
[MessagePackObject]
public sealed class EndPointNode : NodeBase
{
    /// <summary>Event/copy-event link: a linked tree's root or the source node a copied event mirrors.
    /// Modelled as <see cref="object"/> and encoded as the referenced node's Key (see <see cref="SerializedLink"/>).</summary>
    [IgnoreMember]
    public object? Link { get; set; }

    /// <summary>Link encoding for serialization: the referenced node's Key (a string), positional member 7.
    /// Decoded back to a live reference in the <see cref="AppDataModel"/> constructor.</summary>
    [Key(7)]
    public string? SerializedLink => (Link as NodeBase)?.Key;

    [Key(8)] public EndPointTypeEnum EndType { get; set; }

    /// <summary>Positional member 9: the FMEA row (by <see cref="FmeaItemModel.Id"/>) this
    /// basic event came from. -1 = none.</summary>
    [Key(9)] public int FmeaSourceId { get; set; } = FtaRefs.SourceId_NoId;

    [IgnoreMember] public override NodeTypeEnum Type => NodeTypeEnum.EndPoint;

    public EndPointNode() { }

    [SerializationConstructor]
    public EndPointNode(int id, string? name, IReadOnlyList<NodeBase>? children, double lambda,
                        string? description, string? key, bool disabled, string? link, EndPointTypeEnum endType)
        : base(id, name, children, lambda, description, key, disabled)
    {
        // This holds the key string until the AppDataModel constructor swaps it for the node.
        Link = link;
        EndType = endType;
    }

    public override void ComputeLambda(double missionTime)
    {
        // Other end types keep their set rate; a link that is unresolved or not a node leaves
        // Lambda unchanged.
        if (EndType == EndPointTypeEnum.LinkedTree && Link is NodeBase linked)
            Lambda = linked.Lambda; // drill-down: λ derived from the linked sub-tree's top gate
    }
}
