/*
 * Describes a worksheet import: the chosen columns with index, name, data type and optional
 * choices, plus header flag and decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteRa.Interop.Excel;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.ViewModels.Dialogs.Import;

namespace PelteRa.Services.Configuration {

    public sealed record ExcelImportColumnChoice(
        int Index,
        string Name,
        EAttributeDataType Type,
        IReadOnlyList<string>? Choices = null);

    public sealed record ExcelImportChoices(
        IReadOnlyList<ExcelImportColumnChoice> Columns,
        bool FirstRowIsHeader,
        ExcelSheet Worksheet,
        char DecimalSeparator = '.') {

        /// <summary>
        /// Rebuilt from DecimalSeparator on every access, so number parsing follows the chosen
        /// separator.
        /// </summary>
        public IFormatProvider NumberFormat => TabularNumberFormat.For(DecimalSeparator);

        /// <summary>
        /// Both lists keep the order of Columns, so ColumnNames[i] and ColumnIndices[i] refer to
        /// the same column.
        /// </summary>
        public IReadOnlyList<string> ColumnNames => Columns.Select(c => c.Name).ToList();

        public IReadOnlyList<int> ColumnIndices => Columns.Select(c => c.Index).ToList();

    }

}
