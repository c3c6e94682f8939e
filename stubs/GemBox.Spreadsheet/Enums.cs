// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Enum values follow the Excel/BIFF codes, because the callers cast integers to some of them
// ((LineStyle)7 is Hair, (HorizontalAlignmentStyle)3 is Right).
using System;

namespace GemBox.Spreadsheet
{
    /// <summary>Border line style; values are the Excel/BIFF border codes.</summary>
    public enum LineStyle
    {
        None = 0,
        Thin = 1,
        Dotted = 4,
        Hair = 7,
    }

    /// <summary>Which borders SetBorders changes. On a multi-cell range, the edges of the range.</summary>
    [Flags]
    public enum MultipleBorders
    {
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
        TopBottom = Top | Bottom,
        Outside = Top | Bottom | Left | Right,
    }

    /// <summary>Horizontal alignment; values are the Excel codes (0 General, 1 Left, 2 Center, 3 Right).</summary>
    public enum HorizontalAlignmentStyle
    {
        Center = 2,
        Right = 3,
    }

    /// <summary>Fill pattern; values are the Excel codes (0 none, 1 solid).</summary>
    public enum FillPatternStyle
    {
        Solid = 1,
    }

    /// <summary>Font underline; values are the Excel codes (0 none, 1 single).</summary>
    public enum UnderlineStyle
    {
        Single = 1,
    }

    /// <summary>Type of the value held by a cell.</summary>
    public enum CellValueType
    {
        Null = 0,
        Int,
        Double,
        String,
        Bool,
        DateTime,
    }

    /// <summary>What a PDF save takes: 0 (the default) is the active sheet only.</summary>
    public enum SelectionType
    {
        EntireFile = 1,
    }

    public enum BuiltInDocumentProperties
    {
        Title,
    }

    /// <summary>Named colours. Values outside this list fall back to the legacy Excel palette index, else black.</summary>
    public enum ColorName
    {
        Accent2,
        Black,
        Blue,
        DarkGray,
        DarkGreen,
        Gold,
        Gray,
        GrayDark,
        Green,
        LightCyan,
        LightGray,
        LightGreen,
        LightRed,
        LightSalmon,
        MediumBlue,
        Navy,
        Orange,
        White,
    }
}
