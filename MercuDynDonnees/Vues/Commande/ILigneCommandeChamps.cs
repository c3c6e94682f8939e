/*
 * Exposes an extra text field, a nullable supplier id and a string order id.
 */
namespace MercuDynDonnees.Vues.Commande
{
    public interface ILigneCommandeChamps
    {
        #region Interface
        string ChampSupplementaire1 { get; set; }
        int? FournisseurId { get; set; }
        string CommandeId { get; set; }
        #endregion
    }
}
