/*
 * Picks the icon for a project tree item from up to three bound values: item type, state and file
 * path. Items of type Unknown that have a path first ask ShellFileIconProvider for an icon, as the
 * comment below describes. Otherwise, or when that returns null, the parameter, type and state are
 * joined with underscores and looked up as an application resource. Unresolved bindings and
 * missing resources give UnsetValue.
 */
using PelteRa.Services.FileIcons;
using PelteRa.ViewModels.ToolPanes.Projects;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace PelteRa.Converters;

public class ProjectItemIconConverter : IMultiValueConverter
{
    #region Methods

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A null array or any binding that has not resolved yet means there is nothing to show.
        if(values == null || values.Any(v => v == DependencyProperty.UnsetValue))
        {
            return DependencyProperty.UnsetValue;
        }

        // Missing positions become null, so fewer than three bindings still work. A path value
        // that is not a string also becomes null.
        var itemType = values.Length > 0 ? values[0] : null;
        var state = values.Length > 1 ? values[1] : null;
        var filePath = values.Length > 2 ? values[2] as string : null;

        // Plain files (item type Unknown) get an icon for their extension from the
        // host OS. Otherwise the icon resource for the item type and state
        // is used.
        if(itemType is ProjectItemVM.EType projectItemType &&
           projectItemType == ProjectItemVM.EType.Unknown &&
           !string.IsNullOrEmpty(filePath))
        {
            var hostIcon = ShellFileIconProvider.GetIcon(filePath);
            if(hostIcon != null)
            {
                return hostIcon;
            }
        }

        // Only type and state form the key, never the path. For example, parameter "P", type T and
        // state S give "P_T_S", and a null state gives "P_T_".
        var resourceKey = (parameter != null ? parameter.ToString() + "_" : string.Empty) +
                          string.Join("_", new[] { itemType, state });
        try
        {
            // A missing key throws, and the catch returns UnsetValue.
            return Application.Current.FindResource(resourceKey);
        }
        catch
        {
            return DependencyProperty.UnsetValue;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return null;
    }

    #endregion
}
