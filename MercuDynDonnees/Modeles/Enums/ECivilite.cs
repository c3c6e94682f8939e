/*
 * Lists the civility choices M, Mme and Autre, numbered from zero.
 */
namespace MercuDynDonnees.Modeles.Enums
{
    public enum ECivilite
    {
        M,
        Mme,
        Autre
    }
}
