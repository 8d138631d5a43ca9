/*
 * Shows the errors from the global error collector in a list that the user can filter by severity.
 * A filter on the collection's default view hides any severity whose Show flag is off. Each change
 * to the collector's collection refreshes the view and re-announces the three per-severity counts.
 * An added item also makes the pane visible. A command sends the user to the location of a chosen
 * item.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using Utilities.DotNet.Collections.Observables;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Commands;

using PelteRa.ViewModels.Services.Errors;
using PelteRa.Models.Issues;

namespace PelteRa.ViewModels.ToolPanes.Errors
{
    public sealed class ErrorsListVM : ToolPaneVM
    {
        #region Constructors

        public ErrorsListVM(WorkspaceVM workspace)
        : base(workspace)
        {
            // Get error manager service
            m_modelErrorManager = ServiceProvider.GetGlobalService<IErrorCollector>();

            // Setup filter.
            ICollectionView? collection = CollectionViewSource.GetDefaultView(Errors);
            // Bindings to Errors use this same default view, so the filter applies to the
            // displayed list; the view is refreshed by hand later because the filter is not re-run
            // on its own when the flags change.
            collection.Filter = ErrorsFilter;

            // Setup commands.
            GoToErrorCommand = new DelegateCommand<IErrorInfo?>(GoToError);

            // Any add, remove or reset in the collector updates the counts and re-filters the
            // view.
            m_modelErrorManager.Errors.CollectionChanged += OnErrorsCollectionChangedEvent;
        }

        #endregion

        #region Private Functions

        private static void GoToError(IErrorInfo? errorInfo)
        {
            // The command parameter is null when no item is chosen; that case does nothing.
            if (errorInfo == null)
                return;

            errorInfo.GoToError();
        }

        private void OnErrorsCollectionChangedEvent(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // The counts are computed on each read, so raising these notifications is what makes
            // bound labels read them again.
            OnPropertyChanged(nameof(ErrorsCount));
            OnPropertyChanged(nameof(WarningsCount));
            OnPropertyChanged(nameof(InfosCount));

            CollectionViewSource.GetDefaultView(Errors).Refresh();

            // Only additions bring the pane into view; removals and resets leave IsVisible as it
            // is.
            if (e.Action == NotifyCollectionChangedAction.Add)
                IsVisible = true;
        }

        private void OnShowInfosChanged()
        {
            // Toggling a flag changes the filter's answer without changing the collection, so the
            // view must be re-filtered.
            CollectionViewSource.GetDefaultView(Errors).Refresh();
        }

        private void OnShowWarningsChanged()
        {
            CollectionViewSource.GetDefaultView(Errors).Refresh();
        }

        private void OnShowErrorsChanged()
        {
            CollectionViewSource.GetDefaultView(Errors).Refresh();
        }

        private bool ErrorsFilter(object item)
        {
            IErrorInfo? errorInfo = item as IErrorInfo;
            // Items that are not IErrorInfo are always hidden.
            if (errorInfo == null)
                return false;

            // An item shows only if its own severity is enabled: a Warning with ShowWarnings false
            // stays hidden even while ShowErrors is true, and any severity other than these three
            // never shows.
            return (((errorInfo.Severity == EIssueSeverity.Info) && ShowInfos) ||
                   ((errorInfo.Severity == EIssueSeverity.Warning) && ShowWarnings) ||
                   ((errorInfo.Severity == EIssueSeverity.Error) && ShowErrors));
        }

        #endregion

        #region Public Properties

        public override string Title { get { return "Errors"; } }

        public override string ContentId { get { return Title; } }

        public IObservableReadOnlyCollection<IErrorInfo> Errors { get { return m_modelErrorManager.Errors; } }

        public bool ShowErrors
        {
            get { return m_showErrors; }
            set
            {
                // Setting the same value returns early, so no refresh and no notification happen.
                if (m_showErrors == value)
                    return;

                m_showErrors = value;

                OnShowErrorsChanged();
                OnPropertyChanged(nameof(ShowErrors));
            }
        }

        public bool ShowWarnings
        {
            get { return m_showWarnings; }
            set
            {
                if (m_showWarnings == value)
                    return;

                m_showWarnings = value;

                OnShowWarningsChanged();
                OnPropertyChanged(nameof(ShowWarnings));
            }
        }

        public bool ShowInfos
        {
            get { return m_showInfos; }
            set
            {
                if (m_showInfos == value)
                    return;

                m_showInfos = value;

                OnShowInfosChanged();
                OnPropertyChanged(nameof(ShowInfos));
            }
        }

        /// <summary>
        /// Counts cover the whole collection, not the filtered view: three errors hidden by
        /// ShowErrors=false still count as 3.
        /// </summary>
        public int ErrorsCount { get => Errors.Count(e => e.Severity == EIssueSeverity.Error); }

        public int WarningsCount { get => Errors.Count(e => e.Severity == EIssueSeverity.Warning); }

        public int InfosCount { get => Errors.Count(e => e.Severity == EIssueSeverity.Info); }

        #endregion

        #region Commands

        public ICommand GoToErrorCommand { get; }

        #endregion

        #region Private Properties

        /// <summary>
        /// All three flags start true, so every item is visible at first.
        /// </summary>
        private bool m_showErrors = true;

        private bool m_showWarnings = true;

        private bool m_showInfos = true;

        private readonly IErrorCollector m_modelErrorManager;

        #endregion
    }
}
