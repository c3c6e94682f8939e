// Stand-in for GemBox.Spreadsheet, which no registry serves: only the members MercuDyn calls.
// Print settings, headers and footers, page breaks and named ranges of a worksheet.
using System;
using System.Collections.Generic;
using System.Linq;
using GemBox.Spreadsheet.Internal;

namespace GemBox.Spreadsheet
{
    public sealed class ExcelPrintOptions
    {
        private int _scale = 100;
        private int _fitWidth;

        internal ExcelPrintOptions() { }

        /// <summary>Margins in inches.</summary>
        public double TopMargin { get; set; } = 0.75;
        public double BottomMargin { get; set; } = 0.75;
        public double LeftMargin { get; set; } = 0.7;
        public double RightMargin { get; set; } = 0.7;

        public bool Portrait { get; set; } = true;

        public bool VerticalCentered { get; set; }

        /// <summary>Print scale in percent (10 to 400); setting it turns fitting to pages off.</summary>
        public int AutomaticPageBreakScalingFactor
        {
            get => _scale;
            set
            {
                if (value < 10 || value > 400) throw new ArgumentOutOfRangeException(nameof(value), "Scale is 10 to 400 percent.");
                _scale = value;
                FitToPage = false;
            }
        }

        /// <summary>Number of pages the sheet width is fitted to (0: not fitted); setting it above 0 turns fitting on.</summary>
        public int FitWorksheetWidthToPages
        {
            get => _fitWidth;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                _fitWidth = value;
                FitToPage = value > 0 || FitWorksheetHeightToPages > 0;
            }
        }

        /// <summary>
        /// FitWorksheetHeightToPages, HorizontalCentered, HeaderMargin and FooterMargin are
        /// internal fields in this stub, so callers cannot set them. GemBox exposes them as public
        /// properties of ExcelPrintOptions.
        /// </summary>
        internal int FitWorksheetHeightToPages;
        internal bool FitToPage;
        internal bool HorizontalCentered;
        internal short PaperSize = 9; // A4
        internal double HeaderMargin = 0.3;
        internal double FooterMargin = 0.3;

        internal void SetScaleRaw(int scale) => _scale = scale < 10 || scale > 400 ? 100 : scale;
        internal void SetFitWidthRaw(int pages) => _fitWidth = Math.Max(0, pages);

