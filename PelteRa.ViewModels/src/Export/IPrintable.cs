/*
 * Implemented by objects that offer a print action.
 */
namespace PelteRa.ViewModels.Export;

public interface IPrintable
{
    void Print();
}
