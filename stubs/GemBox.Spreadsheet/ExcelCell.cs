// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A cell of a worksheet: value (string, int, double, bool, DateTime or null), formula
// (starting with '='), format.
using System;
using System.Globalization;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelCell
    {
        internal readonly ExcelWorksheet Sheet;
        internal int RowIndex;
        internal int ColumnIndex;
        internal StyleData StyleData;
        private object _value;
        private string _formula;

        internal ExcelCell(ExcelWorksheet sheet, int row, int column, StyleData style)
        {
            Sheet = sheet;
            RowIndex = row;
            ColumnIndex = column;
            StyleData = style ?? StyleData.Default;
        }

        /// <summary>Address such as "H5".</summary>
        public string Name => Address.CellName(RowIndex, ColumnIndex);

        public CellStyle Style => new CellStyle(new CellTarget(this));

        /// <summary>
        /// The value. Integers are kept as int, other numbers (decimal, float, long out of int
        /// range) as double, DateTimeOffset as DateTime; setting it removes any formula. For a
        /// formula cell read from a file it is the result Excel last computed.
        /// </summary>
        public object Value
        {
            get => _value;
            set
            {
                _formula = null;
                _value = Normalize(value);
            }
        }

        /// <summary>Formula text starting with '=' (it is added when missing); null when none.</summary>
        public string Formula
        {
            get => _formula;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    _formula = null;
                    return;
                }
                var f = value.Trim();
                _formula = f.StartsWith("=", StringComparison.Ordinal) ? f : "=" + f;
                _value = null;
            }
        }

        public CellValueType ValueType => TypeOf(_value);

        /// <summary>The value as text ("" when empty).</summary>
        public string StringValue => _value == null ? string.Empty : Convert.ToString(_value, CultureInfo.CurrentCulture);

        public int IntValue => _value == null ? 0 : Convert.ToInt32(_value, CultureInfo.CurrentCulture);

        public double DoubleValue => _value == null ? 0d : Convert.ToDouble(_value, CultureInfo.CurrentCulture);

        public void SetValue(double value) => Value = value;

        public void SetValue(int value) => Value = value;

        public void SetValue(string value) => Value = value;

        internal object RawValue => _value;

        internal string RawFormula => _formula;

        internal void SetLoaded(object value, string formula)
        {
            _value = Normalize(value);
            _formula = formula;
        }

        internal bool HasContent => _value != null || _formula != null;

        internal bool IsUsed => HasContent || !StyleData.IsDefault;

        internal void CopyContentFrom(ExcelCell source, int rowDelta, int columnDelta)
        {
            _value = source._value;
            _formula = source._formula == null ? null : FormulaReferences.Translate(source._formula, rowDelta, columnDelta);
            StyleData = source.StyleData;
        }

        internal void Clear()
        {
            _value = null;
            _formula = null;
            StyleData = StyleData.Default;
        }

        internal static CellValueType TypeOf(object v)
        {
            switch (v)
            {
                case null: return CellValueType.Null;
                case int _: return CellValueType.Int;
                case double _: return CellValueType.Double;
                case string _: return CellValueType.String;
                case bool _: return CellValueType.Bool;
                case DateTime _: return CellValueType.DateTime;
                default: return CellValueType.String;
            }
        }

        internal static object Normalize(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case int i: return i;
                case short s: return (int)s;
                case byte b: return (int)b;
                case sbyte b: return (int)b;
                case ushort u: return (int)u;
                case uint u: return u <= int.MaxValue ? (object)(int)u : (double)u;
                case long l: return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : (double)l;
                case ulong u: return u <= int.MaxValue ? (object)(int)u : (double)u;
                case double d: return d;
                case float f: return (double)f;
                case decimal m: return (double)m;
                case bool b: return b;
                case DateTime dt: return dt;
                case DateTimeOffset dto: return dto.DateTime;
                case char c: return c.ToString();
                default: return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }
    }
}
