/*
 * Which rows an export covers: all, filtered, or selected.
 */
namespace PelteRa.ViewModels.Export;

public enum EExportRowScope
{
    All,
    Filtered,
    Selected
}
