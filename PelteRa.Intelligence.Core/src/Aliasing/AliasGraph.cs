/*
 * Links identifiers into sets with union-find keyed by a normalised string. Find registers unknown
 * identifiers and halves paths on the way to the root; Union attaches the smaller set's root under
 * the larger; AreLinked answers without registering anything.
 */
using System;
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;

namespace PelteRa.Intelligence.Core.Aliasing;

public readonly record struct Identifier(AliasType Type, string Value)
{
    /// <summary>
    /// A null Value becomes empty, and the type prefix keeps equal values of different alias types
    /// in separate nodes.
    /// </summary>
    public string Key => $"{Type}:{(Value ?? String.Empty).Trim().ToUpperInvariant()}";
    public static Identifier From(Alias alias) => new(alias.Type, alias.Value);
}

// Union-find over canonicalised aliases.
public sealed class AliasGraph
{
    private readonly Dictionary<string, string> m_parent = new();
    private readonly Dictionary<string, int> m_size = new();

    public string Add(in Identifier id)
    {
        string k = id.Key;
        if (!m_parent.ContainsKey(k))
        {
            m_parent[k] = k;
            m_size[k] = 1;
        }
        return k;
    }

    public string Find(in Identifier id) => Find(Add(id));

    private string Find(string k)
    {
        while (m_parent[k] != k)
        {
            // Path halving: repoint to the grandparent so later lookups walk shorter chains.
            m_parent[k] = m_parent[m_parent[k]];
            k = m_parent[k];
        }
        return k;
    }

    public string Union(in Identifier a, in Identifier b)
    {
        string ra = Find(a), rb = Find(b);
        if (ra == rb) return ra;
        if (m_size[ra] < m_size[rb]) (ra, rb) = (rb, ra);
        m_parent[rb] = ra;
        m_size[ra] += m_size[rb];
        return ra;
    }

    public bool AreLinked(in Identifier a, in Identifier b)
    {
        if (!m_parent.ContainsKey(a.Key) || !m_parent.ContainsKey(b.Key)) return false;
        return Find(a.Key) == Find(b.Key);
    }
}
