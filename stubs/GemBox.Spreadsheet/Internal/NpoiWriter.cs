// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal writer that turns the in-memory workbook into an NPOI workbook (.xlsx through XSSF,
// .xls through HSSF).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NpoiFill = NPOI.SS.UserModel.FillPattern;

namespace GemBox.Spreadsheet.Internal
{
    internal static class NpoiWriter
    {
        internal static void Write(ExcelFile file, Stream output, bool xlsx)
        {
            var wb = Build(file, xlsx, out _);
            var ms = new MemoryStream();
            wb.Write(ms, true);
            var bytes = ms.ToArray();
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        /// <summary>
        /// Builds the NPOI workbook; formulas are evaluated so that the file carries their
        /// results. <paramref name="results"/> maps each formula cell to its result.
        /// </summary>
        internal static IWorkbook Build(ExcelFile file, bool xlsx, out Dictionary<ExcelCell, object> results)
        {
            IWorkbook wb = xlsx ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            var styles = new StyleCache(wb);
            var formulaCells = new List<KeyValuePair<ExcelCell, ICell>>();
            var maxRows = xlsx ? Address.MaxRows : 65536;
            var maxCols = xlsx ? Address.MaxColumns : 256;

            // Every sheet and name exists before the first formula is parsed (.xls parses formulas
            // when they are set, and they may refer to a later sheet or to a name).
            var sheets = file.Worksheets.Select(ws => wb.CreateSheet(ws.Name)).ToList();
            for (var i = 0; i < sheets.Count; i++)
                WriteNames(file, file.Worksheets[i], wb, i, maxRows, maxCols);

            for (var i = 0; i < sheets.Count; i++)
            {
                var ws = file.Worksheets[i];
                var sheet = sheets[i];
                sheet.DefaultRowHeight = (short)ws.DefaultRowHeight;

                foreach (var col in ws.ColumnMap.Values.Where(c => c.IsUsed && c.ColumnIndex < maxCols))
                {
                    if (col.Width256.HasValue) sheet.SetColumnWidth(col.ColumnIndex, Math.Min(255 * 256, Math.Max(0, col.Width256.Value)));
                    if (col.HiddenColumn) sheet.SetColumnHidden(col.ColumnIndex, true);
                    if (col.ColumnStyle != null && !col.ColumnStyle.IsDefault)
                        sheet.SetDefaultColumnStyle(col.ColumnIndex, styles.Get(col.ColumnStyle));
                }

                foreach (var row in ws.RowMap.Values.Where(r => r.IsUsed))
                {
                    if (row.RowIndex >= maxRows)
                        throw new InvalidOperationException($"Worksheet '{ws.Name}' has more rows than the .xls format allows ({maxRows}).");
                    var r = sheet.CreateRow(row.RowIndex);
                    if (row.HeightTwips.HasValue) r.Height = (short)Math.Min(8192, row.HeightTwips.Value);
                    if (row.HiddenRow) r.ZeroHeight = true;
                    if (row.RowStyle != null && !row.RowStyle.IsDefault) r.RowStyle = styles.Get(row.RowStyle);
                    foreach (var cell in row.CellMap.Values.Where(c => c.IsUsed))
                    {
                        if (cell.ColumnIndex >= maxCols)
                            throw new InvalidOperationException($"Worksheet '{ws.Name}' has more columns than the .xls format allows ({maxCols}).");
                        var c = r.CreateCell(cell.ColumnIndex);
                        var style = cell.StyleData;
                        if (cell.RawValue is DateTime dt && (style.NumberFormat == "General" || string.IsNullOrEmpty(style.NumberFormat)))
                        {
                            style = style.Clone();
                            style.NumberFormat = dt.TimeOfDay == TimeSpan.Zero ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
                        }
                        if (!style.IsDefault) c.CellStyle = styles.Get(style);
                        if (cell.RawFormula != null)
                        {
                            try
                            {
                                c.SetCellFormula(cell.RawFormula.Substring(1));
                                formulaCells.Add(new KeyValuePair<ExcelCell, ICell>(cell, c));
                                continue;
                            }
                            catch (Exception)
                            {
                                // Formula NPOI cannot parse (.xls): keep its last value, else its text.
                                c.SetCellType(CellType.Blank);
                                if (cell.RawValue == null) { c.SetCellValue(cell.RawFormula); continue; }
                            }
                        }
                        SetValue(c, cell.RawValue);
                    }
                }

                foreach (var m in ws.Merges.Where(m => !m.IsSingleCell && m.R2 < maxRows && m.C2 < maxCols))
                {
                    try { sheet.AddMergedRegion(new CellRangeAddress(m.R1, m.R2, m.C1, m.C2)); }
                    catch (Exception) { /* overlapping region: left out */ }
                }

                WriteConditionalFormats(ws, sheet, styles, maxRows, maxCols);

                if (ws.AutoFilterRange != null && ws.AutoFilterRange.R2 < maxRows && ws.AutoFilterRange.C2 < maxCols)
                {
                    var f = ws.AutoFilterRange;
                    sheet.SetAutoFilter(new CellRangeAddress(f.R1, f.R2, f.C1, f.C2));
                }

                WritePrintSettings(ws, sheet);

                if (ws.Protected)
                {
                    if (sheet is XSSFSheet xs) xs.EnableLocking();
                    else sheet.ProtectSheet(string.Empty);
                }
            }

            if (file.Worksheets.Count > 0)
            {
                var active = Math.Min(file.Worksheets.ActiveIndex, file.Worksheets.Count - 1);
                wb.SetActiveSheet(active);
                wb.SetSelectedTab(active);
            }

            // Only the title is written to the document properties in this stub, while GemBox
            // writes the other built-in properties as well.
            if (file.DocumentProperties.BuiltIn.TryGetValue(BuiltInDocumentProperties.Title, out var title) && title != null)
            {
                if (wb is XSSFWorkbook x) x.GetProperties().CoreProperties.Title = title;
                else if (wb is HSSFWorkbook h)
                {
                    if (h.SummaryInformation == null) h.CreateInformationProperties();
                    h.SummaryInformation.Title = title;
                }
            }

            results = Evaluate(wb, formulaCells);
            if (wb is XSSFWorkbook xw) xw.SetForceFormulaRecalculation(true);
            else if (wb is HSSFWorkbook hw) hw.ForceFormulaRecalculation = true;
            return wb;
        }

        private static Dictionary<ExcelCell, object> Evaluate(IWorkbook wb, List<KeyValuePair<ExcelCell, ICell>> cells)
        {
            var results = new Dictionary<ExcelCell, object>();
            if (cells.Count == 0) return results;
            var evaluator = wb.GetCreationHelper().CreateFormulaEvaluator();
            foreach (var kv in cells)
            {
                try
                {
                    var cell = kv.Value;
                    switch (evaluator.EvaluateFormulaCell(cell))
                    {
                        case CellType.Numeric: results[kv.Key] = cell.NumericCellValue; break;
                        case CellType.String: results[kv.Key] = cell.StringCellValue; break;
                        case CellType.Boolean: results[kv.Key] = cell.BooleanCellValue; break;
                        case CellType.Error: results[kv.Key] = FormulaError.ForInt(cell.ErrorCellValue).String; break;
                    }
                }
                catch (Exception)
                {
                    // Function or reference NPOI cannot compute: Excel computes it on opening.
                    if (kv.Key.RawValue != null) results[kv.Key] = kv.Key.RawValue;
                }
            }
            return results;
        }

        private static void SetValue(ICell c, object value)
        {
            switch (value)
            {
                case null: break;
                case string s: c.SetCellValue(s.Length > 32767 ? s.Substring(0, 32767) : s); break;
                case int i: c.SetCellValue(i); break;
                case double d: c.SetCellValue(d); break;
                case bool b: c.SetCellValue(b); break;
                case DateTime dt: c.SetCellValue(dt); break;
                default: c.SetCellValue(Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture)); break;
            }
        }

