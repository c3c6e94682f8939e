using System.Diagnostics;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// The offer kept for one product of an order (best bidder, optimisation or supplier forced
    /// for all lines). Left empty (no tarif, supplier 0) when no offer was found for the product.
    /// </summary>
    [DebuggerDisplay("{ProduitId} {FournisseurId}:{NomFournisseur} {TarifId} {PrixUnitaire} x {QuantiteDemandee}")]
    public class DetailOffreFournisseurParProduit : DetailOffreFournisseur
    {
        public DetailOffreFournisseurParProduit(string produitId)
        {
            ProduitId = produitId;
        }

        public string ProduitId { get; set; }
    }
}
