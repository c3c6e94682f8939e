/*
 * Fills the product-table template with one row per product of a family, then passes it to the
 * base class's Terminer, either as a stream or written to a destination. Each Generer overload
 * opens the template first, so the sheet "Code Famille" is found and renamed to the family name.
 * Categories and sub-categories get a prefixed, styled designation, while products also get
 * borders, unit, grammage, VAT, flag, ingredient and range codes.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurTableProduit : GenerateurExcel
    {

        public GenerateurTableProduit(ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream Generer(List<Produit> produits, string familleNom, List<ProduitGamme> produitsGammes)
        {
            GenererExcel(produits, familleNom, produitsGammes); ;
            // false is the same flag GenerateurInventaire passes to Terminer for non-PDF output.
            return Terminer(false);
        }

        public void Generer(List<Produit> produits, string familleNom, string destination, List<ProduitGamme> produitsGammes)
        {
            GenererExcel(produits, familleNom, produitsGammes);
            Terminer(destination);
        }

        private void GenererExcel(List<Produit> produits, string familleNom, List<ProduitGamme> produitsGammes)
        {
            OuvrirExcel("TrameTableProduit");
            GenerererPourUneFamille(produits, familleNom, produitsGammes);
        }
        private int GenerererPourUneFamille(List<Produit> produits, string familleNom, List<ProduitGamme> produitsGammes)
        {
            var ws = ExcelFile.Worksheets["Code Famille"];
            ws.Name = familleNom;

            // Row 0 holds the template's headers, and products start at row 1 in the order given.
            int noLigne = 1;
            foreach (Produit prod in produits)
            {
                // Distinct ranges of this product, later joined as codes separated by ";". An
                // empty list gives an empty string.
                var gamme = produitsGammes.Where(x => x.ProduitId == prod.Id).Select(x => x.Gamme).Distinct().ToList();

                var hierarchie = prod.Hierarchie;
                ws.Cells[noLigne, 0].Value = prod.Id;
                ws.Cells[noLigne, 1].Value = prod.Designation;
                // Dates use yyyy-MM-dd. These columns and columns A and J are written for every
                // hierarchy level.
                ws.Cells[noLigne, 7].Value = prod.DateDebut.ToString("yyyy-MM-dd");
                ws.Cells[noLigne, 8].Value = prod.DateFin.ToString("yyyy-MM-dd");
                ws.Cells[noLigne, 9].Value = prod.DonneesSupplementaires;

                // The three checks are independent. A level that matches none keeps the plain
                // designation and gets no borders.
                if (hierarchie.Equals(EHierarchieProduit.Categorie))
                {
                    ws.Cells[noLigne, 1].Value = "* " + prod.Designation;
                    ws.Cells[noLigne, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.Blue);
                    ws.Cells[noLigne, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                    ws.Cells[noLigne, 1].Style.Font.UnderlineStyle = UnderlineStyle.Single;
                }
                if (hierarchie.Equals(EHierarchieProduit.SousCategorie))
                {
                    ws.Cells[noLigne, 1].Value = "** " + prod.Designation;
                    ws.Cells[noLigne, 1].Style.Font.Color = SpreadsheetColor.FromName(ColorName.Gray);
                    ws.Cells[noLigne, 1].Style.Font.Weight = ExcelFont.BoldWeight;
                    ws.Cells[noLigne, 1].Style.HorizontalAlignment = HorizontalAlignmentStyle.Right;
                }
                if (hierarchie.Equals(EHierarchieProduit.Produit))
                {
                    ws.Cells.GetSubrangeAbsolute(noLigne, 0, noLigne, 9).Style.Borders.SetBorders(MultipleBorders.Left | MultipleBorders.Right | MultipleBorders.Bottom | MultipleBorders.Top, SpreadsheetColor.FromArgb(0, 0, 0), LineStyle.Hair);

                    ws.Cells[noLigne, 1].Value = prod.Designation;
                    ws.Cells[noLigne, 2].Value = prod.UC;
                    // A grammage of 0 leaves the cell empty instead of showing 0.
                    ws.Cells[noLigne, 4].Value = prod.Grammage != 0 ? (object)prod.Grammage : null;
                    ws.Cells[noLigne, 5].Value = prod.TauxTVA;
                    ws.Cells[noLigne, 6].Value = prod.EstTop;
                    ws.Cells[noLigne, 10].Value = prod.IngredientId;
                    ws.Cells[noLigne, 11].Value = string.Join(";", gamme.Select(x=>x.Code).ToList());
                }
                noLigne++;
            }

            for (int i = 0; i < 10; i++)
            {
                // Autofits columns A to J over every used row, from the header to the last one.
                ws.Columns[i].AutoFit(1, ws.Rows[0], ws.Rows[ws.Rows.Count - 1]);
            }
            return noLigne;
        }
    }
}