        private static void WritePrintSettings(ExcelWorksheet ws, ISheet sheet)
        {
            var po = ws.PrintOptions;
            var ps = sheet.PrintSetup;
            ps.Landscape = !po.Portrait;
            ps.PaperSize = po.PaperSize;
            if (po.FitToPage)
            {
                sheet.FitToPage = true;
                ps.FitWidth = (short)po.FitWorksheetWidthToPages;
                ps.FitHeight = (short)po.FitWorksheetHeightToPages;
            }
            else
            {
                sheet.FitToPage = false;
                ps.Scale = (short)po.AutomaticPageBreakScalingFactor;
            }
            sheet.SetMargin(MarginType.TopMargin, po.TopMargin);
            sheet.SetMargin(MarginType.BottomMargin, po.BottomMargin);
            sheet.SetMargin(MarginType.LeftMargin, po.LeftMargin);
            sheet.SetMargin(MarginType.RightMargin, po.RightMargin);
            sheet.SetMargin(MarginType.HeaderMargin, po.HeaderMargin);
            sheet.SetMargin(MarginType.FooterMargin, po.FooterMargin);
            sheet.VerticallyCenter = po.VerticalCentered;
            sheet.HorizontallyCenter = po.HorizontalCentered;

            if (ws.PrintTitleFirstRow >= 0)
                sheet.RepeatingRows = new CellRangeAddress(ws.PrintTitleFirstRow, ws.PrintTitleLastRow, -1, -1);
            foreach (var row in ws.HorizontalPageBreaks.Rows)
                sheet.SetRowBreak(row - 1);

            var footer = ws.HeadersFooters.DefaultPage.Footer;
            if (!footer.IsEmpty)
            {
                sheet.Footer.Left = footer.LeftSection.Content ?? "";
                sheet.Footer.Center = footer.CenterSection.Content ?? "";
                sheet.Footer.Right = footer.RightSection.Content ?? "";
            }
            var header = ws.HeadersFooters.DefaultPage.Header;
            if (!header.IsEmpty)
            {
                sheet.Header.Left = header.LeftSection.Content ?? "";
                sheet.Header.Center = header.CenterSection.Content ?? "";
                sheet.Header.Right = header.RightSection.Content ?? "";
            }
        }

