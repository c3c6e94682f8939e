// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal helper giving the text a cell shows (number formats applied through NPOI's
// DataFormatter), for PDF output and AutoFit.
using System;
using System.Globalization;
using NPOI.SS.UserModel;

namespace GemBox.Spreadsheet.Internal
{
    internal static class ValueFormatter
    {
        [ThreadStatic] private static DataFormatter _formatter;
        [ThreadStatic] private static CultureInfo _culture;

        private static DataFormatter Formatter
        {
            get
            {
                var culture = CultureInfo.CurrentCulture;
                if (_formatter == null || !Equals(_culture, culture))
                {
                    _formatter = new DataFormatter(culture);
                    _culture = culture;
                }
                return _formatter;
            }
        }

        internal static string Format(ExcelCell cell) => Format(cell.RawValue, cell.StyleData);

        internal static string Format(object value, StyleData style)
        {
            switch (value)
            {
                case null: return string.Empty;
                case string s: return s;
                case bool b: return b ? "TRUE" : "FALSE";
                case DateTime dt:
                    {
                        var fmt = style.NumberFormat;
                        if (string.IsNullOrEmpty(fmt) || fmt == "General")
                            fmt = dt.TimeOfDay == TimeSpan.Zero ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
                        return FormatNumber(DateUtil.GetExcelDate(dt), fmt);
                    }
                case int i: return FormatNumber(i, style.NumberFormat);
                case double d: return FormatNumber(d, style.NumberFormat);
                default: return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        internal static string FormatNumber(double value, string format)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "#NUM!";
            if (string.IsNullOrEmpty(format)) format = "General";
            try
            {
                var index = BuiltinFormats.GetBuiltinFormat(format);
                return Formatter.FormatRawCellContents(value, index >= 0 ? index : 164, format);
            }
            catch (Exception)
            {
                return value.ToString("G15", CultureInfo.CurrentCulture);
            }
        }

        internal static bool IsNumber(object value) => value is int || value is double || value is DateTime;
    }
}
