// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Content of a rich text box stored as a XAML package (the bytes WPF writes for
/// <see cref="System.Windows.DataFormats.XamlPackage"/>).
/// </summary>
public sealed class XamlPackageContainer
{
    public XamlPackageContainer(byte[] encodedData)
    {
        EncodedData = encodedData;
    }

    public byte[] EncodedData { get; }
}
