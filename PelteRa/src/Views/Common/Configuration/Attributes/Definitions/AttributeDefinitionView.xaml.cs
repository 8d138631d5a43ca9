/*
 * Code-behind for the attribute definition view, whose constructor just loads its XAML; neither
 * selector returns this type.
 */
using System.Windows.Controls;

namespace PelteRa.Views.Common.Configuration.Attributes.Definitions
{
    /// <summary>
    /// Interaction logic for AttributeDefinitionView.xaml
    /// </summary>
    public partial class AttributeDefinitionView : UserControl
    {
        public AttributeDefinitionView()
        {
            InitializeComponent();
        }
    }
}
