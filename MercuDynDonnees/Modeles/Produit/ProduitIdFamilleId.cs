/*
 * Pairs a product's string Id with its integer FamilleId, both settable through the constructor or
 * afterwards.
 */
namespace MercuDynDonnees.Modeles.Produit
{
    public class ProduitIdFamilleId : IProduitIdFamilleId
    {
        public ProduitIdFamilleId()
        {
            
        }

        public ProduitIdFamilleId(string id, int familleId)
        {
            this.Id = id;
            this.FamilleId = familleId;
        }

        public string Id { get; set; }

        public int FamilleId { get; set; }
    }
}
