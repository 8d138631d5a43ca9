// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using System.Windows.Documents;
using Utilities.DotNet.WPF.Extensions;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// Rich text box state manager keeping the content as a XAML package.
/// </summary>
public class RichTextBoxStateManagerXamlPackage : RichTextBoxStateManagerBase<XamlPackageContainer>
{
    public RichTextBoxStateManagerXamlPackage(byte[] encodedData)
        : base(new XamlPackageContainer(encodedData))
    {
    }

    protected override XamlPackageContainer ReadContent(FlowDocument document)
    {
        return new XamlPackageContainer(document.ToXamlPackage());
    }

    protected override void WriteContent(FlowDocument document, XamlPackageContainer content)
    {
        if (content.EncodedData.Length == 0)
        {
            new TextRange(document.ContentStart, document.ContentEnd).Text = string.Empty;
            return;
        }

        document.LoadFromXamlPackage(content.EncodedData);
    }
}
