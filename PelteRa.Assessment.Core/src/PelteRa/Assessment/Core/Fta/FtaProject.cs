using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Core.Fta;

/// <summary>
/// Library-level FTA project: open → build a tree → compute → (save). Wraps
/// <see cref="AppDataModel"/> with id/key assignment and top-down λ recomputation so the
/// structural checks (unique, non-empty keys and finite rates) pass on save.
///
/// <code>
/// FtaProject f = FtaProject.Load("project.app");
/// f.AddRoot(root);
/// f.Save("project.app");          // ids + keys + recursive Lambda recomputed automatically
/// </code>
/// </summary>
public sealed class FtaProject
{
    public AppDataModel Data { get; }

    public FtaProject(AppDataModel data) => Data = data;
    public FtaProject() : this(new AppDataModel()) { }

    public static FtaProject Load(string path) => new(FtaCodec.Load(path));

    public void AddRoot(NodeBase root) => Data.Roots.Add(root);
    public int RootCount() => Data.Roots.Count;
    public int NodeCount()
    {
        int n = 0;
        foreach (var r in Data.Roots) r.Traverse(_ => n++);
        return n;
    }

    public double MissionTime => Data.TreeContext?.MissionTime ?? 1000.0;

    /// <summary>Assign ids + keys, recompute Lambda recursively (leaves→root), validate, and persist.</summary>
    public void Save(string path)
    {
        // The order matters: keys and rates must exist before EnsureValid checks them.
        PrepareForSave();
        EnsureValid();
        FtaCodec.Save(Data, path);
    }

    /// <summary>Same as <see cref="Save"/> but returns the serialized bytes.</summary>
    public byte[] ToBytes()
    {
        PrepareForSave();
        EnsureValid();
        return FtaCodec.Serialize(Data);
    }

    /// <summary>Assign ids + keys and recompute every root's Lambda recursively (leaves→root).</summary>
    public void PrepareForSave()
    {
        Data.TreeContext ??= new TreeContextModel();
        AssignIdsAndKeys();
        // Post-order computation lets each gate see its children's fresh rates. A linked-tree leaf
        // copies its target's rate as it stands at that point, so a target in a later root, or
        // later in the traversal, can give an old value.
        foreach (var r in Data.Roots) r.ComputeLambdaRecursive(MissionTime);
    }

    /// <summary>Assign sequential Ids and, where missing, unique Keys ("n{Id}") to every node in document order.</summary>
    private void AssignIdsAndKeys()
    {
        int seq = 0;
        foreach (var r in Data.Roots)
            r.Traverse(n =>
            {
                n.Id = seq;
                // Existing keys are kept so that links stay valid. A generated "n{seq}" can still
                // collide with a key set by hand, and EnsureValid then reports the duplicate.
                if (string.IsNullOrEmpty(n.Key)) n.Key = $"n{seq}";
                seq++;
            });
    }

    /// <summary>Structural validation before encoding.</summary>
    public void EnsureValid()
    {
        if (Data.Roots.Count == 0)
            throw new InvalidOperationException("An FTA needs at least one top event (root). Provide a tree.");

        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in Data.Roots)
            r.Traverse(n =>
        {
            if (string.IsNullOrEmpty(n.Key))
                throw new InvalidOperationException("Every FTA node must have a non-empty Key.");
            if (!keys.Add(n.Key!))
                throw new InvalidOperationException($"Duplicate FTA node Key \"{n.Key}\" — keys must be unique.");
            // Catches NaN or infinity, for example from an AND gate multiplying very large rates.
            if (!double.IsFinite(n.Lambda))
                throw new InvalidOperationException(
                    $"Node \"{n.Name ?? n.Key}\" has a non-finite rate ({n.Lambda}); check its basic-event FIT/lambda.");
        });
    }

    /// <summary>Top-event λ = Σ root λ after a full recompute.</summary>
    public double TopLambda()
    {
        PrepareForSave();
        // The roots are summed as if the top events were an OR gate, including disabled roots.
        return Data.Roots.Sum(r => r.Lambda);
    }
}
