/*
 * Converts fault-tree projects to and from JSON. ToJson walks each root recursively through
 * NodeToJson and stores rates as FIT (Lambda × 1e9). FromJson picks one tree source from the
 * parsed document and builds nodes recursively through BuildNode, with Normalize deciding each
 * node's kind. TryGet, Str and Num let every field be read under several alternative property
 * names, and Num also accepts numbers written as strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelteRa.Assessment.Core.Fta;

/// <summary>
/// FTA JSON codec: writes a project's trees as JSON and reads trees back from JSON.
///
/// JSON shape:
/// <code>
/// { "missionTime": 100,
///   "trees": [
///     { "type":"or |and |basic |diagnosed","name":"...","description":"...","fit":r (or "lambda":r),
///       "coverage":c (diagnosed only),"children":[…] },
///     … ] }
/// </code>
/// A bare top-level tree object (no <c>trees</c> wrapper) is also accepted, as is a single tree
/// under <c>topEvent</c>, <c>tree</c> or <c>root</c>.
/// </summary>
public static class FtaJsonBridge
{
    public static string ToJson(FtaProject project, bool indented = true)
    {
        var trees = new JsonArray();
        foreach (NodeBase r in project.Data.Roots)
            trees.Add(NodeToJson(r));
        var root = new JsonObject
        {
            ["missionTime"] = project.MissionTime,
            ["trees"] = trees,
        };
        // AllowNamedFloatingPointLiterals lets a NaN or infinite fit or mission time be written as
        // the strings "NaN" or "Infinity" instead of making serialization throw.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = indented, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals });
    }

    private static JsonObject NodeToJson(NodeBase n)
    {
        var o = new JsonObject { ["type"] = TypeName(n.Type) };
        if (!string.IsNullOrEmpty(n.Name))        o["name"] = n.Name;
        // A description equal to the name is dropped; on reading, BuildNode falls back to the name
        // for a missing description, so the round trip restores it.
        if (!string.IsNullOrEmpty(n.Description) && n.Description != n.Name) // dedupe
            o["description"] = n.Description;
        // Fit is written for every node, gates included, from whatever Lambda the node currently
        // holds. On reading, only basic events use it.
        o["fit"] = n.Fit;
        if (n is DiagnosedNode d)
            o["coverage"] = d.DiagnosticCoverage;
        if (n.Children.Count > 0)
        {
            var kids = new JsonArray();
            foreach (NodeBase c in n.Children)
                kids.Add(NodeToJson(c));
            o["children"] = kids;
        }
        return o;
    }

    /// <summary>
    /// Disjunctive, and any enum value not listed, map to "or".
    /// </summary>
    private static string TypeName(NodeTypeEnum t) => t switch
    {
        NodeTypeEnum.Conjunctive => "and",
        NodeTypeEnum.Diagnosed   => "diagnosed",
        NodeTypeEnum.EndPoint    => "basic",
        _                        => "or",
    };

    /// <summary>Parse JSON into an <see cref="FtaProject"/>. <c>fitByDesignator</c> (optional) supplies the FIT
    /// of a basic event that gives only a designator and neither a lambda nor a fit.</summary>
    public static FtaProject FromJson(string json, IReadOnlyDictionary<string, double>? fitByDesignator = null)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var project = new FtaProject();

        // Only a JSON number is accepted here, unlike Num, which also parses strings. Otherwise
        // the project keeps its default mission time.
        if (TryGet(root, out JsonElement mt, "missionTime", "MissionTime") && mt.ValueKind == JsonValueKind.Number && mt.TryGetDouble(out double mtVal))
            project.Data.TreeContext.MissionTime = mtVal;

        // The three sources are tried in order, and the first match wins. A "trees" property that
        // is not an array falls through to the single-tree names. Non-object entries in the array
        // are skipped.
        if (TryGet(root, out JsonElement trees, "trees", "Trees") && trees.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement el in trees.EnumerateArray())
                if (el.ValueKind == JsonValueKind.Object)
                    project.AddRoot(BuildNode(el, fitByDesignator));
        }
        else if (TryGet(root, out JsonElement tree, "topEvent", "TopEvent", "tree", "Tree", "root", "Root") && tree.ValueKind == JsonValueKind.Object)
        {
            project.AddRoot(BuildNode(tree, fitByDesignator));
        }
        else if (root.ValueKind == JsonValueKind.Object && (root.TryGetProperty("type", out _) || root.TryGetProperty("children", out _)))
        {
            project.AddRoot(BuildNode(root, fitByDesignator));
        }
        return project;
    }

    private static NodeBase BuildNode(JsonElement el, IReadOnlyDictionary<string, double>? fitByDesignator)
    {
        string? name = Str(el, "name", "Name", "label", "event");
        string? description = Str(el, "description", "Description") ?? name;
        // hasChildren matters when the type is missing or unknown: with a children array the node
        // becomes an OR gate, otherwise a basic event.
        bool hasChildren = TryGet(el, out JsonElement childrenEl, "children", "Children") && childrenEl.ValueKind == JsonValueKind.Array;
        string? kind = Str(el, "type", "Type", "gate", "kind");
        string gate = Normalize(kind, hasChildren);
        NodeBase node = gate switch
        {
            "and" => new ConjunctiveNode { Name = name, Description = description },
            "diagnosed" => new DiagnosedNode
            {
                Name = name,
                Description = description,
                DiagnosticCoverage = Num(el, "coverage", "Coverage", "dc", "diagnosticCoverage") ?? 0.0,
            },
            "basic" => BuildBasic(el, name, description, fitByDesignator),
            _ => new DisjunctiveNode { Name = name, Description = description },
        };
        // Children of basic events are ignored. Array order is kept, which matters for diagnosed
        // nodes: their rate formula reads child 0 as the diagnosed rate and child 1 as the
        // diagnostic path.
        if (hasChildren && node.Type != NodeTypeEnum.EndPoint)
            foreach (JsonElement c in childrenEl.EnumerateArray())
                if (c.ValueKind == JsonValueKind.Object)
                    node.AddChild(BuildNode(c, fitByDesignator));
        return node;
    }

    private static EndPointNode BuildBasic(JsonElement el, string? name, string? description, IReadOnlyDictionary<string, double>? fitByDesignator)
    {
        var ep = new EndPointNode { Name = name, Description = description, EndType = EndPointTypeEnum.Normal };
        double? lambda = Num(el, "lambda", "Lambda");
        double? fit = Num(el, "fit", "Fit");
        string? designator = Str(el, "designator", "componentDesignator", "Designator");
        // Precedence is lambda, then fit, then a designator lookup. For example, {"fit": 50} gives
        // Lambda = 50 / 1e9 = 5e-8 per hour. If none applies, Lambda stays at its default of 0.
        if (lambda is double lv)
            ep.Lambda = lv;
        else if (fit is double fv)
            ep.Fit = fv;
        else if (designator is not null && fitByDesignator is not null && fitByDesignator.TryGetValue(designator, out double designatorFit))
            ep.Fit = designatorFit;
        return ep;
    }

    private static string Normalize(string? type, bool hasChildren)
    {
        // Matching ignores case and surrounding whitespace, so " AND " becomes "and". Unknown
        // names are handled the same way as a missing type.
        string t = (type ?? string.Empty).Trim().ToLowerInvariant();
        return t switch
        {
            "or" or "disjunctive"                                                                                                          => "or",
            "and" or "conjunctive"                                                                                                          => "and",
            "diagnosed" or "diagnosis"                                                                                                      => "diagnosed",
            "basic" or "event" or "endpoint" or "leaf" or "basicevent" or "end"                                                            => "basic",
            ""                                                                                                                             => hasChildren ? "or" : "basic",
            _                                                                                                                              => hasChildren ? "or" : "basic",
        };
    }

    /// <summary>
    /// TryGetProperty is case-sensitive, hence the variant spellings. The first name present wins,
    /// even if its value has the wrong kind, which makes Str or Num return null. A non-object
    /// element always returns false.
    /// </summary>
    private static bool TryGet(JsonElement obj, out JsonElement value, params string[] names)
    {
        if (obj.ValueKind == JsonValueKind.Object)
            foreach (string n in names)
                if (obj.TryGetProperty(n, out value))
                    return true;
        value = default;
        return false;
    }

    private static string? Str(JsonElement obj, params string[] names)
        => TryGet(obj, out JsonElement v, names) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Num(JsonElement obj, params string[] names)
    {
        if (TryGet(obj, out JsonElement v, names))
        {
            // String values are parsed with the invariant culture, so "1e-7" or "0.5" read the
            // same in any locale. Other kinds, such as booleans, yield null.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d))
                return d;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double sd))
                return sd;
        }
        return null;
    }
}
