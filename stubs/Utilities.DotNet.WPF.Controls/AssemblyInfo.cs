// Replacement standing in for the Utilities.DotNet library (WPF controls), written from its callers in this repository.

using System.Windows;

// The default style of DialogBase is in Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
