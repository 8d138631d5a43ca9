using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Services.Clipboard
{
    /// Session-scoped application-wide cut/copy/paste buffer shared across document tabs,
    /// so items can be moved between requirements documents. The cached instances are
    /// duplicates of the copied items.
    internal sealed class DocumentItemClipboard : AutoRegisteredGlobalService<IDocumentItemClipboard>, IDocumentItemClipboard
    {
        /// <summary>
        /// A cut keeps the live originals here; it stays non-empty only until MarkAsCopied or a new
        /// Set, and IsCut depends on it.
        /// </summary>
        private List<IStructuredDocumentItem> m_cutOriginals = new();
        private List<IStructuredDocumentItem> m_items = new();
        /// <summary>
        /// For a copy these are whatever the caller passes; for a cut they are the originals
        /// themselves, and they survive MarkAsCopied.
        /// </summary>
        private List<IStructuredDocumentItem> m_sourceReferences = new();

        /// Raised when the cached selection or its kind (copy/cut) changes.
        public event EventHandler? Changed;

        /// A value indicating a selection is cached.
        public bool HasItems => m_items.Count > 0;

        /// The document the cached items were taken from, or null when nothing is cached.
        public IStructuredDocument? SourceDocument { get; private set; }

        /// A value indicating the cached items were cut (the originals are removed at the
        /// first paste) instead of copied.
        public bool IsCut => m_cutOriginals.Count > 0;

        /// The live originals of a cut selection; empty for a copy.
        public IReadOnlyList<IStructuredDocumentItem> CutOriginals => m_cutOriginals;

        /// <summary>
        /// The items the cached entries were taken from, kept after a cut degrades to a copy.
        /// </summary>
        public IReadOnlyList<IStructuredDocumentItem> SourceReferences => m_sourceReferences;

        /// Caches a (duplicated) selection, dropping any previous cut sources.
        /// <param name="sourceDocument">The document the items were taken from.</param>
        public void Set(IReadOnlyList<IStructuredDocumentItem> items, IReadOnlyList<IStructuredDocumentItem> sourceReferences, IStructuredDocument sourceDocument)
        {
            // The lists are copied, so later changes to the caller's lists do not alter the
            // buffer.
            m_items = new List<IStructuredDocumentItem>(items ?? throw new ArgumentNullException(nameof(items)));
            m_sourceReferences = new List<IStructuredDocumentItem>(sourceReferences ?? throw new ArgumentNullException(nameof(sourceReferences)));
            // A copy replaces any pending cut, so a later paste never removes the earlier cut's
            // originals.
            m_cutOriginals = new List<IStructuredDocumentItem>();
            SourceDocument = sourceDocument ?? throw new ArgumentNullException(nameof(sourceDocument));
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// Caches an item selection that is a cut operation: the live originals are kept to
        /// remove them from the source document at the first paste, while duplicates become
        /// the pasted items.
        public void SetCut(IReadOnlyList<IStructuredDocumentItem> originals, IStructuredDocument sourceDocument)
        {
            if (originals == null)
                throw new ArgumentNullException(nameof(originals));
            m_cutOriginals = new List<IStructuredDocumentItem>(originals);
            // The duplicates are made once at cut time; every paste hands out these same
            // instances.
            m_items = originals.Select(item => item.Duplicate()).ToList();
            m_sourceReferences = new List<IStructuredDocumentItem>(originals);
            SourceDocument = sourceDocument ?? throw new ArgumentNullException(nameof(sourceDocument));
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// Keeps the pasted items and drops the cut sources: after a paste the consumed
        /// buffer degrades to a plain copy, so another document does not remove the same
        /// items from the source again.
        public void MarkAsCopied()
        {
            // Raises no Changed when there is no cut to drop.
            if (m_cutOriginals.Count == 0)
                return;
            m_cutOriginals = new List<IStructuredDocumentItem>();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <returns>
        /// The cached items.
        /// </returns>
        public IReadOnlyList<IStructuredDocumentItem> Get()
        {
            return m_items;
        }

        public void Clear()
        {
            // Already empty: returns without raising Changed.
            if (m_items.Count == 0 && SourceDocument == null)
                return;
            m_items = new List<IStructuredDocumentItem>();
            m_cutOriginals = new List<IStructuredDocumentItem>();
            m_sourceReferences = new List<IStructuredDocumentItem>();
            SourceDocument = null;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
