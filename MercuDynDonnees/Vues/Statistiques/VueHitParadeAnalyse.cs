/*
 * Holds one product's analysis row: its tariffs from several suppliers, an average quantity and a
 * revenue figure. Helpers find the cheapest and dearest tariff and compute the revenue for a given
 * supplier.
 */
using System.Collections.Generic;
using System.Linq;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Vues.Statistiques
{
    public class VueHitParadeAnalyse
    {
        public VueHitParadeAnalyse()
        {
            Tarifs = new List<Tarif>();
            QteMoyenneValide = true;
        }

        public Produit Produit { get; set; }
        public List<Tarif> Tarifs { get; set; }

        public decimal QuantiteMoyenne { get; set; }

        public decimal CA { get; set; }

        /// <summary>
        /// Average quantity times the price TarifHelper derives from that supplier's tariff and the
        /// rate id. SingleOrDefault throws if two tariffs share the supplier id.
        /// </summary>
        public decimal ObtenirCA(int fournisseurId, string tauxId)
        {
            return QuantiteMoyenne * TarifHelper.ObtenirPrix(Tarifs.SingleOrDefault(x => x.FournisseurId == fournisseurId), tauxId);
        }

        /// <summary>
        /// Min and Max throw on an empty Tarifs list. When several tariffs tie on price, the first
        /// in list order is returned.
        /// </summary>
        public decimal ValeurMoinsDisant => Tarifs.Min(x => x.PrixAchat);
        public Tarif MoisDisant => Tarifs.Where(x => x.PrixAchat == ValeurMoinsDisant).First();

        public decimal ValeurPlusDisant => Tarifs.Max(x => x.PrixAchat);
        public Tarif PlusDisant => Tarifs.Where(x => x.PrixAchat == ValeurPlusDisant).First();

        public bool QteMoyenneValide { get; set; }
    }
}
