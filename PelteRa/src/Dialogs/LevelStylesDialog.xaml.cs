/*
 * Edits per-level font presets for heading levels 1 to 6 of a structured-document configuration.
 * The dialog builds one LevelStyleRow per level from the configuration's existing styles and
 * exposes them as Rows. Only on a confirmed close does it write every row back through ApplyTo; a
 * cancelled dialog leaves the configuration untouched. Each row keeps the raw text the user typed
 * and derives the parsed size and the preview size, weight, style and brush from it. It raises
 * change notifications so bound previews update after each edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Services.Configuration;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

// The configuration's font-style presets: font size, bold, italic and colour
// per heading level (H1–H6). Edits are applied to the configuration's level
// styles when the dialog is confirmed; clearing a field removes the preset.
public partial class LevelStylesDialog : DialogBase
{
    #region constructors
    internal LevelStylesDialog(Window owner, IStructuredDocumentConfig configuration) : base(owner)
    {
        m_configuration = configuration;
        // Rows must exist before InitializeComponent so the bindings find them; Range(1, 6) yields
        // levels 1 through 6.
        Rows = [.. Enumerable.Range(1, EDITABLE_LEVELS).Select(level => new LevelStyleRow(level, configuration.GetLevelStyle(level)))];

        InitializeComponent();

        DataContext = this;
    }
    #endregion

    #region properties
    public IReadOnlyList<LevelStyleRow> Rows
    {
        get;
    }
    #endregion

    #region event handlers
    protected override void OnClosing(CancelEventArgs e)
    {
        // DialogResult is null or false unless the dialog was confirmed, so cancelling skips the
        // write-back.
        if (DialogResult.GetValueOrDefault())
        {
            foreach (var row in Rows)
                row.ApplyTo(m_configuration);
        }

        base.OnClosing(e);
    }
    #endregion

    #region private classes
    private sealed class LevelStylesDialogCreator : AutoRegisteredGlobalService<ILevelStylesDialogCreator>, ILevelStylesDialogCreator
    {
        /// <summary>
        /// Opens the dialog modally over the main window and returns true only when it was
        /// confirmed and the rows were applied.
        /// </summary>
        public bool ShowDialog(IStructuredDocumentConfig configuration)
        {
            var dialog = new LevelStylesDialog(Application.Current.MainWindow, configuration);
            return dialog.ShowDialog().GetValueOrDefault();
        }
    }
    #endregion

    #region fields
    private const int EDITABLE_LEVELS = 6;

    private readonly IStructuredDocumentConfig m_configuration;
    #endregion
}

// One editable row: parses the raw field text into an immutable level style
// (invalid text simply yields no preset). Preview properties feed the live preview.
public sealed class LevelStyleRow : INotifyPropertyChanged
{
    #region constructors
    internal LevelStyleRow(int level, IStructuredDocumentLevelStyle? style)
    {
        Level = level;
        // The size is formatted with the invariant culture, the same culture ParsedFontSize reads
        // with, so an unedited value parses back unchanged. A missing style gives empty text and
        // unchecked boxes.
        m_fontSizeText = style?.FontSize?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        m_bold = style?.Bold ?? false;
        m_italic = style?.Italic ?? false;
        m_colorText = style?.Color ?? string.Empty;
    }
    #endregion

    #region events
    public event PropertyChangedEventHandler? PropertyChanged;
    #endregion

    #region properties
    public int Level
    {
        get;
    }
    public string FontSizeText
    {
        get
        {
            return m_fontSizeText;
        }
        set
        {
            if (string.Equals(m_fontSizeText, value, StringComparison.Ordinal))
                return;

            m_fontSizeText = value;
            // ParsedFontSize and PreviewFontSize are derived from the text, so they are announced
            // along with it.
            OnPropertyChanged(nameof(ParsedFontSize));
            OnPropertyChanged(nameof(PreviewFontSize));
            OnPropertyChanged(nameof(FontSizeText));
            NotifyPreview();
        }
    }
    public bool Bold
    {
        get
        {
            return m_bold;
        }
        set
        {
            if (m_bold == value)
                return;

            m_bold = value;
            OnPropertyChanged(nameof(PreviewFontWeight));
            OnPropertyChanged(nameof(Bold));
            NotifyPreview();
        }
    }
    public bool Italic
    {
        get
        {
            return m_italic;
        }
        set
        {
            if (m_italic == value)
                return;

            m_italic = value;
            OnPropertyChanged(nameof(PreviewFontStyle));
            OnPropertyChanged(nameof(Italic));
            NotifyPreview();
        }
    }
    public string ColorText
    {
        get
        {
            return m_colorText;
        }
        set
        {
            if (string.Equals(m_colorText, value, StringComparison.Ordinal))
                return;

            m_colorText = value;
            OnPropertyChanged(nameof(PreviewForeground));
            OnPropertyChanged(nameof(ColorText));
            NotifyPreview();
        }
    }
    /// <summary>
    /// An empty or rejected size previews at 12.
    /// </summary>
    public double PreviewFontSize => ParsedFontSize ?? 12;
    public FontWeight PreviewFontWeight => Bold ? FontWeights.Bold : FontWeights.Normal;
    public FontStyle PreviewFontStyle => Italic ? FontStyles.Italic : FontStyles.Normal;
    public Brush PreviewForeground
    {
        get
        {
            // BrushConverter accepts colour names and hex forms such as #FF0000.
            if (!string.IsNullOrWhiteSpace(ColorText))
            {
                try
                {
                    // A conversion that yields something other than a Brush also falls back to
                    // black.
                    return new BrushConverter().ConvertFromString(ColorText.Trim()) as Brush ?? Brushes.Black;
                }
                catch
                {
                    /* An unparseable colour falls back to black. */
                }
            }

            return Brushes.Black;
        }
    }
    #endregion

    #region internal functions
    internal void ApplyTo(IStructuredDocumentConfig configuration)
    {
        // Every level gets a style object here, even when all fields are cleared; cleared fields
        // are written as null.
        var style = configuration.GetOrCreateLevelStyle(Level);
        style.FontSize = ParsedFontSize;
        // An unchecked box stores null, not false, so it records no preset rather than an explicit
        // non-bold or non-italic setting.
        style.Bold = Bold ? true : null;
        style.Italic = Italic ? true : null;
        style.Color = string.IsNullOrWhiteSpace(ColorText) ? null : ColorText.Trim();
    }
    #endregion

    #region private properties
    // The font size parsed from the raw text; null for empty or out-of-range input.
    private double? ParsedFontSize
    {
        get
        {
            // Commas become dots, so "12,5" parses as 12.5.
            var text = m_fontSizeText.Trim().Replace(',', '.');
            // The range is exclusive: 4 and 100 give null, while 4.5 and 99 pass.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
                && size is > 4 and < 100 ? size : null;
        }
    }
    #endregion

    #region private functions
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Every preview-affecting property changed at once, so the preview
    // refreshes whatever single edit just happened.
    private void NotifyPreview()
    {
        foreach (var name in new[]
        {
            nameof(FontSizeText), nameof(Bold), nameof(Italic), nameof(ColorText),
            nameof(PreviewFontSize), nameof(PreviewFontWeight), nameof(PreviewFontStyle), nameof(PreviewForeground)
        })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
    #endregion

    #region fields
    private string m_fontSizeText;
    private bool m_bold;
    private bool m_italic;
    private string m_colorText;
    #endregion
}
