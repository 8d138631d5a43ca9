using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelteRa.Services.FileIcons;

/// <summary>
/// The small icon the Windows shell shows for a file of a given extension.
/// </summary>
internal static class ShellFileIconProvider
{
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>
    /// One icon per extension (case-insensitive), a missing one remembered as null.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> s_icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The shell's icon for the extension of <paramref name="filePath"/>, or null when the shell
    /// gives none. The file itself is not read: the extension alone decides.
    /// </summary>
    public static ImageSource? GetIcon(string filePath)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        return s_icons.GetOrAdd(Path.GetExtension(filePath), LoadIcon);
    }

    private static ImageSource? LoadIcon(string extension)
    {
        var info = new SHFILEINFO();
        // With SHGFI_USEFILEATTRIBUTES the name needs not exist; "file" plus the extension asks
        // for the icon registered for that extension.
        SHGetFileInfo("file" + extension, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(),
            SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
        if (info.hIcon == IntPtr.Zero)
            return null;

        try
        {
            BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen, so the cached icon can be shown from any thread.
            icon.Freeze();
            return icon;
        }
        finally
        {
            DestroyIcon(info.hIcon);
        }
    }
}
