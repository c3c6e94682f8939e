/*
 * Pairs one supplier's order view with the order lines to print under it. The A3 order generator
 * builds one per selected supplier and writes each as a three-column block.
 */
using MercuDynDonnees.Vues.Commande;
using System.Collections.Generic;

namespace MercuDynDonnees.GenerationDocuments
{
    public class VueLignesCommandeFournisseur
    {
        public VueCommandeFournisseur VueCommandeFournisseur { get; set; }
        public List<VueLigneCommande> LignesCommande { get; set; }
        public VueLignesCommandeFournisseur(VueCommandeFournisseur vueFourn, List<VueLigneCommande> lignes)
        {
            this.VueCommandeFournisseur = vueFourn;
            this.LignesCommande = lignes;
        }
    }

}
