/*
 * Holds the tabular view settings of a structured document and their XML form. A view is a named,
 * described object with a unique id, a default flag and an observable, ordered list of column
 * entries. Each entry carries a name, a width and an optional attribute definition id. Both
 * classes can be created fresh with a new Guid or read from an XElement, and both write themselves
 * back with SaveTo. When saving, a view keeps only the columns whose name or definition id appears
 * in the sets passed to it.
 */
using System;
using System.Globalization;
using System.Linq;
using PelteRa.Models.Common.Naming.Implementation;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.XML;
using System.Xml.Linq;

namespace PelteRa.Models.Components.StructuredDocuments.Views.Implementation
{
	/// <summary>
	/// One column of a view: which attribute it shows, by name or definition id, and how wide it
	/// is.
	/// </summary>
	internal sealed class StructuredDocumentTabularViewAttributeConfiguration :
		IStructuredDocumentTabularViewAttributeConfiguration
	{
		private const string ID_ATTRNAME = "id";
		private const string NAME_ATTRNAME = "name";
		private const string COLUMN_WIDTH_ATTRNAME = "width";
		private const string ATTRIBUTE_DEFINITION_ID_ATTRNAME = "attributeDefinitionId";

		public Guid UniqueId { get; }
		public string Name { get; set; }
		public double ColumnWidth { get; set; }
		public Guid? AttributeDefinitionId { get; set; }

		internal StructuredDocumentTabularViewAttributeConfiguration(
			string name, double columnWidth, Guid? attributeDefinitionId = null)
		{
			this.UniqueId = Guid.NewGuid();
			this.Name = name;
			this.ColumnWidth = columnWidth;
			this.AttributeDefinitionId = attributeDefinitionId;
		}

		internal StructuredDocumentTabularViewAttributeConfiguration(XElement sourceElement)
		{
			// XML without an id still loads, but gets a new Guid each time until it is saved
			// again.
			this.UniqueId = XmlUtilities.OptionalAttributeGuid(sourceElement, ID_ATTRNAME) ?? Guid.NewGuid();
			this.Name = XmlUtilities.MandatoryAttribute(sourceElement, NAME_ATTRNAME);
			this.ColumnWidth = XmlUtilities.MandatoryAttributeDouble(sourceElement, COLUMN_WIDTH_ATTRNAME);
			this.AttributeDefinitionId = XmlUtilities.OptionalAttributeGuid(sourceElement, ATTRIBUTE_DEFINITION_ID_ATTRNAME);
		}

		internal void SaveTo(XElement targetElement)
		{
			targetElement.SetAttributeValue(ID_ATTRNAME, this.UniqueId);
			targetElement.SetAttributeValue(NAME_ATTRNAME, this.Name);
			// Widths are written with two decimals and the invariant culture, so the separator is
			// always a dot: 70 becomes "70.00" and 123.456 becomes "123.46".
			targetElement.SetAttributeValue(COLUMN_WIDTH_ATTRNAME, this.ColumnWidth.ToString("F2", CultureInfo.InvariantCulture));

			// The attribute is omitted when there is no id, and reading an element without it
			// gives null again.
			if (this.AttributeDefinitionId.HasValue)
			{
				targetElement.SetAttributeValue(ATTRIBUTE_DEFINITION_ID_ATTRNAME, this.AttributeDefinitionId.Value);
			}
		}
	}

