/*
 * Exposes a product's string id with the integer id of its family.
 */
using MercuDynDonnees.Modeles.Familles;

namespace MercuDynDonnees.Modeles.Produit
{
    public interface IProduitIdFamilleId
    {
        string Id { get; set; }
        int FamilleId { get; set; }
    }
}
