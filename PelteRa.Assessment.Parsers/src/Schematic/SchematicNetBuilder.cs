namespace PelteRa.Assessment.Parsers.Schematic;

/// <summary>
/// Union-find over exact (micron-quantised) points. Wires, junctions and
/// pin endpoints are points; a wire is a segment union; a pin or label
/// joins the net at its endpoint. Endpoints that lie mid-segment (a pin
/// dropped on a wire) attach via a bounded point-on-segment fallback.
/// </summary>
internal sealed class SchematicNetBuilder
{
    private readonly System.Collections.Generic.Dictionary<string, string> m_parent = new();

    // Wire segments retained for the mid-segment fallback.
    private readonly System.Collections.Generic.List<(long Ax, long Ay, long Bx, long By)> m_wires = new();

    // Optional pin function names, keyed by designator and pin.
    private readonly System.Collections.Generic.Dictionary<string, string> m_pinNames = new();

    private const char Sep = '\u0001';

    // -- points & union-find -----------------------------------------

    // Point keys use a control-char separator (never a
    // designator character) so Pt can never collide with a pin
    // node key even when the designator looks coordinate-like.
    private static string Pt(long x, long y) => "P" + Sep + x + Sep + y;

    public void AddWire(System.Collections.Generic.IReadOnlyList<(long X, long Y)> pts)
    {
        foreach ((long X, long Y) in pts)
            _ = Make(Pt(X, Y));
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            m_wires.Add((pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y));
            Union(Pt(pts[i].X, pts[i].Y), Pt(pts[i + 1].X, pts[i + 1].Y));
        }
    }

    public void AddJunction(long x, long y)
    {
        _ = Make(Pt(x, y));
        // A junction lying on a wire joins the net of that wire.
        foreach ((long Ax, long Ay, long Bx, long By) in m_wires)
            if (OnSegment(x, y, Ax, Ay, Bx, By))
            {
                Union(Pt(x, y), Pt(Ax, Ay));
                Union(Pt(x, y), Pt(Bx, By));
            }
    }

    public void AddPin(string designator,
                        string pin,
                        string? pinName,
                        long x,
                        long y)
    {
        string node = "PIN" + Sep + designator + Sep + pin;
        _ = Make(node);
        if (!string.IsNullOrEmpty(pinName))
            m_pinNames[designator + Sep + pin] = pinName;
        Attach(node, x, y);
    }

    public void AddName(string text,
                         int priority,
                         long x,
                         long y)
    {
        if (string.IsNullOrEmpty(text))
            return;
        string node = "NAME" + Sep + priority + Sep + x + Sep + y + Sep + text;
        _ = Make(node);
        Attach(node, x, y);
    }

    /// <summary>
    /// Group nodes by set root into nets. Named nets take the
    /// highest-priority label text (priority desc, then string order);
    /// unnamed nets get stable indices. Groups with no PIN are dropped
    /// (a floating point is not a net).
    /// </summary>
    public void Build(ParsedDesign design)
    {
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> groups = new();
        foreach (string node in m_parent.Keys.ToList())
        {
            string root = Find(node);
            if (!groups.TryGetValue(root, out System.Collections.Generic.List<string>? g))
                groups[root] = g = new System.Collections.Generic.List<string>();
            g.Add(node);
        }

        int unnamed = 0;
        foreach (System.Collections.Generic.List<string> group in groups.Values)
        {
            var pins = new System.Collections.Generic.List<(string Des, string Pin)>();
            bool haveName = false;
            int bestP = int.MinValue;
            string bestText = string.Empty;

            foreach (string node in group)
            {
                if (node.StartsWith("PIN" + Sep, StringComparison.Ordinal))
                {
                    string[] p = node.Split(Sep, 3);  // "PIN", des, pin
                    pins.Add((p[1], p[2]));
                }
                else if (node.StartsWith("NAME" + Sep, StringComparison.Ordinal))
                {
                    string[] p = node.Split(Sep, 5);  // "NAME", priority, X, Y, text
                    int pri = int.Parse(p[1]);
                    string text = p[4];
                    if (!haveName || pri > bestP
                        || (pri == bestP
                            && string.CompareOrdinal(text, bestText) < 0))
                    {
                        haveName = true;
                        bestP = pri;
                        bestText = text;
                    }
                }
            }

            if (pins.Count == 0)
                continue;

            ParsedNet net = new()
            {
                Name = haveName ? bestText : $"N${++unnamed:D4}",
            };
            foreach ((string Des, string Pin) in pins)
            {
                string? fn = m_pinNames.TryGetValue(Des + Sep + Pin, out string? v) ? v : null;
                net.Nodes.Add(new ParsedNetNode
                {
                    Designator = Des,
                    Pin = Pin,
                    PinFunction = fn,
                });
            }
            design.Nets.Add(net);
        }
    }

    /// <summary>Attach a point to its containing wire union-find region.</summary>
    private void Attach(string tok,
                         long x,
                         long y)
    {
        string pt = Pt(x, y);
        if (m_parent.ContainsKey(pt))
        {
            Union(tok, pt);
            return;
        }
        foreach ((long wAx, long wAy, long wBx, long wBy) in m_wires)
        {
            if (OnSegment(x, y, wAx, wAy, wBx, wBy))
            {
                _ = Make(pt);
                Union(tok, pt);
                Union(pt, Pt(wAx, wAy));
                Union(pt, Pt(wBx, wBy));
                return;
            }
        }
        Union(tok, pt);
    }

    private static bool OnSegment(long px,
                                   long py,
                                   long ax,
                                   long ay,
                                   long bx,
                                   long by)
    {
        if ((System.Int128)(bx - ax) * (py - ay) - (System.Int128)(by - ay) * (px - ax) != 0)
            return false;
        return Math.Min(ax, bx) <= px && px <= Math.Max(ax, bx)
               && Math.Min(ay, by) <= py && py <= Math.Max(ay, by);
    }

    // -- union-find ----------------------------------------------------

    private string Make(string x)
    {
        if (!m_parent.ContainsKey(x))
            m_parent[x] = x;
        return x;
    }

    private string Find(string x)
    {
        _ = Make(x);
        while (m_parent[x] != x)
        {
            m_parent[x] = m_parent[m_parent[x]];
            x = m_parent[x];
        }
        return x;
    }

    private void Union(string a,
                        string b)
    {
        string ra = Find(a);
        string rb = Find(b);
        if (ra != rb)
            m_parent[ra] = rb;
    }
}
