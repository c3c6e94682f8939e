/*
 * Chooses the purchase-order generator: the A3 variant when the parameters ask for A3, otherwise
 * the standard one.
 */
using MercuDynDonnees.GenerationDocuments.Parametres;

namespace MercuDynDonnees.GenerationDocuments
{
    public abstract class GenerateurBonCommandeAbstrait : GenerateurExcel
    {
        public GenerateurBonCommandeAbstrait(ParametresCommuns parametres) : base(parametres)
        {
        }

        public static IGenerateurBonCommande CreerGenerateurBDC(ParametresBDC parametres)
        {
            // The cast gives both branches of the conditional the common interface type.
            return parametres.A3 ? (IGenerateurBonCommande)new GenerateurBonCommandeA3(parametres) :  new GenerateurBonCommande(parametres);
        }
    }
}