	internal class StructuredDocumentTabularViewConfiguration : NamedObjectWithDescription,
		IStructuredDocumentTabularViewNamedConfiguration
	{
		public Guid UniqueId { get; }

		/// <summary>
		/// Exposed read-only; changes go through AddAttributeConfiguration and
		/// RemoveAttributeConfiguration.
		/// </summary>
		public IObservableReadOnlyList<IStructuredDocumentTabularViewAttributeConfiguration> AttributeConfigurations
		{
			get { return this.m_attributeConfigurations; }
		}

		private readonly ObservableList<StructuredDocumentTabularViewAttributeConfiguration> m_attributeConfigurations
			= new ObservableList<StructuredDocumentTabularViewAttributeConfiguration>();

		public bool IsDefault
		{
			get => this.isDefault;
			set
			{
				// Returning early on an equal value means PropertyChanged fires only on a real
				// change.
				if (this.isDefault == value)
				{
					return;
				}

				this.isDefault = value;
				this.OnPropertyChanged(nameof(this.IsDefault));
			}
		}

		private bool isDefault = false;

		public IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(
			string name, double columnWidth)
		{
			return new StructuredDocumentTabularViewAttributeConfiguration(name, columnWidth);
		}

		public IStructuredDocumentTabularViewAttributeConfiguration CreateAttributeConfiguration(
			string name, double columnWidth, Guid? attributeDefinitionId)
		{
			return new StructuredDocumentTabularViewAttributeConfiguration(name, columnWidth, attributeDefinitionId);
		}

		public void AddAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute)
		{
			// The cast requires an instance of this assembly's concrete class, such as one from
			// CreateAttributeConfiguration; any other implementation of the interface throws
			// InvalidCastException. Remove uses the same cast.
			this.m_attributeConfigurations.Add((StructuredDocumentTabularViewAttributeConfiguration)attribute);
		}

		public void RemoveAttributeConfiguration(IStructuredDocumentTabularViewAttributeConfiguration attribute)
		{
			this.m_attributeConfigurations.Remove((StructuredDocumentTabularViewAttributeConfiguration)attribute);
		}

		internal StructuredDocumentTabularViewConfiguration(string name, string description)
			: base(name, description)
		{
			this.UniqueId = Guid.NewGuid();
		}

		internal StructuredDocumentTabularViewConfiguration(XElement sourceElement)
			: base(sourceElement)
		{
			this.UniqueId = XmlUtilities.OptionalAttributeGuid(sourceElement, ID_ATTRNAME) ?? Guid.NewGuid();
			// The field starts false, so loading raises PropertyChanged only for a view stored as
			// default.
			this.IsDefault = XmlUtilities.OptionalAttributeBool(sourceElement, DEFAULT_ATTRNAME, false);

			// Columns are added in the order their elements appear, which keeps the saved column
			// order.
			foreach (XElement sourceAttributeElement in sourceElement.Elements(ATTRIBUTE_CONFIG_TAGNAME))
			{
				this.AddAttributeConfiguration(new StructuredDocumentTabularViewAttributeConfiguration(sourceAttributeElement));
			}
		}

		private const string ATTRIBUTE_CONFIG_TAGNAME = "Attribute";
		private const string ID_ATTRNAME = "id";
		private const string DEFAULT_ATTRNAME = "default";

		internal void SaveTo(XElement targetElement, ISetEx<string> existingAttributeNames,
			ISetEx<Guid> existingAttributeIds)
		{
			base.SaveTo(targetElement);
			targetElement.SetAttributeValue(ID_ATTRNAME, this.UniqueId);

			// The flag is written only when true; a missing attribute reads back as false.
			if (this.IsDefault)
			{
				targetElement.SetAttributeValue(DEFAULT_ATTRNAME, true);
			}
			// A column is written if its name is in existingAttributeNames or its definition id is
			// in existingAttributeIds. Other columns stay in memory but are left out of the XML,
			// so they disappear after a reload. Example: a column named "Old" with no id, when
			// "Old" is not in the set, is not saved.
			foreach (var attrConfig in this.m_attributeConfigurations.Where(
				ac => existingAttributeNames.Contains(ac.Name) ||
					(ac.AttributeDefinitionId.HasValue &&
					existingAttributeIds.Contains(ac.AttributeDefinitionId.Value))))
			{
				var targetAttributeElement = new XElement(ATTRIBUTE_CONFIG_TAGNAME);
				attrConfig.SaveTo(targetAttributeElement);
				targetElement.Add(targetAttributeElement);
			}
		}
	}
}
