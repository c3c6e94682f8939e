/*
 * Exports order-line statistics to a workbook with one sheet per supplier name. Each sheet has a
 * grey header row, then that supplier's lines sorted by family and designation. The requested
 * quantity is rounded up to a whole number of packs, and a line total is computed. A summed TOTAL
 * row follows when at least one line was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxneRo;
using IxneRo.Helpers;
using GemBox.Spreadsheet;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues.Fournisseur;
using MercuDynDonnees.Vues.Commande;


namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurExportStatsCommandes : GenerateurExcel
    {
        public GenerateurExportStatsCommandes(ParametresCommuns parametresCommuns) : base(parametresCommuns)
        {

        }

        public MemoryStream Generer(List<VueLigneCommande> vuesLignes, List<string> fournisseurs)
        {
            // The sheets are built first; Terminer then turns the workbook into the returned
            // stream.
            GenererExcel(vuesLignes, fournisseurs);
            return Terminer(false);
        }

        public void GenererExcel(List<VueLigneCommande> vuesLignes, List<string> fournisseurs)
        {
            OuvrirExcel();
            foreach (var four in fournisseurs)
            {
                // Lines are matched to the sheet by exact supplier name; a name with no lines
                // still gets a sheet with only headers.
                List<VueLigneCommande> vueLignes = vuesLignes.Where(x => x.NomFournisseur == four).OrderBy(x => x.Famille).ThenBy(x => x.Designation).ToList();
                var sheet = ExcelFile.Worksheets.Add(four);
                sheet.Cells[0, 0].Value = "Type";
                sheet.Cells[0, 1].Value = "Famille";
                sheet.Cells[0, 2].Value = "Référence";
                sheet.Cells[0, 3].Value = "Désignation";
                sheet.Cells[0, 4].Value = "Quantité";
                sheet.Cells[0, 5].Value = "UC";
                sheet.Cells[0, 6].Value = "Prix unitaire moyen";
                sheet.Cells[0, 7].Value = "Total";

                sheet.Cells.GetSubrangeAbsolute(0, 0, 0, 7).Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromName(ColorName.LightGray),
                    SpreadsheetColor.FromName(ColorName.LightGray));
                var ligne = 1;
                int colTotal = 0;
                foreach (VueLigneCommande ligneCommande in vueLignes)
                {
                    // Lines with a zero PCB are skipped entirely, which also keeps the division
                    // and modulo below from dividing by zero.
                    if (ligneCommande.PCB != decimal.Zero)
                    {
                        colTotal = 0;
                        sheet.Cells[ligne, colTotal++].Value = TraduireTypeLigne(ligneCommande.TypeLigneCommande.GetValueFromDescription<ETypeLigneCommande>());
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.Famille;
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.Reference;
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.DesignationFournisseur;

                        // Rounds the requested quantity up to a whole multiple of the PCB: 7
                        // requested with PCB 3 gives 7 % 3 = 1 > 0, so 3 × (2 + 1) = 9; 6
                        // requested gives exactly 6.
                        decimal quantite = ligneCommande.QuantiteDemandee % ligneCommande.PCB > decimal.Zero ? ligneCommande.PCB * (decimal.Truncate(ligneCommande.QuantiteDemandee / ligneCommande.PCB) + decimal.One) : ligneCommande.PCB * decimal.Truncate(ligneCommande.QuantiteDemandee / ligneCommande.PCB);

                        sheet.Cells[ligne, colTotal++].Value = quantite; //quantité
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.UC;
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.PrixUnitaire;
                        // The total uses the rounded quantity, not the requested one.
                        sheet.Cells[ligne, colTotal++].Value = ligneCommande.PrixUnitaire * quantite; //total
                        ligne++;
                    }
                }
                // colTotal stays 0 when no line was written, so no TOTAL row appears. Otherwise it
                // ends at 8, placing "TOTAL" in column 6 and the sum in column 7 over data rows 1
                // to ligne − 1.
                if (colTotal > 0)
                {
                    sheet.Cells[ligne, colTotal - 2].Value = "TOTAL";
                    sheet.Cells[ligne, colTotal - 1].Formula = "=SUM(" + sheet.Cells[1, colTotal - 1].Name + ":" + sheet.Cells[ligne - 1, colTotal - 1].Name + ")";
                }

                // Auto-fits the eight columns used by the header row.
                for (int i = 0; i < 8; i++)
                {
                    sheet.Columns[i].AutoFit();
                }


            }

        }
        /// <summary>
        /// Converts the line type to its display label: off-contract lines read "Gré à gré", local
        /// lines "Local", and any other type uses its description text.
        /// </summary>
        private string TraduireTypeLigne(ETypeLigneCommande type)
        {
            switch (type)
            {
                case ETypeLigneCommande.HorsMarche:
                    return "Gré à gré";
                case ETypeLigneCommande.Local:
                    return "Local";
                default:
                    return type.GetDescription();
            }
        }
    }
}
