/*
 * Projects vulnerability findings and their product match candidates into two new structured
 * documents in a project folder, and runs the whole job on the UI dispatcher thread. The findings
 * document is built and saved first. Its items are indexed by finding ID, so the candidates
 * document, built second, can attach each candidate to its finding through item relations. Each
 * document gets a unique name, an emptied item list and one item type whose attributes are
 * declared up front. Values are then filled by attribute name through typed setters, which skip
 * attributes they cannot find and values they cannot map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Matching;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.Documents;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Intelligence
{
    /// <summary>
    /// Writes the Finding and ProductMatchCandidate models into two
    /// <c>.strdoc</c> documents in a project folder, linked by relations.
    /// </summary>
    public sealed class IntelligenceProjectionWriter
    {
        /// <summary>
        /// Creates the two documents under <paramref name="folder"/>
        /// and populates one item per finding / candidate.
        /// </summary>
        /// <returns>The created file names, finding document first.</returns>
        public IReadOnlyList<string> Write(
            IProjectItemContainer folder,
            IReadOnlyList<CanonicalFinding> findings,
            IReadOnlyList<ProductMatchCandidate> candidates)
        {
            // Document edits run on the UI thread.
            return OnUiThread(() =>
            {
                // Findings go first because the candidate pass needs the findings document and its
                // ID-to-item map as link targets.
                var (findingFile, findingDoc, findingItems) = WriteFindings(folder, findings);
                var candidateFile = WriteCandidates(folder, candidates, findingDoc, findingItems);
                return new[] { findingFile, candidateFile };
            });
        }

        /// <summary>
        /// Returns the document and the ID map along with the file name, so a later pass can create
        /// relations into this document without searching it again.
        /// </summary>
        internal static (string FileName, IStructuredDocument Document, Dictionary<string, IStructuredDocumentItem> Items)
            WriteFindings(IProjectItemContainer folder, IReadOnlyList<CanonicalFinding> findings)
        {
            var (doc, type, fileName) = NewDocument(folder, "Vulnerability Intelligence", "Finding",
                new StructuredDocumentSchemaBuilder.AttributeSpec("Finding ID", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 64),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Primary ID", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 64),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Kind", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, FindingKinds),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Title", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 400),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Description", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 20000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("CWE", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 200),
                new StructuredDocumentSchemaBuilder.AttributeSpec("CVSS", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Real),
                new StructuredDocumentSchemaBuilder.AttributeSpec("EPSS", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Real),
                new StructuredDocumentSchemaBuilder.AttributeSpec("KEV", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Boolean),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Exploit", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, ExploitStates),
                new StructuredDocumentSchemaBuilder.AttributeSpec("State", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, FindingStates),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Published", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 40),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Last Modified", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 40),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Aliases", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 2000));

            // Keys compare ordinally, so IDs that differ only in case stay separate. A finding
            // with a null or empty ID still gets an item but cannot be linked to. When two
            // findings share an ID, the later one overwrites the earlier in the map, and
            // candidates link to the last one.
            var items = new Dictionary<string, IStructuredDocumentItem>(StringComparer.Ordinal);
            foreach (var f in findings)
            {
                var item = AddItem(doc, type);
                if (!string.IsNullOrEmpty(f.FindingId))
                {
                    items[f.FindingId] = item;
                }

                SetText(item, "Finding ID", f.FindingId);
                SetText(item, "Primary ID", f.PrimaryIdentifier);
                // The enum name is passed as the choice name, and the Kind attribute was declared
                // with the FindingType names, so each value has a matching choice.
                SetSelection(item, "Kind", f.Type.ToString());
                SetText(item, "Title", FindingDisplay.DisplayTitle(f));
                SetText(item, "Description", f.CanonicalDescription);
                // Lists are flattened to one comma-separated string: two entries A and B become
                // "A, B", and an empty list gives an empty string.
                SetText(item, "CWE", string.Join(", ", f.Cwe));
                SetReal(item, "CVSS", f.CvssWorst);
                SetReal(item, "EPSS", f.EpssScore);
                SetBool(item, "KEV", f.Kev);
                SetSelection(item, "Exploit", f.ExploitState.ToString());
                SetSelection(item, "State", f.State.ToString());
                // The "u" format gives sortable text of the form yyyy-MM-dd HH:mm:ssZ. A missing
                // date yields null, which SetText stores as an empty string.
                SetText(item, "Published", f.Published?.ToString("u"));
                SetText(item, "Last Modified", f.LastSourceModified?.ToString("u"));
                SetText(item, "Aliases", string.Join(", ", f.Aliases.Select(a => a.Value)));
            }

            // Saved once, after every finding item has been added and filled.
            doc.Save();
            return (fileName, doc, items);
        }

        static string WriteCandidates(
            IProjectItemContainer folder,
            IReadOnlyList<ProductMatchCandidate> candidates,
            IStructuredDocument findingDoc,
            Dictionary<string, IStructuredDocumentItem> findingItems)
        {
            var (doc, type, fileName) = NewDocument(folder, "Product Match Candidates", "Candidate",
                new StructuredDocumentSchemaBuilder.AttributeSpec("Finding ID", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 64),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Component ID", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 128),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Match Method", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, MatchMethods),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Version Result", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, VersionResults),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Confidence", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Real),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Ambiguous", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Boolean),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Matched Identifiers", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 1000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Rationale", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.PlainText, MaxLength: 2000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Review Status", PelteRa.Models.Common.Attributes.Datatypes.EAttributeDataType.Selection, ReviewStatuses));

            foreach (var c in candidates)
            {
                var item = AddItem(doc, type);
                SetText(item, "Finding ID", c.FindingId);
                SetText(item, "Component ID", c.ComponentId);
                SetSelection(item, "Match Method", c.Method.ToString());
                SetSelection(item, "Version Result", c.VersionResult.ToString());
                SetReal(item, "Confidence", c.Confidence);
                SetBool(item, "Ambiguous", c.Ambiguous);
                SetText(item, "Matched Identifiers", string.Join(", ", c.MatchedIdentifiers));
                SetText(item, "Rationale", c.Rationale);
                // Review Status is a free string matched case-insensitively against the four fixed
                // ReviewStatuses names; any other text leaves the selection unset.
                SetSelection(item, "Review Status", c.ReviewStatus);

                // Outgoing relation from the candidate to its finding; the
                // documents relation is created once per (source,target)
                // document pair.
                if (findingItems.TryGetValue(c.FindingId, out var findingItem))
                {
                    // A candidate whose finding ID has no entry in the map gets no relation, and
                    // its Finding ID text is then its only reference to a finding.
                    Link(doc, item, findingDoc, findingItem);
                }
            }

            doc.Save();
            return fileName;
        }

        /// <summary>
        /// Links one item to an item in another document in two layers: a document-level relation
        /// shared by all item links between the same pair of documents, and an item-level relation
        /// that points through it.
        /// </summary>
        internal static void Link(
            IStructuredDocument sourceDoc, IStructuredDocumentItem sourceItem,
            IStructuredDocument targetDoc, IStructuredDocumentItem targetItem)
        {
            // Looks up the pair by the target document's unique ID. For three candidates linking
            // into the findings document, the first call creates the documents relation and the
            // next two find it here.
            IDocumentsRelation? existing = sourceDoc.OutgoingDocumentsRelations
                .FirstOrDefault(dr => dr.TargetId.UniqueId == targetDoc.UniqueId);

            bool newlyCreated = existing == null;
            if (existing == null)
            {
                existing = sourceDoc.CreateDocumentsRelation(
                    sourceDoc.Configuration.GetDefaultDocumentsRelationType(),
                    targetDoc.ReferenceId);
            }

            // The item relation is built from the documents relation and the target item's local
            // ID, so the documents relation must exist, though not yet be added, before this call.
            var relation = sourceItem.CreateOutgoingRelation(
                sourceDoc.Configuration.GetDefaultElementsRelationType(),
                existing,
                LocalId.Build(targetItem));

            // Adds the documents relation only on the call that created it; on later calls it is
            // already in OutgoingDocumentsRelations.
            if (newlyCreated)
            {
                sourceDoc.AddOutgoingDocumentsRelation(existing);
            }

            sourceItem.AddOutgoingRelation(relation);
        }

        internal static (IStructuredDocument Document, IStructuredDocumentItemType Type, string FileName) NewDocument(
            IProjectItemContainer folder, string fileName, string typeName,
            params StructuredDocumentSchemaBuilder.AttributeSpec[] attributes)
        {
            // Avoid clashing with an existing file of the same name.
            string unique = MakeUnique(folder, fileName);
            // The file is created under the name returned by MakeUnique, which carries no .strdoc
            // suffix. That same name is what callers get back.
            PelteRa.Models.Projects.IFile docFile =
                folder.CreateFile(unique, PelteRa.Models.Projects.IFile.EFileType.StructuredDocument);
            // The cast relies on a StructuredDocument file exposing an IStructuredDocument; any
            // other document type throws InvalidCastException.
            var doc = (IStructuredDocument)docFile.Document;

            // Start from an empty document.
            foreach (IStructuredDocumentItem leftover in doc.Items.ToList())
            {
                // Iterating a ToList copy lets items be removed without changing the collection
                // being enumerated.
                doc.RemoveItem(leftover);
            }

            // All given specs go into one item type. Every item added later uses it, so its
            // attribute names are the names the setters look up.
            IStructuredDocumentItemType type = StructuredDocumentSchemaBuilder.AddItemType(doc,
                typeName, attributes);

            return (doc, type, unique);
        }

        internal static IStructuredDocumentItem AddItem(IStructuredDocument doc, IStructuredDocumentItemType type)
        {
            // Creating an item from its type and adding it to the document are separate calls;
            // doing both here hands callers an item that is already in the document.
            IStructuredDocumentItem item = doc.CreateItem(type);
            doc.AddItem(item);
            return item;
        }

        internal static void SetText(IStructuredDocumentItem item, string attr, string? value)
        {
            // An attribute that is missing, or holds another kind of value, is skipped silently.
            // Null text is stored as an empty string.
            if (Find(item, attr) is IPlainTextAttributeValue v)
            {
                v.Value = value ?? string.Empty;
            }
        }

        internal static void SetReal(IStructuredDocumentItem item, string attr, double? value)
        {
            // A null number leaves the attribute as the new item had it, so a missing CVSS or EPSS
            // score is not written as zero.
            if (value is { } d && Find(item, attr) is IRealAttributeValue v)
            {
                v.Value = d;
            }
        }

        internal static void SetBool(IStructuredDocumentItem item, string attr, bool value)
        {
            if (Find(item, attr) is IBooleanAttributeValue v)
            {
                v.Value = value;
            }
        }

        internal static void SetSelection(IStructuredDocumentItem item, string attr, string choiceName)
        {
            if (Find(item, attr) is not ISelectionAttributeValue v)
            {
                return;
            }

            // Choice names compare case-insensitively, so "accepted" and "Accepted" both match. A
            // name with no matching choice leaves the value unset. The new value is created
            // through the attribute's own definition.
            ISelectionChoice? choice = v.Definition.DatatypeConfig.AvailableChoices
                .FirstOrDefault(c => string.Equals(c.Name, choiceName, StringComparison.OrdinalIgnoreCase));
            if (choice != null)
            {
                v.Value = v.Definition.CreateValue(choice);
            }
        }

        private static IAttributeValue? Find(IStructuredDocumentItem item, string attr)
        {
            // Names compare by exact ordinal equality and the first match wins, so setter names
            // must match the AttributeSpec names exactly, including case.
            return item.AttributeValues.FirstOrDefault(a => a.Name == attr);
        }

        private static string MakeUnique(IProjectItemContainer folder, string baseName)
        {
            // Existing names compare case-insensitively, and each candidate is checked both bare
            // and with the .strdoc suffix.
            var taken = new HashSet<string>(folder.Items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName) && !taken.Contains(baseName + ".strdoc"))
            {
                return baseName;
            }

            // Numbered suffixes run from _2 to _999. With "Product Match Candidates" and "Product
            // Match Candidates_2" taken, the result is "Product Match Candidates_3".
            for (int i = 2; i < 1000; i++)
            {
                string candidate = $"{baseName}_{i}";
                if (!taken.Contains(candidate) && !taken.Contains(candidate + ".strdoc"))
                {
                    return candidate;
                }
            }

            // After all 998 numbered names are taken, a GUID in N format (32 hex digits, no
            // hyphens) is appended.
            return $"{baseName}_{Guid.NewGuid():N}";
        }

        internal static T OnUiThread<T>(Func<T> action)
        {
            // With no current Application there is no dispatcher, so the action runs on the
            // calling thread. It also runs inline when the caller is already on the dispatcher
            // thread. Otherwise Invoke blocks the caller until the UI thread returns the result,
            // and exceptions from the action surface to the caller.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess()
                ? action()
                : dispatcher.Invoke(action);
        }

        /// <summary>
        /// Selection choice lists are enum member names, the same strings the writers get from
        /// ToString on those enums.
        /// </summary>
        static readonly string[] FindingKinds = Enum.GetNames(typeof(FindingType));
        internal static readonly string[] ExploitStates = Enum.GetNames(typeof(ExploitState));
        static readonly string[] FindingStates = Enum.GetNames(typeof(FindingState));
        static readonly string[] MatchMethods = Enum.GetNames(typeof(MatchMethod));
        static readonly string[] VersionResults = Enum.GetNames(typeof(VersionCompare));
        /// <summary>
        /// These are fixed strings, not enum names, so a candidate's ReviewStatus is stored only if
        /// it equals one of these four, ignoring case.
        /// </summary>
        static readonly string[] ReviewStatuses = { "new", "accepted", "dismissed", "needs-review" };
    }
}
