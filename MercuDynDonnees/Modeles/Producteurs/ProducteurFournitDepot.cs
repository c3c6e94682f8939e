/*
 * Join entity linking a local producer to a supplier depot through their two integer ids, with a
 * navigation property for each side.
 */
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Modeles.Producteurs
{
    public class ProducteurFournitDepot
    {
        public ProducteurFournitDepot()
        {
        }

        public ProducteurFournitDepot(int depotFournisseurId)
        {
            DepotFournisseurId = depotFournisseurId;
        }

        /// <summary>
        /// Chains to the depot constructor, then sets the producer id; both navigation properties
        /// stay null.
        /// </summary>
        public ProducteurFournitDepot(int producteurId, int depotFournisseurId) : this(depotFournisseurId)
        {
            ProducteurId = producteurId;
        }

        public int Id { get; set; }

        public int ProducteurId { get; set; }

        public ProducteurLocal ProducteurLocal { get; set; }

        public int DepotFournisseurId { get; set; }
        
        public DepotFournisseur DepotFournisseur { get; set; }
    }    
}
