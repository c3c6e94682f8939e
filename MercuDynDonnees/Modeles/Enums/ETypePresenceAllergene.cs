/*
 * Sets apart a Majeure allergen presence (0) from a Trace (1).
 */
namespace MercuDynDonnees.Modeles.Enums
{
    public enum ETypePresenceAllergene
    {
        Majeure = 0,
        Trace = 1
    }
}
