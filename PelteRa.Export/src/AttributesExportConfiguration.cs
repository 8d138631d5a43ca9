/*
 * Holds one attribute's export settings (name, width in DIP and value datatype), set once in the
 * constructor and read through the interface.
 */
using PelteRa.Models.Common.Attributes.Datatypes;

namespace PelteRa.Export;

public class AttributesExportConfiguration : IAttributesExportConfiguration 
{
	public string Name { get; }
	public double Width { get; }
	public EAttributeDataType Datatype { get; }
	/// <summary>
	/// For example, a width of 100 DIP times 0.75 gives 75 points.
	/// </summary>
	public const double DIP_TO_POINT = 0.75; // 1 pt = 1.33 DIP; inverted: 1 DIP = 0.75 pt

	public AttributesExportConfiguration(string name, double width, EAttributeDataType datatype = EAttributeDataType.PlainText)
	{
		Name = name;
		Width = width;
		Datatype = datatype;
	}
}
