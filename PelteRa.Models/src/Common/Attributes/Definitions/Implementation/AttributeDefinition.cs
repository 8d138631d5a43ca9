/*
 * Base for the attribute definitions of an element type: it holds a unique identifier, the
 * datatype and the owning element type, and reads and writes the XML attributes common to every
 * kind. The two CreateNew overloads and LoadFrom pick the concrete subclass from the datatype's
 * type, from a default datatype for a given type, or from the stored "type" attribute. Both
 * constructors claim an owned datatype by setting its Owner to the new definition, and Dispose
 * later disposes that owned datatype; other datatypes are not disposed here. The optional auto ID
 * configuration is read from a child element and written back after all other attributes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Utilities.DotNet;
using Utilities.DotNet.XML;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Datatypes.Implementation;
using PelteRa.Models.Common.Elements;
using PelteRa.Models.Common.Identification;
using PelteRa.Models.Common.Naming.Implementation;
using PelteRa.Models.Issues;

namespace PelteRa.Models.Common.Attributes.Definitions.Implementation;

internal abstract class AttributeDefinition : NamedObjectWithDescription, IAttributeDefinition
{
	#region Constants

	protected const string MAIN_CONTENT_ATTRNAME = "main-content";

	private const string ID_ATTRNAME = "id";
	private const string TYPE_ATTRNAME = "type";
	private const string OBJECT_TYPE_ID = "ADF";

	#endregion

	#region Private fields

	private IIssueInfo m_initialValueValidationStatus;
	private AutoIdConfiguration? m_autoId;

	#endregion

	#region Public properties

	public abstract bool IsMainContent { get; set; }

	public Guid UniqueId { get; }

	/// <summary>
	/// Built anew on each read from the fixed object type code and UniqueId, so it follows UniqueId
	/// and needs no storage.
	/// </summary>
	public ReferenceId ReferenceId => new(OBJECT_TYPE_ID, UniqueId);
	/// <summary>
	/// The owning element type passed to the constructor, used as the identification context.
	/// </summary>
	public IIdentifiable IdContext { get; }

	/// <summary>
	/// Derived from the datatype's configuration, so Type can never disagree with Datatype.
	/// </summary>
	public EAttributeDataType Type => Datatype.Config.Type;
	public IAttributeDatatype Datatype { get; }

	public IIssueInfo InitialValueValidationStatus
	{
		get => m_initialValueValidationStatus;
		private protected set
		{
			// Skips the assignment and the PropertyChanged event when the status is unchanged.
			if (Object.Equals(m_initialValueValidationStatus, value))
				return;

			m_initialValueValidationStatus = value;
			OnPropertyChanged(nameof(InitialValueValidationStatus));
		}
	}

	public AutoIdConfiguration? AutoId
	{
		get => m_autoId;
		set
		{
			// AutoIdConfiguration does not override Equals, so this compares references: assigning
			// the same instance is ignored, while a different instance with the same pattern and
			// scope is still stored and reported.
			if (Object.Equals(m_autoId, value))
				return;

			SetProperty(ref m_autoId, value, nameof(AutoId));
		}
	}

	#endregion

	#region Construction and destruction

	internal static AttributeDefinition CreateNew
	(
		string name,
		IAttributeDatatype datatype,
		IElementType owner,
		string? description = null
	)
	{
		// For example, a datatype whose Config.Type is Selection yields a
		// SelectionAttributeDefinition; any enum value not listed here throws
		// NotSupportedException.
		return datatype.Config.Type switch
		{
			EAttributeDataType.Integer => new IntegerAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.Real => new RealAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.PlainText => new PlainTextAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.RichText => new RichTextAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.Selection => new SelectionAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.Boolean => new BooleanAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.DateTime => new DateTimeAttributeDefinition(name, description, datatype, owner),
			EAttributeDataType.Computed => new ComputedAttributeDefinition(name, description, datatype, owner),
			_ => throw new NotSupportedException($"Unsupported attribute type '{datatype.Config.Type}'")
		};
	}

	internal static AttributeDefinition CreateNew
	(
		string name,
		EAttributeDataType type,
		IElementType owner,
		string? description = null
	)
	{
		// Creates a fresh owned default datatype for the type, which the chosen constructor then
		// claims as its owner.
		return CreateNew(name, OwnedAttributeDatatype.CreateDefault(type), owner, description);
	}

	/// <exception cref="ArgumentNullException">
	/// <paramref name="sourceXElement" /> or <paramref name="datatypeProvider" /> or <paramref name="owner" />
	/// is <see langword="null" />.
	/// </exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	internal static AttributeDefinition LoadFrom(XElement sourceXElement, ISharedAttributeDatatypeProvider datatypeProvider, IElementType owner)
	{
		// The stored type alone decides which subclass constructor reads the rest of the element.
		var type = sourceXElement.MandatoryAttributeEnum<EAttributeDataType>(TYPE_ATTRNAME);
		return type switch
		{
			EAttributeDataType.Integer => new IntegerAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.Real => new RealAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.PlainText => new PlainTextAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.RichText => new RichTextAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.Selection => new SelectionAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.Boolean => new BooleanAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.DateTime => new DateTimeAttributeDefinition(sourceXElement, datatypeProvider, owner),
			EAttributeDataType.Computed => new ComputedAttributeDefinition(sourceXElement, datatypeProvider, owner),
			_ => throw new NotSupportedException($"Unsupported attribute type '{type}'")
		};
	}

	/// <exception cref="ArgumentNullException"><paramref name="name" /> or <paramref name="datatype" /> or <paramref name="owner" /> is <see langword="null" />.</exception>
	/// <exception cref="ArgumentException">
	/// <list type="bullet">
	/// <item><description><paramref name="name" /> is empty or composed entirely of whitespace.</description></item>
	/// <item><description><paramref name="description" /> is empty or composed entirely of whitespace.</description></item>
	/// </list>
	/// </exception>
	protected AttributeDefinition(string name, string? description, IAttributeDatatype datatype, IElementType owner)
		: base(name, description, false)
	{
		// New definitions always get a fresh GUID; only loaded ones can keep a stored identifier.
		UniqueId = Guid.NewGuid();
		Datatype = datatype;
		IdContext = owner;

		// An owned datatype belongs to exactly this definition, which is why Dispose also disposes
		// it.
		if (datatype is OwnedAttributeDatatype ownedDatatype)
			ownedDatatype.Owner = this;
	}

	/// <exception cref="ArgumentNullException"><paramref name="sourceXElement" /> or <paramref name="datatype" /> or <paramref name="owner" /> is <see langword="null" />.</exception>
	/// <exception cref="XmlFileProcessingException">Unable to process the contents of the element.</exception>
	protected AttributeDefinition(XElement sourceXElement, IAttributeDatatype datatype, IElementType owner)
		: base(sourceXElement, false)
	{
		// Only a true value is applied; when the attribute is absent or false, the subclass's own
		// default for IsMainContent stays.
		if (sourceXElement.OptionalAttributeBool(MAIN_CONTENT_ATTRNAME, false))
			IsMainContent = true;

		var id = sourceXElement.OptionalAttributeGuid(ID_ATTRNAME);
		// A stored element without an "id" attribute gets a new GUID on each load, so its identity
		// is stable only once it has been saved.
		if (id.HasValue)
			UniqueId = id.Value;
		else
			UniqueId = Guid.NewGuid();

		Datatype = datatype;
		IdContext = owner;

		if (datatype is OwnedAttributeDatatype ownedDatatype)
			ownedDatatype.Owner = this;

		// Assigned to the field directly, so no change notification is raised during construction;
		// an invalid pattern makes the AutoIdConfiguration constructor throw
		// XmlFileProcessingException.
		var autoIdElement = sourceXElement.Element(AutoIdConfiguration.TAGNAME);
		if (autoIdElement != null)
			m_autoId = new AutoIdConfiguration(autoIdElement);
	}

	#endregion

	#region Internal methods

	/// <exception cref="XmlFileProcessingException"><paramref name="targetXElement" /> contains an invalid value in some of its attributes.</exception>
	internal override void SaveTo(XElement targetXElement)
	{
		// Writes the identifier first, then main-content only when true, which matches the false
		// default used on load.
		targetXElement.SetAttributeValue(ID_ATTRNAME, UniqueId.ToString());

		if (IsMainContent)
			targetXElement.SetAttributeValue(MAIN_CONTENT_ATTRNAME, true);

		base.SaveTo(targetXElement);
		// Type is written after the base attributes, as the value LoadFrom reads back to choose
		// the subclass.
		targetXElement.SetAttributeValue(TYPE_ATTRNAME, Type);

		// With no AutoId, no child element is written, so a reload leaves AutoId null.
		AutoId?.SaveTo(targetXElement);
	}

	#endregion

	#region Private methods

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Only an owned datatype is disposed, since this definition is its owner.
			if (Datatype is OwnedAttributeDatatype ownedDatatype)
				ownedDatatype.Dispose();
		}

		base.Dispose(disposing);
	}

	#endregion
}
