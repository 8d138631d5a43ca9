/*
 * Saves and restores the main window's position, size and maximized state. The data lives in
 * Workspace.settings under the user's application data folder and goes through one
 * WorkspaceUserSettings instance owned by this manager. SaveWorkspaceLayout copies the window's
 * normal bounds and state into that instance and writes it out. RestoreWorkspaceLayout reloads the
 * instance and fits the saved rectangle onto the current screens. It then applies the result to
 * the window. A failed load resets the instance to defaults, so a restore then leaves the window
 * as it is. FitToScreen is static and has no side effects, so it can be called on its own with any
 * rectangles.
 */
using Utilities.DotNet.Files;
using Utilities.DotNet.Services;

using System;
using System.IO;
using System.Windows;
using System.Xml.Linq;

namespace PelteRa.Models.UserSettings.Workspace.Implementation;

public sealed class WorkspaceUserSettingsManager : AutoRegisteredGlobalService<IWorkspaceUserSettingsManager>, IWorkspaceUserSettingsManager
{
  //****************************************************************************
  public IWorkspaceUserSettings WorkspaceSettings => m_workspaceUserSettings;

  //****************************************************************************
  public IWorkspaceUserSettings LoadWorkspaceSettings()
  {
    // With no file, the instance keeps its current values, which can be a previous load or save.
    // Any read or parse failure resets it, clearing HasLayout.
    try
    {
      if (File.Exists(m_settingsFilePath))
        m_workspaceUserSettings.LoadFromXml(XDocument.Load(m_settingsFilePath));
    }
    catch (Exception)
    { m_workspaceUserSettings.Reset(); }

    return m_workspaceUserSettings;
  }

  //****************************************************************************
  public void SaveWorkspaceLayout(Window mainWindow)
  {
    bool isMaximized = mainWindow.WindowState == WindowState.Maximized;

    // When the window is maximized or minimized, its Left/Top/Width/Height do not describe the
    // normal size. RestoreBounds is used instead, so the saved size is the one to return to.
    Rect bounds = mainWindow.WindowState == WindowState.Normal
      ? new Rect(mainWindow.Left, mainWindow.Top, mainWindow.Width, mainWindow.Height)
      : mainWindow.RestoreBounds;

    // Empty, NaN or non-positive bounds, for example before the window has been laid out, leave
    // both memory and file unchanged.
    if (bounds.IsEmpty || double.IsNaN(bounds.Width) || double.IsNaN(bounds.Height) ||
      bounds.Width <= 0 || bounds.Height <= 0)
      return;

    m_workspaceUserSettings.IsMaximized = isMaximized;
    // The uint cast is reached only with a positive width, after the check above. Rounding turns
    // 1023.6 into 1024.
    m_workspaceUserSettings.Width = (uint)Math.Round(bounds.Width);
    m_workspaceUserSettings.Height = (uint)Math.Round(bounds.Height);
    m_workspaceUserSettings.Left = bounds.Left;
    m_workspaceUserSettings.Top = bounds.Top;

    // A fresh document is needed each time, because SaveToXml adds a root element and a document
    // can hold only one.
    XDocument workspaceXmlDocument = new();
    m_workspaceUserSettings.SaveToXml(workspaceXmlDocument);

    FileUtilities.EnsureFilePathIsAvailable(m_settingsFilePath);
    workspaceXmlDocument.Save(m_settingsFilePath);
  }

  //****************************************************************************
  public void RestoreWorkspaceLayout(Window mainWindow)
  {
    IWorkspaceUserSettings workspaceSettings = LoadWorkspaceSettings();

    // Without a loaded layout, the window keeps whatever placement it would use by default.
    if (!workspaceSettings.HasLayout)
      return;

    var saved = new Rect(workspaceSettings.Left, workspaceSettings.Top, workspaceSettings.Width, workspaceSettings.Height);
    var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
      SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
    Rect target = FitToScreen(saved, virtualScreen, SystemParameters.WorkArea);

    // Manual startup location makes the window use the Left and Top set below instead of its own
    // positioning.
    mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
    mainWindow.Left = target.Left;
    mainWindow.Top = target.Top;
    mainWindow.Width = target.Width;
    mainWindow.Height = target.Height;
    // The state is set after the bounds, so the rectangle above is the one the window returns to
    // when it is no longer maximized.
    mainWindow.WindowState = workspaceSettings.IsMaximized ? WindowState.Maximized : WindowState.Normal;
  }

  //****************************************************************************
  public static Rect FitToScreen(Rect saved, Rect virtualScreen, Rect primaryWorkArea)
  {
    // The size is capped to the primary work area, so a window saved on a larger monitor still
    // fits the primary screen.
    double width = Math.Min(saved.Width, primaryWorkArea.Width);
    double height = Math.Min(saved.Height, primaryWorkArea.Height);

    var target = new Rect(saved.Left, saved.Top, width, height);
    // The virtual screen spans all monitors, so this is the part of the window that would land on
    // any screen.
    Rect visible = Rect.Intersect(target, virtualScreen);

    // Less than MIN_VISIBLE on screen in either direction means the window is centred on the
    // primary work area. Example: a 1920x1040 work area at (0,0) with an 800x600 window gives
    // (560, 220).
    if (visible.IsEmpty || visible.Width < MIN_VISIBLE || visible.Height < MIN_VISIBLE)
      return new Rect(primaryWorkArea.Left + (primaryWorkArea.Width - width) / 2, primaryWorkArea.Top + (primaryWorkArea.Height - height) / 2, width, height);

    // Each edge is clamped to keep the window inside the virtual screen. Example: screen 0..1920,
    // left 1800, width 800. The visible width is 120, so the window is not centred. Left becomes
    // min(1800, 1120) = 1120. A window wider than the screen gets pinned to the screen's left
    // edge.
    double left = Math.Max(virtualScreen.Left, Math.Min(target.Left, virtualScreen.Right - width));
    double top = Math.Max(virtualScreen.Top, Math.Min(target.Top, virtualScreen.Bottom - height));
    return new Rect(left, top, width, height);
  }

  //****************************************************************************
  public WorkspaceUserSettingsManager()
  {
    string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    // Gives <ApplicationData>/PelteRa/Workspace.settings for the current user.
    m_settingsFilePath = Path.Combine(appDataFolder, APP_DATA_SUBDIRECTORY_NAME, WORKSPACE_SETTINGS_FILE_NAME);
  }

  //############################################################################
  private readonly WorkspaceUserSettings m_workspaceUserSettings = new();

  private const string APP_DATA_SUBDIRECTORY_NAME = "PelteRa";
  private const string WORKSPACE_SETTINGS_FILE_NAME = "Workspace.settings";


  private readonly string m_settingsFilePath;

  /// <summary>
  /// Minimum width and height that must overlap the screens for the saved position to be kept, in
  /// the same units as SystemParameters.
  /// </summary>
  private const double MIN_VISIBLE = 100;
}
