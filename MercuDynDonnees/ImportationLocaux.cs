/*
 * Imports local products and their supplier prices from one Excel workbook. Products are read
 * through ImportationsDonnees, capped in count, optionally suffixed and saved, and only then is
 * the workbook loaded again to create prices. The order matters because each price row finds its
 * product by designation, so the products must already be stored. A non-null suffix marks a test
 * run: only five products are kept, and the same suffix is added both to the saved designations
 * and to the lookup designation so that they still match.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Helpers.Importations;
using MercuDynDonnees.Modeles.Produit;
using System;
using System.Collections.Generic;
using System.Linq;
using MercuDynDonnees.Modeles.Tarifs;
using IxneRo.Helpers;

namespace MercuDynDonnees
{
    public static class ImportationLocaux
    {
        public static string NomCourtRamon = "RAMON";
        public static string NomTestLocal = "TESTLOCAL";

        public static void ImporterProduitsEtTarifs(int familleId, int utilisateurId, string fichier, AccesDonnees ad, string suffixe)
        {
            var fournisseur = ad.DomaineFournisseur.ObtenirFournisseurLocalParNomCourt(NomCourtRamon);

            // Take stops at this count, so a normal run keeps at most 10000 products and a test
            // run keeps five.
            var nbLignes = 10000;
            if (suffixe != null)
            {
                nbLignes = 5;
            }

            //Produits
            List<ProduitLocal> lesProduits = ImporterProduitLocaux(fichier, familleId, utilisateurId).Take(nbLignes).ToList();

            if (suffixe != null) //Cas de test
            {
                foreach (ProduitLocal p in lesProduits)
                {
                    p.Designation += suffixe;
                }
            }

            ad.DomaineMercuriale.AjouterProduits(lesProduits);

            //Cotations
            var ef = ExcelFile.Load(fichier);
            // The workbook is loaded a second time here, separately from the product read, and
            // price rows are not capped, so rows whose designation matches no stored product are
            // simply skipped.
            ImporterCotations(fournisseur.FournisseurId, ef, ad, suffixe);
        }


        private static List<ProduitLocal> ImporterProduitLocaux(string fichier, int familleId, int utilisateurId)
        {
            return ImportationsDonnees.ExcelVersProduitsLocaux(ExcelFile.Load(fichier), familleId, utilisateurId);
        }

        /// <summary>
        /// Importe les cotations issues du fichier excel
        /// </summary> 
        private static void ImporterCotations(int fournisseurId, ExcelFile ef, AccesDonnees ad, string suffixeProduit)
        {
            //On prend la feuille active
            var feuille = ef.Worksheets.ActiveWorksheet;
            var range = feuille.GetUsedCellRange(true);
            var lastUsedRow = range.LastRowIndex;
            // Rows after the last used row index are filtered out.
            var lignesFallback = feuille.Rows.Where(r => r.Index <= lastUsedRow);


            foreach (var ligne in lignesFallback)
            {
                // Row 0 holds the column headers.
                if (ligne.Index == 0) continue; //On skippe la première ligne

                // Column F (index 5) holds the price, and a row whose cell type name is "Null" has
                // none.
                if (ligne.Cells[5].ValueType.ToString() == "Null") continue; //Si pas de cotation, on skippe directement

                // The price is rounded with ArrondiVELTAVIK6 before it is stored.
                var cotation = CalculsHelper.ArrondiVELTAVIK6((decimal)ligne.Cells[5].DoubleValue); //La hache, où la cotation
                // The cell is read as a double and cast to decimal.
                var pcb = (decimal)ligne.Cells[4].DoubleValue; //Le colis, le PCB
                string refFou = ligne.Cells[3].StringValue;
                string marque = ligne.Cells[2]?.StringValue;
                string design = ligne.Cells[0]?.StringValue;
                if (suffixeProduit != null)
                    design += suffixeProduit;

                // A null result, or a product that is not a ProduitLocal, creates no price.
                var produit = ad.DomaineMercuriale.ObtenirProduitParDesignation(design, true) as ProduitLocal;

                if (produit != null)
                {
                    // DateDebut is today's date at midnight, with the time of day dropped.
                    var tarif = new Tarif(fournisseurId, produit.Id, cotation, pcb, Modeles.Enums.ETypeTarif.Fournisseur)
                    {
                        Reference = refFou,
                        Marque = marque,
                        DateDebut = DateTimeOffset.Now.Date,
                    };
                    ad.DomaineFournisseur.CreerTarif(tarif);
                }
            }
        }
    }
}
