// Stand-in for DevExpress WPF (DevExpress.Xpf.Core), which no registry serves: only the members
// MercuDyn's client uses.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Core
{
    /// <summary>Wraps a page body; IsSplashScreenShown is bound to the page's busy flag.</summary>
    public class LoadingDecorator : Decorator
    {
        public static readonly DependencyProperty IsSplashScreenShownProperty =
            DependencyProperty.Register(nameof(IsSplashScreenShown), typeof(bool), typeof(LoadingDecorator), new PropertyMetadata(false));

        public bool IsSplashScreenShown
        {
            get => (bool)GetValue(IsSplashScreenShownProperty);
            set => SetValue(IsSplashScreenShownProperty, value);
        }
    }

    /// <summary>A list of choices of which one is selected (SelectedIndex, Items, SelectionChanged).</summary>
    public class RadioButtonList : ListBox
    {
    }

    public class ObservableCollectionCore<T> : ObservableCollection<T>
    {
    }
}

namespace DevExpress.Xpf.Core.ConditionalFormatting
{
    /// <summary>Appearance applied by a format condition.</summary>
    public class Format
    {
        public Brush Background { get; set; }
        public Brush Foreground { get; set; }
        public FontWeight? FontWeight { get; set; }
    }
}
