// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A worksheet kept in memory: rows of cells, column settings, merged regions, named ranges,
// conditional formats, auto filter, print settings. Inserting, deleting and copying rows and
// columns move everything that refers to them, formulas included.
using System;
using System.Collections.Generic;
using System.Linq;
using GemBox.Spreadsheet.ConditionalFormatting;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelWorksheet
    {
        internal readonly ExcelFile File;
        private string _name;

        internal readonly SortedDictionary<int, ExcelRow> RowMap = new SortedDictionary<int, ExcelRow>();
        internal readonly SortedDictionary<int, ExcelColumn> ColumnMap = new SortedDictionary<int, ExcelColumn>();
        internal readonly List<Region> Merges = new List<Region>();
        internal Region AutoFilterRange;
        internal int PrintTitleFirstRow = -1;
        internal int PrintTitleLastRow = -1;
        internal int DefaultColumnWidth = 2340;   // 1/256 of a character, about 8.43 characters
        internal int DefaultRowHeight = 300;      // twentieths of a point (15 pt)

        internal ExcelWorksheet(ExcelFile file, string name)
        {
            File = file;
            _name = name;
            Columns = new ExcelColumnCollection(this);
            Rows = new ExcelRowCollection(this);
            NamedRanges = new NamedRangeCollection(this);
            ConditionalFormatting = new ConditionalFormattingRuleCollection(this);
            HeadersFooters = new SheetHeaderFooter();
            HorizontalPageBreaks = new HorizontalPageBreakCollection();
            PrintOptions = new ExcelPrintOptions();
        }

        /// <summary>All the cells of the sheet: Cells[row, column] is 0-based.</summary>
        public CellRange Cells => new CellRange(this, 0, 0, Address.MaxRows - 1, Address.MaxColumns - 1);

        public ExcelColumnCollection Columns { get; }

        public ExcelRowCollection Rows { get; }

        public ConditionalFormattingRuleCollection ConditionalFormatting { get; }

        public SheetHeaderFooter HeadersFooters { get; }

        public HorizontalPageBreakCollection HorizontalPageBreaks { get; }

        public NamedRangeCollection NamedRanges { get; }

        public ExcelPrintOptions PrintOptions { get; }

        public bool Protected { get; set; }

        /// <summary>Position of the sheet in the workbook.</summary>
        public int Index => File.Worksheets.IndexOf(this);

        public string Name
        {
            get => _name;
            set
            {
                if (string.Equals(value, _name, StringComparison.Ordinal)) return;
                File.Worksheets.ValidateName(value, this);
                var old = _name;
                _name = value;
                FormulaReferences.RenameSheet(File, old, value);
            }
        }

        /// <summary>
        /// Smallest range holding every used cell (with a value, or also with a format when
        /// ignoreCellsWithoutValue is false); null when the sheet is empty.
        /// </summary>
        public CellRange GetUsedCellRange(bool ignoreCellsWithoutValue)
        {
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = -1, c2 = -1;
            foreach (var row in RowMap.Values)
                foreach (var cell in row.CellMap.Values)
                {
                    if (ignoreCellsWithoutValue ? !cell.HasContent : !cell.IsUsed) continue;
                    r1 = Math.Min(r1, cell.RowIndex); r2 = Math.Max(r2, cell.RowIndex);
                    c1 = Math.Min(c1, cell.ColumnIndex); c2 = Math.Max(c2, cell.ColumnIndex);
                }
            if (r2 < 0) return null;
            return new CellRange(this, r1, c1, r2, c2);
        }

        // ----- cells, rows, columns -----

        internal ExcelRow GetRow(int index, bool create)
        {
            if (index < 0 || index >= Address.MaxRows) throw new ArgumentOutOfRangeException(nameof(index));
            if (RowMap.TryGetValue(index, out var row)) return row;
            if (!create) return null;
            row = new ExcelRow(this, index);
            RowMap.Add(index, row);
            return row;
        }

        internal ExcelColumn GetColumn(int index, bool create)
        {
            if (index < 0 || index >= Address.MaxColumns) throw new ArgumentOutOfRangeException(nameof(index));
            if (ColumnMap.TryGetValue(index, out var col)) return col;
            if (!create) return null;
            col = new ExcelColumn(this, index);
            ColumnMap.Add(index, col);
            return col;
        }

        internal ExcelCell GetCell(int row, int column, bool create)
        {
            if (column < 0 || column >= Address.MaxColumns) throw new ArgumentOutOfRangeException(nameof(column));
            var r = GetRow(row, create);
            if (r == null) return null;
            if (r.CellMap.TryGetValue(column, out var cell)) return cell;
            if (!create) return null;
            ColumnMap.TryGetValue(column, out var col);
            cell = new ExcelCell(this, row, column, r.RowStyle ?? col?.ColumnStyle);
            r.CellMap.Add(column, cell);
            return cell;
        }

        internal IEnumerable<ExcelCell> AllCells => RowMap.Values.SelectMany(r => r.CellMap.Values);

        /// <summary>Rows up to the last one that holds something (the free-key limit counts these).</summary>
        internal int UsedRowCount
        {
            get
            {
                foreach (var row in RowMap.Values.Reverse())
                    if (row.IsUsed) return row.RowIndex + 1;
                return 0;
            }
        }

        internal int LastUsedColumn
        {
            get
            {
                var last = -1;
                foreach (var row in RowMap.Values)
                    foreach (var cell in row.CellMap.Values.Reverse())
                        if (cell.IsUsed) { last = Math.Max(last, cell.ColumnIndex); break; }
                return last;
            }
        }

        // ----- structure changes -----

        internal void InsertRows(int at, int count)
        {
            if (at < 0 || count <= 0) throw new ArgumentOutOfRangeException(nameof(at));
            var moved = RowMap.Values.Where(r => r.RowIndex >= at).ToList();
            foreach (var r in moved) RowMap.Remove(r.RowIndex);
            foreach (var r in moved)
            {
                var ni = r.RowIndex + count;
                if (ni >= Address.MaxRows) continue;
                r.SetIndex(ni);
                RowMap.Add(ni, r);
            }
            AfterShift(new IndexShift(true, at, count, false));
        }

        internal void InsertColumns(int at, int count)
        {
            if (at < 0 || count <= 0) throw new ArgumentOutOfRangeException(nameof(at));
            foreach (var row in RowMap.Values)
            {
                var moved = row.CellMap.Values.Where(c => c.ColumnIndex >= at).ToList();
                foreach (var c in moved) row.CellMap.Remove(c.ColumnIndex);
                foreach (var c in moved)
                {
                    c.ColumnIndex += count;
                    if (c.ColumnIndex < Address.MaxColumns) row.CellMap.Add(c.ColumnIndex, c);
                }
            }
            var cols = ColumnMap.Values.Where(c => c.ColumnIndex >= at).ToList();
            foreach (var c in cols) ColumnMap.Remove(c.ColumnIndex);
            foreach (var c in cols)
            {
                c.ColumnIndex += count;
                if (c.ColumnIndex < Address.MaxColumns) ColumnMap.Add(c.ColumnIndex, c);
            }
            AfterShift(new IndexShift(false, at, count, false));
        }

        internal void DeleteColumns(int at, int count)
        {
            if (at < 0 || count <= 0) return;
            foreach (var row in RowMap.Values)
            {
                var moved = row.CellMap.Values.Where(c => c.ColumnIndex >= at).ToList();
                foreach (var c in moved) row.CellMap.Remove(c.ColumnIndex);
                foreach (var c in moved)
                {
                    if (c.ColumnIndex < at + count) continue;
                    c.ColumnIndex -= count;
                    row.CellMap.Add(c.ColumnIndex, c);
                }
            }
            var cols = ColumnMap.Values.Where(c => c.ColumnIndex >= at).ToList();
            foreach (var c in cols) ColumnMap.Remove(c.ColumnIndex);
            foreach (var c in cols)
            {
                if (c.ColumnIndex < at + count) continue;
                c.ColumnIndex -= count;
                ColumnMap.Add(c.ColumnIndex, c);
            }
            AfterShift(new IndexShift(false, at, count, true));
        }

        /// <summary>Moves what refers to rows or columns of this sheet: regions, names, breaks, formulas.</summary>
        private void AfterShift(IndexShift shift)
        {
            Merges.RemoveAll(m => !m.Adjust(shift) || m.IsSingleCell);
            NamedRanges.Adjust(shift);
            ConditionalFormatting.Adjust(shift);
            if (AutoFilterRange != null && !AutoFilterRange.Adjust(shift)) AutoFilterRange = null;
            if (shift.IsRow)
            {
                if (PrintTitleFirstRow >= 0)
                {
                    var a = PrintTitleFirstRow; var b = PrintTitleLastRow;
                    if (shift.MapSpan(ref a, ref b, Address.MaxRows)) { PrintTitleFirstRow = a; PrintTitleLastRow = b; }
                    else PrintTitleFirstRow = PrintTitleLastRow = -1;
                }
                HorizontalPageBreaks.Adjust(shift);
            }
            FormulaReferences.Shift(File, this, shift);
        }

        /// <summary>Copies row <paramref name="source"/> of this sheet onto row <paramref name="target"/>.</summary>
        internal void CopyRow(ExcelRow source, int target)
        {
            CopyRangeFrom(this, source.RowIndex, 0, source.RowIndex, Address.MaxColumns - 1, target, 0);
            var dest = GetRow(target, true);
            dest.HeightTwips = source.HeightTwips;
            dest.HiddenRow = source.HiddenRow;
            dest.RowStyle = source.RowStyle;
        }

        /// <summary>Copies column <paramref name="source"/> of this sheet onto column <paramref name="target"/>.</summary>
        internal void CopyColumn(ExcelColumn source, int target)
        {
            CopyRangeFrom(this, 0, source.ColumnIndex, Address.MaxRows - 1, source.ColumnIndex, 0, target);
            var dest = GetColumn(target, true);
            dest.Width256 = source.Width256;
            dest.HiddenColumn = source.HiddenColumn;
            dest.ColumnStyle = source.ColumnStyle;
        }

        /// <summary>Makes the destination area a copy of the source area (cells and merged regions inside it).</summary>
        internal void CopyRangeFrom(ExcelWorksheet src, int r1, int c1, int r2, int c2, int destRow, int destCol)
        {
            var dr = destRow - r1;
            var dc = destCol - c1;
            var lastRow = Math.Min(r2 + dr, Address.MaxRows - 1);
            var lastCol = Math.Min(c2 + dc, Address.MaxColumns - 1);

            // Snapshot first: source and destination may overlap.
            var cells = src.RowMap.Values.Where(r => r.RowIndex >= r1 && r.RowIndex <= r2)
                .SelectMany(r => r.CellMap.Values.Where(c => c.ColumnIndex >= c1 && c.ColumnIndex <= c2))
                .Select(c => new { Row = c.RowIndex + dr, Col = c.ColumnIndex + dc, Copy = Snapshot(c) })
                .Where(x => x.Row < Address.MaxRows && x.Col < Address.MaxColumns)
                .ToList();
            var merges = src.Merges.Where(m => m.Inside(r1, c1, r2, c2))
                .Select(m => new Region(m.R1 + dr, m.C1 + dc, m.R2 + dr, m.C2 + dc))
                .Where(m => m.R2 < Address.MaxRows && m.C2 < Address.MaxColumns)
                .ToList();

            foreach (var row in RowMap.Values.Where(r => r.RowIndex >= destRow && r.RowIndex <= lastRow))
                foreach (var cell in row.CellMap.Values.Where(c => c.ColumnIndex >= destCol && c.ColumnIndex <= lastCol))
                    cell.Clear();
            Merges.RemoveAll(m => m.Overlaps(destRow, destCol, lastRow, lastCol));

            foreach (var x in cells)
                GetCell(x.Row, x.Col, true).CopyContentFrom(x.Copy, dr, dc);
            Merges.AddRange(merges);
        }

        private static ExcelCell Snapshot(ExcelCell c)
        {
            var copy = new ExcelCell(c.Sheet, c.RowIndex, c.ColumnIndex, c.StyleData);
            copy.SetLoaded(c.RawValue, c.RawFormula);
            return copy;
        }

        /// <summary>A full copy of this sheet under another name (its named ranges become local to the copy).</summary>
        internal ExcelWorksheet CloneAs(string name, ExcelFile targetFile)
        {
            var ws = new ExcelWorksheet(targetFile, name)
            {
                Protected = Protected,
                AutoFilterRange = AutoFilterRange?.Clone(),
                PrintTitleFirstRow = PrintTitleFirstRow,
                PrintTitleLastRow = PrintTitleLastRow,
                DefaultColumnWidth = DefaultColumnWidth,
                DefaultRowHeight = DefaultRowHeight,
            };
            foreach (var row in RowMap.Values)
            {
                var nr = ws.GetRow(row.RowIndex, true);
                nr.HeightTwips = row.HeightTwips;
                nr.HiddenRow = row.HiddenRow;
                nr.RowStyle = row.RowStyle;
                foreach (var cell in row.CellMap.Values)
                {
                    var nc = new ExcelCell(ws, cell.RowIndex, cell.ColumnIndex, cell.StyleData);
                    nc.SetLoaded(cell.RawValue, cell.RawFormula);
                    nr.CellMap.Add(cell.ColumnIndex, nc);
                }
            }
            foreach (var col in ColumnMap.Values)
            {
                var nc = ws.GetColumn(col.ColumnIndex, true);
                nc.Width256 = col.Width256;
                nc.HiddenColumn = col.HiddenColumn;
                nc.ColumnStyle = col.ColumnStyle;
            }
            ws.Merges.AddRange(Merges.Select(m => m.Clone()));
            NamedRanges.CopyTo(ws.NamedRanges);
            ConditionalFormatting.CopyTo(ws.ConditionalFormatting);
            HorizontalPageBreaks.CopyTo(ws.HorizontalPageBreaks);
            PrintOptions.CopyTo(ws.PrintOptions);
            HeadersFooters.CopyTo(ws.HeadersFooters);
            return ws;
        }
    }

    public sealed class ExcelRow
    {
        internal readonly ExcelWorksheet Sheet;
        internal int RowIndex;
        internal readonly SortedDictionary<int, ExcelCell> CellMap = new SortedDictionary<int, ExcelCell>();
        internal int? HeightTwips;
        internal bool HiddenRow;
        internal StyleData RowStyle;

        internal ExcelRow(ExcelWorksheet sheet, int index)
        {
            Sheet = sheet;
            RowIndex = index;
        }

        public int Index => RowIndex;

        /// <summary>The cells of the row: Cells[i] is the cell of column i.</summary>
        public CellRange Cells => new CellRange(Sheet, RowIndex, 0, RowIndex, Address.MaxColumns - 1);

        /// <summary>Format of the whole row (applied to its cells).</summary>
        public CellStyle Style => new CellStyle(new RowTarget(this));

        /// <summary>Height in twentieths of a point.</summary>
        public int Height
        {
            get => HeightTwips ?? Sheet.DefaultRowHeight;
            set
            {
                if (value < 0 || value > 8192) throw new ArgumentOutOfRangeException(nameof(value), "Row height is 0 to 8192 twentieths of a point.");
                HeightTwips = value;
            }
        }

        internal bool IsUsed => HeightTwips.HasValue || HiddenRow || RowStyle != null || CellMap.Values.Any(c => c.IsUsed);

        internal void SetIndex(int index)
        {
            RowIndex = index;
            foreach (var c in CellMap.Values) c.RowIndex = index;
        }
    }

    public sealed class ExcelColumn
    {
        internal readonly ExcelWorksheet Sheet;
        internal int ColumnIndex;
        internal int? Width256;
        internal bool HiddenColumn;
        internal StyleData ColumnStyle;

        internal ExcelColumn(ExcelWorksheet sheet, int index)
        {
            Sheet = sheet;
            ColumnIndex = index;
        }

        public int Index => ColumnIndex;

        /// <summary>Column letters, such as "H".</summary>
        public string Name => Address.ColumnName(ColumnIndex);

        /// <summary>Format of the whole column (applied to its cells, and to cells created later in it).</summary>
        public CellStyle Style => new CellStyle(new ColumnTarget(this));

        public bool Hidden
        {
            get => HiddenColumn;
            set => HiddenColumn = value;
        }

        /// <summary>Sets the width to fit the widest content of the column.</summary>
        public void AutoFit() => AutoFitCore(1.0, 0, Address.MaxRows - 1);

        /// <summary>Sets the width to fit the widest content between two rows, times a scaling factor.</summary>
        public void AutoFit(double scaling, ExcelRow firstRow, ExcelRow lastRow)
        {
            if (firstRow == null) throw new ArgumentNullException(nameof(firstRow));
            if (lastRow == null) throw new ArgumentNullException(nameof(lastRow));
            AutoFitCore(scaling, firstRow.RowIndex, lastRow.RowIndex);
        }

        internal int EffectiveWidth => Width256 ?? Sheet.DefaultColumnWidth;

        internal bool IsUsed => Width256.HasValue || HiddenColumn || ColumnStyle != null;

        private void AutoFitCore(double scaling, int r1, int r2)
        {
            double widest = 0;
            foreach (var row in Sheet.RowMap.Values)
            {
                if (row.RowIndex < r1 || row.RowIndex > r2) continue;
                if (!row.CellMap.TryGetValue(ColumnIndex, out var cell)) continue;
                if (Sheet.Merges.Any(m => m.Overlaps(cell.RowIndex, cell.ColumnIndex, cell.RowIndex, cell.ColumnIndex))) continue;
                var text = ValueFormatter.Format(cell);
                if (string.IsNullOrEmpty(text)) continue;
                widest = Math.Max(widest, TextMeasurer.WidthInPoints(text, cell.StyleData));
            }
            if (widest <= 0) return;
            // Excel: width in characters of the default font (7 px wide digits) plus 5 px padding.
            var pixels = widest * 96.0 / 72.0 + 7;
            var width = (int)Math.Ceiling(pixels / 7.0 * 256 * (scaling > 0 ? scaling : 1));
            Width256 = Math.Min(255 * 256, Math.Max(256, width));
        }
    }

    public sealed class ExcelRowCollection : IEnumerable<ExcelRow>
    {
        private readonly ExcelWorksheet _sheet;

        internal ExcelRowCollection(ExcelWorksheet sheet) { _sheet = sheet; }

        public ExcelRow this[int index] => _sheet.GetRow(index, true);

        /// <summary>Number of rows up to the last one in use (rows are created on access, as cells are).</summary>
        public int Count => _sheet.RowMap.Count == 0 ? 0 : _sheet.RowMap.Keys.Last() + 1;

        /// <summary>Inserts an empty row at the index; rows below move down.</summary>
        public void InsertEmpty(int rowIndex) => _sheet.InsertRows(rowIndex, 1);

        /// <summary>Inserts at the index a copy of the source row (values, formulas, formats, height).</summary>
        public void InsertCopy(int rowIndex, ExcelRow sourceRow)
        {
            if (sourceRow == null) throw new ArgumentNullException(nameof(sourceRow));
            _sheet.InsertRows(rowIndex, 1);
            _sheet.CopyRow(sourceRow, rowIndex);
        }

        public IEnumerator<ExcelRow> GetEnumerator()
        {
            var count = Count;
            for (var i = 0; i < count; i++)
                yield return this[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ExcelColumnCollection : IEnumerable<ExcelColumn>
    {
        private readonly ExcelWorksheet _sheet;

        internal ExcelColumnCollection(ExcelWorksheet sheet) { _sheet = sheet; }

        public ExcelColumn this[int index] => _sheet.GetColumn(index, true);

        /// <summary>Number of columns up to the last one in use (by a cell or by column settings).</summary>
        public int Count
        {
            get
            {
                var last = _sheet.ColumnMap.Count == 0 ? -1 : _sheet.ColumnMap.Keys.Last();
                foreach (var row in _sheet.RowMap.Values)
                    if (row.CellMap.Count > 0) last = Math.Max(last, row.CellMap.Keys.Last());
                return last + 1;
            }
        }

        /// <summary>Inserts an empty column at the index; columns to the right move right.</summary>
        public void InsertEmpty(int columnIndex) => _sheet.InsertColumns(columnIndex, 1);

        /// <summary>Inserts at the index a copy of the source column (values, formulas, formats, width).</summary>
        public void InsertCopy(int columnIndex, ExcelColumn sourceColumn)
        {
            if (sourceColumn == null) throw new ArgumentNullException(nameof(sourceColumn));
            _sheet.InsertColumns(columnIndex, 1);
            _sheet.CopyColumn(sourceColumn, columnIndex);
        }

        /// <summary>Deletes the column; columns to the right move left.</summary>
        public void Remove(int columnIndex) => Remove(columnIndex, 1);

        /// <summary>Deletes columnCount columns from the index; columns to the right move left.</summary>
        public void Remove(int columnIndex, int columnCount)
        {
            if (columnIndex < 0) throw new ArgumentOutOfRangeException(nameof(columnIndex));
            if (columnCount < 0) throw new ArgumentOutOfRangeException(nameof(columnCount));
            columnCount = Math.Min(columnCount, Address.MaxColumns - columnIndex);
            _sheet.DeleteColumns(columnIndex, columnCount);
        }

        public IEnumerator<ExcelColumn> GetEnumerator()
        {
            var count = Count;
            for (var i = 0; i < count; i++)
                yield return this[i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
