// Stand-in for DevExpress WPF (DevExpress.Xpf.Bars), which no registry serves: only the members
// MercuDyn's client uses.
using System.Windows;

namespace DevExpress.Xpf.Bars
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : RoutedEventArgs
    {
    }

    /// <summary>A menu item, as placed in a grid view's RowCellMenuCustomizations.</summary>
    public abstract class BarItem : FrameworkContentElement
    {
        public object Content { get; set; }
        public bool IsVisible { get; set; } = true;

        public event ItemClickEventHandler ItemClick;
    }

    public class BarButtonItem : BarItem
    {
    }
}
