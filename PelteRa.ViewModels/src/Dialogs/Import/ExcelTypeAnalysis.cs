using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using PelteRa.Interop.Excel;

namespace PelteRa.ViewModels.Dialogs.Import;

/// <summary>
/// What kind of value the cells of a column hold, used by the import dialog's type detection.
/// <para>
/// Cells are the typed <see cref="ExcelCell"/>s (<see cref="ExcelCell.Kind"/> is the classification), not scanned text, so a
/// numeric cell is classified by what it is rather than by how it is rendered. Text-kind cells are classified by their text.
/// </para>
/// </summary>
public static class ExcelTypeAnalysis {
    private const int MIN_DATE_LENGTH = 6; // shortest text accepted as a date
    /// <summary>
    /// A column needs more than this many cells before it can be offered as a choice list.
    /// </summary>
    private const int MIN_CELLS_FOR_SELECTION = 10;
    /// <summary>
    /// With 100 cells, fewer than 10 distinct texts make a Selection; 10 or more do not.
    /// </summary>
    private const int MAX_DISTINCT_PERCENT = 10;

    private static readonly HashSet<string> BOOLEAN_WORDS = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "True", "False", "T", "F", "Yes", "No", "Y", "N" };

    /// <summary>
    /// Reports which column type the given cells have. A column with no cells, or only blank ones, is
    /// <see cref="EExcelImportColumnType.NotImported"/>; a column nothing more specific fits is
    /// <see cref="EExcelImportColumnType.PlainText"/>.
    /// </summary>
    public static EExcelImportColumnType InferType(IReadOnlyList<ExcelCell> cells, IFormatProvider numberFormat = null) {
        if (cells == null)
            throw new ArgumentNullException(nameof(cells));

        IFormatProvider numbers = numberFormat ?? TabularNumberFormat.For(TabularNumberFormat.DEFAULT_SEPARATOR);

        if (cells.Count == 0)
            return EExcelImportColumnType.NotImported;

        // Typed cells settle the column without trusting how the workbook renders them.
        List<ExcelCell> nonEmpty = cells.Where(c => !c.IsBlank).ToList();

        // A number cell without DecimalPlaces counts as whole; one cell with decimals makes the
        // whole column Real.
        if (nonEmpty.Count > 0 && nonEmpty.All(c => c.Kind == EExcelCellKind.Number))
            return nonEmpty.All(c => c.DecimalPlaces.GetValueOrDefault() == 0) ? EExcelImportColumnType.Integer : EExcelImportColumnType.Real;

        if (nonEmpty.Count > 0 && nonEmpty.All(c => c.Kind == EExcelCellKind.Date))
            return EExcelImportColumnType.Date;

        // Reached when every cell is blank, since the checks above need at least one non-blank
        // cell.
        if (nonEmpty.Count == 0)
            return EExcelImportColumnType.NotImported;

        List<string> values = nonEmpty.Select(c => c.Text.Trim()).ToList();

        // Numbers written as text are still numbers.
        if (values.All(v => TabularNumberFormat.IsWholeNumber(v, numbers)))
            return EExcelImportColumnType.Integer;
        // Runs after the whole-number test, so "12" and "7,654" give Integer and only columns
        // holding a fraction or an exponent reach Real.
        if (values.All(v => TabularNumberFormat.IsNumber(v, numbers)))
            return EExcelImportColumnType.Real;

        // Numbers are tested before dates so that a long digit string that might also parse as a
        // date stays numeric.
        if (values.All(v => IsDate(v)))
            return EExcelImportColumnType.Date;

        // Every cell is checked here, blanks included, so one blank cell makes the column neither
        // Boolean nor Selection.
        if (AllCheckedCells(cells, IsBooleanWord))
            return EExcelImportColumnType.Boolean;

        // Distinct texts are counted only among non-blank values but compared against every cell,
        // so the two sides are multiplied out to avoid integer division.
        if (AllCheckedCells(cells, v => v.Length > 0) && cells.Count > MIN_CELLS_FOR_SELECTION && DistinctCount(values) * 100 < cells.Count * MAX_DISTINCT_PERCENT)
            return EExcelImportColumnType.Selection;

        // Rich text wins over plain text whenever a single cell carries formatting, even if every
        // other cell is plain.
        if (cells.Any(c => c.HasRichText))
            return EExcelImportColumnType.RichText;

        return EExcelImportColumnType.PlainText;
    }

    /// <summary>
    /// The distinct non-empty texts of a column, sorted case insensitively — the Selection choices the dialog proposes.
    /// </summary>
    public static IReadOnlyList<string> SelectionChoices(IReadOnlyList<ExcelCell> cells) {
        // Case-insensitive Distinct keeps the first spelling met, so "yes" before "Yes" makes
        // "yes" the proposed choice.
        return cells.Select(c => c.Text.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>True when <paramref name="predicate"/> holds for the trimmed text of every cell.</summary>
    private static bool AllCheckedCells(IReadOnlyList<ExcelCell> cells, Func<string, bool> predicate) {
        return cells.All(c => predicate(c.Text.Trim()));
    }

    /// <summary>The count of distinct texts, case insensitive.</summary>
    private static int DistinctCount(IEnumerable<string> values) {
        return values.Distinct(StringComparer.OrdinalIgnoreCase).Count();
    }

    // A date is text of at least MIN_DATE_LENGTH characters that the invariant culture parses as one.
    private static bool IsDate(string value) {
        // The length floor keeps short texts such as "1/2" or "3.4" from being taken as dates.
        return value.Length >= MIN_DATE_LENGTH && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private static bool IsBooleanWord(string value) {
        return BOOLEAN_WORDS.Contains(value);
    }
}
