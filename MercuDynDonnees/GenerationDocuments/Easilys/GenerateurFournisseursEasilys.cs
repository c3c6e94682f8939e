using System.Collections.Generic;
using System.IO;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.GenerationDocuments.Easilys
{
    /// <summary>
    /// Export des fichiers des fournisseurs pour Easilys
    /// </summary>
    public class GenerateurFournisseursEasilys : GenerateurExcel
    {
        const int COL_FRANCO_PORT = 10;

        /// <summary>
        /// Gérer la génération des matrices avec des fichiers Eailys
        /// </summary>
        public GenerateurFournisseursEasilys(ParametresCommuns parametres)
            : base(parametres)
        {
        }

        public MemoryStream Generer(List<Fournisseur> fournisseursComplets)
        {
            GenererExcel(fournisseursComplets);

            return Terminer(false); //commePDF: false Pas de sortie PDF pour easilys
        }

        public void Generer(List<Fournisseur> fournisseursComplets, string destination)
        {
            GenererExcel(fournisseursComplets);

            //Save the Excel file.
            Terminer(destination);
        }

        /// <summary>
        /// Génère le document Excel avec les matrices demandées
        /// </summary>
        private void GenererExcel(List<Fournisseur> fournisseursComplets)
        {
            OuvrirExcel("Easilys.EasilysFournisseurs");

            // Row 0 holds the template headers; each supplier row is followed by one row per
            // depot.
            int i = 1;
            foreach (var c in fournisseursComplets)
            {
                Ecrire(PremiereFeuille, 0, i, c.RaisonSociale);
                // Null ids are written as an empty string.
                string strIdEasilys = c.IdExterneEasilys ?? "";
                Ecrire(PremiereFeuille, 1, i, strIdEasilys);
                Ecrire(PremiereFeuille, 8, i, 2);//POINTEURGARANTIE
                Ecrire(PremiereFeuille, 9, i, 0); 
                Ecrire(PremiereFeuille, COL_FRANCO_PORT, i, c.FrancoPort); //FRANCOPORT
                i++;
                foreach (var d in c.DepotFournisseurs)
                {
                    Ecrire(PremiereFeuille, 0, i, c.RaisonSociale);
                    // Depot rows repeat the supplier name and franco, and add the delegation
                    // columns 11 and 12.
                    Ecrire(PremiereFeuille, 1, i, d.IdExterneEasilys ?? "");
                    Ecrire(PremiereFeuille, 8, i, 2);//POINTEURGARANTIE
                    Ecrire(PremiereFeuille, 9, i, 0); 
                    Ecrire(PremiereFeuille, COL_FRANCO_PORT, i, c.FrancoPort); //FRANCOPORT
                    Ecrire(PremiereFeuille, 11, i, d.RaisonSociale); //INTITULEDELEGATION
                    Ecrire(PremiereFeuille, 12, i, $"DF-{d.DepotFournisseurId}"); //CODEDELEGATIONEXTERNE
                    i++;
                }
            }
        }
    }
}
