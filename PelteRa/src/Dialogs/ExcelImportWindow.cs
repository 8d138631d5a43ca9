/*
 * Lets the user review an Excel sheet or a decoded text file before importing it as a table. The
 * user can rename each column or set its type, including Not Imported. The window binds to an
 * ExcelImportVM and builds one preview grid column per view-model column in code. Each header
 * binds to that column's view model, and each cell binds by index into a preview row. When the
 * view model replaces Columns or PreviewRows, the grid columns are rebuilt or the list source is
 * reassigned. A registered creator service builds the window and its view model, from either
 * worksheets or a text reader.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Controls;
using PelteRa.Interop.Excel;
using PelteRa.Services.Configuration;
using PelteRa.ViewModels.Dialogs.Import;
using Utilities.DotNet.Extensions;
using Utilities.DotNet.Services;
using Utilities.DotNet.WPF.Controls;

namespace PelteRa.Dialogs
{
    public partial class ExcelImportWindow : DialogBase, IExcelImportDialog, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed width for every generated column; the header template's own minimum width is 120.
        /// </summary>
        private const double COLUMN_WIDTH = 140;

        private readonly ExcelImportVM m_viewModel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The window has no owner, and it is only built through the nested creator.
        /// </summary>
        private ExcelImportWindow(ExcelImportVM viewModel) : base(owner: null)
        {
            InitializeComponent();

            m_viewModel = viewModel;
            DataContext = viewModel;
            BuildColumns();
            PreviewList.ItemsSource = m_viewModel.PreviewRows;

            // The grid columns are built in code, so they must be rebuilt whenever the view model
            // replaces Columns; PreviewRows is reassigned because the list binds to it only once in
            // XAML.
            m_viewModel.PropertyChanged += (_, e) =>
            {
                if ( e.PropertyName == nameof(ExcelImportVM.PreviewRows) )
                {
                    PreviewList.ItemsSource = m_viewModel.PreviewRows;
                }
                else if ( e.PropertyName == nameof(ExcelImportVM.Columns) )
                {
                    // Clearing first keeps a rebuild from appending a second set of columns after
                    // the old ones.
                    PreviewGrid.Columns.Clear();
                    BuildColumns();
                }
            };
        }

        /// <summary>What the user decided; alternative to ShowDialog's bool on a created dialog.</summary>
        public ExcelImportChoices Choices => m_viewModel.GetChoices();

        bool? IExcelImportDialog.ShowDialog() => base.ShowDialog();

        protected override bool OnOkClick()
        {
            // Importing zero columns would create an attribute-less table - say so instead.
            if (!m_viewModel.CanImport)
            {
                System.Windows.MessageBox.Show("Every column is set to Not Imported, so there would be nothing to import.",
                                               "Import Table", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// One header box (name + type, each with its validation problem as the tooltip) and one cell template per column.
        /// Built in code because the columns differ by spreadsheet.
        /// </summary>
        private void BuildColumns()
        {
            // Column i gets the i-th column view model as its header and a cell template bound to
            // index i of each preview row, so the order of columns must match the order of cells
            // in a row.
            for (int i = 0; i < m_viewModel.Columns.Count; i++)
            {
                PreviewGrid.Columns.Add(new GridViewColumn
                {
                    Width = COLUMN_WIDTH,
                    HeaderTemplate = BuildHeaderTemplate(),
                    Header = m_viewModel.Columns[i],
                    CellTemplate = BuildCellTemplate( i )
                });
            }
        }

        /// <summary>
        /// Parsed anew for each column, so no header shares a template instance. The vm prefix
        /// resolves ExcelImportColumnVM through the PelteRa.ViewModels assembly name, and the parse
        /// fails if that assembly cannot be found under that name.
        /// </summary>
        private static DataTemplate BuildHeaderTemplate()
        {
            return (DataTemplate) XamlReader.Parse(
                @"<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                              xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                              xmlns:sys='clr-namespace:System;assembly=mscorlib'
                              xmlns:vm='clr-namespace:PelteRa.ViewModels.Dialogs.Import;assembly=PelteRa.ViewModels'>
                    <StackPanel MinWidth='120'>
                        <TextBox Text='{Binding Name, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged, ValidatesOnNotifyDataErrors=True}'
                                 FontWeight='Bold' ToolTip='{Binding NameError}'/>
                        <!-- Every attribute type, plus Not Imported. The warning brush and the tooltip
                             carry the type-level validation the spec asks for when values would not convert. -->
                        <ComboBox ItemsSource='{Binding Source={x:Static vm:ExcelImportColumnVM.AvailableTypes}}'
                                  SelectedValue='{Binding Type, Mode=TwoWay}' Margin='0,3,0,0'
                                  ToolTip='{Binding TypeWarning}'>
                            <ComboBox.Style>
                                <Style TargetType='ComboBox'>
                                    <Style.Triggers>
                                        <DataTrigger Binding='{Binding HasTypeWarning}' Value='True'>
                                            <Setter Property='BorderBrush' Value='DarkOrange'/>
                                            <Setter Property='BorderThickness' Value='2'/>
                                        </DataTrigger>
                                    </Style.Triggers>
                                </Style>
                            </ComboBox.Style>
                        </ComboBox>
                    </StackPanel>
                </DataTemplate>" );
        }

        private static DataTemplate BuildCellTemplate(int columnIndex)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // For columnIndex 2, the path [2].DisplayText reads the third cell of whichever
            // preview row the list item holds.
            text.SetBinding(TextBlock.TextProperty, new Binding($"[{columnIndex}].DisplayText"));
            text.SetBinding(FrameworkElement.ToolTipProperty, new Binding($"[{columnIndex}].Problem"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);

            // Show not-imported cells greyed and bad values in red.
            var notImported = new DataTrigger
            {
                Binding = new Binding($"[{columnIndex}].IsImported"),
                Value = false
            };

            notImported.Setters.Add(new Setter(TextBlock.ForegroundProperty, SystemColors.GrayTextBrush));

            var invalid = new DataTrigger
            {
                Binding = new Binding($"[{columnIndex}].HasProblem"),
                Value = true
            };

            invalid.Setters.Add(new Setter(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Firebrick));

            var style = new Style(typeof(TextBlock));
            // When several triggers set the same property, WPF applies the one added last, so a
            // cell that is both not imported and invalid shows grey rather than red.
            style.Triggers.Add(invalid);
            style.Triggers.Add(notImported);

            text.SetValue(FrameworkElement.StyleProperty, style);

            return new DataTemplate { VisualTree = text };
        }

        /// <summary>
        /// Registered as the global IExcelImportDialogCreator, and it is the only way to build the
        /// window.
        /// </summary>
        private sealed class ExcelImportDialogCreator : AutoRegisteredGlobalService<IExcelImportDialogCreator>, IExcelImportDialogCreator
        {
            public IExcelImportDialog CreateDialog(string fileName, IReadOnlyList<ExcelSheet> worksheets)
            {
                return new ExcelImportWindow(new ExcelImportVM(fileName, worksheets));
            }

            /// <summary>
            /// Covers text input: readText decodes the file with a chosen encoding, and
            /// detectedEncoding may be null.
            /// </summary>
            public IExcelImportDialog CreateDialog(string fileName, Func<Encoding, string> readText, string detectedEncoding = null)
            {
                return new ExcelImportWindow(new ExcelImportVM(fileName, readText, detectedEncoding));
            }
        }
    }
}
