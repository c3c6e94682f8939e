// Stand-in for DevExpress WPF (DevExpress.Xpf.WindowsUI), which no registry serves: only the
// members MercuDyn's client uses.
using System.Windows;

namespace DevExpress.Xpf.WindowsUI
{
    /// <summary>Dialog window: base of the client's MercudynWinUIDialog.</summary>
    public class WinUIDialogWindow : Window
    {
    }
}
