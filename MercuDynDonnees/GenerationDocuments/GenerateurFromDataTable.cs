/*
 * Exports a DataTable to a workbook: a header row of column names, then one row per DataRow, every
 * value written as text and every cell given a thin black outside border. Both Generer overloads
 * run the same GenererExcel; one returns the stream from Terminer, the other passes a destination
 * to it.
 */
using System.Data;
using System.IO;
using MercuDynDonnees.GenerationDocuments.Parametres;
using GemBox.Spreadsheet;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurFromDatatable : GenerateurExcel
    {
        public GenerateurFromDatatable(ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream Generer(DataTable dt, string titre)
        {
            GenererExcel(dt, titre);

            return Terminer(false);
        }

        public void Generer(DataTable dt, string titre, string destination)
        {
            GenererExcel(dt, titre);

            Terminer(destination);
        }

        private void GenererExcel(DataTable dt, string titre)
        {
            // No template is opened; a sheet named after titre is added before writing.
            OuvrirExcel(null);

            ExcelFile.Worksheets.Add(titre);

            // Entete
            var ligne = 0;
            var col = 0;
            foreach (DataColumn column in dt.Columns)
            {
                Ecrire(PremiereFeuille, col, ligne, column.ColumnName);
                // Header cells get a dark gray fill on top of the border; ReglerBorder returns the
                // cell for this chaining.
                ReglerBorder(ligne, col, LineStyle.Thin).Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.GrayDark));
                col++;
            }

            // Lignes
            ligne = 1;
            foreach (DataRow row in dt.Rows)
            {
                col = 0;
                foreach (DataColumn column in dt.Columns)
                {
                    // Values go through ToString, so numbers and dates are stored as text, and
                    // DBNull becomes an empty string.
                    Ecrire(PremiereFeuille, col, ligne, row[column.ColumnName].ToString());
                    ReglerBorder(ligne, col, LineStyle.Thin);
                    col++;
                }

                ligne++;
            }

            // auto-resize des colonnes
            for (int i = 0; i < col; i++)
            {
                // After the loops col equals the column count, so only used columns are
                // auto-fitted, and none when the table has no columns.
                PremiereFeuille.Columns[i].AutoFit();
            }

            // print options
            var po = ExcelFile.Worksheets[0].PrintOptions;
            // Narrow 0.2 margins and landscape layout are set on Worksheets[0].
            po.TopMargin = 0.2d;
            po.BottomMargin = 0.2d;
            po.LeftMargin = 0.2d;
            po.RightMargin = 0.2d;
            po.VerticalCentered = false;
            po.Portrait = false;
        }

        /// <summary>
        /// Sets a border on one cell of PremiereFeuille and returns that cell so callers can add
        /// more styling.
        /// </summary>
        private ExcelCell ReglerBorder(int ligne, int col, LineStyle epaisseur)
        {
            var cell = PremiereFeuille.Cells[ligne, col];
            cell.Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), epaisseur);
            return cell;
        }
    }
}
