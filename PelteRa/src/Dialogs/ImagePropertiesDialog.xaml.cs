/*
 * Lets the user edit an image's width and height as a bindable pair, optionally keeping them in
 * proportion. Both setters ignore unchanged, non-finite or non-positive values. While the lock is
 * on, they derive the other dimension from the stored ratio and raise notifications for both. The
 * ratio is captured from the constructor's size and recaptured from the current size each time the
 * lock is switched on.
 */
using System.ComponentModel;
using System.Windows;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

public partial class ImagePropertiesDialog : DialogBase, INotifyPropertyChanged
{
    #region constructors
    internal ImagePropertiesDialog(Window owner, double width, double height) : base(owner)
    {
        InitializeComponent();

        // The ratio is width over height; for 800 by 600 it is about 1.333.
        m_aspectRatio = width / height;
        m_imageWidth = width;
        m_imageHeight = height;

        DataContext = this;
    }
    #endregion

    #region properties
    public double ImageWidth
    {
        get
        {
            return m_imageWidth;
        }
        set
        {
            if (m_imageWidth == value)
                return;

            if (!double.IsFinite(value) || (value <= 0))
                return;

            m_imageWidth = value;
            OnPropertyChanged(nameof(ImageWidth));

            // With the lock on and a ratio of 800/600, setting the width to 400 gives a height of
            // 400 / 1.333 = 300. A ratio that is zero or NaN fails the > 0 test, so the other
            // dimension is left as is.
            if (IsAspectRatioLocked && (m_aspectRatio > 0))
            {
                m_imageHeight = m_imageWidth / m_aspectRatio;
                OnPropertyChanged(nameof(ImageHeight));
            }
        }
    }
    public double ImageHeight
    {
        get
        {
            return m_imageHeight;
        }
        set
        {
            if (m_imageHeight == value)
                return;

            if (!double.IsFinite(value) || (value <= 0))
                return;

            m_imageHeight = value;
            OnPropertyChanged(nameof(ImageHeight));

            if (IsAspectRatioLocked && (m_aspectRatio > 0))
            {
                m_imageWidth = m_imageHeight * m_aspectRatio;
                OnPropertyChanged(nameof(ImageWidth));
            }
        }
    }
    public bool IsAspectRatioLocked
    {
        get
        {
            return m_isAspectRatioLocked;
        }
        set
        {
            if (m_isAspectRatioLocked == value)
                return;

            m_isAspectRatioLocked = value;
            OnIsAspectRatioLockedChanged();
            OnPropertyChanged();
        }
    }
    #endregion

    #region private functions
    private void OnIsAspectRatioLockedChanged()
    {
        // Relocking takes the ratio from the current size: unlock, change 800x600 to 1000x600,
        // lock again, and 1000:600 is kept from then on.
        if (IsAspectRatioLocked)
            m_aspectRatio = m_imageWidth / m_imageHeight;
    }
    #endregion

    #region fields
    private double m_imageWidth;
    private double m_imageHeight;
    private double m_aspectRatio;
    private bool m_isAspectRatioLocked = true;
    #endregion
}
