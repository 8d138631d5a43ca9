// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace Utilities.DotNet.WPF.Extensions;

public static class FlowDocumentExtensions
{
    /// <summary>
    /// The whole content of <paramref name="document"/> as a XAML package.
    /// </summary>
    public static byte[] ToXamlPackage(this FlowDocument document)
    {
        using var stream = new MemoryStream();
        new TextRange(document.ContentStart, document.ContentEnd).Save(stream, DataFormats.XamlPackage);
        return stream.ToArray();
    }

    /// <summary>
    /// Replaces the content of <paramref name="document"/> with the XAML package <paramref name="xamlPackage"/>.
    /// </summary>
    public static void LoadFromXamlPackage(this FlowDocument document, byte[] xamlPackage)
    {
        using var stream = new MemoryStream(xamlPackage);
        new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.XamlPackage);
    }
}
