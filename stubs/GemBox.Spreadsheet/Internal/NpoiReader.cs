// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal reader that fills the in-memory workbook from an NPOI workbook (.xlsx through XSSF,
// .xls through HSSF).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace GemBox.Spreadsheet.Internal
{
    internal static class NpoiReader
    {
        internal static void Read(ExcelFile file, Stream input, bool xlsRequested)
        {
            var ms = new MemoryStream();
            input.CopyTo(ms);
            var bytes = ms.ToArray();
            IWorkbook wb;
            if (bytes.Length >= 4 && bytes[0] == 0x50 && bytes[1] == 0x4B)
                wb = new XSSFWorkbook(new MemoryStream(bytes));
            else if (bytes.Length >= 8 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
                wb = new HSSFWorkbook(new MemoryStream(bytes));
            else
                throw new InvalidDataException(xlsRequested
                    ? "The stream is not an .xls (BIFF8) workbook."
                    : "The stream is not an .xlsx (Office Open XML) workbook.");

            var reader = new Reader(wb);
            for (var i = 0; i < wb.NumberOfSheets; i++)
                reader.ReadSheet(file, wb.GetSheetAt(i));
            reader.ReadNames(file);

            if (wb.NumberOfSheets > 0)
                file.Worksheets.ActiveIndex = Math.Min(Math.Max(0, wb.ActiveSheetIndex), wb.NumberOfSheets - 1);

            // Only the title is taken from the document properties in this stub, while GemBox also
            // loads the other built-in properties of a workbook.
            string title = null;
            if (wb is XSSFWorkbook x) title = x.GetProperties()?.CoreProperties?.Title;
            else if (wb is HSSFWorkbook h) title = h.SummaryInformation?.Title;
            if (!string.IsNullOrEmpty(title))
                file.DocumentProperties.BuiltIn[BuiltInDocumentProperties.Title] = title;
        }

        private sealed class Reader
        {
            private readonly IWorkbook _wb;
            private readonly Dictionary<short, StyleData> _styles = new Dictionary<short, StyleData>();

            internal Reader(IWorkbook wb) { _wb = wb; }

            internal void ReadSheet(ExcelFile file, ISheet s)
            {
                var ws = file.Worksheets.AddLoaded(s.SheetName);
                ws.DefaultRowHeight = s.DefaultRowHeight > 0 ? s.DefaultRowHeight : 300;
                var npoiDefaultWidth = (int)(s.DefaultColumnWidth * 256);
                ws.DefaultColumnWidth = s.DefaultColumnWidth <= 0 || Math.Abs(s.DefaultColumnWidth - 8) < 0.01
                    ? 2340
                    : (int)Math.Round((s.DefaultColumnWidth + 0.71) * 256);

                var maxCol = -1;
                var rows = s.GetRowEnumerator();
                while (rows.MoveNext())
                {
                    var r = (IRow)rows.Current;
                    var row = ws.GetRow(r.RowNum, true);
                    if (r.Height >= 0 && r.Height != s.DefaultRowHeight) row.HeightTwips = r.Height;
                    if (r.ZeroHeight) row.HiddenRow = true;
                    if (r.IsFormatted && r.RowStyle != null) row.RowStyle = Style(r.RowStyle);
                    foreach (var c in r.Cells)
                    {
                        if (c == null) continue;
                        maxCol = Math.Max(maxCol, c.ColumnIndex);
                        var cell = ws.GetCell(r.RowNum, c.ColumnIndex, true);
                        cell.StyleData = c.CellStyle != null ? Style(c.CellStyle) : StyleData.Default;
                        ReadValue(c, cell);
                    }
                }

                ReadColumns(ws, s, maxCol, npoiDefaultWidth);

                for (var k = 0; k < s.NumMergedRegions; k++)
                {
                    var m = s.GetMergedRegion(k);
                    if (m != null && (m.FirstRow != m.LastRow || m.FirstColumn != m.LastColumn))
                        ws.Merges.Add(new Region(m.FirstRow, m.FirstColumn, m.LastRow, m.LastColumn));
                }

                ReadPrintSettings(ws, s);
                ReadConditionalFormats(ws, s);
                ws.Protected = s.Protect;
            }

            private void ReadValue(ICell c, ExcelCell cell)
            {
                try
                {
                    switch (c.CellType)
                    {
                        case CellType.Formula:
                            string formula = null;
                            try { formula = "=" + c.CellFormula; } catch (Exception) { }
                            cell.SetLoaded(Cached(c), formula);
                            break;
                        default:
                            cell.SetLoaded(Plain(c, c.CellType), null);
                            break;
                    }
                }
                catch (Exception)
                {
                    // Unreadable value: the cell keeps its format only.
                }
            }

            private static object Cached(ICell c)
            {
                try { return Plain(c, c.CachedFormulaResultType); }
                catch (Exception) { return null; }
            }

            private static object Plain(ICell c, CellType type)
            {
                switch (type)
                {
                    case CellType.Numeric:
                        if (DateUtil.IsCellDateFormatted(c))
                            return c.DateCellValue;
                        return Number(c.NumericCellValue);
                    case CellType.String:
                        return c.StringCellValue;
                    case CellType.Boolean:
                        return c.BooleanCellValue;
                    case CellType.Error:
                        return FormulaError.ForInt(c.ErrorCellValue).String;
                    default:
                        return null;
                }
            }

            /// <summary>Whole numbers come back as int, others as double.</summary>
            private static object Number(double d)
            {
                if (d >= int.MinValue && d <= int.MaxValue && Math.Floor(d) == d) return (int)d;
                return d;
            }

            private void ReadColumns(ExcelWorksheet ws, ISheet s, int maxCol, int npoiDefaultWidth)
            {
                // Column settings are read up to the last used column, and at most to the 256th
                // (a definition covering the rest of an .xlsx sheet would otherwise create
                // thousands of columns).
                var last = Math.Max(maxCol, s is HSSFSheet ? 255 : -1);
                if (s is XSSFSheet xs)
                {
                    var cols = xs.GetCTWorksheet().cols;
                    if (cols != null)
                        foreach (var group in cols)
                            if (group?.col != null)
                                foreach (var col in group.col)
                                    last = Math.Max(last, Math.Min((int)Math.Min(col.max, (uint)Address.MaxColumns) - 1, Math.Max(maxCol, 255)));
                }
                for (var i = 0; i <= last && i < Address.MaxColumns; i++)
                {
                    var width = (int)s.GetColumnWidth(i);
                    var hidden = s.IsColumnHidden(i);
                    ICellStyle style = null;
                    try { style = s.GetColumnStyle(i); } catch (Exception) { }
                    var sd = style != null ? Style(style) : null;
                    if (sd != null && sd.IsDefault) sd = null;
                    if (width == npoiDefaultWidth && !hidden && sd == null) continue;
                    var col = ws.GetColumn(i, true);
                    if (width != npoiDefaultWidth) col.Width256 = width;
                    col.HiddenColumn = hidden;
                    col.ColumnStyle = sd;
                }
            }

            private static void ReadPrintSettings(ExcelWorksheet ws, ISheet s)
            {
                var po = ws.PrintOptions;
                var ps = s.PrintSetup;
                po.Portrait = !ps.Landscape;
                if (ps.PaperSize > 0) po.PaperSize = ps.PaperSize;
                po.SetScaleRaw(ps.Scale);
                po.FitToPage = s.FitToPage;
                if (s.FitToPage)
                {
                    po.SetFitWidthRaw(ps.FitWidth);
                    po.FitWorksheetHeightToPages = ps.FitHeight;
                }
                po.TopMargin = s.GetMargin(MarginType.TopMargin);
                po.BottomMargin = s.GetMargin(MarginType.BottomMargin);
                po.LeftMargin = s.GetMargin(MarginType.LeftMargin);
                po.RightMargin = s.GetMargin(MarginType.RightMargin);
                po.HeaderMargin = s.GetMargin(MarginType.HeaderMargin);
                po.FooterMargin = s.GetMargin(MarginType.FooterMargin);
                po.VerticalCentered = s.VerticallyCenter;
                po.HorizontalCentered = s.HorizontallyCenter;

                try
                {
                    var rr = s.RepeatingRows;
                    if (rr != null && rr.FirstRow >= 0)
                    {
                        ws.PrintTitleFirstRow = rr.FirstRow;
                        ws.PrintTitleLastRow = Math.Max(rr.FirstRow, rr.LastRow);
                    }
                }
                catch (Exception) { }

                foreach (var b in s.RowBreaks ?? new int[0])
                    if (b + 1 > 0 && b + 1 < Address.MaxRows) ws.HorizontalPageBreaks.Add(b + 1);

                var hf = ws.HeadersFooters.DefaultPage;
                if (s.Footer != null)
                {
                    hf.Footer.LeftSection.Content = s.Footer.Left ?? "";
                    hf.Footer.CenterSection.Content = s.Footer.Center ?? "";
                    hf.Footer.RightSection.Content = s.Footer.Right ?? "";
                }
                if (s.Header != null)
                {
                    hf.Header.LeftSection.Content = s.Header.Left ?? "";
                    hf.Header.CenterSection.Content = s.Header.Center ?? "";
                    hf.Header.RightSection.Content = s.Header.Right ?? "";
                }
            }

            private void ReadConditionalFormats(ExcelWorksheet ws, ISheet s)
            {
                var scf = s.SheetConditionalFormatting;
                for (var k = 0; k < scf.NumConditionalFormattings; k++)
                {
                    try
                    {
                        var cf = scf.GetConditionalFormattingAt(k);
                        var regions = cf.GetFormattingRanges()
                            .Select(a => new Region(a.FirstRow, a.FirstColumn, a.LastRow, a.LastColumn)).ToList();
                        for (var j = 0; j < cf.NumberOfRules; j++)
                        {
                            var rule = cf.GetRule(j);
                            var type = rule.ConditionType;
                            // Rules of any other type, such as colour scales, data bars, icon sets
                            // or top/bottom rules, are skipped here, while GemBox also reads those
                            // conditional formats.
                            if (type != ConditionType.CellValueIs && type != ConditionType.Formula) continue;
                            // Only fill pattern and colours, bold, italic and font colour are
                            // carried into the rule's format in this stub; borders and number
                            // formats of a conditional format are not read, unlike GemBox, which
                            // keeps them.
                            var format = StyleData.Default.Clone();
                            var pf = rule.PatternFormatting;
                            if (pf != null)
                            {
                                format.FillPattern = (int)pf.FillPattern;
                                format.FillBackground = ColorOf(pf.FillBackgroundColorColor, pf.FillBackgroundColor);
                                format.FillForeground = ColorOf(pf.FillForegroundColorColor, pf.FillForegroundColor);
                            }
                            var ff = rule.FontFormatting;
                            if (ff != null)
                            {
                                if (ff.IsBold) format.FontWeight = 700;
                                format.Italic = ff.IsItalic;
                                format.FontColor = ColorOf(ff.FontColor, ff.FontColorIndex);
                            }
                            ws.ConditionalFormatting.Rules.Add(new CfRule
                            {
                                Regions = regions.Select(r => r.Clone()).ToList(),
                                IsExpression = type == ConditionType.Formula,
                                Operator = (int)rule.ComparisonOperation,
                                Formula1 = rule.Formula1,
                                Formula2 = string.IsNullOrEmpty(rule.Formula2) ? null : rule.Formula2,
                                Format = format,
                                StopIfTrue = rule.StopIfTrue,
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // A conditional format NPOI cannot read is left out.
                    }
                }
            }

            internal void ReadNames(ExcelFile file)
            {
                for (var i = 0; i < _wb.NumberOfNames; i++)
                {
                    IName n;
                    try { n = _wb.GetNameAt(i); } catch (Exception) { continue; }
                    if (n == null || n.IsDeleted || n.IsFunctionName || string.IsNullOrEmpty(n.NameName)) continue;
                    string formula;
                    try { formula = n.RefersToFormula; } catch (Exception) { continue; }
                    var name = n.NameName;
                    var builtIn = name.StartsWith("_xlnm.", StringComparison.OrdinalIgnoreCase) ||
                                  name.Equals("Print_Titles", StringComparison.OrdinalIgnoreCase) ||
                                  name.Equals("Print_Area", StringComparison.OrdinalIgnoreCase) ||
                                  name.Equals("_FilterDatabase", StringComparison.OrdinalIgnoreCase);
                    if (!Address.TrySplitSheet(formula, out var sheetName, out var rangeText)) continue;
                    if (rangeText.IndexOf(',') >= 0) continue;
                    if (!Address.TryParseRange(rangeText, out var r1, out var c1, out var r2, out var c2)) continue;
                    ExcelWorksheet ws = null;
                    if (sheetName != null) ws = file.Worksheets.Find(sheetName);
                    if (ws == null && n.SheetIndex >= 0 && n.SheetIndex < file.Worksheets.Count) ws = file.Worksheets[n.SheetIndex];
                    if (ws == null) continue;
                    if (builtIn)
                    {
                        if (name.EndsWith("_FilterDatabase", StringComparison.OrdinalIgnoreCase))
                            ws.AutoFilterRange = new Region(r1, c1, r2, c2);
                        continue;
                    }
                    ws.NamedRanges.Add(name, new Region(r1, c1, r2, c2), n.SheetIndex >= 0);
                }
            }

            private StyleData Style(ICellStyle st)
            {
                if (_styles.TryGetValue(st.Index, out var sd)) return sd;
                sd = new StyleData();
                try
                {
                    var f = st.GetFont(_wb);
                    if (f != null)
                    {
                        sd.FontName = string.IsNullOrEmpty(f.FontName) ? "Calibri" : f.FontName;
                        sd.FontSize = f.FontHeight > 0 ? (int)f.FontHeight : 220;
                        sd.FontWeight = f.IsBold ? 700 : 400;
                        sd.Italic = f.IsItalic;
                        sd.Strikeout = f.IsStrikeout;
                        sd.Underline = (int)f.Underline;
                        if (f is XSSFFont xf) sd.FontColor = ColorOf(xf.GetXSSFColor(), 0x7FFF);
                        else if (f.Color != 0x7FFF && f.Color != 8) sd.FontColor = ColorOf(null, f.Color);
                    }
                    sd.FillPattern = (int)st.FillPattern;
                    sd.TopLine = (int)st.BorderTop;
                    sd.BottomLine = (int)st.BorderBottom;
                    sd.LeftLine = (int)st.BorderLeft;
                    sd.RightLine = (int)st.BorderRight;
                    if (st is XSSFCellStyle x)
                    {
                        sd.FillForeground = ColorOf(x.FillForegroundXSSFColor, 64);
                        sd.FillBackground = ColorOf(x.FillBackgroundXSSFColor, 64);
                        if (sd.TopLine != 0) sd.TopColor = ColorOf(x.TopBorderXSSFColor, 8);
                        if (sd.BottomLine != 0) sd.BottomColor = ColorOf(x.BottomBorderXSSFColor, 8);
                        if (sd.LeftLine != 0) sd.LeftColor = ColorOf(x.LeftBorderXSSFColor, 8);
                        if (sd.RightLine != 0) sd.RightColor = ColorOf(x.RightBorderXSSFColor, 8);
                    }
                    else
                    {
                        if (sd.FillPattern != 0)
                        {
                            sd.FillForeground = ColorOf(null, st.FillForegroundColor);
                            sd.FillBackground = ColorOf(null, st.FillBackgroundColor);
                        }
                        if (sd.TopLine != 0) sd.TopColor = ColorOf(null, st.TopBorderColor);
                        if (sd.BottomLine != 0) sd.BottomColor = ColorOf(null, st.BottomBorderColor);
                        if (sd.LeftLine != 0) sd.LeftColor = ColorOf(null, st.LeftBorderColor);
                        if (sd.RightLine != 0) sd.RightColor = ColorOf(null, st.RightBorderColor);
                    }
                    sd.HorizontalAlignment = (int)st.Alignment;
                    sd.VerticalAlignment = (int)st.VerticalAlignment < 0 ? 2 : (int)st.VerticalAlignment;
                    sd.WrapText = st.WrapText;
                    sd.ShrinkToFit = st.ShrinkToFit;
                    sd.Indent = st.Indention;
                    sd.Rotation = st.Rotation;
                    sd.NumberFormat = st.GetDataFormatString() ?? "General";
                    if (sd.NumberFormat.Length == 0) sd.NumberFormat = "General";
                    sd.Locked = st.IsLocked;
                    sd.HiddenFormula = st.IsHidden;
                }
                catch (Exception)
                {
                    // Keep what could be read.
                }
                if (sd.IsDefault) sd = StyleData.Default;
                _styles[st.Index] = sd;
                return sd;
            }

            /// <summary>RGB of an NPOI colour: XSSF colour (theme and tint applied) or .xls palette index.</summary>
            private SpreadsheetColor ColorOf(IColor color, short index)
            {
                try
                {
                    if (color is XSSFColor xc)
                    {
                        if (xc.IsAuto) return default;
                        var rgb = xc.GetRgbWithTint() ?? xc.RGB;
                        if (rgb != null) return SpreadsheetColor.FromRgbBytes(rgb);
                        if (xc.IsIndexed) index = xc.Indexed;
                        else return default;
                    }
                    if (color is NPOI.HSSF.Util.HSSFColor hc && !(color is XSSFColor))
                        index = hc.Indexed;
                    if (index < 8 || index >= 64) return default;
                    if (_wb is HSSFWorkbook h)
                    {
                        var c = h.GetCustomPalette().GetColor(index);
                        return c == null ? default : SpreadsheetColor.FromRgbBytes(c.RGB);
                    }
                    return SpreadsheetColor.FromRgbBytes(Palette.LegacyRgb(index));
                }
                catch (Exception)
                {
                    return default;
                }
            }
        }
    }
}