        private static void WriteConditionalFormats(ExcelWorksheet ws, ISheet sheet, StyleCache styles, int maxRows, int maxCols)
        {
            var scf = sheet.SheetConditionalFormatting;
            foreach (var rule in ws.ConditionalFormatting.Rules)
            {
                var regions = rule.Regions.Where(r => r.R2 < maxRows && r.C2 < maxCols)
                    .Select(r => new CellRangeAddress(r.R1, r.R2, r.C1, r.C2)).ToArray();
                if (regions.Length == 0) continue;
                try
                {
                    IConditionalFormattingRule r;
                    if (rule.IsExpression)
                        r = scf.CreateConditionalFormattingRule(rule.Formula1);
                    else if (rule.Formula2 != null)
                        r = scf.CreateConditionalFormattingRule((ComparisonOperator)rule.Operator, rule.Formula1, rule.Formula2);
                    else
                        r = scf.CreateConditionalFormattingRule((ComparisonOperator)rule.Operator, rule.Formula1);

                    var f = rule.Format;
                    var fillColor = !f.FillBackground.IsEmpty ? f.FillBackground : f.FillForeground;
                    if (!fillColor.IsEmpty || f.FillPattern != 0)
                    {
                        var pf = r.CreatePatternFormatting();
                        if (!fillColor.IsEmpty)
                        {
                            if (styles.IsXlsx) pf.FillBackgroundColorColor = new XSSFColor(fillColor.ToRgbBytes());
                            else pf.FillBackgroundColor = styles.ColorIndex(fillColor, HssfAuto.Fill);
                        }
                        // Any rule that has a fill is written with a solid pattern here, whatever
                        // FillPattern holds, unlike GemBox, which writes the stored pattern.
                        pf.FillPattern = NpoiFill.SolidForeground;
                    }
                    if (!f.FontColor.IsEmpty || f.IsBold || f.Italic)
                    {
                        var ff = r.CreateFontFormatting();
                        ff.SetFontStyle(f.Italic, f.IsBold);
                        if (!f.FontColor.IsEmpty)
                        {
                            if (styles.IsXlsx) ff.FontColor = new XSSFColor(f.FontColor.ToRgbBytes());
                            else ff.FontColorIndex = styles.ColorIndex(f.FontColor, HssfAuto.Font);
                        }
                    }
                    scf.AddConditionalFormatting(regions, r);
                }
                catch (Exception)
                {
                    // A rule whose formula NPOI cannot parse is left out.
                }
            }
        }

