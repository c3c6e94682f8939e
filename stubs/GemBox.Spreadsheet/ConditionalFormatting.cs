// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Conditional formats of a worksheet ("cell value equals ..." rules with a fill), written to
// .xlsx and .xls through NPOI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet.ConditionalFormatting
{
    public enum ContainValueOperator
    {
        Equal = 3, // Excel comparison code
    }

    public sealed class ConditionalFormattingRuleCollection
    {
        private readonly ExcelWorksheet _sheet;
        internal readonly List<CfRule> Rules = new List<CfRule>();

        internal ConditionalFormattingRuleCollection(ExcelWorksheet sheet) { _sheet = sheet; }

        /// <summary>
        /// Adds a rule on the cells of <paramref name="range"/> (such as "H5" or "H5:H9"): the format
        /// applies when the cell value compares to <paramref name="value"/>; a string starting with
        /// '=' is a formula, any other value a constant.
        /// </summary>
        public ContainValueCondition AddContainValue(string range, ContainValueOperator @operator, object value)
        {
            if (range == null) throw new ArgumentNullException(nameof(range));
            var regions = new List<Region>();
            foreach (var part in range.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var text = part;
                if (Address.TrySplitSheet(part, out _, out var r)) text = r;
                if (!Address.TryParseRange(text, out var r1, out var c1, out var r2, out var c2))
                    throw new ArgumentException("Invalid range: " + range, nameof(range));
                regions.Add(new Region(r1, c1, r2, c2));
            }
            var rule = new CfRule
            {
                Regions = regions,
                Operator = (int)@operator,
                Formula1 = ToFormula(value),
            };
            Rules.Add(rule);
            return new ContainValueCondition(rule);
        }

        private static string ToFormula(object value)
        {
            switch (value)
            {
                case null: return "\"\"";
                case string s when s.StartsWith("=", StringComparison.Ordinal): return s.Substring(1);
                case string s: return "\"" + s.Replace("\"", "\"\"") + "\"";
                case bool b: return b ? "TRUE" : "FALSE";
                case DateTime d: return NPOI.SS.UserModel.DateUtil.GetExcelDate(d).ToString("R", CultureInfo.InvariantCulture);
                default:
                    var v = ExcelCell.Normalize(value);
                    if (v is int i) return i.ToString(CultureInfo.InvariantCulture);
                    if (v is double d2) return d2.ToString("R", CultureInfo.InvariantCulture);
                    return "\"" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\"";
            }
        }

        internal void Adjust(IndexShift shift)
        {
            foreach (var rule in Rules)
            {
                rule.Regions.RemoveAll(r => !r.Adjust(shift));
                rule.Formula1 = rule.Formula1 == null ? null : FormulaReferences.ShiftText(rule.Formula1, _sheet, _sheet, shift);
                rule.Formula2 = rule.Formula2 == null ? null : FormulaReferences.ShiftText(rule.Formula2, _sheet, _sheet, shift);
            }
            Rules.RemoveAll(r => r.Regions.Count == 0);
        }

        internal void CopyTo(ConditionalFormattingRuleCollection o)
        {
            foreach (var r in Rules) o.Rules.Add(r.Clone());
        }
    }

    public sealed class ContainValueCondition
    {
        private readonly CfRule _rule;

        internal ContainValueCondition(CfRule rule) { _rule = rule; }

        /// <summary>The format applied when the condition holds.</summary>
        public ConditionalFormattingStyle Style => new ConditionalFormattingStyle(_rule);
    }

    public sealed class ConditionalFormattingStyle
    {
        private readonly CfRule _rule;

        internal ConditionalFormattingStyle(CfRule rule) { _rule = rule; }

        public FillPattern FillPattern => new FillPattern(new DxfTarget(() => _rule.Format, s => _rule.Format = s));
    }
}

namespace GemBox.Spreadsheet.Internal
{
    /// <summary>One conditional formatting rule: "cell value (operator) formula1 [formula2]" or an expression.</summary>
    internal sealed class CfRule
    {
        internal List<Region> Regions = new List<Region>();
        internal bool IsExpression;     // false: cell value comparison
        internal int Operator;          // Excel comparison codes (3 equal, ...)
        internal string Formula1;       // without '='
        internal string Formula2;
        internal StyleData Format = StyleData.Default;
        internal bool StopIfTrue;

        internal CfRule Clone()
        {
            var c = (CfRule)MemberwiseClone();
            c.Regions = Regions.Select(r => r.Clone()).ToList();
            return c;
        }
    }
}
