/*
 * Fills a comparative-study workbook loaded from an existing Excel file. In the first pass, each
 * row names a supplier and a reference. The code looks up that supplier's current tariff and
 * writes its price plus formulas comparing it with the price already in column E. In the second
 * pass, each row with a known product gets that product's family and UC, and the cheapest current
 * offer from any supplier, with matching formulas. A bold totals row is then appended below the
 * data.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using IxneRo.Helpers;
using GemBox.Spreadsheet;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurEtudeComparative : GenerateurExcel
    {
        /// <summary>
        /// Path of the workbook that RemplirExcel loads and fills in place of a fresh template.
        /// </summary>
        private string _fichierExcelBase;

        public GenerateurEtudeComparative(string fichierExcelBase, ParametresCommuns parametres)
            : base(parametres)
        {
            _fichierExcelBase = fichierExcelBase;
        }

        public MemoryStream GenererDansStream(DomaineFournisseur domF, DomaineMercuriale domM, string taux)
        {
            RemplirExcel(domF, domM, taux);
            return Terminer(false);
        }

        public void Generer(DomaineFournisseur domF, DomaineMercuriale domM, string taux, string destination)
        {
            RemplirExcel(domF, domM, taux);
            Terminer(destination);
        }

        private void RemplirExcel(DomaineFournisseur domF, DomaineMercuriale domM, string taux)
        {
            var i = 2;

            // The loaded file replaces the generator's workbook, so PremiereFeuille below refers
            // to its first sheet.
            ExcelFile = ExcelFile.Load(_fichierExcelBase);
            var f = domF.ObtenirFournisseurs(true, true, true, true).ToList();
            var temp = new Dictionary<int, Tarif>();
            var tempProduitId = new Dictionary<int, string>();
            // Reading starts at zero-based row 2 (Excel row 3) and stops at the first row whose
            // column A is empty or blank.
            var nomFournisseur = PremiereFeuille.Cells[i, 0].Value?.ToString().ToUpperInvariant();
            while (!string.IsNullOrWhiteSpace(nomFournisseur))
            {
                Fournisseur fournisseur = null;
                // Rows whose supplier starts with "EXTERIEUR" skip the lookup and get no tariff,
                // but can still get a product id from column U.
                if (!nomFournisseur.ToUpperInvariant().StartsWith("EXTERIEUR"))
                {
                    // The name is upper-cased, so it matches the company name only if that is
                    // stored in upper case; the short name is compared upper-cased as a fallback.
                    fournisseur = f.SingleOrDefault(x => x.RaisonSociale == nomFournisseur);
                    if (fournisseur == null)
                    {
                        fournisseur = f.SingleOrDefault(x => x.NomCourt.ToUpper() == nomFournisseur);
                        if (fournisseur == null)
                        {
                            // A supplier found by neither name has its whole row filled black.
                            PremiereFeuille.Rows[i].Style.FillPattern.SetSolid(SpreadsheetColor.FromName(ColorName.Black));
                        }
                    }
                }
                // Cells are zero-based but formulas use Excel's one-based rows, hence i + 1: at i
                // = 2 this writes "=$E3*$D3", the column E price times the column D quantity.
                PremiereFeuille.Cells[i, 5].Formula = $"=$E{i + 1}*$D{i + 1}";
                var reference = PremiereFeuille.Cells[i, 1].Value?.ToString();
                string produitId = null;
                Tarif tarif = null;
                if (fournisseur != null)
                {
                    // The tariff is looked up by the reference in column B and the rate argument
                    // passed in.
                    tarif = domF.ObtenirTarifEnCoursParReference(fournisseur.FournisseurId, reference, taux);
                    if (tarif != null)
                    {
                        produitId = tarif.ProduitId;
                        Ecrire(PremiereFeuille, 6, i, tarif.PrixAchat);
                        PremiereFeuille.Cells[i, 7].Formula = $"=$G{i + 1}*$D{i + 1}";
                        Ecrire(PremiereFeuille, 8, i, tarif.Designation);
                        // Column L holds the difference between the found price (G) and the
                        // reference price (E); column M divides it by E to give a relative gap.
                        PremiereFeuille.Cells[i, 11].Formula = $"=$G{i + 1}-$E{i + 1}";
                        PremiereFeuille.Cells[i, 12].Formula = $"=($L{i + 1}/$E{i + 1})";
                    }
                }
                // Both dictionaries are keyed by the zero-based row index, which the second pass
                // reuses to address cells.
                temp.Add(i, tarif);
                if (produitId == null)
                {
                    // Without a matched tariff, the product id is read from column U of the same
                    // row.
                    produitId = PremiereFeuille.Cells["U" + (i + 1)].Value?.ToString();
                }
                tempProduitId.Add(i, produitId);
                i++;
                nomFournisseur = PremiereFeuille.Cells[i, 0].Value?.ToString().ToUpperInvariant();
            }

            // Null ids are dropped and duplicates merged, so each product is queried once even
            // when several rows share it.
            var products = tempProduitId.Values.Where(x => x != null).Distinct().ToList();
            var offrescourantes = domF.ObtenirOffresFournisseursCourantesPour(products, taux);
            // Family is included because the second pass writes each product's family name.
            var ps = domM.ObtenirProduits(products, true).Include(x => x.Famille).ToList();
            foreach (var p in temp)
            {
                var id = p.Key;
                var productId = tempProduitId[id];
                if (productId != null)
                {
                    // A product id missing from the catalogue makes produit null and the row is
                    // skipped.
                    var produit = ps.SingleOrDefault(x => x.Id == productId);
                    if (produit == null)
                    {
                        continue;
                    }
                    // k is the one-based Excel row for the zero-based index id, used both in cell
                    // addresses like "K3" and in formulas.
                    var k = id + 1;
                    EcrireCell(PremiereFeuille, "K" + k, produit.Famille.Nom);
                    EcrireCell(PremiereFeuille, "U" + k, produit.Id);
                    EcrireCell(PremiereFeuille, "J" + k, produit.UC);
                    // Among all current offers for this product, the lowest purchase price wins;
                    // ties keep whichever offer comes first.
                    var t = offrescourantes.Where(x => x.ProduitId == productId).OrderBy(x => x.PrixAchat).FirstOrDefault();
                    if (t != null)
                    {
                        EcrireCell(PremiereFeuille, "N" + k, t.Fournisseur.RaisonSociale);
                        EcrireCell(PremiereFeuille, "O" + k, t.Reference);
                        EcrireCell(PremiereFeuille, "P" + k, t.Designation);
                        EcrireCell(PremiereFeuille, "Q" + k, t.PrixAchat);
                        // Columns R, S and T repeat the G, H, L and M comparison for the cheapest
                        // offer: quantity times price, difference from E, and that difference over
                        // E.
                        PremiereFeuille.Cells[id, 17].Formula = $"=$Q{k}*$D{k}";
                        PremiereFeuille.Cells[id, 18].Formula = $"=$Q{k}-$E{k}";
                        PremiereFeuille.Cells[id, 19].Formula = $"=($S{k}/$E{k})";
                    }
                }
            }

            // After the loop, i is the first empty row; incrementing leaves one blank row before
            // the totals. For data at indexes 2–4 the loop ends at 5, totals go on index 6 (Excel
            // row 7), and the sums cover rows 3 to 5.
            i++;
            PremiereFeuille.Rows[i].Style.Font.Weight = 700;
            PremiereFeuille.Cells[i, 0].Value = "TOTAUX";
            PremiereFeuille.Cells[i, 4].Formula = $"=SUM($E3:$E{i - 1})";
            PremiereFeuille.Cells[i, 5].Formula = $"=SUM($F3:$F{i - 1})";
            PremiereFeuille.Cells[i, 6].Formula = $"=SUM($G3:$G{i - 1})";
            PremiereFeuille.Cells[i, 7].Formula = $"=SUM($H3:$H{i - 1})";
            PremiereFeuille.Cells[i, 16].Formula = $"=SUM($Q3:$Q{i - 1})";
            PremiereFeuille.Cells[i, 17].Formula = $"=SUM($R3:$R{i - 1})";
        }
    }
}
