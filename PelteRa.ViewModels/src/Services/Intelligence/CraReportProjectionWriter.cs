/*
 * Projects CRA report drafts into a project folder as two structured documents, all inside one
 * UI-thread call. The findings document is written first by
 * IntelligenceProjectionWriter.WriteFindings, then a report document gets one item per draft.
 * WriteFindings hands back the finding document and a map from finding id to its item, and
 * WriteReports uses both to add a relation from each report item to its finding, so the findings
 * must exist before the reports are written. The two file names come back finding document first.
 */
using System;
using System.Collections.Generic;
using PelteRa.Intelligence.Core.Model;
using PelteRa.Intelligence.Matching;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Projects;

namespace PelteRa.ViewModels.Services.Intelligence
{
    /// <summary>
    /// Writes CRA report drafts (<see cref="CraReportDraft"/>) into two <c>.strdoc</c> documents in
    /// a project folder: the reported findings, as <see cref="IntelligenceProjectionWriter"/> writes
    /// them, and one report item per draft linked to its finding.
    /// </summary>
    public sealed class CraReportProjectionWriter
    {
        /// <summary>
        /// Creates the two documents under <paramref name="folder"/>.
        /// </summary>
        /// <returns>The created file names, finding document first.</returns>
        public IReadOnlyList<string> Write(
            IProjectItemContainer folder,
            IReadOnlyList<CraReportDraft> drafts,
            IReadOnlyList<CanonicalFinding> findings)
        {
            // Document edits run on the UI thread.
            return IntelligenceProjectionWriter.OnUiThread(() =>
            {
                // The finding document and the id-to-item map are passed on only to link reports
                // to findings; the finding file name is returned as is.
                var (findingFile, findingDoc, findingItems) = IntelligenceProjectionWriter.WriteFindings(folder, findings);
                var reportFile = WriteReports(folder, drafts, findingDoc, findingItems);
                return new[] { findingFile, reportFile };
            });
        }

        static string WriteReports(
            IProjectItemContainer folder,
            IReadOnlyList<CraReportDraft> drafts,
            IStructuredDocument findingDoc,
            Dictionary<string, IStructuredDocumentItem> findingItems)
        {
            // Creates the report document and returns it with its item type and file name. These
            // specs define every column the loop below writes: MaxLength caps each text attribute,
            // and the Selection specs carry their permitted choices.
            var (doc, type, fileName) = IntelligenceProjectionWriter.NewDocument(folder, "CRA Reports", "CRA Report",
                new StructuredDocumentSchemaBuilder.AttributeSpec("Finding ID", EAttributeDataType.PlainText, MaxLength: 64),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Primary ID", EAttributeDataType.PlainText, MaxLength: 64),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Component ID", EAttributeDataType.PlainText, MaxLength: 128),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Product", EAttributeDataType.PlainText, MaxLength: 200),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Title", EAttributeDataType.PlainText, MaxLength: 400),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Track", EAttributeDataType.Selection, Tracks),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Stage", EAttributeDataType.Selection, Stages),
                new StructuredDocumentSchemaBuilder.AttributeSpec("CVSS", EAttributeDataType.Real),
                new StructuredDocumentSchemaBuilder.AttributeSpec("KEV", EAttributeDataType.Boolean),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Exploit", EAttributeDataType.Selection, IntelligenceProjectionWriter.ExploitStates),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Affected Versions", EAttributeDataType.PlainText, MaxLength: 2000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Trigger", EAttributeDataType.PlainText, MaxLength: 400),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Awareness", EAttributeDataType.PlainText, MaxLength: 40),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Early Warning", EAttributeDataType.PlainText, MaxLength: 200),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Notification", EAttributeDataType.PlainText, MaxLength: 200),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Final Report", EAttributeDataType.PlainText, MaxLength: 200),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Early Warning Text", EAttributeDataType.PlainText, MaxLength: 20000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Notification Text", EAttributeDataType.PlainText, MaxLength: 20000),
                new StructuredDocumentSchemaBuilder.AttributeSpec("Final Report Text", EAttributeDataType.PlainText, MaxLength: 20000));

            // The document is created before this loop, so an empty draft list still yields a
            // saved report document with no items.
            foreach (var d in drafts)
            {
                var item = IntelligenceProjectionWriter.AddItem(doc, type);
                IntelligenceProjectionWriter.SetText(item, "Finding ID", d.FindingId);
                IntelligenceProjectionWriter.SetText(item, "Primary ID", d.PrimaryId);
                IntelligenceProjectionWriter.SetText(item, "Component ID", d.ComponentId);
                IntelligenceProjectionWriter.SetText(item, "Product", d.ProductName);
                IntelligenceProjectionWriter.SetText(item, "Title", d.Title);
                // Track and Stage are written as enum member names, the same strings Tracks and
                // Stages offer as choices; for example, the Draft member is stored as "Draft".
                IntelligenceProjectionWriter.SetSelection(item, "Track", d.Track.ToString());
                // Every report starts as a draft; the user moves it on as each notification is submitted.
                IntelligenceProjectionWriter.SetSelection(item, "Stage", CraStage.Draft.ToString());
                IntelligenceProjectionWriter.SetReal(item, "CVSS", d.Cvss);
                IntelligenceProjectionWriter.SetBool(item, "KEV", d.Kev);
                // ExploitState must match one entry of IntelligenceProjectionWriter.ExploitStates,
                // the choice list declared for this column above.
                IntelligenceProjectionWriter.SetSelection(item, "Exploit", d.ExploitState);
                IntelligenceProjectionWriter.SetText(item, "Affected Versions", d.AffectedVersions);
                IntelligenceProjectionWriter.SetText(item, "Trigger", d.TriggerReason);
                // The "u" format gives the universal sortable pattern yyyy-MM-dd HH:mm:ssZ, which
                // is 20 characters and well within the column's 40. It formats the value as it
                // stands, without converting time zones.
                IntelligenceProjectionWriter.SetText(item, "Awareness", d.AwarenessUtc.ToString("u"));
                // A deadline reads "<name>: <due>", or "<name>: pending" while its date is unknown.
                IntelligenceProjectionWriter.SetText(item, "Early Warning", d.EarlyWarning.ToString());
                IntelligenceProjectionWriter.SetText(item, "Notification", d.Notification.ToString());
                IntelligenceProjectionWriter.SetText(item, "Final Report", d.FinalReport.ToString());
                IntelligenceProjectionWriter.SetText(item, "Early Warning Text", d.EarlyWarningText);
                IntelligenceProjectionWriter.SetText(item, "Notification Text", d.NotificationText);
                IntelligenceProjectionWriter.SetText(item, "Final Report Text", d.FinalReportText);

                // Outgoing relation from the report to the finding it is about.
                if (findingItems.TryGetValue(d.FindingId, out var findingItem))
                {
                    // Adds a relation in the report document that points at the finding item in
                    // the other document. A draft whose finding id is not in the map is still
                    // written, just without a relation.
                    IntelligenceProjectionWriter.Link(doc, item, findingDoc, findingItem);
                }
            }

            // One save for the whole report document, after every item and relation is in place.
            doc.Save();
            return fileName;
        }

        /// <summary>
        /// Built once from the enum names in value order, so the Selection choices follow the enums
        /// and stay in step with the ToString values written for each item.
        /// </summary>
        static readonly string[] Tracks = Enum.GetNames(typeof(CraTrack));
        static readonly string[] Stages = Enum.GetNames(typeof(CraStage));
    }
}
