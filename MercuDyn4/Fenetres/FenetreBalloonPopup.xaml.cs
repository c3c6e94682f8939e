/*
 * Shows a message in a balloon window; the constructor that takes a control then moves the window
 * so it points at that control's center.
 */
using System.Windows;
using System.Windows.Controls;

namespace MercuDyn4.Fenetres
{
    public partial class FenetreBalloonPopup : Window
    {
        public FenetreBalloonPopup(string message)
        {
            this.InitializeComponent();
            messageTextBlock.Text = message;
        }


        public FenetreBalloonPopup(Control ctrl, string message) : this(message)
        {
            Positionner(ctrl);
        }

        public void Positionner(Control ctrl)
        {
            var marge = PathPointLeft.Margin.Left;

            var positionControle = GetControlPosition(ctrl);

            // Subtracting PathPointLeft's left margin lines that path, rather than the window's
            // left edge, up with the control's horizontal center.
            Left = positionControle.X + ctrl.ActualWidth / 2 - marge;
            Top = positionControle.Y + ctrl.ActualHeight / 2;
        }

        private static Point GetControlPosition(Control ctrl)
        {
            var controlPosition = ctrl.PointToScreen(new Point(0, 0));
            // PointToScreen gives device pixels, and TransformFromDevice turns them into the
            // device-independent units that Left and Top use.
            return PresentationSource.FromVisual(ctrl).CompositionTarget.TransformFromDevice.Transform(controlPosition);
        }
    }
}
