/*
 * Supplies the tool set for the Project Maintenance agent and the JSON each tool reports back.
 * BuildRegistry builds a fresh registry in which the file, design, issue and .strdoc tools receive
 * this instance. The read methods return JSON at once. The write methods check the request
 * (exclusion rules, sandbox resolution, whether a document exists) and then append a
 * PendingFileChange whose ApplyFn closure does the real write later. Assessment artefacts take a
 * separate route: the build tools write into a per-instance temp staging folder, PrepareTurn
 * empties it before a turn, and StageBuiltArtefacts turns the files left there into pending
 * copies. Most staged writes record a last-write stamp and abort at apply time if the file changed
 * since.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using PelteRa.Assessment.Orchestration;
using PelteRa.Assessment.Orchestration.Tools;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Assessment;
using PelteRa.ViewModels.Services.Errors;
using PelteRa.Assessment.Parsers;

namespace PelteRa.ViewModels.Services.Documents {
   /// <summary>
   /// The "write the project" tool set for the Project Maintenance agent: list/read, create/edit an
   /// editable .strdoc (structured + plain-text modes), propose an edit to any plain-text project
   /// file, and read validation issues.
   /// <para>
   /// Safety: mutations are STAGED, never written directly — <see cref="Pending"/> collects
   /// apply-closures that the host executes only after the user confirms. All paths are confined
   /// to the project (<see cref="ProjectFileSandbox"/>).
   /// </para>
   /// </summary>
   public sealed partial class ProjectMaintenance {

      /// <summary>
      /// Staged changes in the order they were proposed. Each entry's ApplyFn performs the write
      /// when invoked and returns a message for the user, including an "Aborted" message when the
      /// stamp check fails.
      /// </summary>
      public List<PendingFileChange> Pending { get; } = new List<PendingFileChange>();

      private readonly IProject m_project;
      /// <summary>
      /// Absolute project folder taken once at construction; every sandbox resolve, backup and
      /// relative-path computation below is made against it.
      /// </summary>
      private readonly string m_root;
      /// <summary>
      /// Source of the validation issues that IssuesJson reports; only read here.
      /// </summary>
      private readonly IErrorCollector m_errors;
      // Per-turn STAGING dir (under the OS temp dir): the build_* tools write assessment
      // artefacts here, OUTSIDE the project tree. After the model finishes its turn the
      // artefacts are staged as pending changes (StageBuiltArtefacts).
      private string? m_stagingDir;

      /// <summary>
      /// A JSON-schema fragment for a "columns" array whose objects require name and type and may
      /// carry choices, maxLength and expression. This matches the fields ParseExtraColumns reads.
      /// </summary>
      private const string COLUMNS_SCHEMA = "\"columns\": { \"type\": \"array\", \"items\": { \"type\": \"object\", \"properties\": { \"name\": {\"type\":\"string\"}, \"type\": {\"type\":\"string\"}, \"choices\": {\"type\":\"array\",\"items\":{\"type\":\"string\"}}, \"maxLength\": {\"type\":\"integer\"}, \"expression\": {\"type\":\"string\"} }, \"required\": [\"name\",\"type\"] } }";

      public ProjectMaintenance(IProject project, IErrorCollector errors) {
         m_project = project;
         // Captured once, so a project moved after construction is still resolved against the old
         // root.
         m_root = project.ContainerFullPath;
         m_errors = errors;
      }

      /// <summary>
      /// Creates the staging folder lazily on first read and reuses it for the life of this
      /// instance. PrepareTurn and StageBuiltArtefacts read m_stagingDir directly so they never
      /// create it.
      /// </summary>
      public string StagingDirectory {
         get {
            if (m_stagingDir == null) {
               // The GUID in "N" format gives a 32-hex-digit suffix with no hyphens, so two
               // instances get separate folders under the temp directory.
               m_stagingDir = Path.Combine(Path.GetTempPath(),
                  "PelteRa_maint_" + Guid.NewGuid().ToString("N"));
               Directory.CreateDirectory(m_stagingDir);
            }
            return m_stagingDir;
         }
      }

      /// <summary>Before each turn: empty the staging dir so only THIS turn's artefacts count.</summary>
      public void PrepareTurn() {
         // Only files are deleted and subfolders stay. StageBuiltArtefacts enumerates files alone,
         // so empty leftover folders add nothing. Any exception, such as a locked file, ends the
         // loop quietly and leaves the remaining files in place.
         try {
            if (m_stagingDir != null && Directory.Exists(m_stagingDir)) {
               foreach (var f in Directory.GetFiles(m_stagingDir, "*", SearchOption.AllDirectories)) {
                  File.Delete(f);
               }
            }
         } catch { }
      }

      /// <summary>
      /// After the model finishes: turn whatever it built in the staging dir into pending writes
      /// that land in the project via the normal preview-and-confirm path.
      /// </summary>
      public void StageBuiltArtefacts() {
         // If no build tool ever touched StagingDirectory this turn, there is nothing to stage.
         if (m_stagingDir == null || !Directory.Exists(m_stagingDir)) {
            return;
         }
         foreach (var full in Directory.GetFiles(m_stagingDir, "*", SearchOption.AllDirectories)) {
            // Example: <staging>\Reports\model.sfit becomes "Reports/model.sfit", the
            // project-relative target.
            var rel = Path.GetRelativePath(m_stagingDir, full).Replace('\\', '/');
            // A staged artefact lands at the same relative path in the project, resolved
            // through the sandbox.
            if (!ProjectFileSandbox.TryResolve(m_root, rel, out var targetFull)) {
               // A path the sandbox will not resolve inside the project is dropped without a
               // pending entry or message.
               continue;
            }
            // Existence at staging time chooses only the labels; the closure checks again when it
            // runs.
            var exists = File.Exists(targetFull);
            // The closure copies from this staged file at apply time, so the change must be
            // applied before the next PrepareTurn empties the staging folder.
            var stagedPath = full;
            var targetRel = rel;
            Pending.Add(new PendingFileChange {
               RelativePath = targetRel,
               Action = exists ? "Update assessment artefact" : "Create assessment artefact",
               BeforePreview = exists ? "(existing artefact — will be overwritten; the original is backed up)" : "(new artefact)",
               AfterPreview = DescribeArtefact(stagedPath),
               ApplyFn = () => {
                  // An existing target is backed up first, then overwritten. No last-write stamp
                  // is compared for artefacts, unlike the text and XML writes.
                  if (File.Exists(targetFull)) {
                     ProjectFileSandbox.BackUp(m_root, targetFull);
                  }
                  var targetDir = Path.GetDirectoryName(targetFull);
                  if (targetDir != null) {
                     // Creates any missing parent folders on disk so the copy into a new subfolder
                     // succeeds.
                     Directory.CreateDirectory(targetDir);
                  }
                  File.Copy(stagedPath, targetFull, overwrite: true);
                  return "Wrote " + targetRel + ".";
               }
            });
         }
      }

      /// <summary>
      /// Builds the one-line AfterPreview for an artefact. A recognised assessment artefact is
      /// described as "Kind: Count Unit(s)." Anything else, or a decode failure, falls back to
      /// extension and size.
      /// </summary>
      private static string DescribeArtefact(string path) {
         try {
            if (PelteRa.Assessment.Core.AssessmentArtifactJson.IsArtifact(path)) {
               var d = PelteRa.Assessment.Core.AssessmentArtifactJson.Decode(path);
               return $"{d.Kind}: {d.Count} {d.Unit}(s).";
            }
         } catch { }
         try {
            // The size uses integer division: a 3,000-byte ".sfit" file reads "SFIT file, 2 KB.",
            // and anything under 1,024 bytes shows 0 KB.
            return $"{Path.GetExtension(path).TrimStart('.').ToUpperInvariant()} file, {new FileInfo(path).Length / 1024} KB.";
         } catch {
            return "(artefact)";
         }
      }

      /// <summary>
      /// Returns a new registry of 22 tools on each call. The first 11 receive this instance; the
      /// rest are built without it.
      /// </summary>
      public ToolRegistry BuildRegistry() {
         var r = new ToolRegistry();
         r.Add(new ListFilesTool(this));
         r.Add(new ReadFileTool(this));
         r.Add(new ParseDesignTool(this));
         r.Add(new ReadIssuesTool(this));
         r.Add(new WriteTextTool(this));
         r.Add(new CreateStrDocTool(this));
         r.Add(new CreateStrDocTableTool(this));
         r.Add(new EditStrDocTool(this));
         r.Add(new MakeStrDocUniqueTool(this));
         r.Add(new ReadStrDocXmlTool(this));
         r.Add(new WriteStrDocXmlTool(this));
         r.Add(new BuildSfitTool());
         r.Add(new BuildSfmeaTool());
         r.Add(new BuildFtaTool());
         r.Add(new TotalFitTool());
         r.Add(new ValidateRoundTripTool());
         r.Add(new ReadArtifactTool());
         r.Add(new BuildCsvTool());
         r.Add(new BuildXlsxTool());
         r.Add(new BuildDocxTool());
         r.Add(new BuildPdfTool());
         r.Add(new ReportProgressTool());
         return r;
      }

      // -------- read-only tools --------

      private string ListFilesJson() {
         // Honour .ssexclude: list only the files analysis would scan, so the agent never offers
         // a file the project has excluded.
         var exclusions = PelteRa.ViewModels.ToolPanes.Projects.ProjectExclusions.Snapshot(m_root);
         // Result shape: {"files":[...]}, holding the paths ProjectFileSandbox.ListFiles returns
         // after the exclusion snapshot is applied.
         var arr = new JsonArray();
         foreach (var f in ProjectFileSandbox.ListFiles(m_root, exclusions)) {
            arr.Add(f);
         }
         return new JsonObject { ["files"] = arr }.ToJsonString();
      }

      private string ReadFileJson(string rel) {
         // The requested path is checked against the exclusion rules before it is resolved, so an
         // excluded file's content is not read.
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         var full = ProjectFileSandbox.Resolve(m_root, rel);
         // Result shape: {"path": rel as given, "content": text}; the path is echoed without
         // normalising.
         return new JsonObject { ["path"] = rel, ["content"] = ProjectFileReader.ReadAsText(full) }.ToJsonString();
      }

      /// <summary>Non-null (the refusal JSON) when the .ssexclude rules exclude <paramref name="rel"/>.</summary>
      private string? ExcludedError(string rel) {
         // Returns null to mean "allowed"; callers return the refusal JSON unchanged when it is
         // not null.
         if (!PelteRa.ViewModels.ToolPanes.Projects.ProjectExclusions.IsExcludedOrUnder(m_root, rel)) {
            return null;
         }
         return Error("'" + Norm(rel) + "' was excluded from the project (.ssexclude) and is not available to maintenance.");
      }

      private string ParseDesignJson(string rel) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         var full = ProjectFileSandbox.Resolve(m_root, rel);
         // A missing file is reported here rather than left to the parser.
         if (!File.Exists(full)) {
            return Error("'" + Norm(rel) + "' was not found.");
         }
         // Fails when the parser reports false or hands back no design; a null reason falls back
         // to "unsupported format".
         if (!DesignParser.TryParseFile(full, out var design, out var reason) || design == null) {
            return Error($"Could not parse '{Norm(rel)}' as a schematic/netlist: {reason ?? "unsupported format"}. "
               + "Supported: Altium .SchDoc, Eagle, KiCad (.kicad_sch / netlist), SPICE, Protel, OrCAD, Allegro.");
         }
         // Reconcile runs before the BOM, netlist and counts are taken, so all of them reflect the
         // reconciled design.
         design.Reconcile();
         var bom = design.ToBomSummary();
         var netlist = RenderNetlist(design);
         var content = $"Source format: {design.SourceFormat}\n\n## BOM\n{bom}\n\n## Netlist (net: connected pins)\n{netlist}";
         // Design exports can be large (a full-board netlist): cap what reaches the model.
         if (content.Length > 50000) {
            content = content.Substring(0, 50000) + "\n\n…[truncated — large design]";
         }
         return new JsonObject {
            ["ok"] = true,
            ["path"] = Norm(rel),
            ["format"] = design.SourceFormat,
            ["components"] = design.Components.Count,
            ["nets"] = design.Nets.Count,
            ["pins"] = design.PinCount,
            ["content"] = content
         }.ToJsonString();
      }

      /// <summary>
      /// Nets are sorted by ordinal name comparison so output is stable between calls. Each line
      /// reads like "GND: R1.2, C3.1", and a design with no nets gives "(no nets)".
      /// </summary>
      private static string RenderNetlist(ParsedDesign d) {
         var sb = new System.Text.StringBuilder();
         foreach (var net in d.Nets.OrderBy(n => n.Name, StringComparer.Ordinal)) {
            sb.Append(net.Name).Append(": ")
              .Append(string.Join(", ", net.Nodes.Select(nd => nd.Designator + "." + nd.Pin))).Append('\n');
         }
         return sb.Length == 0 ? "(no nets)" : sb.ToString();
      }

      private string IssuesJson(string relFilter) {
         // A blank filter means all issues. Otherwise the filter and each issue path go through
         // Norm, so "\Docs\a.strdoc " matches "Docs/a.strdoc" regardless of case.
         var filter = string.IsNullOrWhiteSpace(relFilter) ? null : Norm(relFilter);
         var arr = new JsonArray();
         foreach (var info in m_errors.Errors) {
            // An issue with no Source gets an empty path. Under a non-empty filter it never
            // matches, so such issues appear only in the unfiltered list.
            var path = info.Source?.WorkspacePath ?? string.Empty;
            if (filter != null && !string.Equals(Norm(path), filter, StringComparison.OrdinalIgnoreCase)) {
               continue;
            }
            arr.Add(new JsonObject {
               ["severity"] = info.Severity.ToString(),
               ["file"] = path,
               ["message"] = info.Description
            });
         }
         return new JsonObject { ["issues"] = arr }.ToJsonString();
      }

      // -------- staged (write) tools: propose only; never touch disk here --------

      private string StageTextWrite(string rel, string content) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         var full = ProjectFileSandbox.Resolve(m_root, rel);
         // The extension is taken from the requested path, so a ".STRDOC" request is refused the
         // same way as ".strdoc", since the set ignores case.
         var ext = Path.GetExtension(rel).ToLowerInvariant();
         // An encoded .strdoc or a binary format can't be proposed as plain text — it would
         // clobber bytes the user can't read. Steer to the right tool instead.
         if (NonTextEditable.Contains(ext)) {
            return Error("'" + ext + "' files are not editable as plain text. Use edit_strdoc for .strdoc; other binary/encoded types are read-only.");
         }
         // The before-preview and action label come from the file as it stands now; both previews
         // are cut to 600 characters by Truncate.
         bool exists = File.Exists(full);
         // For a file that does not yet exist the stamp is -1. If the file appears before apply,
         // its stamp no longer matches and the write aborts.
         var staged = Stamp(full);
         Pending.Add(new PendingFileChange {
            RelativePath = rel,
            Action = exists ? "Edit text file" : "Create text file",
            BeforePreview = exists ? Truncate(ProjectFileReader.ReadAsText(full)) : "(new file)",
            AfterPreview = Truncate(content),
            ApplyFn = () => {
               // Never write over a file the user changed after this was proposed — abort instead.
               if (Stamp(full) != staged) {
                  return ChangedOnDisk(rel);
               }
               // WriteText is given the project-relative path, so the sandbox resolves it again at
               // apply time.
               ProjectFileSandbox.WriteText(m_root, rel, content);
               return "Wrote " + rel + ".";
            }
         });
         return Ok("Change to '" + rel + "' queued for the user's approval.");
      }

      private string StageStrDocEdit(string rel, IReadOnlyList<StrDocBuilder.DocItem> items,
                                    IReadOnlyList<TableStrDocBuilder.ColumnSpec>? columns = null) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         // Column specs are validated before the document is looked up, so a bad column list is
         // reported even for a wrong path.
         if (columns != null) {
            var colErr = TableStrDocBuilder.ValidateColumns(columns);
            if (colErr != null) {
               return Error(colErr);
            }
         }
         // edit_strdoc REQUIRES an existing .strdoc — never a plain-text write, and never silently
         // create one. Resolve loosely (exact path, else file-name match).
         var file = FindFile(rel);
         if (file == null || file.FileType != IFile.EFileType.StructuredDocument) {
            return Error($"No StructuredDocument matches '{rel}'. To create a NEW one use create_strdoc; to edit an "
               + $"existing one use one of these exact paths: {StrDocList()}. "
               + "(edit_strdoc rebuilds the whole document from your items, so it also repairs a malformed one — do not suggest deleting/recreating the file.)");
         }
         // Checked after the lookup, so a wrong path is reported in preference to an empty item
         // list.
         if (items.Count == 0) {
            return Error("Provide at least one item for the rewritten document.");
         }
         var full = file.FullPath;
         // FindFile goes by project items, not disk paths, so the item's full path is confirmed to
         // lie under the root before anything is staged.
         if (!ProjectFileSandbox.IsInside(m_root, full)) {
            return Error("'" + rel + "' resolves outside the project and was refused.");
         }
         // The exclusion rules are checked again on the resolved path, because a bare name may
         // have matched a file inside an excluded folder that the first check did not see.
         blocked = ExcludedError(Path.GetRelativePath(m_root, full).Replace('\\', '/'));
         if (blocked != null) {
            return blocked;
         }
         var shown = Norm(file.ProjectRelativePath);
         // The stamp is taken from the path resolved now; the closure compares it with the path it
         // re-resolves at apply time.
         var staged = Stamp(full);
         Pending.Add(new PendingFileChange {
            RelativePath = shown,
            Action = "Rewrite StructuredDocument",
            BeforePreview = Truncate(ProjectFileReader.ReadAsText(full)),
            AfterPreview = Truncate(SummariseItems(items)),
            ApplyFn = () => {
               // Re-resolve by path and back the original up before rewriting it.
               var cur = FindFile(shown) ?? file;
               var curFull = cur.FullPath;
               if (Stamp(curFull) != staged) {
                  return ChangedOnDisk(shown);
               }
               // Backup runs only after the stamp check passes, so an aborted change leaves no
               // backup behind.
               ProjectFileSandbox.BackUp(m_root, curFull);
               // A file with no container is rebuilt against the project itself.
               var container = cur.Container ?? m_project;
               var notes = new List<string>();
               // Rebuild replaces the whole document from the items; cells it cannot convert are
               // collected in notes and summarised by CellNotes.
               new StrDocBuilder(container).Rebuild(cur, items, columns, notes);
               return "Rewrote " + shown + "." + CellNotes(notes);
            }
         });
         return Ok("Edit to '" + shown + "' queued for the user's approval.");
      }

      private string StageStrDocCreate(string rel, IReadOnlyList<StrDocBuilder.DocItem> items,
                                       IReadOnlyList<TableStrDocBuilder.ColumnSpec>? columns = null) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         if (items.Count == 0) {
            return Error("Provide at least one item for the new document.");
         }
         if (columns != null) {
            var colErr = TableStrDocBuilder.ValidateColumns(columns);
            if (colErr != null) {
               return Error(colErr);
            }
         }
         // Split the target path into folder + base name (.strdoc is added by the builder) — e.g.
         // "Assessments/Verification" creates Assessments/Verification.strdoc.
         var trimmed = StripStrDoc(Norm(rel));
         var baseName = Path.GetFileName(trimmed);
         var folderRel = (Path.GetDirectoryName(trimmed) ?? string.Empty).Replace('\\', '/');
         // A path ending in a slash, such as "Docs/", gives an empty file name and is refused
         // here.
         if (string.IsNullOrWhiteSpace(baseName)) {
            return Error("Provide a name for the new .strdoc (e.g. \"Requirements/CustomerRequirements\").");
         }
         // create_strdoc refuses to overwrite an existing .strdoc.
         var existingDoc = FindFile(trimmed);
         if (existingDoc != null && existingDoc.FileType == IFile.EFileType.StructuredDocument) {
            return Error("'" + Norm(existingDoc.ProjectRelativePath) + "' already exists — use edit_strdoc to rewrite it, not create_strdoc.");
         }
         var diskRel = (folderRel.Length == 0 ? baseName : folderRel + "/" + baseName) + ".strdoc";
         string full;
         // This resolve only gates the request; the document itself is created through the project
         // model at apply time.
         if (!ProjectFileSandbox.TryResolve(m_root, diskRel, out full)) {
            return Error("'" + rel + "' resolves outside the project and was refused.");
         }
         var shown = folderRel.Length == 0 ? baseName : folderRel + "/" + baseName;
         Pending.Add(new PendingFileChange {
            RelativePath = shown + ".strdoc",
            Action = "Create StructuredDocument",
            BeforePreview = "(new document)",
            AfterPreview = Truncate(SummariseItems(items)),
            ApplyFn = () => {
               // Folders are found or created only when the change is applied, so staging leaves
               // the project unchanged.
               var container = ResolveOrCreateFolder(folderRel);
               var notes = new List<string>();
               // The builder returns the name it actually used, and the result message reports
               // that name rather than baseName.
               var docName = new StrDocBuilder(container).Build(baseName, items, columns, notes);
               var createdShown = folderRel.Length == 0 ? docName : folderRel + "/" + docName;
               return "Created " + createdShown + ".strdoc." + CellNotes(notes);
            }
         });
         return Ok("New StructuredDocument '" + shown + "' queued for the user's approval.");
      }

      /// <summary>
      /// create_strdoc_table — a NEW table-mode .strdoc with extra columns beyond the fixed ID/Type/Contents.
      /// Same safety as create_strdoc: staged, user-confirmed, in-project, never overwrite.
      /// </summary>
      private string StageCreateStrDocTable(string rel, IReadOnlyList<TableStrDocBuilder.ColumnSpec> columns,
                                            IReadOnlyList<IReadOnlyList<string>> rows) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         // The column list is mandatory here, unlike create_strdoc, so it is always validated.
         var colErr = TableStrDocBuilder.ValidateColumns(columns);
         if (colErr != null) {
            return Error(colErr);
         }
         if (rows.Count == 0) {
            return Error("Provide at least one data row.");
         }
         // Folder + base name, as create_strdoc (the .strdoc is added by the builder).
         var trimmed = StripStrDoc(Norm(rel));
         var baseName = Path.GetFileName(trimmed);
         var folderRel = (Path.GetDirectoryName(trimmed) ?? string.Empty).Replace('\\', '/');
         if (string.IsNullOrWhiteSpace(baseName)) {
            return Error("Provide a name for the new .strdoc (e.g. \"Imports/Components\").");
         }
         // Stricter than create_strdoc: a matching file of any type, found by exact path or by
         // name anywhere, blocks creation.
         var existing = FindFile(trimmed);
         if (existing != null) {
            return Error("'" + Norm(existing.ProjectRelativePath) + "' already exists — pick another name (create_strdoc_table only creates new documents).");
         }
         var diskRel = (folderRel.Length == 0 ? baseName : folderRel + "/" + baseName) + ".strdoc";
         string full;
         if (!ProjectFileSandbox.TryResolve(m_root, diskRel, out full)) {
            return Error("'" + rel + "' resolves outside the project and was refused.");
         }
         var shown = folderRel.Length == 0 ? baseName : folderRel + "/" + baseName;
         // Preview text such as "Mass (number), Status (choice)" lists every column with its type.
         var colList = string.Join(", ", columns.Select(c => c.Name + " (" + c.Type + ")"));
         Pending.Add(new PendingFileChange {
            RelativePath = shown + ".strdoc",
            Action = "Create StructuredDocument (table)",
            BeforePreview = "(new document)",
            AfterPreview = Truncate($"Columns: {colList}\n{rows.Count} data rows."),
            ApplyFn = () => {
               var container = ResolveOrCreateFolder(folderRel); // the container for the parent folder
               // The builder's return value becomes the apply message shown to the user.
               return new TableStrDocBuilder(container).Build(baseName, columns, rows);
            }
         });
         return Ok($"New table StructuredDocument '{shown}' ({columns.Count} columns, {rows.Count} rows) queued for the user's approval.");
      }

      /// <summary>Resolve a folder by project-relative path, creating missing levels (no-op if exists).</summary>
      private IProjectItemContainer ResolveOrCreateFolder(string relativePath) {
         // Walks the path one segment at a time from the project root. For "A/B" it finds or
         // creates A, then finds or creates B inside A. An empty or null path returns the project
         // itself.
         IProjectItemContainer container = m_project;
         var parts = (relativePath ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
         foreach (var part in parts) {
            // Folder names match case-insensitively, so "docs" reuses an existing "Docs" instead
            // of creating a second folder.
            var existing = container.Items.OfType<IFolder>().FirstOrDefault(f => string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase));
            container = existing ?? container.CreateFolder(part);
         }
         return container;
      }

      // -------- direct raw-XML access to .strdoc --------

      private string ReadStrDocXmlJson(string rel) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         // Same three-step check as the staged writes: loose lookup, inside-the-root test, then
         // the exclusion rules again on the resolved path.
         var file = FindFile(rel); // tolerates a bare document name
         if (file == null || file.FileType != IFile.EFileType.StructuredDocument) {
            return Error($"No StructuredDocument matches '{rel}'. Use one of these exact paths: {StrDocList()}.");
         }
         var full = file.FullPath;
         if (!ProjectFileSandbox.IsInside(m_root, full)) {
            return Error("Outside the project.");
         }
         blocked = ExcludedError(Path.GetRelativePath(m_root, full).Replace('\\', '/'));
         if (blocked != null) {
            return blocked;
         }
         // The raw file text is returned unchanged; any read failure is turned into an error
         // result carrying the exception message.
         try {
            return new JsonObject { ["path"] = Norm(file.ProjectRelativePath), ["xml"] = File.ReadAllText(full) }.ToJsonString();
         } catch (Exception ex) {
            return Error(ex.Message);
         }
      }

      private string StageWriteStrDocXml(string rel, string xml) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         var file = FindFile(rel); // tolerates a bare document name
         if (file == null || file.FileType != IFile.EFileType.StructuredDocument) {
            return Error($"No StructuredDocument matches '{rel}'. Use one of these exact paths: {StrDocList()}.");
         }
         var full = file.FullPath;
         if (!ProjectFileSandbox.IsInside(m_root, full)) {
            return Error("Outside the project.");
         }
         blocked = ExcludedError(Path.GetRelativePath(m_root, full).Replace('\\', '/'));
         if (blocked != null) {
            return blocked;
         }
         // The new XML must be a WELL-FORMED <StructuredDocument> root before we propose the write.
         try {
            // Only well-formedness and the root's local name are checked, so any namespace on
            // <StructuredDocument> is accepted.
            var root = System.Xml.Linq.XDocument.Parse(xml).Root;
            if (root == null || !string.Equals(root.Name.LocalName, "StructuredDocument", StringComparison.Ordinal)) {
               return Error("The XML root must be <StructuredDocument>.");
            }
         } catch (Exception ex) {
            return Error("Not well-formed XML: " + ex.Message);
         }
         // The file is replaced raw after user confirmation; the host reloads the document afterwards.
         var shown = Norm(file.ProjectRelativePath);
         // The write uses the path relative to the root on disk rather than the shown project
         // path, so WriteText lands on the exact file that was stamped and previewed.
         var diskRel = Path.GetRelativePath(m_root, full).Replace('\\', '/');
         var staged = Stamp(full);
         Pending.Add(new PendingFileChange {
            RelativePath = shown,
            Action = "Edit .strdoc XML",
            BeforePreview = Truncate(SafeRead(full)),
            AfterPreview = Truncate(xml),
            ReloadAfter = true,
            ApplyFn = () => {
               if (Stamp(full) != staged) {
                  return ChangedOnDisk(shown); // user changed it meanwhile — don't clobber
               }
               ProjectFileSandbox.WriteText(m_root, diskRel, xml);
               return "Rewrote " + shown + " XML.";
            }
         });
         return Ok("XML edit for '" + shown + "' queued for the user's approval.");
      }

      /// <summary>
      /// Gives preview text only; an unreadable file yields a placeholder instead of failing the
      /// staging step.
      /// </summary>
      private static string SafeRead(string path) {
         try {
            return File.ReadAllText(path);
         } catch {
            return "(unreadable)";
         }
      }

      /// <summary>Last-write stamp for the stage-time snapshot; -1 when missing.</summary>
      private static long Stamp(string full) {
         try {
            // Ticks are the UTC last-write time in 100-nanosecond units. Staged writes compare
            // them for exact equality, and -1 stands for a missing or unreadable file.
            return File.Exists(full) ? File.GetLastWriteTimeUtc(full).Ticks : -1;
         } catch {
            return -1;
         }
      }

      /// <summary>The refusal returned when a staged write's target changed after staging.</summary>
      private static string ChangedOnDisk(string rel) {
         // Returned from ApplyFn in place of a success message; the user sees it as the result of
         // that change.
         return "Aborted: '" + rel + "' changed on disk after this change was proposed — nothing was written. Ask again so I can re-read the current file.";
      }

      private string StageMakeStrDocUnique(string rel) {
         var blocked = ExcludedError(rel);
         if (blocked != null) {
            return blocked;
         }
         // Like edit_strdoc, this acts on an EXISTING .strdoc — refuse a wrong path instead of
         // creating a stray plain-text file.
         var file = FindFile(rel);
         if (file == null || file.FileType != IFile.EFileType.StructuredDocument) {
            return Error($"No StructuredDocument matches '{rel}'. Use one of these exact paths: {StrDocList()}.");
         }
         var full = file.FullPath;
         if (!ProjectFileSandbox.IsInside(m_root, full)) {
            return Error("'" + rel + "' resolves outside the project and was refused.");
         }
         blocked = ExcludedError(Path.GetRelativePath(m_root, full).Replace('\\', '/'));
         if (blocked != null) {
            return blocked;
         }
         // A null identifier means the file could not be read as StructuredDocument XML, and
         // nothing is staged.
         var currentId = PelteRa.Assessment.Core.StrDocXmlEditor.GetDocumentId(full);
         if (currentId == null) {
            return Error("'" + rel + "' could not be read as StructuredDocument XML.");
         }
         var shown = Norm(file.ProjectRelativePath);
         Pending.Add(new PendingFileChange {
            RelativePath = shown,
            Action = "Make document identifier unique",
            BeforePreview = "id = " + currentId,
            AfterPreview = "id = (a fresh unique GUID, written into the .strdoc XML)",
            ReloadAfter = true,
            ApplyFn = () => {
               // Backs up the file before RegenerateDocumentId rewrites it; the identifier written
               // is reported in the result message.
               ProjectFileSandbox.BackUp(m_root, full); // backup before our write
               // Only the second element of the returned pair, the new identifier, is used.
               var (_, newId) = PelteRa.Assessment.Core.StrDocXmlEditor.RegenerateDocumentId(full);
               return $"Set a new unique identifier on {shown} ({newId}).";
            }
         });
         return Ok("Identifier fix for '" + shown + "' queued for the user's approval.");
      }

      // -------- helpers --------

      private static string SummariseItems(IReadOnlyList<StrDocBuilder.DocItem> items) {
         // Numbers items from 1. Example: Type "Req", ReqId "R-1", contents "Line1\nLine2" gives
         // "[1] Req R-1: Line1 Line2". Bodies over 90 characters are cut to 90 plus "…".
         var sb = new System.Text.StringBuilder();
         int n = 1;
         foreach (var it in items) {
            sb.Append('[').Append(n++).Append("] ");
            if (!string.IsNullOrWhiteSpace(it.Type)) {
               sb.Append(it.Type).Append(' ');
            }
            if (!string.IsNullOrWhiteSpace(it.ReqId)) {
               sb.Append(it.ReqId);
            }
            // FLATTEN newlines so a multi-line card contents can't inject fake numbered "[n]" lines
            // into the preview the user confirms.
            var body = (it.ContentsMarkdown ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (body.Length > 0) {
               sb.Append(": ").Append(body.Length <= 90 ? body : body.Substring(0, 90) + "…");
            }
            sb.Append('\n');
         }
         return sb.Length == 0 ? "(empty document)" : sb.ToString();
      }

      /// <summary>
      /// Resolve a reference to a project file: the exact project-relative path (a missing
      /// <c>.strdoc</c> is tolerated), else the first file whose name matches. Returns null if it
      /// cannot be resolved.
      /// </summary>
      private PelteRa.Models.Projects.IFile? FindFile(string rel) {
         // Both the wanted path and the wanted file name are normalised and stripped of ".strdoc",
         // so "Docs\Spec", "Docs/Spec" and "Docs/Spec.strdoc" are all equivalent.
         var want = StripStrDoc(Norm(rel));
         var wantName = StripStrDoc(Norm(Path.GetFileName(Norm(rel))));
         PelteRa.Models.Projects.IFile? nameMatch = null;
         // An exact path match returns at once even after a name match was seen. Otherwise the
         // first name match in depth-first project order is kept.
         foreach (var f in AllFiles(m_project)) {
            var proj = StripStrDoc(Norm(f.ProjectRelativePath));
            if (string.Equals(proj, want, StringComparison.OrdinalIgnoreCase)) {
               return f;
            }
            if (nameMatch == null
                && string.Equals(StripStrDoc(Norm(Path.GetFileName(proj))), wantName, StringComparison.OrdinalIgnoreCase)) {
               nameMatch = f;
            }
         }
         return nameMatch;
      }

      private string StrDocList() {
         // Lists every StructuredDocument path for the error messages that show the valid choices;
         // an empty project gives "(none)".
         var names = AllProjectFiles(m_project).Where(f => f.FileType == IFile.EFileType.StructuredDocument)
                                    .Select(f => Norm(f.ProjectRelativePath)).ToList();
         return names.Count == 0 ? "(none)" : string.Join(", ", names);
      }

      private static string StripStrDoc(string s) {
         const string suffix = ".strdoc";
         // The suffix test ignores case: "a.STRDOC" becomes "a", while "a.txt" is returned
         // unchanged.
         return s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? s[..^suffix.Length] : s;
      }

      private static string CellNotes(List<string> notes) {
         // Shows at most ten notes. With 12 notes it prints the count 12, the first ten joined by
         // "; ", then "; …".
         return notes.Count == 0 ? string.Empty
            : $" {notes.Count} cell(s) could not be converted and kept the default value: "
              + string.Join("; ", notes.Take(10)) + (notes.Count > 10 ? "; …" : string.Empty) + ".";
      }

      private static List<StrDocBuilder.DocItem> ParseItems(JsonNode? node) {
         var list = new List<StrDocBuilder.DocItem>();
         // Anything other than an array gives an empty list, which the staging methods then reject
         // as "no items".
         if (!(node is JsonArray arr)) {
            return list;
         }
         foreach (var n in arr) {
            // Elements that are not JSON objects are skipped rather than failing the whole list.
            if (!(n is JsonObject o)) {
               continue;
            }
            Dictionary<string, string>? cells = null;
            if (o["cells"] is JsonObject co) {
               cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
               foreach (var (k, v) in co) {
                  // String values are kept verbatim. Other scalars become their JSON text with
                  // quotes trimmed, so 3.5 gives "3.5" and true gives "true". Objects and arrays
                  // keep their JSON text, and a JSON null becomes "".
                  cells[k] = v is JsonValue jv
                     ? (jv.TryGetValue<string>(out var s) ? s! : jv.ToJsonString().Trim('"'))
                     : (v?.ToJsonString() ?? string.Empty);
               }
            }
            int level = 1;
            // A missing or non-integer level quietly stays at 1.
            try { level = o["level"]?.GetValue<int>() ?? 1; } catch { }
            list.Add(new StrDocBuilder.DocItem(
               Str(o, "type"),
               Str(o, "reqId") ?? Str(o, "reqid"),
               Str(o, "contents") ?? Str(o, "contentsMarkdown"),
               Bool(o, "fusa"),
               Bool(o, "cyber"),
               cells,
               level));
         }
         return list;
      }

      /// <summary>
      /// The optional document-scoped column list ([{name,type,choices,maxLength,expression}]). Null
      /// when absent or empty, so callers fall back to the fixed ID/Type/Contents columns.
      /// </summary>
      private static List<TableStrDocBuilder.ColumnSpec>? ParseExtraColumns(JsonObject o) {
         // Returns null instead of an empty list, so callers fall back to the default columns
         // rather than validating an empty set.
         var specs = TableStrDocBuilder.ParseColumnSpecs(o["columns"] as JsonArray);
         return specs.Count == 0 ? null : specs;
      }

      private static string? Str(JsonObject o, string key) {
         return o[key]?.GetValue<string>();
      }

      private static bool Bool(JsonObject o, string key) {
         // A missing key, a JSON null or a non-boolean value all read as false.
         try { return o[key]?.GetValue<bool>() ?? false; } catch { return false; }
      }

      private static string Norm(string p) {
         // Example: " \Docs\a.txt " becomes "Docs/a.txt". Null becomes "", and leading slashes go
         // so the path reads as project-relative.
         return (p ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
      }

      private static string Truncate(string s) {
         const int max = 600;
         // Caps previews at 600 characters plus "…" so large files do not flood the confirmation
         // view.
         return s.Length <= max ? s : s.Substring(0, max) + "…";
      }

      private static string Ok(string msg) {
         // Success envelope: {"ok":true,"message":...}.
         return new JsonObject { ["ok"] = true, ["message"] = msg }.ToJsonString();
      }

      private static string Error(string msg) {
         // Failure envelope: {"ok":false,"error":...}; refusals and validation failures all return
         // through here.
         return new JsonObject { ["ok"] = false, ["error"] = msg }.ToJsonString();
      }

      /// <summary>Read one string field out of a model-emitted JSON argument blob (errors are quiet).</summary>
      private static string StringArgument(string json, string key) {
         try {
            // Blank input is read as "{}", so a missing argument blob yields an empty string like
            // a missing key would.
            var n = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json)?[key]?.GetValue<string>();
            // Null and empty both come back as "", and so do malformed JSON and non-string values
            // via the catch.
            return string.IsNullOrEmpty(n) ? string.Empty : n!;
         } catch {
            return string.Empty;
         }
      }

      // Extensions that can't be proposed as plain-text edits.
      private static readonly HashSet<string> NonTextEditable = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
         ".strdoc", ".sfit", ".sfmea", ".fta",           // structured documents and assessment models
         ".docx", ".xlsx", ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".zip"  // zip/binary formats
      };

      /// <summary>
      /// Depth-first walk that yields each file before descending into it when the item is also a
      /// container. It runs lazily over the live Items collections.
      /// </summary>
      internal static IEnumerable<IFile> AllFiles(IProjectItemContainer container) {
         foreach (var item in container.Items) {
            if (item is IFile file) yield return file;
            if (item is IProjectItemContainer c) foreach (var inner in AllFiles(c)) yield return inner;
         }
      }

      /// <summary>
      /// The same depth-first walk as AllFiles; StrDocList enumerates through this one.
      /// </summary>
      internal static IEnumerable<IFile> AllProjectFiles(IProjectItemContainer container) {
         foreach (var item in container.Items) {
            if (item is IFile file) yield return file;
            if (item is IProjectItemContainer c) foreach (var inner in AllProjectFiles(c)) yield return inner;
         }
      }
   }
}
