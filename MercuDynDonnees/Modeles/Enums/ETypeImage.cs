/*
 * Marks an image as Banniere (0) or Logo (1).
 */
namespace MercuDynDonnees.Modeles.Enums
{
    public enum ETypeImage
    {
        Banniere = 0,
        Logo = 1
    }
}
