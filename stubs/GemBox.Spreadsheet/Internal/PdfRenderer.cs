// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal PDF output drawn with PDFsharp. Each sheet is laid out from A1 to its last used cell
// with the sheet's column widths and row heights, then cut into pages by its print settings
// (paper, orientation, margins, scale or fit to width, centring, repeated title rows, manual page
// breaks). Fills, borders, fonts, alignment, number formats, merged cells, shrink-to-fit, wrapping
// and the header and footer texts are drawn; conditional formats, pictures and charts are not.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace GemBox.Spreadsheet.Internal
{
    /// <summary>
    /// Turns a workbook into PDF bytes. Write gathers formula results once, then builds one
    /// SheetLayout for each chosen sheet: every worksheet, or only the active one. Each layout adds
    /// its pages to a shared PdfDocument. Render has to call Measure first, because every later
    /// step reads the column widths, row heights and merge map that Measure fills. The sheet is
    /// then split into column groups and row pages, and each pair becomes one page, drawn in three
    /// passes (fills, texts, borders) and then the header and footer. The document is saved to
    /// memory and copied to the output in a single write, with a blank page added when no sheet
    /// produced one.
    /// </summary>
    internal static class PdfRenderer
    {
        private const double Padding = 2.0;

        internal static void Write(ExcelFile file, Stream output, bool entireFile)
        {
            if (!SystemFontResolver.EnsureInstalled())
                throw new InvalidOperationException(
                    "No TrueType font was found for PDF output: install Debian's fonts-liberation or fonts-dejavu-core.");

            // Formula results, computed by NPOI on an .xlsx copy of the workbook.
            NpoiWriter.Build(file, true, out var results);

            var doc = new PdfDocument();
            if (file.DocumentProperties.BuiltIn.TryGetValue(BuiltInDocumentProperties.Title, out var title) && title != null)
                doc.Info.Title = title;

            var sheets = entireFile ? file.Worksheets.ToList() : new List<ExcelWorksheet> { file.Worksheets.ActiveWorksheet };
            foreach (var ws in sheets.Where(w => w != null))
                new SheetLayout(ws, results).Render(doc);

            if (doc.PageCount == 0) doc.AddPage();
            var ms = new MemoryStream();
            doc.Save(ms, false);
            var bytes = ms.ToArray();
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        private sealed class SheetLayout
        {
            private readonly ExcelWorksheet _ws;
            private readonly Dictionary<ExcelCell, object> _results;
            private readonly Dictionary<long, Region> _mergeOf = new Dictionary<long, Region>();
            private int _lastRow = -1, _lastCol = -1;
            private double[] _colW, _rowH;

            internal SheetLayout(ExcelWorksheet ws, Dictionary<ExcelCell, object> results)
            {
                _ws = ws;
                _results = results;
            }

            private static long Key(int r, int c) => ((long)r << 16) | (uint)c;

            private object ValueOf(ExcelCell cell) =>
                cell.RawFormula != null && _results.TryGetValue(cell, out var v) ? v : cell.RawValue;

            private static bool Visible(StyleData s) =>
                s.FillPattern != 0 || s.TopLine != 0 || s.BottomLine != 0 || s.LeftLine != 0 || s.RightLine != 0;

            private void Measure()
            {
                foreach (var row in _ws.RowMap.Values)
                    foreach (var cell in row.CellMap.Values)
                    {
                        if (!cell.HasContent && !Visible(cell.StyleData)) continue;
                        _lastRow = Math.Max(_lastRow, cell.RowIndex);
                        _lastCol = Math.Max(_lastCol, cell.ColumnIndex);
                    }
                foreach (var m in _ws.Merges)
                {
                    var top = _ws.GetCell(m.R1, m.C1, false);
                    if (top == null || !top.HasContent && !Visible(top.StyleData)) continue;
                    _lastRow = Math.Max(_lastRow, m.R2);
                    _lastCol = Math.Max(_lastCol, m.C2);
                }
                if (_lastRow < 0) return;
                _lastRow = Math.Min(_lastRow, 65535 * 4);
                _lastCol = Math.Min(_lastCol, 2000);

                foreach (var m in _ws.Merges)
                    for (var r = m.R1; r <= Math.Min(m.R2, _lastRow); r++)
                        for (var c = m.C1; c <= Math.Min(m.C2, _lastCol); c++)
                            _mergeOf[Key(r, c)] = m;

                _colW = new double[_lastCol + 1];
                for (var c = 0; c <= _lastCol; c++)
                {
                    _ws.ColumnMap.TryGetValue(c, out var col);
                    if (col != null && col.HiddenColumn) continue;
                    var w256 = col?.Width256 ?? _ws.DefaultColumnWidth;
                    var px = Math.Truncate((w256 + 18) / 256.0 * 7.0);
                    _colW[c] = Math.Max(0, px) * 0.75;
                }

                _rowH = new double[_lastRow + 1];
                for (var r = 0; r <= _lastRow; r++)
                {
                    _ws.RowMap.TryGetValue(r, out var row);
                    if (row != null && row.HiddenRow) continue;
                    if (row?.HeightTwips != null) { _rowH[r] = row.HeightTwips.Value / 20.0; continue; }
                    var h = _ws.DefaultRowHeight / 20.0;
                    if (row != null)
                        foreach (var cell in row.CellMap.Values)
                        {
                            if (cell.ColumnIndex > _lastCol || !cell.HasContent) continue;
                            var fontPt = cell.StyleData.FontSize / 20.0;
                            var lines = 1;
                            if (cell.StyleData.WrapText && !_mergeOf.ContainsKey(Key(r, cell.ColumnIndex)))
                                lines = Wrap(ValueFormatter.Format(ValueOf(cell), cell.StyleData), cell.StyleData, _colW[cell.ColumnIndex] - 2 * Padding).Count;
                            h = Math.Max(h, lines * fontPt * 1.22 + 1.6);
                        }
                    _rowH[r] = h;
                }
            }

            internal void Render(PdfDocument doc)
            {
                Measure();
                if (_lastRow < 0) return;
                var po = _ws.PrintOptions;

                var paper = PaperPoints(po.PaperSize);
                double pageW = paper.Width, pageH = paper.Height;
                if (!po.Portrait) { var t = pageW; pageW = pageH; pageH = t; }
                double ml = po.LeftMargin * 72, mr = po.RightMargin * 72, mt = po.TopMargin * 72, mb = po.BottomMargin * 72;
                var availW = Math.Max(36, pageW - ml - mr);
                var availH = Math.Max(36, pageH - mt - mb);

                var totalW = _colW.Sum();
                var totalH = _rowH.Sum();
                double scale;
                if (po.FitToPage)
                {
                    scale = 1.0;
                    if (po.FitWorksheetWidthToPages > 0 && totalW > 0)
                        scale = Math.Min(scale, po.FitWorksheetWidthToPages * availW / totalW);
                    if (po.FitWorksheetHeightToPages > 0 && totalH > 0)
                        scale = Math.Min(scale, po.FitWorksheetHeightToPages * availH / totalH);
                    scale = Math.Max(0.1, scale);
                }
                else
                    scale = po.AutomaticPageBreakScalingFactor / 100.0;

                var colGroups = SplitColumns(availW / scale);
                var titles = new List<int>();
                if (_ws.PrintTitleFirstRow >= 0)
                    for (var r = _ws.PrintTitleFirstRow; r <= Math.Min(_ws.PrintTitleLastRow, _lastRow); r++)
                        if (_rowH[r] > 0) titles.Add(r);
                var rowPages = SplitRows(availH / scale, titles);

                var pages = new List<KeyValuePair<List<int>, List<int>>>();
                foreach (var cols in colGroups)
                    foreach (var rows in rowPages)
                        pages.Add(new KeyValuePair<List<int>, List<int>>(rows, cols));

                for (var p = 0; p < pages.Count; p++)
                {
                    var page = doc.AddPage();
                    page.Width = XUnit.FromPoint(pageW);
                    page.Height = XUnit.FromPoint(pageH);
                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        var rows = pages[p].Key;
                        var cols = pages[p].Value;
                        var contentW = cols.Sum(c => _colW[c]) * scale;
                        var contentH = rows.Sum(r => _rowH[r]) * scale;
                        var x0 = ml + (po.HorizontalCentered ? Math.Max(0, (availW - contentW) / 2) : 0);
                        var y0 = mt + (po.VerticalCentered ? Math.Max(0, (availH - contentH) / 2) : 0);
                        var state = gfx.Save();
                        gfx.TranslateTransform(x0, y0);
                        gfx.ScaleTransform(scale);
                        DrawCells(gfx, rows, cols);
                        gfx.Restore(state);
                        DrawHeaderFooter(gfx, pageW, pageH, p + 1, pages.Count);
                    }
                }
            }

            /// <summary>
            /// Columns are split by width alone, because this stub never reads the sheet's vertical
            /// (column) page breaks. GemBox also starts a new page at a manual vertical break.
            /// </summary>
            private List<List<int>> SplitColumns(double width)
            {
                var groups = new List<List<int>>();
                var current = new List<int>();
                double used = 0;
                for (var c = 0; c <= _lastCol; c++)
                {
                    if (_colW[c] <= 0) continue;
                    if (current.Count > 0 && used + _colW[c] > width + 0.01)
                    {
                        groups.Add(current);
                        current = new List<int>();
                        used = 0;
                    }
                    current.Add(c);
                    used += _colW[c];
                }
                if (current.Count > 0) groups.Add(current);
                return groups;
            }

            private List<List<int>> SplitRows(double height, List<int> titles)
            {
                var breaks = new HashSet<int>(_ws.HorizontalPageBreaks.Rows);
                var titleH = titles.Sum(r => _rowH[r]);
                var lastTitle = titles.Count > 0 ? titles.Max() : -1;
                var pages = new List<List<int>>();
                var current = new List<int>();
                double used = 0;
                for (var r = 0; r <= _lastRow; r++)
                {
                    if (_rowH[r] <= 0) continue;
                    var bodyCount = current.Count(x => x > lastTitle || !titles.Contains(x));
                    var needBreak = current.Count > 0 && (breaks.Contains(r) || used + _rowH[r] > height + 0.01);
                    if (needBreak && bodyCount > 0)
                    {
                        pages.Add(current);
                        current = new List<int>();
                        used = 0;
                        if (r > lastTitle && titles.Count > 0 && titleH < height * 0.8)
                        {
                            current.AddRange(titles);
                            used = titleH;
                        }
                    }
                    current.Add(r);
                    used += _rowH[r];
                }
                if (current.Count > 0) pages.Add(current);
                return pages;
            }

            private void DrawCells(XGraphics gfx, List<int> rows, List<int> cols)
            {
                var ys = new Dictionary<int, double>();
                double y = 0;
                foreach (var r in rows) { ys[r] = y; y += _rowH[r]; }
                var xs = new Dictionary<int, double>();
                double x = 0;
                foreach (var c in cols) { xs[c] = x; x += _colW[c]; }

                var drawnMerges = new HashSet<Region>();

                // Fills.
                foreach (var r in rows)
                    foreach (var c in cols)
                    {
                        var cell = _ws.GetCell(r, c, false);
                        if (_mergeOf.TryGetValue(Key(r, c), out var m))
                        {
                            if (!drawnMerges.Add(m)) continue;
                            var top = _ws.GetCell(m.R1, m.C1, false);
                            if (top != null && top.StyleData.FillPattern != 0)
                                gfx.DrawRectangle(new XSolidBrush(FillColor(top.StyleData)), MergeRect(m, rows, cols, xs, ys));
                            continue;
                        }
                        var style = cell?.StyleData ?? InheritedStyle(r, c);
                        if (style == null || style.FillPattern == 0) continue;
                        gfx.DrawRectangle(new XSolidBrush(FillColor(style)), xs[c], ys[r], _colW[c], _rowH[r]);
                    }

                // Texts.
                drawnMerges.Clear();
                foreach (var r in rows)
                {
                    for (var i = 0; i < cols.Count; i++)
                    {
                        var c = cols[i];
                        XRect rect;
                        ExcelCell cell;
                        var merged = _mergeOf.TryGetValue(Key(r, c), out var m);
                        if (merged)
                        {
                            if (!drawnMerges.Add(m)) continue;
                            cell = _ws.GetCell(m.R1, m.C1, false);
                            rect = MergeRect(m, rows, cols, xs, ys);
                        }
                        else
                        {
                            cell = _ws.GetCell(r, c, false);
                            rect = new XRect(xs[c], ys[r], _colW[c], _rowH[r]);
                        }
                        if (cell == null) continue;
                        var value = ValueOf(cell);
                        if (value == null) continue;
                        var text = ValueFormatter.Format(value, cell.StyleData);
                        if (string.IsNullOrEmpty(text)) continue;
                        var clip = rect;
                        var s = cell.StyleData;
                        var align = HorizontalOf(s, value);
                        if (!merged && !s.WrapText && !s.ShrinkToFit)
                            clip = Overflow(r, i, cols, xs, rect, text, s, align);
                        DrawText(gfx, text, s, rect, clip, align);
                    }
                }

                // Borders.
                foreach (var r in rows)
                    foreach (var c in cols)
                    {
                        var s = _ws.GetCell(r, c, false)?.StyleData ?? InheritedStyle(r, c);
                        if (s == null) continue;
                        if (s.TopLine == 0 && s.BottomLine == 0 && s.LeftLine == 0 && s.RightLine == 0) continue;
                        _mergeOf.TryGetValue(Key(r, c), out var m);
                        double x1 = xs[c], y1 = ys[r], x2 = x1 + _colW[c], y2 = y1 + _rowH[r];
                        if (s.TopLine != 0 && (m == null || r == m.R1)) Line(gfx, s.TopLine, s.TopColor, x1, y1, x2, y1);
                        if (s.BottomLine != 0 && (m == null || r == m.R2)) Line(gfx, s.BottomLine, s.BottomColor, x1, y2, x2, y2);
                        if (s.LeftLine != 0 && (m == null || c == m.C1)) Line(gfx, s.LeftLine, s.LeftColor, x1, y1, x1, y2);
                        if (s.RightLine != 0 && (m == null || c == m.C2)) Line(gfx, s.RightLine, s.RightColor, x2, y1, x2, y2);
                    }
            }

            /// <summary>Format of a cell that does not exist: its row's, else its column's.</summary>
            private StyleData InheritedStyle(int r, int c)
            {
                if (_ws.RowMap.TryGetValue(r, out var row) && row.RowStyle != null) return row.RowStyle;
                return _ws.ColumnMap.TryGetValue(c, out var col) ? col.ColumnStyle : null;
            }

            private XRect MergeRect(Region m, List<int> rows, List<int> cols, Dictionary<int, double> xs, Dictionary<int, double> ys)
            {
                var rs = rows.Where(r => r >= m.R1 && r <= m.R2).ToList();
                var cs = cols.Where(c => c >= m.C1 && c <= m.C2).ToList();
                var left = xs[cs.First()];
                var top = ys[rs.First()];
                return new XRect(left, top, cs.Sum(c => _colW[c]), rs.Sum(r => _rowH[r]));
            }

            /// <summary>Text too wide for its cell runs over the empty cells next to it, as in Excel.</summary>
            private XRect Overflow(int r, int i, List<int> cols, Dictionary<int, double> xs, XRect rect, string text, StyleData s, int align)
            {
                var need = TextMeasurer.WidthInPoints(text, s) + 2 * Padding;
                if (need <= rect.Width) return rect;
                double left = rect.Left, right = rect.Right;
                if (align == 1 || align == 2)
                    for (var j = i + 1; j < cols.Count && right - left < need; j++)
                    {
                        if (!IsEmpty(r, cols[j])) break;
                        right = xs[cols[j]] + _colW[cols[j]];
                    }
                if (align == 3 || align == 2)
                    for (var j = i - 1; j >= 0 && right - left < need; j--)
                    {
                        if (!IsEmpty(r, cols[j])) break;
                        left = xs[cols[j]];
                    }
                return new XRect(left, rect.Top, right - left, rect.Height);
            }

            private bool IsEmpty(int r, int c)
            {
                if (_mergeOf.ContainsKey(Key(r, c))) return false;
                var cell = _ws.GetCell(r, c, false);
                return cell == null || ValueOf(cell) == null;
            }

            /// <summary>1 left, 2 centre, 3 right.</summary>
            private static int HorizontalOf(StyleData s, object value)
            {
                switch (s.HorizontalAlignment)
                {
                    case 2: case 6: return 2;
                    case 3: return 3;
                    case 0: return value is bool ? 2 : ValueFormatter.IsNumber(value) ? 3 : 1;
                    default: return 1;
                }
            }

            private void DrawText(XGraphics gfx, string text, StyleData s, XRect rect, XRect clip, int align)
            {
                var inner = new XRect(clip.Left + Padding, rect.Top, Math.Max(1, clip.Width - 2 * Padding), rect.Height);
                var fontScale = 1.0;
                if (s.ShrinkToFit && !s.WrapText)
                {
                    var w = TextMeasurer.WidthInPoints(text, s);
                    if (w > inner.Width && w > 0) fontScale = Math.Max(0.25, inner.Width / w);
                }
                var font = TextMeasurer.FontOf(s, fontScale);
                if (s.Underline != 0)
                    font = new XFont(string.IsNullOrEmpty(s.FontName) ? "Calibri" : s.FontName, font.Size,
                        (s.IsBold ? XFontStyleEx.Bold : 0) | (s.Italic ? XFontStyleEx.Italic : 0) | XFontStyleEx.Underline);
                var brush = new XSolidBrush(s.FontColor.IsEmpty ? XColors.Black : XColor.FromArgb(s.FontColor.R, s.FontColor.G, s.FontColor.B));

                var lines = s.WrapText ? Wrap(text, s, inner.Width) : text.Replace("\r\n", "\n").Split('\n').ToList();
                var lineH = font.Size * 1.2;
                var blockH = lines.Count * lineH;
                double top;
                switch (s.VerticalAlignment)
                {
                    case 0: top = rect.Top + 1; break;
                    case 1: case 3: case 4: top = rect.Top + (rect.Height - blockH) / 2; break;
                    default: top = rect.Bottom - blockH - 1; break;
                }

                var state = gfx.Save();
                gfx.IntersectClip(clip);
                for (var k = 0; k < lines.Count; k++)
                {
                    var line = lines[k];
                    if (line.Length == 0) continue;
                    var lineRect = new XRect(inner.Left, top + k * lineH, inner.Width, lineH);
                    var format = align == 2 ? XStringFormats.Center : align == 3 ? XStringFormats.CenterRight : XStringFormats.CenterLeft;
                    if (align == 2)
                        lineRect = new XRect(rect.Left + Padding, lineRect.Top, Math.Max(1, rect.Width - 2 * Padding), lineH);
                    if (align == 3)
                        lineRect = new XRect(clip.Left + Padding, lineRect.Top, Math.Max(1, rect.Right - clip.Left - 2 * Padding), lineH);
                    gfx.DrawString(line, font, brush, lineRect, format);
                }
                gfx.Restore(state);
            }

            private static List<string> Wrap(string text, StyleData s, double width)
            {
                var result = new List<string>();
                foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
                {
                    var words = para.Split(' ');
                    var line = new StringBuilder();
                    foreach (var word in words)
                    {
                        var candidate = line.Length == 0 ? word : line + " " + word;
                        if (line.Length > 0 && TextMeasurer.WidthInPoints(candidate, s) > width)
                        {
                            result.Add(line.ToString());
                            line.Clear().Append(word);
                        }
                        else
                        {
                            line.Clear().Append(candidate);
                        }
                    }
                    result.Add(line.ToString());
                }
                return result;
            }

            private static XColor FillColor(StyleData s)
            {
                var c = !s.FillForeground.IsEmpty ? s.FillForeground : s.FillBackground;
                if (c.IsEmpty) return s.FillPattern == 1 ? XColors.Black : XColors.White;
                return XColor.FromArgb(c.R, c.G, c.B);
            }

            private static void Line(XGraphics gfx, int style, SpreadsheetColor color, double x1, double y1, double x2, double y2)
            {
                var xc = color.IsEmpty ? XColors.Black : XColor.FromArgb(color.R, color.G, color.B);
                double width;
                var dash = XDashStyle.Solid;
                switch (style)
                {
                    case 7: width = 0.25; break;                    // hair
                    case 1: width = 0.5; break;                     // thin
                    case 2: width = 1.0; break;                     // medium
                    case 5: width = 1.5; break;                     // thick
                    case 3: width = 0.5; dash = XDashStyle.Dash; break;
                    case 4: width = 0.5; dash = XDashStyle.Dot; break;
                    case 8: width = 1.0; dash = XDashStyle.Dash; break;
                    case 9: case 11: width = 0.5; dash = XDashStyle.DashDot; break;
                    case 10: case 12: case 13: width = 1.0; dash = XDashStyle.DashDot; break;
                    case 6:                                          // double
                        var pen6 = new XPen(xc, 0.4);
                        if (y1 == y2) { gfx.DrawLine(pen6, x1, y1 - 0.8, x2, y2 - 0.8); gfx.DrawLine(pen6, x1, y1 + 0.8, x2, y2 + 0.8); }
                        else { gfx.DrawLine(pen6, x1 - 0.8, y1, x2 - 0.8, y2); gfx.DrawLine(pen6, x1 + 0.8, y1, x2 + 0.8, y2); }
                        return;
                    default: width = 0.5; break;
                }
                var pen = new XPen(xc, width) { DashStyle = dash };
                gfx.DrawLine(pen, x1, y1, x2, y2);
            }

            private void DrawHeaderFooter(XGraphics gfx, double pageW, double pageH, int page, int pages)
            {
                var po = _ws.PrintOptions;
                var hf = _ws.HeadersFooters.DefaultPage;
                var font = TextMeasurer.FontOf(StyleData.Default, 10.0 / 11.0);
                double ml = po.LeftMargin * 72, mr = po.RightMargin * 72;
                var width = Math.Max(10, pageW - ml - mr);
                var headerTop = po.HeaderMargin * 72;
                var footerBottom = pageH - po.FooterMargin * 72;
                DrawSection(gfx, hf.Header.LeftSection.Content, font, new XRect(ml, headerTop, width, 14), XStringFormats.TopLeft, page, pages);
                DrawSection(gfx, hf.Header.CenterSection.Content, font, new XRect(ml, headerTop, width, 14), XStringFormats.TopCenter, page, pages);
                DrawSection(gfx, hf.Header.RightSection.Content, font, new XRect(ml, headerTop, width, 14), XStringFormats.TopRight, page, pages);
                DrawSection(gfx, hf.Footer.LeftSection.Content, font, new XRect(ml, footerBottom - 14, width, 14), XStringFormats.BottomLeft, page, pages);
                DrawSection(gfx, hf.Footer.CenterSection.Content, font, new XRect(ml, footerBottom - 14, width, 14), XStringFormats.BottomCenter, page, pages);
                DrawSection(gfx, hf.Footer.RightSection.Content, font, new XRect(ml, footerBottom - 14, width, 14), XStringFormats.BottomRight, page, pages);
            }

            private void DrawSection(XGraphics gfx, string content, XFont font, XRect rect, XStringFormat format, int page, int pages)
            {
                var text = ExpandCodes(content, page, pages);
                if (string.IsNullOrWhiteSpace(text)) return;
                gfx.DrawString(text, font, XBrushes.Black, rect, format);
            }

            /// <summary>Replaces Excel's header/footer codes (&amp;P, &amp;N, &amp;D, &amp;T, &amp;A) and drops the formatting ones.</summary>
            private string ExpandCodes(string content, int page, int pages)
            {
                if (string.IsNullOrEmpty(content)) return content;
                var sb = new StringBuilder();
                for (var i = 0; i < content.Length; i++)
                {
                    var ch = content[i];
                    if (ch != '&' || i + 1 >= content.Length) { sb.Append(ch); continue; }
                    var code = content[++i];
                    switch (char.ToUpperInvariant(code))
                    {
                        case '&': sb.Append('&'); break;
                        case 'P': sb.Append(page.ToString(CultureInfo.InvariantCulture)); break;
                        case 'N': sb.Append(pages.ToString(CultureInfo.InvariantCulture)); break;
                        case 'D': sb.Append(DateTime.Now.ToString("d", CultureInfo.CurrentCulture)); break;
                        case 'T': sb.Append(DateTime.Now.ToString("t", CultureInfo.CurrentCulture)); break;
                        case 'A': sb.Append(_ws.Name); break;
                        case '"':
                            var end = content.IndexOf('"', i + 1);
                            i = end < 0 ? content.Length : end;
                            break;
                        case 'K':
                            i = Math.Min(content.Length - 1, i + 6);
                            break;
                        default:
                            if (char.IsDigit(code))
                                while (i + 1 < content.Length && char.IsDigit(content[i + 1])) i++;
                            break;
                    }
                }
                return sb.ToString();
            }

            /// <summary>
            /// Any other Excel paper code, such as 3 for Tabloid, falls through to A4 in this stub,
            /// whereas GemBox lays the pages out on the paper size the sheet selects.
            /// </summary>
            private static XSize PaperPoints(short paperSize)
            {
                switch (paperSize)
                {
                    case 1: return new XSize(612, 792);    // Letter
                    case 5: return new XSize(612, 1008);   // Legal
                    case 8: return new XSize(842, 1191);   // A3
                    case 11: return new XSize(420, 595);   // A5
                    default: return new XSize(595, 842);   // A4
                }
            }
        }
    }
}
