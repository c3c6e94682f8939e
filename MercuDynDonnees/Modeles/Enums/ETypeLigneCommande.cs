/*
 * Types an order line as Produit, HorsMarche, Local, Commentaire or Spéciaux, with explicit int
 * values and a Description label on each.
 */
using System.ComponentModel;

namespace MercuDynDonnees.Modeles.Enums
{
    public enum ETypeLigneCommande : int
    {
        [Description("Produit")]
        Produit = 1,
        [Description("ProduitClient")]
        HorsMarche = 2,
        [Description("ProduitLocal")]
        Local = 5,
        [Description("Commentaire")]
        Commentaire = 4,
        [Description("Spéciaux")]
        Spéciaux = 5
    }
}
