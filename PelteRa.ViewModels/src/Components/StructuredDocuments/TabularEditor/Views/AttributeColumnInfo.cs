/*
 * Describes a grid column that shows an item attribute. It adds a description and an optional
 * attribute-definition id to GridViewColumnInfo, and each raises a property-change notification
 * only when its value really differs. It also exposes a command that hands this column to a
 * removal action supplied by the caller.
 */
using System;
using System.Windows.Input;
using Utilities.DotNet.WPF.AttachedProperties;
using Utilities.DotNet.WPF.Commands;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views
{
    /// <summary>
    /// Represents a column that is displaying an item attribute.
    /// </summary>
    public class AttributeColumnInfo : GridViewColumnInfo
    {
        public ICommand RemoveCommand { get; }

        private string? _description;
        public string? Description
        {
            get { return _description; }
            set
            {
                // The ordinal comparison is case-sensitive, so a change in letter case alone
                // counts as a new value and still notifies.
                if (string.Equals(_description, value, StringComparison.Ordinal))
                {
                    return;
                }

                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        private Guid? _attributeDefinitionId;
        public Guid? AttributeDefinitionId
        {
            get { return _attributeDefinitionId; }
            set
            {
                if (_attributeDefinitionId == value)
                {
                    return;
                }

                _attributeDefinitionId = value;
                OnPropertyChanged(nameof(AttributeDefinitionId));
            }
        }

        public AttributeColumnInfo(string name, double width, Action<IGridViewColumnInfo> removeAction)
            : base(name, width)
        {
            // The lambda captures this, so running the command passes this exact column instance
            // to removeAction.
            RemoveCommand = new DelegateCommand(() => removeAction.Invoke(this));
        }
    }
}
