// Stand-in for DevExpress WPF (DevExpress.Xpf.Editors), which no registry serves: only the members
// MercuDyn's client uses.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Editors
{
    public class TextEdit : TextBox
    {
    }

    /// <summary>Date editor: root of the client's DateEditExtended.xaml.</summary>
    public class DateEdit : TextEdit
    {
    }

    public class CheckEdit : CheckBox
    {
    }

    /// <summary>Calendar of a date editor; each day cell carries its date in the attached DateTime.</summary>
    public abstract class DateEditCalendarBase : Control
    {
        public static readonly DependencyProperty DateTimeProperty =
            DependencyProperty.RegisterAttached("DateTime", typeof(DateTime), typeof(DateEditCalendarBase), new PropertyMetadata(default(DateTime)));

        public static DateTime GetDateTime(DependencyObject obj) => (DateTime)obj.GetValue(DateTimeProperty);
    }

    /// <summary>List of choices: items given in XAML or through ItemsSource, one or several selected.</summary>
    [ContentProperty(nameof(Items))]
    public class ListBoxEdit : Control
    {
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        public IEnumerable ItemsSource { get; set; }

        public int SelectedIndex { get; set; } = -1;

        public ObservableCollection<object> SelectedItems { get; } = new ObservableCollection<object>();

        public SelectionMode SelectionMode { get; set; }

        public bool ShowBorder { get; set; }

        public BaseEditStyleSettings StyleSettings { get; set; }

        public event RoutedEventHandler SelectedIndexChanged;
    }

    public abstract class BaseEditStyleSettings : DependencyObject
    {
    }

    /// <summary>Shows a ListBoxEdit's items as radio buttons.</summary>
    public class RadioListBoxEditStyleSettings : BaseEditStyleSettings
    {
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    public enum EditSettingsHorizontalAlignment
    {
        Default,
        Right,
        Center
    }

    /// <summary>Editor settings of a grid column.</summary>
    public class BaseEditSettings : DependencyObject
    {
        public EditSettingsHorizontalAlignment HorizontalContentAlignment { get; set; }
    }

    public class DateEditSettings : BaseEditSettings
    {
    }
}
