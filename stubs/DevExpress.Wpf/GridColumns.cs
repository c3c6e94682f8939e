// Stand-in for DevExpress WPF (DevExpress.Xpf.Grid), which no registry serves: only the members
// MercuDyn's client uses. Columns and bands keep their settings; GetColumnByFieldName finds a
// column, and a band's columns know their band.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors.Settings;

namespace DevExpress.Xpf.Grid
{
    public enum AutoFilterCondition
    {
        Default,
        Contains
    }

    /// <summary>A column width in pixels; XAML writes it as a number (Width="30").</summary>
    [TypeConverter(typeof(GridColumnWidthConverter))]
    public struct GridColumnWidth
    {
        public GridColumnWidth(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator GridColumnWidth(double value) => new GridColumnWidth(value);
    }

    public class GridColumnWidthConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text
                ? new GridColumnWidth(double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture))
                : base.ConvertFrom(context, culture, value);
    }

    public abstract class ColumnBase : FrameworkContentElement
    {
        private BaseEditSettings _actualEditSettings;

        public string FieldName { get; set; }
        public object Header { get; set; }
        /// <summary>
        /// In this stub this is null whenever Header is null, whereas DevExpress builds a caption
        /// from FieldName in that case.
        /// </summary>
        public string HeaderCaption => Header?.ToString();
        public bool Visible { get; set; } = true;
        public int VisibleIndex { get; set; }
        public GridColumnWidth Width { get; set; }
        public bool FixedWidth { get; set; }
        public DefaultBoolean AllowBestFit { get; set; }
        public DefaultBoolean AllowEditing { get; set; }
        public bool ReadOnly { get; set; }
        public UnboundColumnType UnboundType { get; set; }
        public AutoFilterCondition AutoFilterCondition { get; set; }
        public DataTemplate CellTemplate { get; set; }
        public Style CellStyle { get; set; }
        public BaseEditSettings EditSettings { get; set; }

        /// <summary>EditSettings, or default settings of the column's own when none are given.</summary>
        public BaseEditSettings ActualEditSettings => EditSettings ?? (_actualEditSettings ??= new BaseEditSettings());

        /// <summary>
        /// Nothing in this stub assigns this, so it stays 0; in DevExpress it holds the header's
        /// laid-out width.
        /// </summary>
        public double ActualHeaderWidth { get; internal set; }
        /// <summary>
        /// Nothing in this stub assigns this, so it stays false, unlike DevExpress, which sets it
        /// on the last visible column.
        /// </summary>
        public bool IsLast { get; internal set; }
        public BandBase ParentBand { get; internal set; }
    }

    public class GridColumn : ColumnBase
    {
    }

    public class GridColumnCollection : ObservableCollectionCore<GridColumn>
    {
        /// <summary>The first column bound to the field, or null.</summary>
        public GridColumn GetColumnByFieldName(string fieldName) =>
            this.FirstOrDefault(c => string.Equals(c.FieldName, fieldName, StringComparison.Ordinal));
    }

    public abstract class BandBase : FrameworkContentElement
    {
        public static readonly DependencyProperty GridColumnProperty =
            DependencyProperty.RegisterAttached("GridColumn", typeof(int), typeof(BandBase), new PropertyMetadata(0));

        public static readonly DependencyProperty GridRowProperty =
            DependencyProperty.RegisterAttached("GridRow", typeof(int), typeof(BandBase), new PropertyMetadata(0));

        public static int GetGridColumn(DependencyObject obj) => (int)obj.GetValue(GridColumnProperty);

        public static int GetGridRow(DependencyObject obj) => (int)obj.GetValue(GridRowProperty);

        public object Header { get; set; }
        public int VisibleIndex { get; set; }
    }

    public class GridControlBand : BandBase
    {
        public GridControlBand()
        {
            Columns = new BandColumnCollection(this);
        }

        /// <summary>The band's columns; a column added here has this band as ParentBand.</summary>
        public ObservableCollectionCore<GridColumn> Columns { get; }

        public HorizontalAlignment HorizontalHeaderContentAlignment { get; set; }

        private sealed class BandColumnCollection : ObservableCollectionCore<GridColumn>
        {
            private readonly GridControlBand _band;

            public BandColumnCollection(GridControlBand band)
            {
                _band = band;
            }

            protected override void InsertItem(int index, GridColumn item)
            {
                base.InsertItem(index, item);
                item.ParentBand = _band;
            }

            protected override void SetItem(int index, GridColumn item)
            {
                this[index].ParentBand = null;
                base.SetItem(index, item);
                item.ParentBand = _band;
            }

            protected override void RemoveItem(int index)
            {
                this[index].ParentBand = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (var column in this)
                    column.ParentBand = null;
                base.ClearItems();
            }
        }
    }
}
