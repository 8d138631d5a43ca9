namespace PelteRa.Assessment.Core.Versioning;

/// <summary>
/// A version's trust root and where it was read from. A swapped root that is not in the current chain makes
/// every earlier signature unverifiable; the chain and its continuity let the verifier say <i>these
/// signatures were made under a root the current chain never held</i>. The app supplies the versions; the
/// rules below are the core's.
/// </summary>
public sealed record RootVersion(TrustRoot Root, string Source);

public sealed record RootVerdict(RootVersion Version, bool Ok, string Reason);

public static class RootChain
{
    /// <summary>The (current root, superseded root)… chain a version builds from, newest first.</summary>
    public static IReadOnlyList<TrustRoot> Links(TrustRoot root)
    {
        var links = new List<TrustRoot>();
        for (var link = root; link is not null; link = link.Previous)
        {
            links.Add(link);
        }

        return links;
    }

    /// <summary>The chain drawn from the original root first, through the swaps to the root that is now in
    /// force.</summary>
    public static string Describe(TrustRoot? root)
    {
        return root is null ? "none" : string.Join(" → ", Links(root).Reverse().Select(l => l.DisplayName));
    }

    /// <summary>
    /// <paramref name="history"/> is one entry per version of the model, oldest first. A version's trust root
    /// <b>continues</b> when it is one of the links of the current chain, and no earlier version sits later in
    /// that chain. Anything else is a root the chain never held, or a chain that was rewritten.
    /// </summary>
    public static IReadOnlyList<RootVerdict> Continuity(IReadOnlyList<RootVersion> history, TrustRoot? current)
    {
        // Links passes the null on and returns an empty list, so every version then fails with the
        // no-root message.
        var chain = Links(current!); // empty when the project has no root: every listed root is then gone
        var verdicts = new List<RootVerdict>();
        var cursor = -1; // position in chain order (root first); the next version may not sit before this

        foreach (var entry in history)
        {
            var index = -1;
            for (var i = 0; i < chain.Count; i++)
            {
                // A link matches on key id and creation time together, so a root recreated with
                // the same key but a new time counts as different.
                if (chain[i].KeyId == entry.Root.KeyId && chain[i].CreatedUtc == entry.Root.CreatedUtc)
                {
                    // For example, with three links the newest (i = 0) becomes index 2 and the
                    // original root (i = 2) becomes index 0.
                    index = chain.Count - 1 - i; // newest-first link → chain order, root first
                    break;
                }
            }

            if (index < 0)
            {
                verdicts.Add(new RootVerdict(entry, false,
                    current is null
                        ? $"the trust root {entry.Root.DisplayName} recorded there is gone and the project has no trust root now: " +
                          "root.json was removed or replaced without the outgoing root's signature"
                        : $"the trust root {entry.Root.DisplayName} recorded there is not in the current chain ({Describe(current)}): " +
                          "root.json was replaced without the outgoing root's signature"));
                continue;
            }

            // Versions may share a root or move forward along the chain; a later version under an
            // older root means the order was rewritten.
            if (index < cursor)
            {
                verdicts.Add(new RootVerdict(entry, false,
                    $"the trust root {entry.Root.DisplayName} recorded there comes before an older root in the current chain ({Describe(current)}): " +
                    "the chain was rewritten"));
                // A failed version leaves the cursor where it was, so one bad entry does not shift
                // the check for the rest.
                continue;
            }

            verdicts.Add(new RootVerdict(entry, true,
                $"trust root {entry.Root.DisplayName}, link {index + 1} of {chain.Count} in the current chain"));
            cursor = index;
        }
        return verdicts;
    }
}
