/*
 * Pairs an integer FournisseurId with a settable RaisonSociale string.
 */
namespace MercuDynDonnees.Interfaces
{
    public interface IRaisonSocialeFournisseurId
    {
        int FournisseurId { get; set; }
        string RaisonSociale { get; set; }
    }
}
