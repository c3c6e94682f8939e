// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A rectangle of cells of one worksheet, 0-based and inclusive; ExcelWorksheet.Cells is the
// whole sheet, so that Cells[row, column] is absolute.
using System;
using System.Collections.Generic;
using System.Linq;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    public sealed class CellRange
    {
        internal readonly ExcelWorksheet Sheet;
        internal readonly int R1, C1, R2, C2;

        internal CellRange(ExcelWorksheet sheet, int r1, int c1, int r2, int c2)
        {
            if (r1 < 0 || c1 < 0 || r2 < r1 || c2 < c1 || r2 >= Address.MaxRows || c2 >= Address.MaxColumns)
                throw new ArgumentOutOfRangeException(nameof(r1), $"Invalid cell range ({r1},{c1})-({r2},{c2}).");
            Sheet = sheet;
            R1 = r1; C1 = c1; R2 = r2; C2 = c2;
        }

        /// <summary>Cell at a row and column relative to the first cell of the range.</summary>
        public ExcelCell this[int relativeRow, int relativeColumn]
        {
            get
            {
                var r = R1 + relativeRow;
                var c = C1 + relativeColumn;
                if (relativeRow < 0 || relativeColumn < 0 || r > R2 || c > C2)
                    throw new ArgumentOutOfRangeException(nameof(relativeRow), $"Cell ({relativeRow},{relativeColumn}) is outside the range.");
                return Sheet.GetCell(r, c, true);
            }
        }

        /// <summary>Cell at a position counted row by row from the first cell of the range.</summary>
        public ExcelCell this[int contentIndex]
        {
            get
            {
                var width = (long)(C2 - C1 + 1);
                if (contentIndex < 0 || contentIndex >= width * (R2 - R1 + 1))
                    throw new ArgumentOutOfRangeException(nameof(contentIndex));
                return Sheet.GetCell(R1 + (int)(contentIndex / width), C1 + (int)(contentIndex % width), true);
            }
        }

        /// <summary>Cell by its address, such as "U5".</summary>
        public ExcelCell this[string name]
        {
            get
            {
                if (name == null || !Address.TryParseCell(name, out var r, out var c))
                    throw new ArgumentException("Invalid cell name: " + name, nameof(name));
                return Sheet.GetCell(r, c, true);
            }
        }

        public int FirstRowIndex => R1;
        public int LastRowIndex => R2;
        public int FirstColumnIndex => C1;
        public int LastColumnIndex => C2;

        /// <summary>Number of rows.</summary>
        public int Height => R2 - R1 + 1;

        public CellStyle Style => new CellStyle(new RangeTarget(this));

        public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (firstRow < R1 || firstColumn < C1 || lastRow > R2 || lastColumn > C2)
                throw new ArgumentOutOfRangeException(nameof(firstRow), "The subrange is outside the range.");
            return new CellRange(Sheet, firstRow, firstColumn, lastRow, lastColumn);
        }

        /// <summary>Whether this range is one merged region. Setting true replaces any merged region it overlaps.</summary>
        public bool Merged
        {
            get => Sheet.Merges.Any(m => m.R1 <= R1 && m.C1 <= C1 && m.R2 >= R2 && m.C2 >= C2);
            set
            {
                Sheet.Merges.RemoveAll(m => m.Overlaps(R1, C1, R2, C2));
                if (value && (R1 != R2 || C1 != C2))
                    Sheet.Merges.Add(new Region(R1, C1, R2, C2));
            }
        }

        /// <summary>An auto filter over this range (header row first); Apply puts it on the sheet.</summary>
        public AutoFilter Filter() => new AutoFilter(this);

        /// <summary>
        /// Copies the cells (values, formulas moved like Excel's copy, formats) and the merged
        /// regions inside this range so that its first cell lands on (row, column) of the
        /// destination sheet.
        /// </summary>
        public void CopyTo(ExcelWorksheet destination, int absoluteRow, int absoluteColumn)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            destination.CopyRangeFrom(Sheet, R1, C1, R2, C2, absoluteRow, absoluteColumn);
        }

        internal long CellCount => (long)(R2 - R1 + 1) * (C2 - C1 + 1);

        /// <summary>Cells a style change goes to: every cell of a small range, the existing cells of a huge one.</summary>
        internal IEnumerable<ExcelCell> CellsForStyle()
        {
            if (CellCount <= 200000)
            {
                var list = new List<ExcelCell>();
                for (var r = R1; r <= R2; r++)
                    for (var c = C1; c <= C2; c++)
                        list.Add(Sheet.GetCell(r, c, true));
                return list;
            }
            return Sheet.RowMap.Values.Where(row => row.RowIndex >= R1 && row.RowIndex <= R2)
                .SelectMany(row => row.CellMap.Values.Where(cell => cell.ColumnIndex >= C1 && cell.ColumnIndex <= C2))
                .ToList();
        }
    }

    public sealed class AutoFilter
    {
        private readonly CellRange _range;

        internal AutoFilter(CellRange range) { _range = range; }

        /// <summary>Puts the auto filter (drop-down buttons on the first row of the range) on the sheet.</summary>
        public void Apply()
        {
            _range.Sheet.AutoFilterRange = new Region(_range.R1, _range.C1, _range.R2, _range.C2);
        }
    }
}

