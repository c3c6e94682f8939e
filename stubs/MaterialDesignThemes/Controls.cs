// Stand-in for MaterialDesignThemes, which no registry serves: only the members MercuDyn's client
// uses.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>A framed panel around its content.</summary>
    public class Card : ContentControl
    {
    }

    /// <summary>Hint text shown in an empty field (attached: materialDesign:HintAssist.Hint).</summary>
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist), new PropertyMetadata(null));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);

        public static void SetHint(DependencyObject element, object value) => element.SetValue(HintProperty, value);
    }
}
