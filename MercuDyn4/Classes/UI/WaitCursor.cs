/*
 * Shows the wait cursor application-wide from construction until Dispose, then restores whatever
 * override was active before, so nested using blocks unwind correctly.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace MercuDyn4.Classes.UI
{
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _previousCursor;

        public WaitCursor()
        {
            // May be null when no override was set; restoring null returns to normal cursors.
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }

        #endregion
    }
}
