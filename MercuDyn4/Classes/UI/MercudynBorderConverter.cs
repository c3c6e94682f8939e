/*
 * Turns the grid column in values[0] into a border Thickness. The border has only a right edge, of
 * width Thickness, when the column has the highest VisibleIndex in its band and is not the grid's
 * last column; otherwise all edges are zero. The converter never reads the Refresher attached
 * value.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace MercuDyn4.Classes.UI
{
    public class MercudynBorderConverter : System.Windows.Markup.MarkupExtension, IMultiValueConverter
    {
        #region Refresher

        public static readonly DependencyProperty RefresherProperty =
            DependencyProperty.RegisterAttached("Refresher",
                typeof(object),
                typeof(MercudynBorderConverter),
                new PropertyMetadata(null));

        public static object GetRefresher(DependencyObject obj)
        {
            return obj.GetValue(RefresherProperty);
        }

        public static void SetRefresher(DependencyObject obj, object value)
        {
            obj.SetValue(RefresherProperty, value);
        }

        #endregion Refresher

        public double Thickness { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var column = values[0] as GridColumn;
            // For band columns at visible indexes 3, 4 and 5 with Thickness 2, column 5 gets a
            // right edge of 2, while columns 3 and 4 get none.
            var lastColumn = (column.ParentBand as GridControlBand).Columns.OrderBy(c => c.VisibleIndex).LastOrDefault().VisibleIndex;

            bool isFirst = (column).VisibleIndex == lastColumn;
            var border = new Thickness();
            if (column.IsLast)
                return border;
            if (isFirst)
                border.Right = Thickness;

            return border;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
