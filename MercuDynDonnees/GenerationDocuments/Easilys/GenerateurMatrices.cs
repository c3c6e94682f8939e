using System;
using System.IO;
using System.Linq;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    /// <summary>
    /// Gérer la génération des matrices avec des fichiers Excel
    /// </summary>
    public class GenerateurMatrices : GenerateurExcel
    {
        /// <summary>
        /// Null if Parametres is some other ParametresCommuns subtype, which would make
        /// GenererExcel throw.
        /// </summary>
        protected ParametresMatricesEasilys ParametresExport => Parametres as ParametresMatricesEasilys;

        public GenerateurMatrices(ParametresMatricesEasilys parametres)
            : base(parametres)
        {
            
        }

        public MemoryStream GenererDansStream(AccesDonnees ad)
        {
            GenererExcel(ad);

            // The stream is always xlsx or xls, never PDF.
            return Terminer(commePDF:false); //la génération eS PDF est interdite
        }

        /// <summary>
        /// Génère le document Excel avec les matrices demandées
        /// </summary>
        public void Generer(AccesDonnees ad, string destination)
        {
            GenererExcel(ad);

            //Save the Excel file.
            Terminer(destination);
        }

        /// <summary>
        /// When NePasFaireGenerique is set, the template is returned unchanged.
        /// </summary>
        private void GenererExcel(AccesDonnees ad)
        {
            //On ouvre le modèle de génération (qui contient du macro)
            OuvrirExcel("Easilys.EasilysMatriceGeneriques");

            //On exporte les ingrédients génériques
            
            if (!this.ParametresExport.NePasFaireGenerique) ExportGenerique(ad);
            
        }

        /// <summary>
        /// Export générique
        /// </summary>
        private void ExportGenerique(AccesDonnees ad)
        {
            // The template must contain a sheet named "MATRICE".
            var wsMatriceMenu = this.ExcelFile.Worksheets["MATRICE"];

            var listeMenus = ad.DomaineMenu.ObtenirIngredients(false, true, true).OrderBy(x => x.Nom).ToList();
            // Products are those valid at the current local time; an ingredient with no such
            // product is skipped.
            var lstProduit = ad.DomaineMercuriale.ObtenirListeProduitGlobalParDapper(DateTimeOffset.Now.LocalDateTime).ToList(); 

            // Row 0 is kept for the template's headers.
            int y = 1;

            foreach (var ing in listeMenus)
            {
                if (lstProduit.Where(x => x.IngredientId == ing.Id).ToList().Any())
                {
                    Ecrire(wsMatriceMenu, 0, y, ing.IdExterneEasilys); //Id produit inconnu
                    Ecrire(wsMatriceMenu, 1, y, ing.Nom); //Libellé produit en français
                    Ecrire(wsMatriceMenu, 7, y, ing.Tolerance); //Tolérance l'ingrédient
                    y++;
                }
            }
        }
    }
}
