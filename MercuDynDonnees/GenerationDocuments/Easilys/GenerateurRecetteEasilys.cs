using System.Collections.Generic;
using System.IO;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Nutrition;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    /// <summary>
    /// Gérer la génération des matrices ingrédients avec des fichiers Excel
    /// </summary>
    public class GenerateurRecetteEasilys : GenerateurExcel
    {

        public GenerateurRecetteEasilys(ParametresCommuns parametres)
            : base(parametres)
        {

        }

        /// <summary>
        /// The output is never PDF.
        /// </summary>
        public MemoryStream GenererDansStream(List<Recette> recettes, DomaineNutrition domMenu)
        {
            GenererExcel(recettes,domMenu);

            return Terminer(commePDF: false); //la génération eS PDF est interdite
        }

        /// <summary>
        /// Génère le document Excel avec les matrices demandées
        /// </summary>
        public void Generer(List<Recette> recettes, DomaineNutrition domMenu,string destination)
        {
            GenererExcel(recettes,domMenu);

            //Save the Excel file.
            Terminer(destination);
        }

        private void GenererExcel(List<Recette> recettes, DomaineNutrition domMenu)
        {
            //On ouvre le modèle de génération (qui contient du macro)
            OuvrirExcel("EasylisMatriceImportRecettes");


            var worksheet = ExcelFile.Worksheets[0];
            // Row 0 is left for the headers; each recipe gets one row per line of the recipe.
            int j = 1;
            foreach (Recette rec in recettes)
            {
                foreach (RecetteLigne lignes in rec.Lignes)
                {
                    Ecrire(worksheet, 1, j, rec.Nom);
                    Ecrire(worksheet, 2, j, rec.NomCommercial);
                        // Ecrire uses zero-based rows while "J"+n is one-based: row j is "J"+(j+1).
                        EcrireCell(worksheet, "J" + (j + 1), "REC_" + rec.Id);
                    EcrireCell(worksheet, "K" + (j + 1), 100);
                    j++;
                }
            }
        }
    }
}
