/*
 * Tells an allergens-only import file (0) from one that also has nutrients (1).
 */
namespace MercuDynDonnees.Modeles.Enums
{
    public enum ETypeFichierImportAllergenes
    {
        FichierAllergenes = 0,
        FichierAllergenesEtNutriments = 1
    }
}
