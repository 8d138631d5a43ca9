/*
 * Maps one root directory to the intelligence store's layout: a canonical database file path plus
 * raw, bundles and staging subdirectories, each recomputed from Root on access. EnsureCreated
 * creates those directories but not the database file.
 */
namespace PelteRa.Intelligence.Core.Storage;

public sealed class IntelligencePaths
{
    public string Root { get; }

    public IntelligencePaths(string root)
        => Root = root ?? throw new ArgumentNullException(nameof(root));

    public static IntelligencePaths Default()
        => new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelteRa", "Intel"));

    public string CanonicalDbPath => Path.Combine(Root, "canonical.db");
    public string RawRoot => Path.Combine(Root, "raw");
    public string BundlesRoot => Path.Combine(Root, "bundles");
    public string StagingRoot => Path.Combine(Root, "staging");

    public void EnsureCreated()
    {
        // CreateDirectory does nothing when the directory already exists, so calling this
        // repeatedly is harmless.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(RawRoot);
        Directory.CreateDirectory(BundlesRoot);
        Directory.CreateDirectory(StagingRoot);
    }
}
