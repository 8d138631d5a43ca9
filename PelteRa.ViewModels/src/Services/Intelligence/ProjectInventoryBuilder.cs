using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities.DotNet.Services;
using PelteRa.Intelligence.Matching;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Intelligence
{
  /// <summary>
  /// Collects a project's SBOM into the <see cref="ComponentRef"/> list the matrix consumes: the root container's JSON and XML text files are walked
  /// recursively and every one that parses as a CycloneDX document contributes its components. The walk is rooted at the project's own folder.
  /// Kept apart from the service so the Intelligence tool and the Cyber Risk Assessment auto-match share exactly one definition of "the project's components".
  /// </summary>
  /// <remarks>
  /// <para>
  /// Failures are absorbed per file: the project tree holds arbitrary JSON and XML that is not an SBOM, and one unreadable or unparseable file must
  /// not abort the whole inventory.
  /// </para>
  /// <para>
  /// Duplicates collapse on their package URL, falling back to the CPE and then to the component id. A second copy of an already-seen package
  /// would only mint more match candidates for the same finding, so only the first is kept.
  /// </para>
  /// </remarks>
  public static class ProjectInventoryBuilder
  {
    /// <summary>Files larger than this are skipped outright: an SBOM for a real product is at most a few megabytes, and this keeps the per-file parse bounded.</summary>
    private const long MaxFileBytes = 8 * 1024 * 1024;

    /// <summary>Directory names never descended into: the repository metadata, whatever is already-compiled output, and the IDE's own housekeeping.</summary>
    private static readonly string[] SkipDirs = new[] { ".git", "bin", "obj", ".vs" };

    /// <summary>Gathers the SBOM components of <paramref name="project"/>.</summary>
    public static IReadOnlyList<ComponentRef> Build(IProject project) => BuildFromDirectory(project.ContainerFullPath);

    /// <summary>
    /// Gathers the SBOM components of every parseable <c>.json</c> and <c>.xml</c> file under <paramref name="root"/>, duplicates collapsed on
    /// package URL (CPE, then component id). Empty when <paramref name="root"/> is null, empty or not an existing directory. Exposed on its own so the
    /// walk and the parse can be exercised against a throw-away folder without standing up a project.
    /// </summary>
    public static IReadOnlyList<ComponentRef> BuildFromDirectory(string? root)
    {
      Dictionary<string, ComponentRef> seen = new Dictionary<string, ComponentRef>(StringComparer.OrdinalIgnoreCase);
      foreach (string file in EnumerateJsonAndXmlFiles(root))
      {
        byte[] bytes;
        try
        {
          if (new FileInfo(file).Length > MaxFileBytes)
          {
            continue;
          }
          bytes = File.ReadAllBytes(file);
        }
        catch (IOException)
        {
          continue;
        }
        catch (UnauthorizedAccessException)
        {
          continue;
        }

        // The same walk catches BOMs as plain JSON files and as XML text files alike; XML that is not CycloneDX is ignored quietly.
        if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !CycloneDxXml.LooksLikeCycloneDxXml(bytes))
        {
          continue;
        }

        IReadOnlyList<ComponentRef> components;
        try
        {
          components = CycloneDxParser.ParseSbom(bytes);
        }
        catch (Exception)
        {
          continue; // almost every JSON file in a project tree is not a CycloneDX document, and that is the normal case
        }

        foreach (ComponentRef component in components)
        {
          string? key = component.Purl ?? component.Cpe ?? component.ComponentId;
          if (!string.IsNullOrWhiteSpace(key) && !seen.ContainsKey(key))
          {
            seen[key] = component;
          }
        }
      }

      return seen.Values.ToList();
    }

    /// <summary>Lazily enumerates the JSON and XML files under <paramref name="root"/>, skipping repository and build-output directories; unreadable directories are skipped, never thrown on.</summary>
    private static IEnumerable<string> EnumerateJsonAndXmlFiles(string? root)
    {
      if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
      {
        yield break;
      }

      Stack<string> pending = new Stack<string>();
      pending.Push(root);
      while (pending.Count > 0)
      {
        string dir = pending.Pop();

        string[] subDirs;
        string[] files;
        try
        {
          subDirs = Directory.GetDirectories(dir);
          files = Directory.GetFiles(dir, "*.json").Concat(Directory.GetFiles(dir, "*.xml")).ToArray();
        }
        catch (IOException)
        {
          continue;
        }
        catch (UnauthorizedAccessException)
        {
          continue;
        }

        foreach (string subDir in subDirs)
        {
          if (!SkipDirs.Contains(Path.GetFileName(subDir), StringComparer.OrdinalIgnoreCase))
          {
            pending.Push(subDir);
          }
        }

        foreach (string file in files)
        {
          yield return file;
        }
      }
    }
  }
}
