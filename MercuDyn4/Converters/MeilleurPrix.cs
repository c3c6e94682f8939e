/*
 * Converters that colour a grid cell according to whether its displayed value equals the row's
 * "MeilleurPrix" column. Convert returns the SiEgal brush on a match and SiNonEgal otherwise,
 * which is transparent unless a subclass overrides it. Subclasses only choose the brushes.
 * BaseConverter returns itself from ProvideValue, so these converters can be used directly as XAML
 * markup extensions.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Data;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace MercuDyn4.Converters
{
    public abstract class MeilleurPrix : BaseConverter, IValueConverter
    {
        public abstract SolidColorBrush SiEgal { get; }
        public virtual SolidColorBrush SiNonEgal => Brushes.Transparent;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is GridCellData c)
            {
                var valeur = c.Value?.ToString();
                if (!string.IsNullOrEmpty(valeur))
                {
                    // The row must be a DataRowView with a string "MeilleurPrix" column. The
                    // comparison is exact string equality, so "12.5" does not match "12.50".
                    var meilleurPrix = ((DataRowView)c.RowData.Row).Row.Field<string>("MeilleurPrix");
                    if (valeur == meilleurPrix)
                    {
                        return SiEgal;
                    }
                }
            }
            return SiNonEgal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }

    public class MeilleurPrixRenvoieBlancOuNoir : MeilleurPrix
    {
        public override SolidColorBrush SiEgal => Brushes.White;
        public override SolidColorBrush SiNonEgal => Brushes.Black;
    }

    public class MeilleurPrixEnVert : MeilleurPrix
    {
        public override SolidColorBrush SiEgal => Brushes.Green;
    }

    public abstract class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
