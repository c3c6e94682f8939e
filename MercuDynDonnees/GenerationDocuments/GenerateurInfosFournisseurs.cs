/*
 * Fills the "InfosFournisseurs" Excel template for one supplier. Its identity, contact, address
 * lines and extra keyed fields go to the first worksheet, and each of its depots goes to one line
 * of the second worksheet. Both public Generer overloads run the same fill and differ only in how
 * Terminer finishes the workbook: returned as a MemoryStream, or sent to a destination.
 */
using System.Collections.Generic;
using System.IO;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using GemBox.Spreadsheet;
using MercuDynDonnees.GenerationDocuments.Parametres;

using BulkWriter;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.GenerationDocuments
{
    public class GenerateurInfosFournisseurs : GenerateurExcel
    {
        /// <summary>
        /// Worksheets are indexed from zero, so this is the second sheet, and the template that
        /// OuvrirExcel loads must contain at least two.
        /// </summary>
        private ExcelWorksheet SecondeFeuille => ExcelFile.Worksheets[1];

        public GenerateurInfosFournisseurs(ParametresCommuns parametres) : base(parametres)
        {
        }

        public MemoryStream Generer(MercuDynDonnees.Modeles.Fournisseurs.Fournisseur fournisseur)
        {
            GenererExcel(fournisseur);

            return Terminer(false);
        }

        public void Generer(string destination, MercuDynDonnees.Modeles.Fournisseurs.Fournisseur fournisseur)
        {
            GenererExcel(fournisseur);

            Terminer(destination);
        }

        /// <summary>
        /// The template must be opened first because both sheet writers write into the workbook it
        /// loads. A null DepotFournisseurs list makes the loop in GenererFeuilleDepots throw.
        /// </summary>
        private void GenererExcel(Fournisseur fournisseur)
        {
            OuvrirExcel("InfosFournisseurs");
            GenererFeuilleInfosFournisseurs(fournisseur);
            GenererFeuilleDepots(fournisseur.DepotFournisseurs);
        }

        private void GenererFeuilleInfosFournisseurs(Fournisseur fournisseur)
        {
            Ecrire(PremiereFeuille, 1, 1, fournisseur.RaisonSociale);
            Ecrire(PremiereFeuille, 2, 3, fournisseur.Siret);
            Ecrire(PremiereFeuille, 2, 5, fournisseur.FrancoPort);
            Ecrire(PremiereFeuille, 2, 8, fournisseur.Contact);
            Ecrire(PremiereFeuille, 2, 9, fournisseur.Tel);
            Ecrire(PremiereFeuille, 2, 10, fournisseur.Fax);
            Ecrire(PremiereFeuille, 2, 11, fournisseur.Email);
            // Blank address lines are dropped so the ones kept stay contiguous. The postcode and
            // city line is always appended, even when both values are empty.
            var adresses = new List<string>();
            if (!string.IsNullOrWhiteSpace(fournisseur.Adresse1)) adresses.Add(fournisseur.Adresse1);
            if (!string.IsNullOrWhiteSpace(fournisseur.Adresse2)) adresses.Add(fournisseur.Adresse2);
            if (!string.IsNullOrWhiteSpace(fournisseur.Adresse3)) adresses.Add(fournisseur.Adresse3);
            adresses.Add($"{fournisseur.CodePostal} {fournisseur.Ville}");
            // The counter is pre-incremented, so addresses occupy positions 12 to at most 15. With
            // only Adresse1 set, it goes to 12 and the postcode line goes to 13.
            var r = 11;
            foreach (var adresse in adresses)
            {
                Ecrire(PremiereFeuille, 2, ++r, adresse);
            }
            // Each key is looked up on its own, and whatever the lookup yields is written at its
            // fixed position: 4, 18, 19 or 20.
            var _codeApe = "";
            fournisseur.DonneesSupplementairesJSon.TryGetValue("CODEAPE", out _codeApe);
            Ecrire(PremiereFeuille, 2, 4, _codeApe);

            var _statutJuridique = "";
            fournisseur.DonneesSupplementairesJSon.TryGetValue("STATUTJURIDIQUE", out _statutJuridique);
            Ecrire(PremiereFeuille, 2, 18, _statutJuridique);

            var _contactMP = "";
            fournisseur.DonneesSupplementairesJSon.TryGetValue("CONTACT-MP", out _contactMP);
            Ecrire(PremiereFeuille, 2, 19, _contactMP);

            var _emailMP = "";
            fournisseur.DonneesSupplementairesJSon.TryGetValue("EMAIL-MP", out _emailMP);
            Ecrire(PremiereFeuille, 2, 20, _emailMP);
        }

        /// <summary>
        /// Depots fill lines from 1 upward because the counter is pre-incremented, and each depot
        /// writes ten fields at positions 0 to 9. An empty list leaves the sheet as the template
        /// had it.
        /// </summary>
        private void GenererFeuilleDepots(List<DepotFournisseur> depots)
        {
            var row = 0;
            foreach (var depot in depots)
            {
                Ecrire(SecondeFeuille, 0, ++row, depot.RaisonSociale);
                Ecrire(SecondeFeuille, 1, row, depot.Contact);
                Ecrire(SecondeFeuille, 2, row, depot.Tel);
                Ecrire(SecondeFeuille, 3, row, depot.Email);
                Ecrire(SecondeFeuille, 4, row, depot.Adresse1);
                Ecrire(SecondeFeuille, 5, row, depot.Adresse2);
                Ecrire(SecondeFeuille, 6, row, depot.Adresse3);
                Ecrire(SecondeFeuille, 7, row, depot.CodePostal);
                Ecrire(SecondeFeuille, 8, row, depot.Ville);
                Ecrire(SecondeFeuille, 9, row, depot.Departements);
            }
        }
    }
}