        private static void WriteNames(ExcelFile file, ExcelWorksheet ws, IWorkbook wb, int sheetIndex, int maxRows, int maxCols)
        {
            foreach (var n in ws.NamedRanges.Items)
            {
                if (n.Region.R2 >= maxRows || n.Region.C2 >= maxCols) continue;
                var shared = file.Worksheets.Count(w => w != ws && w.NamedRanges[n.NameText] != null) > 0;
                try
                {
                    var name = wb.CreateName();
                    name.NameName = n.NameText;
                    if (n.Local || shared) name.SheetIndex = sheetIndex;
                    name.RefersToFormula = Address.QuoteSheet(ws.Name) + "!" +
                                           Address.AbsoluteRange(n.Region.R1, n.Region.C1, n.Region.R2, n.Region.C2);
                }
                catch (Exception)
                {
                    // Name NPOI refuses (clashes with a cell address, ...): left out.
                }
            }
        }
    }

    internal enum HssfAuto { Font, Fill, Border }

    /// <summary>One NPOI cell style per distinct format, one font per distinct font; palette for .xls.</summary>
    internal sealed class StyleCache
    {
        private readonly IWorkbook _wb;
        private readonly Dictionary<StyleData, ICellStyle> _styles = new Dictionary<StyleData, ICellStyle>();
        private readonly Dictionary<string, IFont> _fonts = new Dictionary<string, IFont>();
        private readonly Dictionary<SpreadsheetColor, short> _palette = new Dictionary<SpreadsheetColor, short>();
        private readonly IDataFormat _formats;
        private readonly HashSet<short> _used = new HashSet<short>();
        private short _nextSlot = 0x3F;

        internal StyleCache(IWorkbook wb)
        {
            _wb = wb;
            _formats = wb.CreateDataFormat();
        }

        internal bool IsXlsx => _wb is XSSFWorkbook;

