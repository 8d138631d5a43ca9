using Utilities.DotNet.WPF.AttachedProperties;

namespace PelteRa.Export
{
	/// <summary>
	/// Represents the information required to create a table column.
	/// </summary>
	public readonly struct TableColumnInfoStruct
	{
		/// <summary>
		/// Gets the name of the table column.
		/// </summary>
		public string Name { get; init; }
		/// <summary>
		/// Gets the width of the table column.
		/// </summary>
		public double Width { get; init; }

		/// <summary>
		/// Initializes a new instance of the <see cref="TableColumnInfoStruct"/> struct.
		/// </summary>
		/// <param name="name">The name of the table column.</param>
		/// <param name="width">The width of the table column.</param>
		public TableColumnInfoStruct(string name, double width)
		{
			// Width is in points; NaN means unset and is later read as 100.
			Name = name;
			Width = width;
		}
	}
}
