/*
 * Provides a display entry for backup folders and a modal dialog that collects a name, description
 * and default/private flags for saving a view configuration. The dialog binds to itself. Each
 * property setter ignores unchanged values, runs a side-effect hook, then raises PropertyChanged.
 * A non-blank name enables OK, making the view private clears the default flag, and picking an
 * existing configuration copies its description and default flag into the form. Callers get the
 * dialog through the nested creator service, and an OK on a name that already exists must be
 * confirmed as an overwrite.
 */
using I18N.DotNet;
using PelteRa.Services.GridViewColumns;
using PelteRa.ViewModels.Common.Configuration.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
  /// <summary>
  /// A backup folder entry. Shows the timestamp held in the folder's name in the current culture's
  /// short date/time format, or the raw folder name when no timestamp can be read from it.
  /// </summary>
  public sealed class BackupEntryVM
  {
    public string FullPath { get; }
    public string Display { get; }

    internal BackupEntryVM(string fullPath)
    {
      FullPath = fullPath;
      string name = Path.GetFileName(fullPath);
      // The timestamp is the second-to-last dot-separated part of the folder name. A folder that
      // doesn't match that shape falls back to its raw name rather than breaking binding.
      string[] parts = name.Split('.');
      // A name with fewer than three dot-separated parts gives an empty stamp, which TryParseExact
      // rejects, so the raw name is shown.
      string stamp = parts.Length >= 3 ? parts[parts.Length - 2] : "";
      bool parsed = DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss_fff",
          CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime snapshot);
      Display = parsed ? snapshot.ToString("g", CultureInfo.CurrentCulture) : name;
    }
  }

  public partial class ViewConfigurationSaveDialog : DialogBase, IViewConfigurationSaveDialog, INotifyPropertyChanged
  {
    private string m_viewName;
    private string m_viewDescription;
    private bool m_isDefault;
    private bool m_isPrivate;
    private string m_selectedViewConfigurationName;

    private readonly IEnumerable<IViewConfigurationVM> m_existingViewConfigurations;

    public event PropertyChangedEventHandler PropertyChanged;

    public string ViewName
    {
      get => m_viewName;
      set
      {
        if (string.Equals(m_viewName, value, StringComparison.Ordinal)) return;
        m_viewName = value;
        OnViewNameChanged();
        OnPropertyChanged();
      }
    }


    public string ViewDescription
    {
      get => m_viewDescription;
      set
      {
        if (string.Equals(m_viewDescription, value, StringComparison.Ordinal)) return;
        m_viewDescription = value;
        OnPropertyChanged();
      }
    }


    public bool IsDefault
    {
      get => m_isDefault;
      set
      {
        if (m_isDefault == value) return;
        m_isDefault = value;
        OnPropertyChanged();
      }
    }


    public bool IsPrivate
    {
      get => m_isPrivate;
      set
      {
        if (m_isPrivate == value) return;
        m_isPrivate = value;
        // IsShared is computed from IsPrivate and has no field of its own, so its change is
        // announced here.
        OnPropertyChanged(nameof(IsShared));
        OnIsPrivateChanged();
        OnPropertyChanged();
      }
    }

    public bool IsShared
    {
      get => !IsPrivate;
      set
      {
        // Going through IsPrivate means the rule that clears IsDefault also applies when the view
        // is switched from the IsShared side.
        IsPrivate = !value;
        OnPropertyChanged();
      }
    }

    public string DialogTitle { get; }

    public IEnumerable<string> ExistingViewConfigurationNames { get; }

    public string SelectedViewConfigurationName
    {
      get => m_selectedViewConfigurationName;
      set
      {
        if (string.Equals(m_selectedViewConfigurationName, value, StringComparison.Ordinal)) return;
        m_selectedViewConfigurationName = value;
        OnSelectedViewConfigurationNameChanged();
        OnPropertyChanged();
      }
    }

    protected override bool OnOkClick()
    {
      // Contains compares names with default, case-sensitive string equality. A false result means
      // the user declined to overwrite the existing configuration.
      if (ExistingViewConfigurationNames.Contains(ViewName)
        && MessageBox.Show(
          GlobalLocalizer.Localize($"View configuration '{ViewName}' already exists. Do you want to overwrite it?"),
          GlobalLocalizer.Localize("View Configuration"),
          MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        return false;
      return true;
    }

    private ViewConfigurationSaveDialog(IEnumerable<IViewConfigurationVM> existingViewConfigurations, string title) : base(null)
    {
      InitializeComponent();
      // Starts disabled. Setting ViewName below from null to empty also runs OnViewNameChanged,
      // which keeps it disabled.
      IsOkButtonEnabled = false;

      m_existingViewConfigurations = existingViewConfigurations;
      // The Select is deferred, so the names are read again from the given sequence every time
      // they are enumerated.
      ExistingViewConfigurationNames = m_existingViewConfigurations.Select(x => x.Name);

      DialogTitle = title;
      ViewName = string.Empty;
      ViewDescription = string.Empty;

      // Set last, so bindings first read the title and the initial empty values.
      DataContext = this;
    }

    private void OnViewNameChanged()
    {
      IsOkButtonEnabled = !string.IsNullOrWhiteSpace(ViewName);
    }

    private void OnIsPrivateChanged()
    {

      if (IsPrivate)
      {
        // Goes through the property so the bound default checkbox is notified and unchecks.
        IsDefault = false;
      }
    }
    private void OnSelectedViewConfigurationNameChanged()
    {
      // A null selection leaves the description and default flag as they are.
      if (SelectedViewConfigurationName is not null)
      {
        // Expects the selected name to come from the existing configurations. First throws
        // InvalidOperationException if no configuration has that name.
        var viewConfiguration = m_existingViewConfigurations.First(vc => vc.Name == SelectedViewConfigurationName);
        ViewDescription = viewConfiguration.Description;
        IsDefault = viewConfiguration.IsDefault;
      }
    }

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }

    protected virtual void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
    {
      PropertyChanged?.Invoke(this, eventArgs);
    }

    bool? IViewConfigurationSaveDialog.ShowDialog()
    {
      // Explicit interface member, so callers holding the interface get Window's modal ShowDialog
      // and its result.
      return base.ShowDialog();
    }

    private sealed class ViewConfigurationSaveDialogCreator : AutoRegisteredGlobalService<IViewConfigurationSaveDialogCreator>, IViewConfigurationSaveDialogCreator
    {
      public IViewConfigurationSaveDialog CreateDialog(IEnumerable<IViewConfigurationVM> existingViewConfigurations, string title = null)
      {
        // A null title is replaced by the localized "Save View".
        return new ViewConfigurationSaveDialog(existingViewConfigurations, title ?? GlobalLocalizer.Localize("Save View"));
      }
    }
  }
}
