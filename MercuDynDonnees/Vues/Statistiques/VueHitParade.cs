using System.Collections.Generic;

namespace MercuDynDonnees.Vues.Statistiques
{
    /// <summary>
    /// A hit parade built from suppliers' sales spreadsheets: the supplier lines read, and per
    /// family the catalogue products those lines were matched to.
    /// </summary>
    public class VueHitParade
    {
        public VueHitParade()
        {
            LignesFournisseurs = new List<VueHitParadeProduitFournisseur>();
            LignesMercuriale = new SortedDictionary<int, List<VueHitParadeProduitMercuriale>>();
        }

        /// <summary>
        /// Supplier lines; after matching, only those not matched one-to-one to a catalogue product
        /// are left.
        /// </summary>
        public List<VueHitParadeProduitFournisseur> LignesFournisseurs { get; set; }

        /// <summary> Produits de la mercuriale rapprochés, par FamilleId </summary>
        public SortedDictionary<int, List<VueHitParadeProduitMercuriale>> LignesMercuriale { get; set; }
    }
}
