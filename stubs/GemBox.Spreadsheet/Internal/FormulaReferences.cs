// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal helper that moves the A1 references of formulas when rows or columns are inserted,
// deleted or copied, as Excel does.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GemBox.Spreadsheet.Internal
{
    internal static class FormulaReferences
    {
        // Optional sheet prefix, cell, optional ":cell". Not preceded by a name character, not
        // followed by one or by '(' (a function name such as LOG10).
        private static readonly Regex RefRx = new Regex(
            @"(?<![A-Za-z0-9_\.\$])(?<sheet>(?:'(?:[^']|'')+'|[A-Za-z_][A-Za-z0-9_\.]*)!)?" +
            @"(?<c1>\$?[A-Za-z]{1,3})(?<r1>\$?[0-9]{1,7})(?::(?<c2>\$?[A-Za-z]{1,3})(?<r2>\$?[0-9]{1,7}))?(?![A-Za-z0-9_\(])",
            RegexOptions.Compiled);

        /// <summary>Formula copied rowDelta rows down and columnDelta columns right: relative references move.</summary>
        internal static string Translate(string formula, int rowDelta, int columnDelta)
        {
            if (rowDelta == 0 && columnDelta == 0) return formula;
            return Rewrite(formula, m =>
            {
                var sheet = m.Groups["sheet"].Value;
                var a = MoveRelative(m.Groups["c1"].Value, m.Groups["r1"].Value, rowDelta, columnDelta);
                if (a == null) return sheet + "#REF!";
                if (!m.Groups["c2"].Success) return sheet + a;
                var b = MoveRelative(m.Groups["c2"].Value, m.Groups["r2"].Value, rowDelta, columnDelta);
                if (b == null) return sheet + "#REF!";
                return sheet + a + ":" + b;
            });
        }

        /// <summary>Applies a row/column insertion or deletion of <paramref name="target"/> to every formula of the workbook.</summary>
        internal static void Shift(ExcelFile file, ExcelWorksheet target, IndexShift shift)
        {
            foreach (var ws in file.Worksheets)
            {
                foreach (var cell in ws.AllCells)
                {
                    var f = cell.RawFormula;
                    if (f == null) continue;
                    var shifted = ShiftText(f, ws, target, shift);
                    if (!ReferenceEquals(shifted, f) && shifted != f)
                        cell.SetLoaded(cell.RawValue, shifted);
                }
                if (ws != target)
                    foreach (var rule in ws.ConditionalFormatting.Rules)
                    {
                        if (rule.Formula1 != null) rule.Formula1 = ShiftText(rule.Formula1, ws, target, shift);
                        if (rule.Formula2 != null) rule.Formula2 = ShiftText(rule.Formula2, ws, target, shift);
                    }
            }
        }

        internal static string ShiftText(string formula, ExcelWorksheet formulaSheet, ExcelWorksheet target, IndexShift shift)
        {
            return Rewrite(formula, m =>
            {
                var sheetText = m.Groups["sheet"].Value;
                if (!RefersTo(sheetText, formulaSheet, target)) return m.Value;
                int r1 = RowOf(m.Groups["r1"].Value), c1 = ColOf(m.Groups["c1"].Value);
                if (!m.Groups["c2"].Success)
                {
                    var idx = shift.IsRow ? shift.Map(r1) : shift.Map(c1);
                    if (idx < 0) return sheetText + "#REF!";
                    if (shift.IsRow) r1 = idx; else c1 = idx;
                    return sheetText + Format(m.Groups["c1"].Value, c1, m.Groups["r1"].Value, r1);
                }
                int r2 = RowOf(m.Groups["r2"].Value), c2 = ColOf(m.Groups["c2"].Value);
                var ok = shift.IsRow ? shift.MapSpan(ref r1, ref r2, Address.MaxRows) : shift.MapSpan(ref c1, ref c2, Address.MaxColumns);
                if (!ok) return sheetText + "#REF!";
                return sheetText + Format(m.Groups["c1"].Value, c1, m.Groups["r1"].Value, r1) + ":" +
                       Format(m.Groups["c2"].Value, c2, m.Groups["r2"].Value, r2);
            });
        }

        /// <summary>After a sheet is renamed, references qualified with the old name follow.</summary>
        internal static void RenameSheet(ExcelFile file, string oldName, string newName)
        {
            foreach (var ws in file.Worksheets)
                foreach (var cell in ws.AllCells)
                {
                    var f = cell.RawFormula;
                    if (f == null || f.IndexOf('!') < 0) continue;
                    var renamed = Rewrite(f, m =>
                    {
                        var s = m.Groups["sheet"].Value;
                        if (s.Length == 0 || !string.Equals(Unquote(s), oldName, StringComparison.OrdinalIgnoreCase)) return m.Value;
                        return Address.QuoteSheet(newName) + "!" + m.Value.Substring(s.Length);
                    });
                    if (renamed != f) cell.SetLoaded(cell.RawValue, renamed);
                }
        }

        private static bool RefersTo(string sheetText, ExcelWorksheet formulaSheet, ExcelWorksheet target)
        {
            if (sheetText.Length == 0) return formulaSheet == target;
            return string.Equals(Unquote(sheetText), target.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static string Unquote(string sheetText)
        {
            var s = sheetText.EndsWith("!") ? sheetText.Substring(0, sheetText.Length - 1) : sheetText;
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'') s = s.Substring(1, s.Length - 2).Replace("''", "'");
            return s;
        }

        /// <summary>Runs the replacement on the parts of the formula outside string literals.</summary>
        private static string Rewrite(string formula, MatchEvaluator evaluator)
        {
            if (string.IsNullOrEmpty(formula)) return formula;
            var parts = formula.Split('"');
            var sb = new StringBuilder();
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('"');
                sb.Append(i % 2 == 0 ? RefRx.Replace(parts[i], evaluator) : parts[i]);
            }
            return sb.ToString();
        }

        private static string MoveRelative(string colText, string rowText, int dr, int dc)
        {
            var c = ColOf(colText);
            var r = RowOf(rowText);
            if (!colText.StartsWith("$")) c += dc;
            if (!rowText.StartsWith("$")) r += dr;
            if (c < 0 || r < 0 || c >= Address.MaxColumns || r >= Address.MaxRows) return null;
            return Format(colText, c, rowText, r);
        }

        private static int ColOf(string colText) => Address.ColumnIndex(colText.TrimStart('$'));

        private static int RowOf(string rowText) => int.Parse(rowText.TrimStart('$'), CultureInfo.InvariantCulture) - 1;

        private static string Format(string colText, int c, string rowText, int r) =>
            (colText.StartsWith("$") ? "$" : "") + Address.ColumnName(c) +
            (rowText.StartsWith("$") ? "$" : "") + (r + 1).ToString(CultureInfo.InvariantCulture);
    }
}
