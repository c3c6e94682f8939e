/*
 * Classifies a tariff as Fournisseur, Cient or FournisseurCalcule, numbered 0 to 2.
 */
namespace MercuDynDonnees.Modeles.Enums
{
    public enum ETypeTarif
    {
        Fournisseur = 0,
        Cient = 1,
        FournisseurCalcule = 2
    }
}
