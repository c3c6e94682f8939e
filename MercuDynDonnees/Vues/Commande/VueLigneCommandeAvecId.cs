/*
 * Adds the order Id and computed amounts to an order line view. Every amount is recalculated from
 * the unit price, the quantity and the VAT rate each time it is read. Each setter throws
 * NotImplementedException, so any assignment fails at run time.
 */
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Produit;

namespace MercuDynDonnees.Vues.Commande
{
    public class VueLigneCommandeAvecId : VueLigneCommande, ILigneCommandeChamps
    {
        public string                       CommandeId        { get; set; }
       
        /// <summary>
        /// Total de la LigneCommande
        /// </summary>
        public decimal Total
        {
            get { return TarifHelper.MultiplicationPrix(PrixUnitaire, QuantiteDemandee); }
            set { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// Montant TVA
        /// </summary>
        public decimal MontantTVA
        {
            // The rate is a percentage and becomes a third factor, for example 20 / 100 = 0.2.
            get { return TarifHelper.MultiplicationPrix(PrixUnitaire, QuantiteDemandee, TauxTVA / 100); }
            set { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// Montant TTC
        /// </summary>
        public decimal MontantTTC
        {
            // Calls both getters again, so both amounts are recomputed on every read.
            get { return Total + MontantTVA; }
            set { throw new System.NotImplementedException(); }
        }

    }
}
