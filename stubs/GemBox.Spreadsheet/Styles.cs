// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// A CellStyle is a live view: reading gives the format of the cell (or of the first cell of a
// range), and each change is applied at once to the cell, range, row, column or conditional
// format it came from.
using System;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    /// <summary>
    /// Only horizontal alignment, number format and shrink-to-fit are offered here. Vertical
    /// alignment, wrapping, indent, rotation and locking are kept in StyleData but have no
    /// CellStyle property, unlike GemBox, whose CellStyle exposes them.
    /// </summary>
    public sealed class CellStyle
    {
        internal readonly StyleTarget Target;

        internal CellStyle(StyleTarget target) { Target = target; }

        public CellBorders Borders => new CellBorders(Target);

        public FillPattern FillPattern => new FillPattern(Target);

        public ExcelFont Font => new ExcelFont(Target);

        public HorizontalAlignmentStyle HorizontalAlignment
        {
            get => (HorizontalAlignmentStyle)Target.Read().HorizontalAlignment;
            set => Target.Modify(s => s.HorizontalAlignment = (int)value);
        }

        /// <summary>Excel number format code, e.g. "0.00%"; "General" by default.</summary>
        public string NumberFormat
        {
            get => Target.Read().NumberFormat;
            set => Target.Modify(s => s.NumberFormat = string.IsNullOrEmpty(value) ? "General" : value);
        }

        public bool ShrinkToFit
        {
            get => Target.Read().ShrinkToFit;
            set => Target.Modify(s => s.ShrinkToFit = value);
        }
    }

    public sealed class CellBorders
    {
        private readonly StyleTarget _target;

        internal CellBorders(StyleTarget target) { _target = target; }

        /// <summary>
        /// Sets the given borders. On a range of several cells, Top/Bottom/Left/Right are the
        /// edges of the range; on a cell, row or column they are the edges of each cell.
        /// </summary>
        public void SetBorders(MultipleBorders multipleBorders, SpreadsheetColor lineColor, LineStyle lineStyle)
        {
            _target.SetBorders(multipleBorders, lineColor, (int)lineStyle);
        }
    }

    /// <summary>
    /// Pattern style and foreground colour can only be set, through SetPattern or SetSolid, and
    /// cannot be read here. GemBox's FillPattern also has PatternStyle and PatternForegroundColor
    /// properties.
    /// </summary>
    public sealed class FillPattern
    {
        private readonly StyleTarget _target;

        internal FillPattern(StyleTarget target) { _target = target; }

        public void SetPattern(FillPatternStyle patternStyle, SpreadsheetColor patternForegroundColor, SpreadsheetColor patternBackgroundColor)
        {
            _target.Modify(s =>
            {
                s.FillPattern = (int)patternStyle;
                s.FillForeground = patternForegroundColor;
                s.FillBackground = patternBackgroundColor;
            });
        }

        /// <summary>Solid fill of the given colour (an empty colour removes the fill).</summary>
        public void SetSolid(SpreadsheetColor fillColor)
        {
            _target.Modify(s =>
            {
                s.FillPattern = fillColor.IsEmpty ? 0 : (int)FillPatternStyle.Solid;
                s.FillForeground = fillColor;
                s.FillBackground = fillColor;
            });
        }

        /// <summary>Pattern background colour; on a conditional format this is the colour shown.</summary>
        public SpreadsheetColor PatternBackgroundColor
        {
            get => _target.Read().FillBackground;
            set => _target.Modify(s => s.FillBackground = value);
        }
    }

    /// <summary>
    /// Strikeout is kept in StyleData but has no property here, unlike GemBox, whose ExcelFont
    /// exposes Strikeout.
    /// </summary>
    public sealed class ExcelFont
    {
        /// <summary>Weight of a bold font.</summary>
        public const int BoldWeight = 700;

        private readonly StyleTarget _target;

        internal ExcelFont(StyleTarget target) { _target = target; }

        public SpreadsheetColor Color
        {
            get => _target.Read().FontColor;
            set => _target.Modify(s => s.FontColor = value);
        }

        public bool Italic
        {
            get => _target.Read().Italic;
            set => _target.Modify(s => s.Italic = value);
        }

        public string Name
        {
            get => _target.Read().FontName;
            set => _target.Modify(s => s.FontName = string.IsNullOrEmpty(value) ? "Calibri" : value);
        }

        /// <summary>Size in twentieths of a point (220 is 11 pt).</summary>
        public int Size
        {
            get => _target.Read().FontSize;
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "Font size is in twentieths of a point and must be positive.");
                _target.Modify(s => s.FontSize = value);
            }
        }

        public UnderlineStyle UnderlineStyle
        {
            get => (UnderlineStyle)_target.Read().Underline;
            set => _target.Modify(s => s.Underline = (int)value);
        }

        /// <summary>Font weight, 400 normal, 700 bold (BoldWeight).</summary>
        public int Weight
        {
            get => _target.Read().FontWeight;
            set
            {
                if (value < 100 || value > 1000) throw new ArgumentOutOfRangeException(nameof(value), "Font weight is 100 to 1000.");
                _target.Modify(s => s.FontWeight = value);
            }
        }
    }
}

