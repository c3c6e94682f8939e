/*
 * Numbers the states of a tariff proposal from 1 to 6, and each state carries a French display
 * label in a Description attribute.
 */
using System.ComponentModel;

namespace MercuDynDonnees.Modeles.Enums
{
    public enum EStatutPropositionTarif
    {
        /// <summary>
        /// positionné a l'envoi d'une proposition, par défaut
        /// </summary>

        [Description("En création")]
        EnCreation = 1,
        [Description("A valider")]
        AValider = 2,
        [Description("Validé")]
        Validee = 3,
        [Description("Refusée")]
        Refusee = 4,
        [Description("Activée")]
        Activee = 5,
        [Description("En cours de désactivation")]
        EnCoursDesactivation = 6

    }
}
