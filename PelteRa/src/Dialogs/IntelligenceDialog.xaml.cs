/*
 * Hosts the project's intelligence-cache controls through the globally provided intelligence
 * service: it shows the cache status, runs an online sync, and imports or exports baseline
 * bundles. Every action calls SetBusy to show the busy indicator and disable the three action
 * buttons. Failures become a line in the log instead of escaping the handler. Progress and results
 * are appended to the bound Log text. The status is re-read after an import and replaced by the
 * sync's return value.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelteRa.Models.Projects;
using PelteRa.ViewModels.Services.Intelligence;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs;

// The project's Intelligence dialog. Shows the active cache status, offers an
// optional online sync with an API key, baseline bundle import and export.
public partial class IntelligenceDialog : DialogBase, INotifyPropertyChanged
{
    #region fields
    private readonly IProject m_project;
    private readonly IIntelligenceService m_service;

    private string m_cacheStatus = string.Empty;
    private string m_log = string.Empty;
    private string m_apiKey = string.Empty;
    #endregion

    #region constructors
    /// <summary>
    /// Built with no owner window; the status is read once here, so the dialog opens showing the
    /// current cache state.
    /// </summary>
    private IntelligenceDialog(IProject project) : base(null)
    {
        InitializeComponent();

        m_project = project;
        m_service = ServiceProvider.GetGlobalService<IIntelligenceService>();

        DataContext = this;
        RefreshStatus();
    }
    #endregion

    #region properties
    public string CacheStatus
    {
        get
        {
            return m_cacheStatus;
        }
        private set
        {
            if (string.Equals(m_cacheStatus, value, StringComparison.Ordinal))
                return;

            m_cacheStatus = value;
            OnPropertyChanged();
        }
    }
    public string Log
    {
        get
        {
            return m_log;
        }
        private set
        {
            if (string.Equals(m_log, value, StringComparison.Ordinal))
                return;

            m_log = value;
            OnPropertyChanged();
        }
    }
    public string ApiKey
    {
        get
        {
            return m_apiKey;
        }
        set
        {
            if (string.Equals(m_apiKey, value, StringComparison.Ordinal))
                return;

            m_apiKey = value;
            OnPropertyChanged();
        }
    }
    #endregion

    #region private functions
    /// <summary>
    /// A failing status query puts the exception message in the status line instead of failing
    /// construction.
    /// </summary>
    private void RefreshStatus()
    {
        try
        {
            CacheStatus = m_service.CacheStatus();
        }
        catch (Exception ex)
        {
            CacheStatus = "Cache unavailable: " + ex.Message;
        }
    }
    /// <summary>
    /// Log grows by whole lines, and the text box is scrolled so the newest line stays visible.
    /// </summary>
    private void Append(string line)
    {
        Log += line + Environment.NewLine;
        LogBox.ScrollToEnd();
    }
    private void SetBusy(bool busy)
    {
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SyncButton.IsEnabled = ExportButton.IsEnabled = ImportButton.IsEnabled = !busy;
    }

    private async void OnSyncClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        // Progress<string> is created on the UI thread, so reports from the service are posted
        // back to it and Append can update the log box.
        var progress = new Progress<string>(Append);
        try
        {
            // A blank or whitespace-only key is passed as null and any other key is trimmed. The
            // sync cannot be cancelled, and its return value becomes the new status.
            CacheStatus = await m_service.SyncOnlineAsync(
                m_project, string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim(), progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Append("Sync failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select the bundle's manifest.json",
            Filter = "Bundle manifest|manifest.json|All files|*.*"
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        SetBusy(true);
        try
        {
            // The service receives the folder holding the chosen manifest, not the manifest file
            // itself.
            var count = m_service.ImportBundle(Path.GetDirectoryName(dialog.FileName)!);
            Append($"Imported {count} findings from the bundle.");
            RefreshStatus();
        }
        catch (Exception ex)
        {
            Append("Import failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    private void OnExportClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            var path = m_service.ExportBundle();
            Append("Exported signed baseline bundle to:" + Environment.NewLine + path);
        }
        catch (Exception ex)
        {
            Append("Export failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    #endregion

    #region private classes
    private sealed class IntelligenceDialogService : AutoRegisteredGlobalService<IIntelligenceDialogService>, IIntelligenceDialogService
    {
        public void Show(IProject project)
        {
            var dialog = new IntelligenceDialog(project);
            dialog.ShowDialog();
        }
    }
    #endregion
}
