/*
 * Supplies a DevExpress DateEdit subclass and two multi-value converters that judge each calendar
 * cell, one marking blocked dates and one marking chosen weekdays. Both converters read the cell's
 * date from the DateEditCalendarBase attached DateTime value of a DependencyObject in the binding
 * values. Both return null while any input is still unset. The control exposes a DisabledDates
 * collection that can feed the first converter.
 */
using DevExpress.Xpf.Editors;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace MercuDyn4.Classes.UI
{
    public class Item
    {
        public Item(string nom, DateTime? maDate, string joursAutorises)
        {
            Nom = nom;
            MaDate = maDate;
            JoursAutorises = joursAutorises;
        }
        public string Nom { get; set; }
        public DateTime? MaDate { get; set; }
        public string JoursAutorises { get; set; }
    }
    /// <summary>
    /// Logique d'interaction pour DateEditExtended.xaml
    /// </summary>
    public partial class DateEditExtended : DateEdit
    {
        public static readonly DependencyProperty JoursActifsProperty = DependencyProperty.Register("JoursActifs", typeof(string), typeof(DateEditExtended));
        public static readonly DependencyProperty DisableSundayProperty = DependencyProperty.Register("DisableSunday", typeof(bool), typeof(DateEditExtended));

        /// <summary>
        /// Created once and exposed read-only, so bindings keep one instance; callers add or remove
        /// dates, and ObservableCollection raises change notifications for those edits.
        /// </summary>
        private readonly DateTimeCollection disabledDates = new DateTimeCollection();
        public DateTimeCollection DisabledDates
        {
            get { return disabledDates; }
        }


        public bool DisableSunday { get; set; }
        public string JoursActifs { get; set; }

        public DateEditExtended()
        {
            InitializeComponent();
        }
    }

    public class DateTimeCollection : ObservableCollection<DateTime> { }

    public class CellEnabledConverter : MarkupExtension, IMultiValueConverter
    {
        /// <summary>
        /// Expects values[0] to be a date collection, values[1] a bool and values[2] the calendar
        /// cell; returns true when the cell's date is in the collection, or when the flag is true
        /// and the date is a Sunday.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (var value in values)
            {
                if (value == DependencyProperty.UnsetValue)
                    return null;
            }

            var date = (DateTime)DateEditCalendarBase.GetDateTime((DependencyObject)values[2]);

            bool disableSunday, disabledDate;
            var list = values[0] as ObservableCollection<DateTime>;
            disableSunday = (bool)values[1];

            // DateTime equality includes the time of day, so a listed date never matches a cell
            // date with a different time.
            disabledDate = list.Contains(date);
            if (!disabledDate & disableSunday)
                disabledDate = date.DayOfWeek == DayOfWeek.Sunday;

            return disabledDate;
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
    public class SpecialDateStyleConverter : MarkupExtension, IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            foreach (var value in values)
                if (value == DependencyProperty.UnsetValue)
                    return null;


            if (values[0] == null)
                return null;

            // values[0] is a comma-separated list of two-letter day codes, lowercased first, so
            // "Lu,Ma" becomes "lu" and "ma"; items are not trimmed, so "lu, ma" yields " ma",
            // which never matches.
            var jours = (values[0] as string).ToLower().Split(',');

            var date = (DateTime)DateEditCalendarBase.GetDateTime((DependencyObject)values[1]);
            // Uses the abbreviated day name of the current thread culture, not the culture
            // argument, so the codes must match that culture's abbreviations.
            var jour = date.ToString("ddd").Substring(0, 2).ToLower();
            return jours.Contains(jour);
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
