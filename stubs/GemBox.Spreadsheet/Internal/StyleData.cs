// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Internal value of one cell format. Instances are never changed once shared: every change clones
// first (see StyleTarget).
using System;

namespace GemBox.Spreadsheet.Internal
{
    internal sealed class StyleData : IEquatable<StyleData>
    {
        internal static readonly StyleData Default = new StyleData();

        // Font (size in twentieths of a point, as in Excel files).
        internal string FontName = "Calibri";
        internal int FontSize = 220;
        internal int FontWeight = 400;
        internal bool Italic;
        internal bool Strikeout;
        internal int Underline;           // Excel codes: 0 none, 1 single, 2 double, 33/34 accounting
        internal SpreadsheetColor FontColor;

        // Fill (Excel pattern codes: 0 none, 1 solid, ...).
        internal int FillPattern;
        internal SpreadsheetColor FillForeground;
        internal SpreadsheetColor FillBackground;

        // Borders (Excel/BIFF line codes).
        internal int TopLine, BottomLine, LeftLine, RightLine;
        internal SpreadsheetColor TopColor, BottomColor, LeftColor, RightColor;

        // Alignment and the rest (Excel codes).
        internal int HorizontalAlignment;  // 0 General
        internal int VerticalAlignment = 2; // 2 Bottom
        internal bool WrapText;
        internal bool ShrinkToFit;
        internal int Indent;
        internal int Rotation;
        internal string NumberFormat = "General";
        internal bool Locked = true;
        internal bool HiddenFormula;

        internal StyleData Clone() => (StyleData)MemberwiseClone();

        internal bool IsDefault => Equals(Default);

        internal bool IsBold => FontWeight >= 600;

        internal void SetBorder(MultipleBorders which, SpreadsheetColor color, int line)
        {
            if ((which & MultipleBorders.Top) != 0) { TopLine = line; TopColor = color; }
            if ((which & MultipleBorders.Bottom) != 0) { BottomLine = line; BottomColor = color; }
            if ((which & MultipleBorders.Left) != 0) { LeftLine = line; LeftColor = color; }
            if ((which & MultipleBorders.Right) != 0) { RightLine = line; RightColor = color; }
        }

        public bool Equals(StyleData o)
        {
            if (ReferenceEquals(this, o)) return true;
            if (o is null) return false;
            return FontName == o.FontName && FontSize == o.FontSize && FontWeight == o.FontWeight && Italic == o.Italic
                && Strikeout == o.Strikeout && Underline == o.Underline && FontColor.Equals(o.FontColor)
                && FillPattern == o.FillPattern && FillForeground.Equals(o.FillForeground) && FillBackground.Equals(o.FillBackground)
                && TopLine == o.TopLine && BottomLine == o.BottomLine && LeftLine == o.LeftLine && RightLine == o.RightLine
                && TopColor.Equals(o.TopColor) && BottomColor.Equals(o.BottomColor) && LeftColor.Equals(o.LeftColor) && RightColor.Equals(o.RightColor)
                && HorizontalAlignment == o.HorizontalAlignment && VerticalAlignment == o.VerticalAlignment && WrapText == o.WrapText
                && ShrinkToFit == o.ShrinkToFit && Indent == o.Indent && Rotation == o.Rotation && NumberFormat == o.NumberFormat
                && Locked == o.Locked && HiddenFormula == o.HiddenFormula;
        }

        public override bool Equals(object obj) => Equals(obj as StyleData);

        public override int GetHashCode()
        {
            unchecked
            {
                var h = (FontName ?? "").GetHashCode();
                h = h * 31 + FontSize; h = h * 31 + FontWeight; h = h * 31 + (Italic ? 1 : 0); h = h * 31 + Underline;
                h = h * 31 + FontColor.GetHashCode(); h = h * 31 + FillPattern; h = h * 31 + FillForeground.GetHashCode();
                h = h * 31 + FillBackground.GetHashCode(); h = h * 31 + TopLine; h = h * 31 + BottomLine; h = h * 31 + LeftLine;
                h = h * 31 + RightLine; h = h * 31 + HorizontalAlignment; h = h * 31 + VerticalAlignment;
                h = h * 31 + (WrapText ? 1 : 0) + (ShrinkToFit ? 2 : 0) + (Locked ? 4 : 0);
                h = h * 31 + (NumberFormat ?? "").GetHashCode();
                return h;
            }
        }
    }
}
