/*
 * Numbers the product hierarchy levels 1 to 3, and each level carries its display label in a
 * Description attribute.
 */
using System.ComponentModel;

namespace MercuDynDonnees.Modeles.Enums
{
    /// <summary>
    /// niveaux hierarchiques des produits up_to_down
    /// </summary>
    public enum EHierarchieProduit : int
    {
        [Description("Produit")]
        Produit = 1,
        [Description("Catégorie")]
        Categorie = 2,
        [Description("Sous-catégorie")]
        SousCategorie = 3
    }
}
