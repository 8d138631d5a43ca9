/*
 * Shows a modal dialog where the user picks which rows an Excel export covers, before the save
 * location is chosen. The creator service builds the dialog over the application's main window
 * from an export request. The request supplies the title text, the view name and the row-scope
 * choices. The chosen scope is bound through SelectedRowScope and is copied into Result only when
 * OK is handled. The creator returns that Result, or null when the dialog does not end with a true
 * result.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Export;
using Utilities.DotNet.Extensions;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
    public partial class ExcelExportOptionsDialog : DialogBase, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string DialogTitle { get; }
        public string Description { get; }
        public string ColumnsDescription { get; }
        public IReadOnlyList<ExportRowScopeChoice> RowScopeChoices { get; }

        /// <summary>
        /// Bound to the row-scope selector; the constructor seeds it from the request's initial
        /// scope.
        /// </summary>
        public ExportRowScopeChoice SelectedRowScope
        {
            get => m_selectedRowScope;
            set
            {
                if (m_selectedRowScope == value) return;
                Set(ref m_selectedRowScope, value);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedRowScope)));
            }
        }
        private ExportRowScopeChoice m_selectedRowScope;

        /// <summary>
        /// Stays null until OnOkClick runs, so a cancelled dialog never carries a result.
        /// </summary>
        public ExcelExportDialogResult Result
        {
            get => m_result;
            private set
            {
                if (m_result == value) return;
                m_result = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Result)));
            }
        }
        private ExcelExportDialogResult m_result;

        internal ExcelExportOptionsDialog(Window owner, ExcelExportDialogRequest request) : base(owner)
        {
            DialogTitle = "Export as Excel — " + request.DocumentTitle;
            Description = "Choose what the workbook covers; the file location is asked next.";

            // For example, an ActiveViewName of Costs gives "the 'Costs' view", and a null view
            // name gives "the current layout".
            ColumnsDescription = request.ActiveViewName != null
                ? "the '" + request.ActiveViewName + "' view"
                : "the current layout";

            RowScopeChoices = request.RowScope.Choices;
            // First throws if no choice has the request's initial scope, so the request must list
            // that scope among its choices. The backing field is written directly because no
            // binding exists yet before InitializeComponent.
            this.m_selectedRowScope = this.RowScopeChoices.First( c => c.Scope == request.RowScope.Initial );

            InitializeComponent();

            // The dialog binds to its own properties, not to a separate view model.
            this.DataContext = this;
        }

        protected override bool OnOkClick()
        {
            Result = new ExcelExportDialogResult( SelectedRowScope.Scope );
            return true;
        }

        /// <summary>
        /// Compares with the type's default equality and raises PropertyChanged under the calling
        /// member's name only when the value actually changes.
        /// </summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if ( EqualityComparer<T>.Default.Equals(field, value) )
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Registered as the global IExcelExportOptionsDialogCreator, so callers obtain the dialog
        /// through the service rather than the internal constructor.
        /// </summary>
        private sealed class ExcelExportOptionsDialogCreator : AutoRegisteredGlobalService<IExcelExportOptionsDialogCreator>, IExcelExportOptionsDialogCreator
        {
            public ExcelExportDialogResult ShowDialog(ExcelExportDialogRequest request)
            {
                var dialog = new ExcelExportOptionsDialog(System.Windows.Application.Current.MainWindow, request);

                // GetValueOrDefault turns a null ShowDialog result into false, so both a cancel
                // and a close without a result return null.
                if ( ! dialog.ShowDialog().GetValueOrDefault() )
                {
                    return null;
                }

                return dialog.Result;
            }
        }
    }
}
