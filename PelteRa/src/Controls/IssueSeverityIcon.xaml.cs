/*
 * Shows an icon for an issue severity. Setting Severity runs OnSeverityChangedEvent, which fills
 * the read-only IconName and IconVisibility properties that the XAML content binds to. A non-null
 * severity makes the icon visible and uses the enum member's name as IconName. Null restores
 * "Info" and collapses the icon. The registered defaults match the null case, so a control whose
 * Severity is never set stays hidden.
 */
using System.Windows;
using System.Windows.Controls;
using PelteRa.Models;
using PelteRa.Models.Issues;

namespace PelteRa.Controls
{
    /// <summary>
    /// Interaction logic for IssueSeverityIcon.xaml
    /// </summary>
    public partial class IssueSeverityIcon : UserControl
    {
        #region Fields

        /// <summary>
        /// Nullable so that "no severity" can be expressed. The default null keeps the icon hidden,
        /// and every change goes through OnSeverityChangedEvent.
        /// </summary>
        public static readonly DependencyProperty SeverityProperty =
            DependencyProperty.Register("Severity", typeof(EIssueSeverity?), typeof(IssueSeverityIcon),
                                        new PropertyMetadata(null, OnSeverityChangedEvent));

        /// <summary>
        /// Read-only property: writes need this key, which the private setter uses, and bindings
        /// read it through the key's DependencyProperty.
        /// </summary>
        internal static readonly DependencyPropertyKey IconVisibilityPropertyKey =
            DependencyProperty.RegisterReadOnly("IconVisibility", typeof(Visibility), typeof(IssueSeverityIcon),
                                                new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Holds the severity's enum name, so a member named X gives "X". "Info" is the value
        /// restored whenever Severity is null.
        /// </summary>
        internal static readonly DependencyPropertyKey IconNamePropertyKey =
            DependencyProperty.RegisterReadOnly("IconName", typeof(string), typeof(IssueSeverityIcon),
                                                new PropertyMetadata("Info"));

        #endregion

        #region Properties

        public EIssueSeverity? Severity
        {
            get => (EIssueSeverity?)GetValue(SeverityProperty);
            set => SetValue(SeverityProperty, value);
        }

        internal Visibility IconVisibility
        {
            get => (Visibility)GetValue(IconVisibilityPropertyKey.DependencyProperty);
            private set => SetValue(IconVisibilityPropertyKey, value);
        }

        internal string IconName
        {
            get => (string)GetValue(IconNamePropertyKey.DependencyProperty);
            private set => SetValue(IconNamePropertyKey, value);
        }

        #endregion

        #region Constructors

        public IssueSeverityIcon()
        {
            // InitializeComponent must run first so that Content exists. The DataContext is then
            // set on the inner content rather than on the control itself, so inner bindings see
            // IconName and IconVisibility while bindings placed on the control keep the
            // DataContext it inherits.
            InitializeComponent();

            ((FrameworkElement)Content).DataContext = this;
        }

        #endregion

        #region Overrides

        #endregion

        #region Methods

        private static void OnSeverityChangedEvent(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Guards the cast. The callback is registered only on this type, so the check normally
            // passes.
            if(d is IssueSeverityIcon control)
            {
                var severity = (EIssueSeverity?)e.NewValue;
                if(severity != null)
                {
                    control.IconName = severity.Value.ToString();
                    control.IconVisibility = Visibility.Visible;
                }
                else
                {
                    control.IconName = "Info";
                    control.IconVisibility = Visibility.Collapsed;
                }
            }
        }

        #endregion

        #region Commands

        #endregion
    }
}
