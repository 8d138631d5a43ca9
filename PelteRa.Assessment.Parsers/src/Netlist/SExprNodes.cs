using System.Collections.Generic;
using System.Linq;

namespace PelteRa.Assessment.Parsers.Netlist
{
    // S-expression parse tree nodes used by the KiCad and OrCAD netlist parsers.

    /// <summary>A node in the parse tree: either an atom or a nested list.</summary>
    public abstract class SNode
    {
        /// <summary>True when this node is a list whose head atom matches <paramref name="tag"/> (case-sensitive).</summary>
        public bool IsTagged(string tag) =>
            this is SList l && l.Items.Count > 0 && l.Items[0] is SAtom a && a.Raw == tag;
    }

    /// <summary>An atom — an identifier, number or string token.</summary>
    public sealed class SAtom : SNode
    {
        /// <summary>The lexical token verbatim (quotes and backslash escapes included).</summary>
        public string Raw { get; }
        public SAtom(string raw) { Raw = raw; }
    }

    /// <summary>A parenthesised list of child nodes.</summary>
    public sealed class SList : SNode
    {
        /// <summary>Sequential children in parenthesised order.</summary>
        public List<SNode> Items { get; } = new();

        /// <summary>Child list whose head atom matches <paramref name="tag"/>, or null. O(n).</summary>
        public SList Find(string tag) =>
            Items.Skip(1).OfType<SList>().FirstOrDefault(l => l.IsTagged(tag));

        /// <summary>Every child list whose head atom matches <paramref name="tag"/> (case-sensitive). O(n).</summary>
        public IEnumerable<SList> FindAll(string tag) =>
            Items.Skip(1).OfType<SList>().Where(l => l.IsTagged(tag));

        /// <summary>Value of the first child list matching <paramref name="tag"/>: <c>(tag value)</c> → <c>value</c>.</summary>
        public string KvAtom(string tag)
        {
            SList child = Find(tag);
            // Only the second item is returned; extra items in (tag a b) are ignored.
            return child != null && child.Items.Count >= 2 ? SExpr.Str(child.Items[1]) : null;
        }
    }
}
