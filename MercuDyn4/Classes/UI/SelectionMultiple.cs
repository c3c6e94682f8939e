using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MercuDyn4.Classes.UI
{
    /// <summary>
    /// Hands the items ticked in a multiple-selection ListBox to a bound <c>List&lt;object&gt;</c>
    /// (WPF cannot bind ListBox.SelectedItems): on each change of selection the attached
    /// <c>Elements</c> gets a new list, which its two-way binding writes back. With
    /// <c>Chemin</c> set, the list holds that property of each item (e.g. "FamilleId") rather
    /// than the item.
    /// </summary>
    public static class SelectionMultiple
    {
        /// <summary>
        /// Default of Elements: the first value a binding gives always differs from it, so the
        /// ListBox is always followed.
        /// </summary>
        private static readonly object NonLie = new object();

        public static readonly DependencyProperty ElementsProperty =
            DependencyProperty.RegisterAttached("Elements", typeof(object), typeof(SelectionMultiple),
                new FrameworkPropertyMetadata(NonLie, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SurElementsLie));

        public static readonly DependencyProperty CheminProperty =
            DependencyProperty.RegisterAttached("Chemin", typeof(string), typeof(SelectionMultiple), new PropertyMetadata(null));

        public static object GetElements(DependencyObject element) => element.GetValue(ElementsProperty);

        public static void SetElements(DependencyObject element, object value) => element.SetValue(ElementsProperty, value);

        public static string GetChemin(DependencyObject element) => (string)element.GetValue(CheminProperty);

        public static void SetChemin(DependencyObject element, string value) => element.SetValue(CheminProperty, value);

        private static void SurElementsLie(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListBox liste)
            {
                liste.SelectionChanged -= SurSelectionChangee;
                liste.SelectionChanged += SurSelectionChangee;
            }
        }

        private static void SurSelectionChangee(object sender, SelectionChangedEventArgs e)
        {
            var liste = (ListBox)sender;
            var chemin = GetChemin(liste);
            List<object> elements = liste.SelectedItems.Cast<object>()
                .Select(x => string.IsNullOrEmpty(chemin) ? x : x.GetType().GetProperty(chemin)?.GetValue(x))
                .ToList();
            liste.SetCurrentValue(ElementsProperty, elements);
        }
    }
}