        internal ICellStyle Get(StyleData s)
        {
            if (_styles.TryGetValue(s, out var st)) return st;
            st = _wb.CreateCellStyle();
            st.SetFont(GetFont(s));
            st.Alignment = (HorizontalAlignment)s.HorizontalAlignment;
            st.VerticalAlignment = (VerticalAlignment)s.VerticalAlignment;
            st.WrapText = s.WrapText;
            st.ShrinkToFit = s.ShrinkToFit;
            st.Indention = (short)s.Indent;
            st.Rotation = (short)s.Rotation;
            st.IsLocked = s.Locked;
            st.IsHidden = s.HiddenFormula;
            if (!string.IsNullOrEmpty(s.NumberFormat) && s.NumberFormat != "General")
                st.DataFormat = _formats.GetFormat(s.NumberFormat);

            st.FillPattern = (NpoiFill)s.FillPattern;
            st.BorderTop = (BorderStyle)s.TopLine;
            st.BorderBottom = (BorderStyle)s.BottomLine;
            st.BorderLeft = (BorderStyle)s.LeftLine;
            st.BorderRight = (BorderStyle)s.RightLine;

            if (st is XSSFCellStyle x)
            {
                if (!s.FillForeground.IsEmpty) x.SetFillForegroundColor(new XSSFColor(s.FillForeground.ToRgbBytes()));
                if (!s.FillBackground.IsEmpty) x.SetFillBackgroundColor(new XSSFColor(s.FillBackground.ToRgbBytes()));
                if (s.TopLine != 0 && !s.TopColor.IsEmpty) x.SetTopBorderColor(new XSSFColor(s.TopColor.ToRgbBytes()));
                if (s.BottomLine != 0 && !s.BottomColor.IsEmpty) x.SetBottomBorderColor(new XSSFColor(s.BottomColor.ToRgbBytes()));
                if (s.LeftLine != 0 && !s.LeftColor.IsEmpty) x.SetLeftBorderColor(new XSSFColor(s.LeftColor.ToRgbBytes()));
                if (s.RightLine != 0 && !s.RightColor.IsEmpty) x.SetRightBorderColor(new XSSFColor(s.RightColor.ToRgbBytes()));
            }
            else
            {
                if (!s.FillForeground.IsEmpty) st.FillForegroundColor = ColorIndex(s.FillForeground, HssfAuto.Fill);
                if (!s.FillBackground.IsEmpty) st.FillBackgroundColor = ColorIndex(s.FillBackground, HssfAuto.Fill);
                if (s.TopLine != 0) st.TopBorderColor = ColorIndex(s.TopColor, HssfAuto.Border);
                if (s.BottomLine != 0) st.BottomBorderColor = ColorIndex(s.BottomColor, HssfAuto.Border);
                if (s.LeftLine != 0) st.LeftBorderColor = ColorIndex(s.LeftColor, HssfAuto.Border);
                if (s.RightLine != 0) st.RightBorderColor = ColorIndex(s.RightColor, HssfAuto.Border);
            }
            _styles.Add(s, st);
            return st;
        }

        private IFont GetFont(StyleData s)
        {
            var key = string.Join("|", s.FontName, s.FontSize, s.FontWeight, s.Italic, s.Underline, s.Strikeout, s.FontColor);
            if (_fonts.TryGetValue(key, out var f)) return f;
            f = _wb.CreateFont();
            f.FontName = s.FontName;
            f.FontHeight = s.FontSize;
            f.IsBold = s.IsBold;
            f.IsItalic = s.Italic;
            f.IsStrikeout = s.Strikeout;
            f.Underline = (FontUnderlineType)s.Underline;
            if (!s.FontColor.IsEmpty)
            {
                if (f is XSSFFont xf) xf.SetColor(new XSSFColor(s.FontColor.ToRgbBytes()));
                else f.Color = ColorIndex(s.FontColor, HssfAuto.Font);
            }
            _fonts.Add(key, f);
            return f;
        }

        /// <summary>.xls palette index of a colour: an existing entry, else a redefined slot, else the nearest.</summary>
        internal short ColorIndex(SpreadsheetColor color, HssfAuto use)
        {
            if (color.IsEmpty)
                return use == HssfAuto.Font ? (short)0x7FFF : use == HssfAuto.Fill ? (short)64 : (short)8;
            if (_palette.TryGetValue(color, out var idx)) return idx;
            var palette = ((HSSFWorkbook)_wb).GetCustomPalette();
            var existing = palette.FindColor(color.R, color.G, color.B);
            while (_nextSlot >= 0x10 && _used.Contains(_nextSlot)) _nextSlot--;
            if (existing != null && existing.Indexed >= 8 && existing.Indexed < 64)
                idx = existing.Indexed;
            else if (_nextSlot >= 0x10)
            {
                idx = _nextSlot--;
                palette.SetColorAtIndex(idx, color.R, color.G, color.B);
            }
            else
                idx = palette.FindSimilarColor(color.R, color.G, color.B).Indexed;
            _used.Add(idx);
            _palette[color] = idx;
            return idx;
        }
    }
}
