using System.Windows.Controls;

namespace PelteRa.AttachedProperties
{
    public static partial class AutoScroll
    {
        /// <summary>
        /// Content that grows while the view follows glides the view to the new end. Scrolling up
        /// away from the end stops following; coming back within the slack of the end resumes it.
        /// Scrolling down (as the glide itself does) leaves the state as it is.
        /// </summary>
        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var sv = (ScrollViewer)sender;

            if (e.ExtentHeightChange == 0)
            {
                if (sv.VerticalOffset >= sv.ScrollableHeight - AT_END_TOLERANCE)
                {
                    sv.SetValue(FollowingProperty, true);
                }
                else if (e.VerticalChange < 0)
                {
                    sv.SetValue(FollowingProperty, false);
                }
            }
            else if ((bool)sv.GetValue(FollowingProperty))
            {
                ScrollGlide.To(sv, sv.ScrollableHeight, GLIDE);
            }
        }
    }
}
