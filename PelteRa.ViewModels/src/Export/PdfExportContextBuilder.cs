/*
 * Gathers what a PDF export of a structured document needs into one PdfExportContext: the
 * document's path, the project name, lifecycle state with approvals, the latest baseline, the
 * user, the time, the application version and a resolver from document ids to names. Build looks
 * up the repository root once and passes it to the lifecycle and baseline lookups, which are
 * skipped when there is no project or no root. Most lookups catch their own exceptions and return
 * null or a fallback name, so a failed lookup leaves that field empty instead of stopping the
 * export.
 */
namespace PelteRa.ViewModels.Export
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using PelteRa.Assessment.Core.Versioning;
  using PelteRa.Export;
  using PelteRa.Export.Pdf.StructuredDocuments;
  using PelteRa.Models.Components.StructuredDocuments.Items;
  using PelteRa.Models.Projects;
  using PelteRa.Services;
  using PelteRa.Services.Git;
  using PelteRa.Services.Governance;
  using PelteRa.Services.Identity;

  public static class PdfExportContextBuilder
  {
    public static PdfExportContext Build(
      IProject project,
      Models.Components.StructuredDocuments.IStructuredDocument document,
      IReadOnlyList<IAttributesExportConfiguration> columns,
      string viewName,
      PdfExportOptions options,
      IReadOnlyList<IStructuredDocumentItem> items = null)
    {
      IProjectItem documentFile = document.File;
      // Falls back to the file name when the item has no project-relative path, and turns
      // backslashes into forward slashes, so "Specs\Pump.sd" becomes "Specs/Pump.sd".
      string documentPath = (documentFile.ProjectRelativePath ?? documentFile.Name).Replace('\\', '/');

      // A null root, from a missing project or a failed discovery, makes both Lifecycle and
      // Baseline null below.
      string repoRoot = project is null ? null : SafeRepositoryRoot(project.ContainerFullPath);

      return new PdfExportContext
      {
        Document = document,
        Columns = columns,
        Items = items,
        ViewName = viewName,
        ProjectName = project is null ? null : ProjectName(project),
        DocumentPath = documentPath,
        Lifecycle = repoRoot is null ? null : Lifecycle(repoRoot, documentPath),
        Baseline = repoRoot is null ? null : LatestBaseline(repoRoot, documentFile.FullPath),
        ExportedBy = CurrentUser.Load().DisplayName,
        ExportedAt = DateTimeOffset.Now,
        AppVersion = ApplicationVersion(),
        DocumentNameResolver = project is null ? null : id => ResolveDocumentName(project, id),
        Options = options,
      };
    }

    /// <summary>
    /// The running application's version. The informational version's <c>+hash</c> suffix is dropped; when
    /// there is no informational version, the assembly version is used instead.
    /// </summary>
    public static string ApplicationVersion()
    {
      try
      {
        Assembly application = Assembly.GetEntryAssembly();
        string informational = application?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
          // Only the part before the first '+' is kept when '+' is past the first character, so
          // "1.4.2+abc123" gives "1.4.2", while a string starting with '+' is returned whole.
          int plus = informational.IndexOf('+');
          return plus > 0 ? informational[..plus] : informational;
        }

        return application?.GetName().Version?.ToString(3);
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// The repository's human name — the main <c>*.ssproject</c> document's title rather than the
    /// directory's, unless that title is <c>Model</c>.
    /// </summary>
    private static string ProjectName(IProject project)
    {
      try
      {
        // Only the first *.ssproject file the enumeration returns is considered.
        string mainDocument = Directory
          .EnumerateFiles(project.ContainerFullPath, "*.ssproject")
          .FirstOrDefault();
        if (mainDocument is not null)
        {
          string stem = Path.GetFileNameWithoutExtension(mainDocument);
          if (!string.Equals(stem, "Model", StringComparison.OrdinalIgnoreCase))
          {
            return stem;
          }
        }
      }
      catch
      {
      }

      // Trailing separators are trimmed first, so "C:\Repos\Pump\" yields "Pump" rather than an
      // empty name.
      return Path.GetFileName(project.ContainerFullPath.TrimEnd('\\', '/'));
    }

    private static string SafeRepositoryRoot(string path)
    {
      try
      {
        return new GitService().DiscoverRepositoryRoot(path);
      }
      catch
      {
        return null;
      }
    }

    private static PdfLifecycleInfo Lifecycle(string repoRoot, string projectRelativePath)
    {
      try
      {
        DocumentLifecycleRecord record = new DocumentLifecycleService()
          .Load(repoRoot, projectRelativePath);
        if (record is null)
        {
          return null;
        }

        // Any state other than InReview or Approved is shown as "Draft".
        string state = record.State switch
        {
          EDocumentState.InReview => "In review",
          EDocumentState.Approved => "Approved",
          _ => "Draft",
        };

        // The approved flag needs both the Approved state and at least one recorded approval.
        bool approved = record.State == EDocumentState.Approved
          && record.Approvals.Count > 0;

        List<PdfApprovalInfo> approvals = record.Approvals
          .Select(a => new PdfApprovalInfo(a.Role, a.Name, a.SignedUtc, SigningTiers.Assurance(a.Method, a.Vetting), a.WaiverId))
          .ToList();

        return new PdfLifecycleInfo(
          state,
          approved,
          approvals);
      }
      catch
      {
        return null;
      }
    }

    private static PdfBaselineInfo LatestBaseline(string repoRoot, string documentFullPath)
    {
      try
      {
        string dir = Path.Combine(repoRoot, ".peltera", "baselines");
        if (!Directory.Exists(dir))
        {
          return null;
        }

        // The document's repository-relative path, compared case-insensitively and with forward
        // slashes against each manifest's file list.
        string repoRelative = Path.GetRelativePath(repoRoot, documentFullPath).Replace('\\', '/');
        PdfBaselineInfo best = null;
        foreach (string file in Directory.EnumerateFiles(dir, "*.json"))
        {
          BaselineManifest manifest = BaselineManifestBuilder.FromJson(File.ReadAllText(file));
          // A manifest that parses to null or does not list the document is skipped; among the
          // rest the latest CreatedUtc wins, and a tie keeps the one enumerated first. An
          // exception on any manifest makes the whole lookup return null.
          if (manifest?.Files.Any(f =>
                string.Equals(f.Path.Replace('\\', '/'), repoRelative, StringComparison.OrdinalIgnoreCase)) == true
              && (best is null || manifest.CreatedUtc > best.CreatedUtc))
          {
            best = new PdfBaselineInfo(manifest.Name, manifest.CreatedUtc);
          }
        }

        return best;
      }
      catch
      {
        return null;
      }
    }

    private static string ResolveDocumentName(IProject project, Guid documentId)
    {
      try
      {
        foreach (IFile file in Files(project))
        {
          if (file.Document?.UniqueId == documentId)
          {
            // The first file whose document has the id wins; its name drops the extension and
            // turns underscores into spaces, so "Pump_Spec.sd" gives "Pump Spec".
            return Path.GetFileNameWithoutExtension(file.Name).Replace('_', ' ');
          }
        }
      }
      catch
      {
      }

      return null;
    }

    /// <summary>
    /// Depth-first walk yielding files in item order; an item that is both a file and a container
    /// yields itself, then its contents.
    /// </summary>
    private static IEnumerable<IFile> Files(IProjectItemContainer container)
    {
      foreach (IProjectItem item in container.Items)
      {
        if (item is IFile file)
        {
          yield return file;
        }

        if (item is IProjectItemContainer sub)
        {
          foreach (IFile nested in Files(sub))
          {
            yield return nested;
          }
        }
      }
    }
  }
}
