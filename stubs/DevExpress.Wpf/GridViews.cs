// Stand-in for DevExpress WPF (DevExpress.Xpf.Grid), which no registry serves: only the members
// MercuDyn's client uses. The views keep their settings and draw nothing; DeleteRow removes the
// row from the grid's list; ExportToXls writes the grid's visible columns and rows, plain values
// only, to an .xls through NPOI.
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core.ConditionalFormatting;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace DevExpress.Xpf.Grid
{
    public enum GridViewNavigationStyle
    {
        Row,
        Cell
    }

    /// <summary>The view of a GridControl (GridControl.View).</summary>
    public abstract class DataViewBase : Control
    {
        public static readonly DependencyProperty AllowEditingProperty =
            DependencyProperty.Register(nameof(AllowEditing), typeof(bool), typeof(DataViewBase), new PropertyMetadata(true));

        /// <summary>The grid whose View this is.</summary>
        internal GridControl DataControl { get; set; }

        public bool AllowEditing
        {
            get => (bool)GetValue(AllowEditingProperty);
            set => SetValue(AllowEditingProperty, value);
        }

        public bool AutoWidth { get; set; }
    }

    public class TableView : DataViewBase
    {
        public bool ShowGroupPanel { get; set; }
        public GridViewNavigationStyle NavigationStyle { get; set; }
        public bool ShowCheckBoxSelectorColumn { get; set; }
        public bool PrintAutoWidth { get; set; }
        public int FocusedRowHandle { get; set; }
        public ObservableCollection<BarItem> RowCellMenuCustomizations { get; } = new ObservableCollection<BarItem>();
        public FormatConditionCollection FormatConditions { get; } = new FormatConditionCollection();

        public event CellValueChangedEventHandler CellValueChanged;
        public event ShowingEditorEventHandler ShowingEditor;
        public event CustomCellAppearanceEventHandler CustomCellAppearance;

        /// <summary>The stand-in draws no cells: nothing is ever hit.</summary>
        public TableViewHitInfo CalcHitInfo(DependencyObject element) => new TableViewHitInfo(null, false, int.MinValue);

        /// <summary>Removes the row at the handle from the grid's list.</summary>
        public void DeleteRow(int rowHandle)
        {
            var rows = DataControl?.Rows;
            if (rows != null && rowHandle >= 0 && rowHandle < rows.Count)
                rows.RemoveAt(rowHandle);
        }

        public void BestFitColumns()
        {
        }

        public void ShowEditor()
        {
        }

        /// <summary>
        /// Writes one header row with the visible columns' headers (those of the grid, then those
        /// of its bands), then one row per item of the grid's list, to an .xls at filePath.
        /// </summary>
        public void ExportToXls(string filePath)
        {
            var colonnes = DataControl.Columns.Concat(DataControl.Bands.SelectMany(x => x.Columns)).Where(x => x.Visible).ToList();
            var classeur = new HSSFWorkbook();
            var feuille = classeur.CreateSheet();
            var entete = feuille.CreateRow(0);
            for (var i = 0; i < colonnes.Count; i++)
                entete.CreateCell(i).SetCellValue(colonnes[i].HeaderCaption ?? colonnes[i].FieldName);

            var lignes = DataControl.Rows;
            for (var r = 0; r < (lignes?.Count ?? 0); r++)
            {
                var ligne = feuille.CreateRow(r + 1);
                for (var i = 0; i < colonnes.Count; i++)
                    Ecrire(ligne.CreateCell(i), Valeur(lignes[r], colonnes[i].FieldName));
            }

            using (var fichier = File.Create(filePath))
                classeur.Write(fichier);
        }

        /// <summary>The item's value for the field: a DataRowView's column, else a property.</summary>
        private static object Valeur(object element, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || element == null)
                return null;
            if (element is DataRowView vue)
                return vue.Row.Table.Columns.Contains(fieldName) ? vue[fieldName] : null;
            return element.GetType().GetProperty(fieldName)?.GetValue(element);
        }

        private static void Ecrire(ICell cellule, object valeur)
        {
            if (valeur == null || valeur is DBNull)
                return;
            if (valeur is decimal || valeur is double || valeur is float || valeur is int || valeur is long || valeur is short)
                cellule.SetCellValue(Convert.ToDouble(valeur, CultureInfo.InvariantCulture));
            else if (valeur is bool b)
                cellule.SetCellValue(b);
            else
                cellule.SetCellValue(Convert.ToString(valeur, CultureInfo.CurrentCulture));
        }
    }

    public class TreeListView : DataViewBase
    {
        public bool ShowAutoFilterRow { get; set; }
    }

    /// <summary>Cell editor of a grid; client styles target it (Cursor, HorizontalContentAlignment).</summary>
    public class LightweightCellEditor : Control
    {
    }

    public class TableViewHitInfo
    {
        public TableViewHitInfo(GridColumn column, bool inRowCell, int rowHandle)
        {
            Column = column;
            InRowCell = inRowCell;
            RowHandle = rowHandle;
        }

        public GridColumn Column { get; }
        public bool InRowCell { get; }
        public int RowHandle { get; }
    }

    public class FormatCondition
    {
        public string Expression { get; set; }
        public string FieldName { get; set; }
        public Format Format { get; set; }
    }

    public class FormatConditionCollection : ObservableCollection<FormatCondition>
    {
    }

    /// <summary>Data of a grid cell, as handed to cell converters.</summary>
    public class GridCellData
    {
        public GridCellData(RowData rowData, object value)
        {
            RowData = rowData;
            Value = value;
        }

        public RowData RowData { get; }
        public object Value { get; }
    }

    public class RowData
    {
        public RowData(object row)
        {
            Row = row;
        }

        public object Row { get; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class CellValueChangedEventArgs : RoutedEventArgs
    {
        public CellValueChangedEventArgs(int rowHandle, object row, GridColumn column, object oldValue, object value)
        {
            RowHandle = rowHandle;
            Row = row;
            Column = column;
            OldValue = oldValue;
            Value = value;
        }

        public int RowHandle { get; }
        public object Row { get; }
        public GridColumn Column { get; }
        public object OldValue { get; }
        public object Value { get; }
    }

    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);

    public class ShowingEditorEventArgs : RoutedEventArgs
    {
        public ShowingEditorEventArgs(object row)
        {
            Row = row;
        }

        public object Row { get; }
        public bool Cancel { get; set; }
    }

    public delegate void CustomCellAppearanceEventHandler(object sender, CustomCellAppearanceEventArgs e);

    public class CustomCellAppearanceEventArgs : RoutedEventArgs
    {
        public CustomCellAppearanceEventArgs(object conditionalValue)
        {
            ConditionalValue = conditionalValue;
        }

        public object ConditionalValue { get; }
        public object Result { get; set; }
    }

    public delegate void GridColumnDataEventHandler(object sender, GridColumnDataEventArgs e);

    /// <summary>Asks for (IsGetData) or hands on the value of an unbound column's cell.</summary>
    public class GridColumnDataEventArgs : EventArgs
    {
        private readonly GridControl _grid;

        public GridColumnDataEventArgs(GridControl grid, GridColumn column, int listSourceRowIndex, bool isGetData, object value)
        {
            _grid = grid;
            Column = column;
            ListSourceRowIndex = listSourceRowIndex;
            IsGetData = isGetData;
            Value = value;
        }

        public GridColumn Column { get; }
        public int ListSourceRowIndex { get; }
        public bool IsGetData { get; }
        public object Value { get; set; }

        /// <summary>The named field of the row at ListSourceRowIndex, or null without such a row or field.</summary>
        public object GetListSourceFieldValue(string fieldName)
        {
            var row = _grid.GetRowByListIndex(ListSourceRowIndex);
            return row == null ? null : System.ComponentModel.TypeDescriptor.GetProperties(row)[fieldName]?.GetValue(row);
        }
    }
}