namespace GemBox.Spreadsheet.Internal
{
    /// <summary>A mutable rectangle (merged regions, named ranges, filters, conditional formats).</summary>
    internal sealed class Region
    {
        internal int R1, C1, R2, C2;

        internal Region(int r1, int c1, int r2, int c2) { R1 = r1; C1 = c1; R2 = r2; C2 = c2; }

        internal Region Clone() => new Region(R1, C1, R2, C2);

        internal bool Overlaps(int r1, int c1, int r2, int c2) => R1 <= r2 && r1 <= R2 && C1 <= c2 && c1 <= C2;

        internal bool Inside(int r1, int c1, int r2, int c2) => R1 >= r1 && R2 <= r2 && C1 >= c1 && C2 <= c2;

        internal bool IsSingleCell => R1 == R2 && C1 == C2;

        /// <summary>Moves or resizes after rows or columns are inserted or deleted; false when nothing is left.</summary>
        internal bool Adjust(IndexShift shift)
        {
            if (shift.IsRow)
            {
                if (!shift.MapSpan(ref R1, ref R2, Address.MaxRows)) return false;
            }
            else if (!shift.MapSpan(ref C1, ref C2, Address.MaxColumns)) return false;
            return true;
        }

        public override string ToString() => Address.RelativeRange(R1, C1, R2, C2);
    }

    /// <summary>Rows or columns inserted (Count added at At) or deleted (Count removed from At).</summary>
    internal sealed class IndexShift
    {
        internal readonly bool IsRow;
        internal readonly int At;
        internal readonly int Count;
        internal readonly bool Delete;

        internal IndexShift(bool isRow, int at, int count, bool delete)
        {
            IsRow = isRow; At = at; Count = count; Delete = delete;
        }

        /// <summary>New index, or -1 when the index was deleted.</summary>
        internal int Map(int i)
        {
            if (i < At) return i;
            if (!Delete) return i + Count;
            if (i < At + Count) return -1;
            return i - Count;
        }

        internal bool MapSpan(ref int a, ref int b, int limit)
        {
            if (!Delete)
            {
                if (a >= At) a += Count;
                if (b >= At) b += Count;
                if (a >= limit) return false;
                if (b >= limit) b = limit - 1;
                return true;
            }
            var na = a < At ? a : (a >= At + Count ? a - Count : At);
            var nb = b < At ? b : (b >= At + Count ? b - Count : At - 1);
            if (nb < na) return false;
            a = na; b = nb;
            return true;
        }
    }
}
