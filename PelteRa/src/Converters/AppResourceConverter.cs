/*
 * Looks up an application resource whose key is the optional parameter, then the bound values, all
 * joined with underscores. For example, parameter "P" with values A and B gives "P_A_B", and no
 * parameter gives "A_B". An unresolved binding or a missing key yields UnsetValue so the binding
 * can fall back. ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace PelteRa.Converters
{
    public class AppResourceConverter : IMultiValueConverter
    {
        #region Methods

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string keyPrefix;
            if(parameter != null)
            {
                keyPrefix = parameter.ToString() + "_";
            }
            else
            {
                keyPrefix = string.Empty;
            }
            //values can be empty
            if(values.Any(v => v == DependencyProperty.UnsetValue))
            {
                return DependencyProperty.UnsetValue;
            }

            // string.Join treats a null value as empty, so a null binding leaves adjacent
            // underscores in the key.
            keyPrefix += string.Join("_", values);
            try
            {
                // FindResource throws when the key is absent. The catch turns that into UnsetValue
                // instead of an exception in the binding.
                return Application.Current.FindResource(keyPrefix);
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
}
