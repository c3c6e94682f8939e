using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Vues.Statistiques
{
    /// <summary>
    /// A catalogue product of the hit parade with the supplier tariffs and spreadsheet lines
    /// matched to it.
    /// </summary>
    [DebuggerDisplay("{FournisseurId} {Produit}")]
    public class VueHitParadeProduitMercuriale
    {
        public VueHitParadeProduitMercuriale()
        {
            ProduitFournisseurs = new List<KeyValuePair<Tarif, VueHitParadeProduitFournisseur>>();
        }

        public Produit Produit { get; set; }

        /// <summary> Chaque tarif rapproché, avec la ligne du fournisseur qui lui correspond </summary>
        public List<KeyValuePair<Tarif, VueHitParadeProduitFournisseur>> ProduitFournisseurs { get; set; }

        /// <summary> Fournisseur des tarifs rapprochés, 0 tant qu'il n'y en a pas </summary>
        public int FournisseurId => ProduitFournisseurs.Select(x => x.Key.FournisseurId).FirstOrDefault();
    }
}
