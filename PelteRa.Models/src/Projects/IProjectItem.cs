/*
 * Base for anything in a project: a settable name, a settable optional container, full and
 * project-relative paths, and an observable issue list.
 */
using PelteRa.Models.Issues;
using System.ComponentModel;
using Utilities.DotNet.Collections.Observables;

namespace PelteRa.Models.Projects
{
    public interface IProjectItem : INotifyPropertyChanged, IDisposable
    {
        // To support opening project with another name
        string Name { get; set; }

        IProjectItemContainer? Container { get; set; }


        string FullPath { get; }

        string ProjectRelativePath { get; }


        IObservableReadOnlyCollection<IIssueInfo> Issues { get; }
    }
}
