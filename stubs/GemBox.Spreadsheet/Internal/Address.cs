// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal helper for A1 addresses.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace GemBox.Spreadsheet.Internal
{
    internal static class Address
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;

        internal static string ColumnName(int column)
        {
            if (column < 0) throw new ArgumentOutOfRangeException(nameof(column));
            var sb = new StringBuilder();
            var n = column + 1;
            while (n > 0)
            {
                var rem = (n - 1) % 26;
                sb.Insert(0, (char)('A' + rem));
                n = (n - 1) / 26;
            }
            return sb.ToString();
        }

        internal static int ColumnIndex(string letters)
        {
            var n = 0;
            foreach (var ch in letters.ToUpperInvariant())
            {
                if (ch < 'A' || ch > 'Z') throw new ArgumentException("Bad column name: " + letters);
                n = n * 26 + (ch - 'A' + 1);
            }
            return n - 1;
        }

        internal static string CellName(int row, int column) => ColumnName(column) + (row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        internal static string AbsoluteRange(int r1, int c1, int r2, int c2)
        {
            var a = "$" + ColumnName(c1) + "$" + (r1 + 1);
            if (r1 == r2 && c1 == c2) return a;
            return a + ":$" + ColumnName(c2) + "$" + (r2 + 1);
        }

        internal static string RelativeRange(int r1, int c1, int r2, int c2)
        {
            var a = CellName(r1, c1);
            if (r1 == r2 && c1 == c2) return a;
            return a + ":" + CellName(r2, c2);
        }

        private static readonly Regex CellRx = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$", RegexOptions.Compiled);

        internal static bool TryParseCell(string text, out int row, out int column)
        {
            row = column = -1;
            var m = CellRx.Match(text.Trim());
            if (!m.Success) return false;
            column = ColumnIndex(m.Groups[1].Value);
            row = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) - 1;
            return row >= 0 && row < MaxRows && column < MaxColumns;
        }

        /// <summary>Parses "A1", "A1:B3", "$A$1:$B$3", "A:B" or "1:3".</summary>
        internal static bool TryParseRange(string text, out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = -1;
            var parts = text.Trim().Split(':');
            if (parts.Length == 1)
            {
                if (!TryParseCell(parts[0], out r1, out c1)) return false;
                r2 = r1; c2 = c1;
                return true;
            }
            if (parts.Length != 2) return false;
            if (TryParseCell(parts[0], out r1, out c1) && TryParseCell(parts[1], out r2, out c2))
            {
                Order(ref r1, ref r2); Order(ref c1, ref c2);
                return true;
            }
            var a = parts[0].Replace("$", ""); var b = parts[1].Replace("$", "");
            if (Regex.IsMatch(a, "^[A-Za-z]{1,3}$") && Regex.IsMatch(b, "^[A-Za-z]{1,3}$"))
            {
                r1 = 0; r2 = MaxRows - 1; c1 = ColumnIndex(a); c2 = ColumnIndex(b);
                Order(ref c1, ref c2);
                return true;
            }
            if (Regex.IsMatch(a, @"^\d+$") && Regex.IsMatch(b, @"^\d+$"))
            {
                c1 = 0; c2 = MaxColumns - 1; r1 = int.Parse(a) - 1; r2 = int.Parse(b) - 1;
                Order(ref r1, ref r2);
                return r1 >= 0;
            }
            return false;
        }

        /// <summary>Splits "'My sheet'!$A$1:$B$2" into sheet name and range text.</summary>
        internal static bool TrySplitSheet(string reference, out string sheet, out string range)
        {
            sheet = null; range = reference?.Trim();
            if (string.IsNullOrEmpty(range)) return false;
            var bang = range.LastIndexOf('!');
            if (bang < 0) return true;
            var s = range.Substring(0, bang);
            range = range.Substring(bang + 1);
            if (s.StartsWith("'") && s.EndsWith("'") && s.Length >= 2)
                s = s.Substring(1, s.Length - 2).Replace("''", "'");
            sheet = s;
            return true;
        }

        internal static string QuoteSheet(string name)
        {
            if (Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_\.]*$") && !Regex.IsMatch(name, @"^[A-Za-z]{1,3}\d+$"))
                return name;
            return "'" + name.Replace("'", "''") + "'";
        }

        private static void Order(ref int a, ref int b)
        {
            if (a > b) { var t = a; a = b; b = t; }
        }
    }

    internal static class Palette
    {
        internal static byte[] LegacyRgb(int index)
        {
            var hash = NPOI.HSSF.Util.HSSFColor.GetIndexHash();
            if (hash.TryGetValue(index, out var c))
                return c.GetTriplet();
            return new byte[] { 0, 0, 0 };
        }
    }
}
