// Stand-in for FontAwesome.WPF, which no registry serves: only the members MercuDyn's client uses.
// The image keeps its icon, colour and spin settings and draws no glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>The icons the client names, in code, in XAML or as bound strings.</summary>
    public enum FontAwesomeIcon
    {
        None,
        ArrowLeft,
        ArrowRight,
        CartPlus,
        Certificate,
        CheckCircle,
        ExclamationCircle,
        Eye,
        FileExcelOutline,
        FilePdfOutline,
        Pencil,
        Plus,
        Save,
        Search,
        Sort,
        Spinner,
        Trash,
        Truck,
        Youtube
    }

    public class ImageAwesome : Image
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None));

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(ImageAwesome), new PropertyMetadata(Brushes.Black));

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public bool Spin { get; set; }
    }
}
