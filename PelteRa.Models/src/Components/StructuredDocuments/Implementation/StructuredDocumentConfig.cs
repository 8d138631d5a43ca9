/*
 * Holds a structured document's configuration and reads and writes it as child elements of one
 * XElement: shared attribute datatypes, item types, named tabular view configurations and
 * per-level styles. Loading and saving run in the same order: shared datatypes, then the base
 * class content, item types, tabular views and level styles. Datatypes are loaded first so they
 * are already present when item types are loaded with this object as their datatype provider.
 * Instances come only from CreateNew or LoadFrom. Methods that take interface-typed arguments cast
 * them to the concrete classes, so only this implementation's objects can be added.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.Collections;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using PelteRa.Models.Common.Documents.Implementation;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Components.StructuredDocuments.Items.Implementation;
using PelteRa.Models.Components.StructuredDocuments.Views;
using PelteRa.Models.Components.StructuredDocuments.Views.Implementation;

namespace PelteRa.Models.Components.StructuredDocuments.Implementation
{
	internal sealed class StructuredDocumentConfig : DocumentConfig,IStructuredDocumentConfig
	{

		private const string ATTRIBUTE_DATATYPE_TAGNAME = "AttributeType";
		private const string ITEM_TYPE_TAGNAME = "ItemType";
		private const string TABULAR_VIEW_CONFIG_TAGNAME = "TabularViewConfig";

		/// <summary>
		/// Returned through ObjectTypeId to the base class.
		/// </summary>
		private const string OBJECT_TYPE_ID = "SDC";

		public override Guid UniqueId => IdContext.UniqueId;

		public IObservableReadOnlyCollection<ISharedAttributeDatatype> SharedAttributeDatatypes => m_sharedAttributeDatatypes;
		public IObservableReadOnlyCollection<IStructuredDocumentItemType> ItemTypes => m_itemTypes;
		public IObservableReadOnlyCollection<IStructuredDocumentTabularViewNamedConfiguration> TabularViewConfigurations => m_tabularViewConfigurations;

		/// <summary>
		/// Returns the first configuration flagged IsDefault in list order, or null if none is
		/// flagged.
		/// </summary>
		public IStructuredDocumentTabularViewConfiguration DefaultTabularViewConfiguration =>
			m_tabularViewConfigurations.FirstOrDefault(vc => vc.IsDefault);


		/// <summary>
		/// Matches names with ordinal, case-sensitive string equality; if two datatypes share a
		/// name, the earlier one wins, and null is returned when none matches.
		/// </summary>
		public ISharedAttributeDatatype GetAttributeDatatype(string name) =>
			m_sharedAttributeDatatypes.FirstOrDefault(attrDatatype => attrDatatype.Name == name);

		public IStructuredDocumentItemType GetItemType(string name) =>
			m_itemTypes.FirstOrDefault(itemType => itemType.Name == name);

		/// <summary>
		/// The new configuration is not stored; the caller must pass it to
		/// AddTabularViewConfiguration or InsertTabularViewConfiguration.
		/// </summary>
		public IStructuredDocumentTabularViewNamedConfiguration CreateTabularViewConfiguration(string name, string description = null) => 
			new StructuredDocumentTabularViewConfiguration(name, description);

		/// <summary>
		/// The cast throws InvalidCastException for any implementation other than
		/// StructuredDocumentTabularViewConfiguration.
		/// </summary>
		public void AddTabularViewConfiguration(IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration) => 
			m_tabularViewConfigurations.Add((StructuredDocumentTabularViewConfiguration)tabularViewConfiguration);

		/// <summary>
		/// Out-of-range indexes are clamped instead of throwing: with 3 configurations, index -2
		/// inserts at 0 and index 10 appends at 3.
		/// </summary>
		public void InsertTabularViewConfiguration(int index, IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration) =>
			m_tabularViewConfigurations.Insert(Math.Clamp(index, 0, m_tabularViewConfigurations.Count), 
				(StructuredDocumentTabularViewConfiguration)tabularViewConfiguration);

		public void RemoveTabularViewConfiguration(IStructuredDocumentTabularViewNamedConfiguration tabularViewConfiguration) => 
			m_tabularViewConfigurations.Remove((StructuredDocumentTabularViewConfiguration)tabularViewConfiguration);

		private StructuredDocumentConfig()
			: base()
		{
		}

		private StructuredDocumentConfig(XElement sourceElement)
			: base()
		{
			DoLoadFrom(sourceElement);
		}

		private void DoLoadFrom(XElement sourceElement)
		{
			LoadSharedAttributesFrom(sourceElement);
			// The base class overload loads the shared document settings between the datatypes and
			// the item types, matching DoSaveTo's place in SaveTo.
			DoLoadFrom(sourceElement, this);
			LoadItemTypesFrom(sourceElement);
			LoadTabularViewConfigurationsFrom(sourceElement);
			LoadLevelStylesFrom(sourceElement);
		}

		private void LoadLevelStylesFrom(XElement sourceElement)
		{
			// Each element is appended without checking its level, so if two share a level,
			// GetLevelStyle returns the one loaded first.
			foreach (var levelStyleElement in sourceElement.Elements("LevelStyle"))
				m_levelStyles.Add(StructuredDocumentLevelStyle.LoadFrom(levelStyleElement));
		}

		private void SaveLevelStylesTo(XElement targetElement)
		{
			foreach (var levelStyle in m_levelStyles)
			{
				// Empty styles are not written, so a style made by GetOrCreateLevelStyle and never
				// filled in does not survive a save and reload.
				if (!levelStyle.IsEmpty)
				{
					var targetLevelStyleElement = new XElement("LevelStyle");
					levelStyle.SaveTo(targetLevelStyleElement);
					targetElement.Add(targetLevelStyleElement);
				}
			}
		}

		private void LoadSharedAttributesFrom(XElement sourceElement)
		{
			foreach (var attributeDatatypeElement in sourceElement.Elements(ATTRIBUTE_DATATYPE_TAGNAME))
				AddSharedAttributeDatatype(SharedAttributeDatatype.LoadFrom(attributeDatatypeElement, this));
		}

		private void LoadItemTypesFrom(XElement sourceElement)
		{
			foreach (var itemTypeElement in sourceElement.Elements(ITEM_TYPE_TAGNAME))
				this.AddItemType(StructuredDocumentItemType.LoadFrom(itemTypeElement, owner: this, datatypeProvider: this));
		}

		private void LoadTabularViewConfigurationsFrom(XElement sourceElement)
		{
			foreach (var tabularViewConfigElement in sourceElement.Elements(TABULAR_VIEW_CONFIG_TAGNAME))
			{
				m_tabularViewConfigurations.Add(new StructuredDocumentTabularViewConfiguration(tabularViewConfigElement));
			}
		}

		protected override string ObjectTypeId => OBJECT_TYPE_ID;

		private void SaveSharedAttributeDatatypesTo(XElement targetElement)
		{
			foreach (var attributeDatatype in m_sharedAttributeDatatypes)
			{
				var targetAttributeTypeElement = new XElement(ATTRIBUTE_DATATYPE_TAGNAME);
				attributeDatatype.SaveTo(targetAttributeTypeElement);
				targetElement.Add(targetAttributeTypeElement);
			}
		}

		private void SaveItemTypesTo(XElement targetElement)
		{
			foreach (var itemType in m_itemTypes)
			{
				var targetItemTypeElement = new XElement(ITEM_TYPE_TAGNAME);
				itemType.SaveTo(targetItemTypeElement);
				targetElement.Add(targetItemTypeElement);
			}
		}
		
		private void SaveTabularViewConfigurationsTo(XElement targetElement)
		{
			// Collects the names and ids of every attribute definition across all item types and
			// gives them to each view configuration's SaveTo.
			var attributes = m_itemTypes.SelectMany(i => i.AttributeDefinitions).ToList();
			var usedItemAttributeNames = attributes.Select(a => a.Name).ToHashSetEx();
			var usedItemAttributeIds = attributes.Select(a => a.UniqueId).ToHashSetEx();

			// Sorting by name makes the output order independent of list order; after a reload the
			// list follows this sorted order, so positions set with InsertTabularViewConfiguration
			// are not kept.
			foreach(var tabularViewConfiguration in m_tabularViewConfigurations.OrderBy(vc => vc.Name))
			{
				var targetTVCElement = new XElement(TABULAR_VIEW_CONFIG_TAGNAME);
				tabularViewConfiguration.SaveTo(targetTVCElement, usedItemAttributeNames, usedItemAttributeIds);
				targetElement.Add(targetTVCElement);
			}
		}

		public IStructuredDocumentLevelStyle GetLevelStyle(int level) =>
			m_levelStyles.FirstOrDefault(s => s.Level == level);

		/// <summary>
		/// Adds a style for the level only when none exists, so repeated calls for the same level
		/// return the same instance.
		/// </summary>
		public IStructuredDocumentLevelStyle GetOrCreateLevelStyle(int level)
		{
			var levelStyle = m_levelStyles.FirstOrDefault(s => s.Level == level);

			if (levelStyle == null)
			{
				levelStyle = new StructuredDocumentLevelStyle(level);
				m_levelStyles.Add(levelStyle);
			}

			return levelStyle;
		}

		/// <summary>
		/// The item type is created with this config as owner but is not added; call AddItemType to
		/// store it.
		/// </summary>
		public IStructuredDocumentItemType CreateItemType(string name, string description = null) =>
			StructuredDocumentItemType.CreateNew(owner: this, name, description);

		/// <summary>
		/// The cast routes to the internal overload and throws for other implementations of the
		/// interface.
		/// </summary>
		public void AddItemType(IStructuredDocumentItemType itemType) =>
			AddItemType((StructuredDocumentItemType)itemType);

		public void RemoveItemType(IStructuredDocumentItemType itemType) =>
			RemoveItemType((StructuredDocumentItemType)itemType);


		internal static StructuredDocumentConfig CreateNew() => new StructuredDocumentConfig();
		internal static StructuredDocumentConfig LoadFrom(XElement sourceElement) => new StructuredDocumentConfig(sourceElement);

		/// <summary>
		/// Writes the same sections in the same order that DoLoadFrom reads them, so saved output
		/// loads back the same way.
		/// </summary>
		internal void SaveTo(XElement targetElement)
		{
			SaveSharedAttributeDatatypesTo(targetElement);
			DoSaveTo(targetElement);
			SaveItemTypesTo(targetElement);
			SaveTabularViewConfigurationsTo(targetElement);
			SaveLevelStylesTo(targetElement);
		}

		internal void AddItemType(StructuredDocumentItemType itemType) => 
			m_itemTypes.Add(itemType);

		internal void RemoveItemType(StructuredDocumentItemType itemType) => 
			m_itemTypes.Remove(itemType);

		/// <summary>
		/// Also used while loading; the cast requires a SharedAttributeDatatype.
		/// </summary>
		internal void AddSharedAttributeDatatype(ISharedAttributeDatatype sharedAttributeDatatype) =>
			m_sharedAttributeDatatypes.Add((SharedAttributeDatatype)sharedAttributeDatatype);

		/// <summary>
		/// Disposes the items in the item type, datatype and view configuration collections, then
		/// the collections themselves, before the base class cleans up; level styles are a plain
		/// list and are not disposed here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_itemTypes.DisposeAll();
				m_itemTypes.Dispose();

				m_sharedAttributeDatatypes.DisposeAll();
				m_sharedAttributeDatatypes.Dispose();

				m_tabularViewConfigurations.DisposeAll();
				m_tabularViewConfigurations.Dispose();
			}

			base.Dispose(disposing);
		}

		private readonly ObservableCollection<SharedAttributeDatatype> m_sharedAttributeDatatypes = new ObservableCollection<SharedAttributeDatatype>();
		private readonly ObservableCollection<StructuredDocumentItemType> m_itemTypes = new ObservableCollection<StructuredDocumentItemType>();

		private readonly ObservableList<StructuredDocumentTabularViewConfiguration> m_tabularViewConfigurations =
			new ObservableList<StructuredDocumentTabularViewConfiguration>();
		/// <summary>
		/// A plain List with no change notification, unlike the other collections.
		/// </summary>
		private readonly List<StructuredDocumentLevelStyle> m_levelStyles = new List<StructuredDocumentLevelStyle>();

	}
}
