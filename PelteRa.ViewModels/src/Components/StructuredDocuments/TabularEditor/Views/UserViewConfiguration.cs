/*
 * Holds a named, user-defined configuration for a tabular view: a name, a description and an
 * ordered observable list of attribute column entries. Columns pass in and out as (name, width)
 * pairs. The constructor and ReplaceColumns turn pairs into private AttributeConfiguration
 * entries, and Columns turns the list back into pairs. The CreateAttributeConfiguration methods
 * only build entries; an entry joins the list only through AddAttributeConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Observables;
using PelteRa.Models.Components.StructuredDocuments.Views;

namespace PelteRa.ViewModels.Components.StructuredDocuments.TabularEditor.Views
{
    internal sealed class UserViewConfiguration : ObservableObject, IStructuredDocumentTabularViewNamedConfiguration
    {
        #region Accessors

        private string m_name;

        /// <inheritdoc/>
        public string Name
        {
            get => m_name;
            set
            {
                // Ordinal comparison returns early for identical text, including two nulls, so
                // SetProperty runs only for a real change.
                if (string.Equals(m_name, value, StringComparison.Ordinal))
                    return;

                base.SetProperty(ref m_name, value);
            }
        }

        private string m_description;

        /// <inheritdoc/>
        public string Description
        {
            get => m_description;
            set
            {
                // Same early return as Name: equal strings, or two nulls, never reach SetProperty.
                if (string.Equals(m_description, value, StringComparison.Ordinal))
                    return;

                base.SetProperty(ref m_description, value);
            }
        }

        /// <inheritdoc/>
        public bool IsDefault
        {
            // The getter always reports false.
            get => false;
            set
            {
                // Assigning false returns here. Assigning true only raises the notification, and
                // the getter still returns false.
                if (IsDefault == value)
                    return;

                OnPropertyChanged(nameof(IsDefault));
            }
        }

        /// <summary>
        /// Gets the unique ID of this instance.
        /// </summary>
        public Guid UniqueId { get; } = Guid.NewGuid();

        /// <inheritdoc/>
        public IObservableReadOnlyList<IStructuredDocumentTabularViewAttributeConfiguration> AttributeConfigurations => m_attributes;
        /// <summary>
        /// List order is column order. Columns and ReplaceColumns both keep it.
        /// </summary>
        private readonly ObservableList<IStructuredDocumentTabularViewAttributeConfiguration> m_attributes = new ObservableList<IStructuredDocumentTabularViewAttributeConfiguration>();

        /// <summary>
        /// Builds a new list on each read, so later edits to the entries do not change a list
        /// already returned. AttributeDefinitionId is not part of the pairs and is lost on a round
        /// trip through ReplaceColumns.
        /// </summary>
        public IReadOnlyList<(string, double)> Columns => m_attributes.Select(a => (a.Name, a.ColumnWidth)).ToList();

        #endregion

        #region External processing

        /// <inheritdoc/>
        public IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(string name, double columnWidth)
        {
            // The new entry is not added to the list; the caller passes it to
            // AddAttributeConfiguration.
            return new AttributeConfiguration(name, columnWidth);
        }

        /// <inheritdoc/>
        public IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(string name, double columnWidth, Guid? attributeDefinitionId)
        {
            return new AttributeConfiguration(name, columnWidth) { AttributeDefinitionId = attributeDefinitionId };
        }

        /// <inheritdoc/>
        public void AddAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute)
        {
            m_attributes.Add(attribute);
        }

        /// <inheritdoc/>
        public void RemoveAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute)
        {
            m_attributes.Remove(attribute);
        }

        /// <inheritdoc/>
        public void ReplaceColumns(IEnumerable<(string, double)> columns)
        {
            m_attributes.Clear();
            // Rebuilds in the given order with no AttributeDefinitionId. For example, [("Id", 80),
            // ("Text", 300)] gives two entries, Id first.
            foreach (var (name, columnWidth) in columns)
                m_attributes.Add(new AttributeConfiguration(name, columnWidth));
        }

        #endregion

        public UserViewConfiguration(string name, string description, IEnumerable<(string, double)> columns)
        {
            // Fields are set directly, so construction raises no change notifications.
            m_name = name;
            m_description = description;
            ReplaceColumns(columns);
        }

        /// <summary>
        /// Models the configuration of an attribute in a view.
        /// </summary>
        private sealed class AttributeConfiguration : IStructuredDocumentTabularViewAttributeConfiguration
        {
            /// <inheritdoc/>
            public string Name { get; set; }

            /// <inheritdoc/>
            public double ColumnWidth { get; set; }

            /// <inheritdoc/>
            public Guid? AttributeDefinitionId { get; set; }

            /// <summary>
            /// Gets the unique ID of this instance, which is different from <see cref="AttributeDefinitionId" />.
            /// </summary>
            public Guid UniqueId { get; } = Guid.NewGuid();

            /// <summary>
            /// Initializes a new instance of the <see cref="AttributeConfiguration" /> class.
            /// </summary>
            /// <param name="name"> The initial value of <see cref="Name" />. </param>
            /// <param name="columnWidth"> The initial value of <see cref="ColumnWidth" />. </param>
            public AttributeConfiguration(string name, double columnWidth)
            {
                // Both properties stay settable, so a width can change in place without replacing
                // the entry.
                Name = name;
                ColumnWidth = columnWidth;
            }
        }
    }
}
