// Stand-in for HtmlRenderer.WPF, which no registry serves: only the members MercuDyn's client uses.
// The panel keeps its HTML text and renders nothing.
using System.Windows.Controls;

namespace TheArtOfDev.HtmlRenderer.WPF
{
    /// <summary>Panel showing an HTML document (Text).</summary>
    public class HtmlPanel : Control
    {
        public string Text { get; set; }
    }
}
