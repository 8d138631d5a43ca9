/*
 * Shows the outcome of an operation as a title, a summary and a list of log entries, with a button
 * that copies the summary and log to the clipboard. All displayed text is computed once in the
 * constructor, before InitializeComponent, so the bindings read finished values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PelteRa.Services.Configuration;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

public partial class OperationLogDialog : DialogBase
{
    #region constructors
    internal OperationLogDialog(Window? owner, string title, string summary, IReadOnlyList<string> entries) : base(owner)
    {
        Title = title;
        SummaryText = summary;
        // An empty list shows a placeholder instead of blank text; otherwise there is one entry
        // per line.
        LogText = entries.Count > 0
            ? string.Join(Environment.NewLine, entries)
            : "No remarks — clean operation.";
        // Only exactly one entry uses the singular; zero gives "0 log entries".
        EntriesCaption = entries.Count == 1 ? "1 log entry" : $"{entries.Count} log entries";

        InitializeComponent();

        DataContext = this;
    }
    #endregion

    #region properties
    public string SummaryText
    {
        get;
    }
    public string LogText
    {
        get;
    }
    public string EntriesCaption
    {
        get;
    }
    #endregion

    #region event handlers
    private void OnCopyLog(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(SummaryText + Environment.NewLine + LogText);
    }
    #endregion

    #region private classes
    private sealed class OperationLogDialogCreator : AutoRegisteredGlobalService<IOperationLogDialogCreator>, IOperationLogDialogCreator
    {
        public void ShowLog(string title, string summary, IReadOnlyList<string> entries)
        {
            // Each call opens a new modal log window over the main window.
            var dialog = new OperationLogDialog(Application.Current.MainWindow, title, summary, entries);
            dialog.ShowDialog();
        }
    }
    #endregion
}
