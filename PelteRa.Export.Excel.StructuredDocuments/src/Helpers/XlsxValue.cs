/*
 * Holds one typed cell value for the Excel export, with Kind telling which property carries the
 * value.
 */
using System;

namespace PelteRa.Export.Excel.StructuredDocuments.Helpers
{
  internal enum EXlsxValueKind
  {
    Text,
    Number,
    Boolean,
    Date,
  }

  internal readonly record struct XlsxValue
  {
    public static XlsxValue FromText(string text) => new XlsxValue { Kind = EXlsxValueKind.Text, Text = text ?? string.Empty };
    public static XlsxValue FromNumber(double number) => new XlsxValue { Kind = EXlsxValueKind.Number, Number = number };
    public static XlsxValue FromBoolean(bool value) => new XlsxValue { Kind = EXlsxValueKind.Boolean, Boolean = value };
    public static XlsxValue FromDate(DateTime date) => new XlsxValue { Kind = EXlsxValueKind.Date, Date = date };
    /// <summary>
    /// FromText turns null into an empty string, so Empty equals both FromText(null) and
    /// FromText(string.Empty).
    /// </summary>
    public static XlsxValue Empty { get => XlsxValue.FromText(string.Empty); }

    /// <summary>
    /// The factories set only the property matching Kind; the others keep their defaults, which are
    /// null.
    /// </summary>
    public EXlsxValueKind Kind { get; private init; }
    public string Text { get; private init; }
    public double? Number { get; private init; }
    public bool? Boolean { get; private init; }
    public DateTime? Date { get; private init; }
  }
}
