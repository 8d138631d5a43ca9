using PelteRa.ViewModels.ToolPanes.Projects;
using System;
using Utilities.DotNet.Services;

namespace PelteRa.ViewModels.Services.Clipboard
{
    /// Session-scoped application-wide clipboard for project items (cut/copy/paste).
    internal sealed class ProjectItemClipboard : AutoRegisteredGlobalService<IProjectItemClipboard>, IProjectItemClipboard
    {
        /// Raised when the cached item or its kind (copy/cut) changes.
        public event EventHandler? Changed;

        /// The cached cut or copied item.
        public ProjectItemVM? Item { get; private set; }

        /// A value indicating the cached item was cut (removed at paste) instead of copied.
        public bool IsCut { get; private set; }

        /// Caches an item; a previously cached item loses its cut mark.
        public void Set(ProjectItemVM item, bool isCut)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            // Only a different item loses its mark; setting the same item again just takes the new
            // isCut.
            if (Item != null && Item != item)
                Item.IsCut = false;
            Item = item;
            IsCut = isCut;
            // The item's own flag mirrors IsCut, so views can mark the cut item.
            item.IsCut = isCut;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// Turns a cut into a copy after its first paste; a copied item stays as it is.
        public void MarkAsCopied()
        {
            if (!IsCut)
                return;
            IsCut = false;
            if (Item != null)
                Item.IsCut = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            if (Item == null)
                return;
            // Cleared before the reference is dropped, so no item keeps a stale cut mark.
            Item.IsCut = false;
            Item = null;
            IsCut = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
