// Replacement standing in for the Utilities.DotNet library (WPF parts), written from its callers in this repository.

using Utilities.DotNet.Observables;

namespace Utilities.DotNet.WPF.AttachedProperties;

/// <summary>
/// A grid view column described in the view model. Width changes, whether from code or from the user
/// resizing the column, are notified with their old and new values.
/// </summary>
public class GridViewColumnInfo : ObservableDisposableObjectEx, IGridViewColumnInfo
{
    public GridViewColumnInfo(string name, double width)
    {
        m_name = name;
        m_width = width;
    }

    public string Name
    {
        get => m_name;
        set => SetProperty(ref m_name, value);
    }

    public double Width
    {
        get => m_width;
        set => SetProperty(ref m_width, value);
    }

    public double ActualWidth
    {
        get => m_actualWidth;
        internal set => SetProperty(ref m_actualWidth, value);
    }

    private string m_name;
    private double m_width;
    private double m_actualWidth = double.NaN;
}
