/*
 * Pairs a Reference string with an integer FournisseurId.
 */
namespace MercuDynDonnees.Modeles.Fournisseurs
{
    public interface IInfoFicheTech
    {
        string Reference { get; set; }
        int FournisseurId { get; set; }
    }
}
