using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Export;

/// <summary>
/// Read-only view of one exported column. Width is stored in DIP, so exporters must convert it when
/// their format measures in points.
/// </summary>
public interface IAttributesExportConfiguration
{
	/// <summary>
	/// The name of the attribute.
	/// </summary>
	public string Name { get; }
	
	/// <summary>
	/// As file format DIP (basically a pixel dimension independent of the DPI).
	/// </summary>
	public double Width { get; }
	
	/// <summary>
	/// The type of the attribute value.
	/// </summary>
	public EAttributeDataType Datatype { get; }
}
