/*
 * Refreshes an existing product workbook loaded from a template path. For each row whose column 20
 * holds a "product - supplier" key, it finds the matching current tariff and overwrites that row's
 * descriptive, price, packaging and date columns. Both public methods run GenererExcel first,
 * because it replaces ExcelFile. They then pass the filled ExcelFile to the base class's Terminer,
 * either returned as a stream or written to a destination.
 */
using GemBox.Spreadsheet;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Easilys;
using MercuDynDonnees.Modeles.Familles;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    public class GenerateurMaJProduitEasilys : GenerateurExcel
    {
        private const string NomFichier = "MatriceArticlesAGAPPRO";

        public GenerateurMaJProduitEasilys(Parametres.ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream GenererDansStream(string cheminDepart, DomaineFournisseur domF, string taux, List<Famille> familles)
        {
            GenererExcel(cheminDepart, domF, taux, familles);
            return Terminer(false);
        }

        public void Generer(string cheminDepart, DomaineFournisseur domF, string taux, string destination, List<Famille> familles)
        {
            GenererExcel(cheminDepart, domF, taux, familles);
            Terminer(destination);
        }

        private void GenererExcel(
            string cheminModele,
            DomaineFournisseur domF,
            string taux,
            List<Famille> familles)
        {
            ExcelFile = ExcelFile.Load(cheminModele, new XlsxLoadOptions());
            // Tariffs are fetched once for the current local time and reused for every row.
            var tarifs = domF.ObtenirTarifsPourExport(DateTimeOffset.Now.LocalDateTime, taux, true);

            // Reading starts at row index 1 and stops at the first row whose column 20 is empty,
            // so a blank key ends the update even if later rows are filled.
            var ligne = 1;
            while (PremiereFeuille.Cells[ligne, 20].Value != null)
            {
                // A key such as "ABC12 - 45" gives product "ABC12" and supplier 45. Any part after
                // a second dash is ignored, and a missing or non-numeric supplier part throws.
                var idsAssocies = ExcelFile.Worksheets.First().Cells[ligne, 20].StringValue.Split(new char[] { '-' });
                var produitId = idsAssocies[0].Trim();
                var fournisseurId = Convert.ToInt32(idsAssocies[1].Trim());

                // When no tariff matches, this yields null, which blanks or zeroes the row's
                // columns below. If two tariffs share the pair, SingleOrDefault throws.
                var tarifCorrespondant = tarifs.SingleOrDefault(x => x.FournisseurId == fournisseurId && x.ProduitId == produitId);
                Ecrire1(2, ligne, tarifCorrespondant?.Produit.Designation);
                Ecrire1(3, ligne, tarifCorrespondant?.Produit.UC);
                Ecrire1(7, ligne, tarifCorrespondant?.Designation);
                Ecrire1(8, ligne, tarifCorrespondant?.Marque);
                if (tarifCorrespondant != null)
                {
                    // The tariff's family must appear exactly once in familles, or Single throws.
                    var famille = familles.Single(x => x.FamilleId == tarifCorrespondant.Produit.FamilleId);
                    Ecrire1(17, ligne, famille.ZoneStockage);
                }
                else
                {
                    Ecrire1(17, ligne, (string)null);
                }
                Ecrire1(21, ligne, tarifCorrespondant?.Reference);
                // With no tariff, both operands are null and the concatenation writes " - ".
                Ecrire1(22, ligne, tarifCorrespondant?.Designation + " - " + tarifCorrespondant?.Marque);
                Ecrire1(26, ligne, tarifCorrespondant?.PrixAchat ?? 0);
                Ecrire1(29, ligne, tarifCorrespondant?.PCB ?? 0);
                // The null-conditional covers the whole chain, so an unmatched row gets null. A
                // matched tariff must have a DateDebut value, and a DateFin value below, or Value
                // throws.
                Ecrire1(36, ligne, tarifCorrespondant?.DateDebut.Value.ToString("yyyy-MM-dd"));
                Ecrire1(37, ligne, tarifCorrespondant?.DateFin.Value.ToString("yyyy-MM-dd"));

                ligne++;
            }

        }
    }
}