namespace GemBox.Spreadsheet.Internal
{
    /// <summary>Where a CellStyle reads from and writes to.</summary>
    internal abstract class StyleTarget
    {
        internal abstract StyleData Read();
        internal abstract void Modify(Action<StyleData> change);

        internal virtual void SetBorders(MultipleBorders which, SpreadsheetColor color, int line)
        {
            Modify(s => s.SetBorder(which, color, line));
        }

        internal static StyleData Apply(StyleData current, Action<StyleData> change)
        {
            var copy = (current ?? StyleData.Default).Clone();
            change(copy);
            return copy;
        }
    }

    internal sealed class CellTarget : StyleTarget
    {
        private readonly ExcelCell _cell;
        internal CellTarget(ExcelCell cell) { _cell = cell; }
        internal override StyleData Read() => _cell.StyleData;
        internal override void Modify(Action<StyleData> change) => _cell.StyleData = Apply(_cell.StyleData, change);
    }

    internal sealed class RangeTarget : StyleTarget
    {
        private readonly CellRange _range;
        internal RangeTarget(CellRange range) { _range = range; }

        internal override StyleData Read() => _range.Sheet.GetCell(_range.R1, _range.C1, true).StyleData;

        internal override void Modify(Action<StyleData> change)
        {
            foreach (var cell in _range.CellsForStyle())
                cell.StyleData = Apply(cell.StyleData, change);
        }

        internal override void SetBorders(MultipleBorders which, SpreadsheetColor color, int line)
        {
            foreach (var cell in _range.CellsForStyle())
            {
                var edges = (MultipleBorders)0;
                if (cell.RowIndex == _range.R1) edges |= which & MultipleBorders.Top;
                if (cell.RowIndex == _range.R2) edges |= which & MultipleBorders.Bottom;
                if (cell.ColumnIndex == _range.C1) edges |= which & MultipleBorders.Left;
                if (cell.ColumnIndex == _range.C2) edges |= which & MultipleBorders.Right;
                if (edges != 0)
                {
                    var e = edges;
                    cell.StyleData = Apply(cell.StyleData, s => s.SetBorder(e, color, line));
                }
            }
        }
    }

    internal sealed class RowTarget : StyleTarget
    {
        private readonly ExcelRow _row;
        internal RowTarget(ExcelRow row) { _row = row; }
        internal override StyleData Read() => _row.RowStyle ?? StyleData.Default;

        internal override void Modify(Action<StyleData> change)
        {
            _row.RowStyle = Apply(_row.RowStyle, change);
            foreach (var cell in _row.CellMap.Values)
                cell.StyleData = Apply(cell.StyleData, change);
        }
    }

    internal sealed class ColumnTarget : StyleTarget
    {
        private readonly ExcelColumn _column;
        internal ColumnTarget(ExcelColumn column) { _column = column; }
        internal override StyleData Read() => _column.ColumnStyle ?? StyleData.Default;

        internal override void Modify(Action<StyleData> change)
        {
            _column.ColumnStyle = Apply(_column.ColumnStyle, change);
            foreach (var row in _column.Sheet.RowMap.Values)
                if (row.CellMap.TryGetValue(_column.ColumnIndex, out var cell))
                    cell.StyleData = Apply(cell.StyleData, change);
        }
    }

    /// <summary>Format of a conditional formatting rule (only what is set is written).</summary>
    internal sealed class DxfTarget : StyleTarget
    {
        private readonly Func<StyleData> _get;
        private readonly Action<StyleData> _set;
        internal DxfTarget(Func<StyleData> get, Action<StyleData> set) { _get = get; _set = set; }
        internal override StyleData Read() => _get();
        internal override void Modify(Action<StyleData> change) => _set(Apply(_get(), change));
    }
}
