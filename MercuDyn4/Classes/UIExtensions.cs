using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MercuDyn4.Classes
{
    public static class UIExtensions
    {
        /// <summary>
        /// Walks the logical tree depth first and stops at the first element whose validation
        /// reports an error. Elements that are not DependencyObject, such as plain content strings,
        /// are skipped.
        /// </summary>
        public static bool EstValide(this DependencyObject instance)
        {
            if (Validation.GetHasError(instance))
                return false;

            return LogicalTreeHelper.GetChildren(instance)
                .OfType<DependencyObject>()
                .All(child => child.EstValide());
        }

        /// <summary>
        /// Refresh the UI, so it will never lost response
        /// </summary>
        /// <param name="uiElement">UI Element to referesh</param>
        private static readonly Action EmptyDelegate = delegate { };

        /// <summary>
        /// Invoking an empty delegate at Render priority blocks until pending work at that priority
        /// or higher has run, so layout and rendering are processed before returning.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// Returns an element of the ItemsControl from its index.
        /// </summary>
        /// <typeparam name="TContainer">Type of element</typeparam>
        /// <param name="itemsControl">Item containing the element</param>
        /// <param name="index">Index of element</param>
        public static TContainer GetContainerFromIndex<TContainer>(this ItemsControl itemsControl,
            int index) where TContainer : DependencyObject
        {
            // ContainerFromIndex returns null when the container is not generated, for example
            // with a virtualized row out of view, and the cast then yields null.
            return (TContainer) itemsControl.ItemContainerGenerator.ContainerFromIndex(index);
        }

        /// <summary>
        /// Checks if a DataGrid is in edit mode.
        /// </summary>
        /// <param name="dataGrid">DataGrid to check</param>
        /// <returns>true if in edit mode, false otherwise</returns>
        public static bool IsEditing(this DataGrid dataGrid)
        {
            return dataGrid.GetEditingRow() != null;
        }

        /// <summary>
        /// Returns the row that is currently in edit mode. Returns null if no row in edit mode.
        /// </summary>
        /// <param name="dataGrid">Datagrid to check for.</param>
        /// <returns>Row in edit mode</returns>
        public static DataGridRow? GetEditingRow(this DataGrid dataGrid)
        {
            // The selected row is checked first because it is the likeliest to be in edit mode.
            // Only then are all the other rows scanned.
            int selectedIndex = dataGrid.SelectedIndex;

            if (selectedIndex >= 0)
            {
                DataGridRow dataGridRow =
                    dataGrid.GetContainerFromIndex<DataGridRow>(selectedIndex);

                if (dataGridRow?.IsEditing == true)
                    return dataGridRow;
            }

            // Rows with no generated container are skipped, so a virtualized row in edit mode
            // cannot be found.
            for (int i = 0; i < dataGrid.Items.Count; i++)
            {
                if (i != selectedIndex)
                {
                    DataGridRow dataGridRow = dataGrid.GetContainerFromIndex<DataGridRow>(i);

                    if (dataGridRow?.IsEditing == true)
                        return dataGridRow;
                }
            }

            return null;
        }
    }
}
