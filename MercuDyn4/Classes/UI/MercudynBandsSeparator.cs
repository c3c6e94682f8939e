/*
 * Keeps an attached IsLastInBand flag current on a GridControl's columns, marking the rightmost
 * column of each band except the grid's last column. OnAttached hooks LayoutUpdated and
 * OnDetaching unhooks it, and each layout pass recomputes the flags. Bands whose columns span
 * several rows go through ProcessMultiLineBand, which uses the columns' band grid positions
 * instead of VisibleIndex.
 */
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Grid;
using System.Linq;
using System.Windows;

namespace MercuDyn4.Classes.UI
{
    public class MercudynBandsSeparator : Behavior<GridControl>
    {
        public static readonly DependencyProperty IsLastInBandProperty = DependencyProperty.RegisterAttached("IsLastInBand", typeof(bool), typeof(MercudynBandsSeparator), new PropertyMetadata(false));

        public static bool GetIsLastInBand(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsLastInBandProperty);
        }

        public static void SetIsLastInBands(DependencyObject obj, bool value)
        {
            obj.SetValue(IsLastInBandProperty, value);
        }

        /// <summary>
        /// Flags each column at the band's highest grid position, so positions 0, 1, 1 flag both
        /// columns at 1; if one of those is the grid's last column, none is flagged.
        /// </summary>
        protected void ProcessMultiLineBand(GridControlBand band)
        {
            var max = band.Columns.Max(c => BandBase.GetGridColumn(c));
            var columns = band.Columns.Where(c => BandBase.GetGridColumn(c) == max);
            var any = columns.Any(c => c.IsLast);

            foreach (var column in band.Columns)
            {
                if (columns.Contains(column))
                    SetIsLastInBands(column, !any);
                else
                    SetIsLastInBands(column, false);
            }
        }

        private void AssociatedObject_LayoutUpdated(object sender, System.EventArgs e)
        {
            var list = new System.Collections.Generic.List<GridColumn>();
            foreach (GridColumn column in AssociatedObject.Columns)
            {
                // The list records only columns of multi-row bands, so each such band is processed
                // once per pass, while columns of single-row bands are handled one at a time.
                if (!list.Contains(column))
                {
                    var band = column.ParentBand as GridControlBand;
                    var last = band.Columns.OrderBy(c => c.VisibleIndex).LastOrDefault().VisibleIndex;
                    if (BandBase.GetGridRow(column) > 0) //bandeaux multilignes
                    {
                        ProcessMultiLineBand(band);
                        list.AddRange(band.Columns);
                    }

                    // Also runs for a multi-row column, so it overrides the value
                    // ProcessMultiLineBand gave the current column.
                    SetIsLastInBands(column, column.VisibleIndex == last && !column.IsLast);
                }
            }
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.LayoutUpdated += AssociatedObject_LayoutUpdated;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.LayoutUpdated -= AssociatedObject_LayoutUpdated;
            base.OnDetaching();
        }
    }

}
