/*
 * A Freezable that holds any object in its Data dependency property, which defaults to null.
 * Because it is a Freezable, an instance placed in resources can inherit a DataContext, so
 * bindings on Data can be resolved there.
 */
using System.Windows;

namespace PelteRa.Views.Components.StructuredDocuments.TabularEditor
{
    public sealed class BindingProxy : Freezable
    {
        #region Freezable

        /// <summary>
        /// Freezable calls this when it needs a new instance, for example when cloning; returning a
        /// plain BindingProxy lets the base class copy the Data value onto it.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        #endregion //Freezable

        #region Properties

        #region Data

        /// <summary>
        /// Data <see cref="DependencyProperty" />
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        /// <summary>
        /// Returns/sets the corresponding property.
        /// </summary>
        /// <remarks>
        /// <para>Property type: <see cref="object" /></para>
        /// </remarks>
        public object Data
        {
            // The value is read through the dependency property, so a binding set on Data supplies
            // it; the wrapper adds no logic of its own.
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        #endregion

        #endregion
	}
}
