using System;
using System.Windows;
using System.Windows.Media;

namespace PelteRa.AttachedProperties
{
    /// <summary>
    /// Values read by an error template through attached-property bindings; each default applies
    /// wherever a control does not set its own.
    /// </summary>
    public static class ErrorTemplate
    {
        /// <summary>
        /// Defaults to red for the border drawn around an invalid control.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty =
             DependencyProperty.RegisterAttached(
               "BorderBrush",               // The name of the attached property (a string).
               typeof(Brush),               // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),     // The owner type, which registers the property.
               new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Red)
               );

        public static void SetBorderBrush(DependencyObject obj, Brush value)
        {
            obj.SetValue(BorderBrushProperty, value);
        }

        public static Brush GetBorderBrush(DependencyObject obj)
        {
            return (Brush)obj.GetValue(BorderBrushProperty);
        }

        public static readonly DependencyProperty BorderThicknessProperty =
             DependencyProperty.RegisterAttached(
               "BorderThickness",               // The name of the attached property (a string).
               typeof(Thickness),               // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),     // The owner type, which registers the property.
               new FrameworkPropertyMetadata(new Thickness(1.0))
               );

        public static void SetBorderThickness(DependencyObject obj, Thickness value)
        {
            obj.SetValue(BorderThicknessProperty, value);
        }

        public static Thickness GetBorderThickness(DependencyObject obj)
        {
            return (Thickness)obj.GetValue(BorderThicknessProperty);
        }

        /// <summary>
        /// Defaults to 5 on every side, spacing the error icon from the control.
        /// </summary>
        public static readonly DependencyProperty IconMarginProperty =
             DependencyProperty.RegisterAttached(
               "IconMargin",               // The name of the attached property (a string).
               typeof(Thickness),          // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),      // The owner type, which registers the property.
               new FrameworkPropertyMetadata(new Thickness(5.0))
               );

        public static Thickness GetIconMargin(DependencyObject obj)
        {
            return (Thickness)obj.GetValue(IconMarginProperty);
        }

        public static void SetIconMargin(DependencyObject obj, Thickness value)
        {
            obj.SetValue(IconMarginProperty, value);
        }

        /// <summary>
        /// Height and width both default to 12, giving a square icon unless one is overridden.
        /// </summary>
        public static readonly DependencyProperty IconHeightProperty =
             DependencyProperty.RegisterAttached(
               "IconHeight",               // The name of the attached property (a string).
               typeof(double),          // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),      // The owner type, which registers the property.
               new FrameworkPropertyMetadata(12.0)
               );

        public static double GetIconHeight(DependencyObject obj)
        {
            return (double)obj.GetValue(IconHeightProperty);
        }

        public static void SetIconHeight(DependencyObject obj, double value)
        {
            obj.SetValue(IconHeightProperty, value);
        }

        public static readonly DependencyProperty IconWidthProperty =
             DependencyProperty.RegisterAttached(
               "IconWidth",               // The name of the attached property (a string).
               typeof(double),          // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),      // The owner type, which registers the property.
               new FrameworkPropertyMetadata(12.0)
               );

        public static void SetIconWidth(DependencyObject obj, double value)
        {
            obj.SetValue(IconWidthProperty, value);
        }

        public static double GetIconWidth(DependencyObject obj)
        {
            return (double)obj.GetValue(IconWidthProperty);
        }

        /// <summary>
        /// Defaults place the icon at bottom left.
        /// </summary>
        public static readonly DependencyProperty IconHorizontalAlignmentProperty =
             DependencyProperty.RegisterAttached(
               "IconHorizontalAlignment",               // The name of the attached property (a string).
               typeof(HorizontalAlignment),      // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),      // The owner type, which registers the property.
               new FrameworkPropertyMetadata(HorizontalAlignment.Left)
               );

        public static void SetIconHorizontalAlignment(DependencyObject obj, HorizontalAlignment value)
        {
            obj.SetValue(IconHorizontalAlignmentProperty, value);
        }

        public static HorizontalAlignment GetIconHorizontalAlignment(DependencyObject obj)
        {
            return (HorizontalAlignment)obj.GetValue(IconHorizontalAlignmentProperty);
        }

        public static readonly DependencyProperty IconVerticalAlignmentProperty =
             DependencyProperty.RegisterAttached(
               "IconVerticalAlignment",               // The name of the attached property (a string).
               typeof(VerticalAlignment),      // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate),      // The owner type, which registers the property.
               new FrameworkPropertyMetadata(VerticalAlignment.Bottom)
               );

        public static void SetIconVerticalAlignment(DependencyObject obj, VerticalAlignment value)
        {
            obj.SetValue(IconVerticalAlignmentProperty, value);
        }

        public static VerticalAlignment GetIconVerticalAlignment(DependencyObject obj)
        {
            return (VerticalAlignment)obj.GetValue(IconVerticalAlignmentProperty);
        }

        /// <summary>
        /// Define an attached dependency property names IconVisibility
        /// This property determines the visibility of the Error Indicator Icon with valid values Visible or Hidden.
        /// </summary>
        public static readonly DependencyProperty IconVisibility = DependencyProperty.RegisterAttached("IconVisibility",
            typeof(Visibility), typeof(ErrorTemplate), new FrameworkPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Valid values are Visible or Hidden, per the field's own summary.
        /// </summary>
        public static void SetIconVisibility(DependencyObject obj, Visibility value)
        {
            obj.SetValue(IconVisibility, value);
        }

        public static Visibility GetIconVisibility(DependencyObject obj)
        {
            return (Visibility)obj.GetValue(IconVisibility);
        }

        /// <summary>
        /// Has no default, so the icon shows nothing until a source is set.
        /// </summary>
        public static readonly DependencyProperty IconImageSourceProperty =
             DependencyProperty.RegisterAttached(
               "IconImageSource",               // The name of the attached property (a string).
               typeof(System.Windows.Media.ImageSource),      // You must specify the property type (String/Int/Bool/etc.
               typeof(ErrorTemplate)     // The owner type, which registers the property.
               );

        public static void SetIconImageSource(DependencyObject obj, ImageSource value)
        {
            obj.SetValue(IconImageSourceProperty, value);
        }

        public static ImageSource GetIconImageSource(DependencyObject obj)
        {
            return (ImageSource)obj.GetValue(IconImageSourceProperty);
        }
    }
}