        internal void CopyTo(ExcelPrintOptions o)
        {
            o.TopMargin = TopMargin; o.BottomMargin = BottomMargin; o.LeftMargin = LeftMargin; o.RightMargin = RightMargin;
            o.Portrait = Portrait; o.VerticalCentered = VerticalCentered; o._scale = _scale; o._fitWidth = _fitWidth;
            o.FitWorksheetHeightToPages = FitWorksheetHeightToPages; o.FitToPage = FitToPage;
            o.HorizontalCentered = HorizontalCentered; o.PaperSize = PaperSize;
            o.HeaderMargin = HeaderMargin; o.FooterMargin = FooterMargin;
        }
    }

    public sealed class SheetHeaderFooter
    {
        internal SheetHeaderFooter() { }

        /// <summary>Header and footer of every page.</summary>
        public HeaderFooterPage DefaultPage { get; } = new HeaderFooterPage();

        internal void CopyTo(SheetHeaderFooter o) => DefaultPage.CopyTo(o.DefaultPage);
    }

    public sealed class HeaderFooterPage
    {
        internal HeaderFooterPage() { }

        public HeaderFooterPageContent Footer { get; } = new HeaderFooterPageContent();

        /// <summary>
        /// The header is internal in this stub, so callers can fill only the footer. GemBox's
        /// HeaderFooterPage exposes Header publicly as well.
        /// </summary>
        internal HeaderFooterPageContent Header { get; } = new HeaderFooterPageContent();

        internal void CopyTo(HeaderFooterPage o)
        {
            Footer.CopyTo(o.Footer);
            Header.CopyTo(o.Header);
        }
    }

    public sealed class HeaderFooterPageContent
    {
        internal HeaderFooterPageContent() { }

        public HeaderFooterSection LeftSection { get; } = new HeaderFooterSection();

        public HeaderFooterSection CenterSection { get; } = new HeaderFooterSection();

        /// <summary>
        /// The right section is internal in this stub, so callers cannot fill it, unlike GemBox,
        /// where RightSection is public. It still counts in IsEmpty and is copied by CopyTo.
        /// </summary>
        internal HeaderFooterSection RightSection { get; } = new HeaderFooterSection();

        internal bool IsEmpty => string.IsNullOrEmpty(LeftSection.Content) && string.IsNullOrEmpty(CenterSection.Content) && string.IsNullOrEmpty(RightSection.Content);

        internal void CopyTo(HeaderFooterPageContent o)
        {
            o.LeftSection.Content = LeftSection.Content;
            o.CenterSection.Content = CenterSection.Content;
            o.RightSection.Content = RightSection.Content;
        }
    }

    public sealed class HeaderFooterSection
    {
        internal HeaderFooterSection() { }

        /// <summary>Text of the section, with Excel's codes (&amp;P page number, &amp;N page count).</summary>
        public string Content { get; set; } = string.Empty;
    }

    public sealed class HorizontalPageBreakCollection
    {
        internal readonly List<int> Rows = new List<int>();

        internal HorizontalPageBreakCollection() { }

        /// <summary>Adds a page break before the given row (that row starts a new page).</summary>
        public void Add(int rowIndex)
        {
            if (rowIndex <= 0 || rowIndex >= Address.MaxRows) throw new ArgumentOutOfRangeException(nameof(rowIndex));
            if (!Rows.Contains(rowIndex))
            {
                Rows.Add(rowIndex);
                Rows.Sort();
            }
        }

        internal void Adjust(IndexShift shift)
        {
            var moved = Rows.Select(shift.Map).Where(r => r > 0).Distinct().OrderBy(r => r).ToList();
            Rows.Clear();
            Rows.AddRange(moved);
        }

        internal void CopyTo(HorizontalPageBreakCollection o)
        {
            o.Rows.Clear();
            o.Rows.AddRange(Rows);
        }
    }

    public sealed class NamedRange
    {
        internal readonly ExcelWorksheet Sheet;
        /// <summary>
        /// The name is held only in this internal field, unlike GemBox, whose NamedRange exposes it
        /// as the public Name property.
        /// </summary>
        internal readonly string NameText;
        internal readonly Region Region;
        internal bool Local;

        internal NamedRange(ExcelWorksheet sheet, string name, Region region, bool local)
        {
            Sheet = sheet;
            NameText = name;
            Region = region;
            Local = local;
        }

        /// <summary>The cells the name refers to.</summary>
        public CellRange Range => new CellRange(Sheet, Region.R1, Region.C1, Region.R2, Region.C2);
    }

    public sealed class NamedRangeCollection
    {
        private readonly ExcelWorksheet _sheet;
        internal readonly List<NamedRange> Items = new List<NamedRange>();

        internal NamedRangeCollection(ExcelWorksheet sheet) { _sheet = sheet; }

        /// <summary>The named range with this name (not case-sensitive), or null.</summary>
        public NamedRange this[string name] =>
            Items.FirstOrDefault(n => string.Equals(n.NameText, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Repeats rowsCount rows, from the given one, on top of every printed page.</summary>
        public void SetPrintTitles(ExcelRow row, int rowsCount)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            if (rowsCount <= 0) throw new ArgumentOutOfRangeException(nameof(rowsCount));
            _sheet.PrintTitleFirstRow = row.RowIndex;
            _sheet.PrintTitleLastRow = Math.Min(Address.MaxRows - 1, row.RowIndex + rowsCount - 1);
        }

        internal void Add(string name, Region region, bool local)
        {
            Items.RemoveAll(n => string.Equals(n.NameText, name, StringComparison.OrdinalIgnoreCase));
            Items.Add(new NamedRange(_sheet, name, region, local));
        }

        internal void Adjust(IndexShift shift) => Items.RemoveAll(n => !n.Region.Adjust(shift));

        internal void CopyTo(NamedRangeCollection o)
        {
            foreach (var n in Items)
                o.Add(n.NameText, n.Region.Clone(), true);
        }
    }

    public sealed class DocumentProperties
    {
        internal DocumentProperties() { }

        public IDictionary<BuiltInDocumentProperties, string> BuiltIn { get; } = new Dictionary<BuiltInDocumentProperties, string>();
    }
}
