using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// Every supplier's offer for one product and one quantity. <see cref="ChangerQuantite"/>
    /// sets the quantity on every offer and marks the cheapest ones.
    /// </summary>
    [DebuggerDisplay("{ProduitId} {Designation} ({UC}) x {QuantiteCommandee}: {DetailFournisseurs.Count} offres")]
    public class OffresProduit
    {
        public OffresProduit()
        {
            DetailFournisseurs = new List<DetailOffreFournisseur>();
        }

        public string ProduitId { get; set; }
        public string Designation { get; set; }
        public string UC { get; set; }
        public decimal QuantiteCommandee { get; set; }
        public List<DetailOffreFournisseur> DetailFournisseurs { get; set; }

        /// <summary>
        /// Applies the quantity to every offer, then marks, among the offers, those with the lowest
        /// total in whole packs (<see cref="DetailOffreFournisseur.EstPrixPCBMinimum"/>) and those
        /// with the lowest price per unit (<see cref="DetailOffreFournisseur.EstPrixUnitaireMinimum"/>).
        /// </summary>
        public void ChangerQuantite(decimal quantite)
        {
            QuantiteCommandee = quantite;
            foreach (var detail in DetailFournisseurs)
            {
                detail.QuantiteDemandee = quantite;
            }

            if (!DetailFournisseurs.Any())
            {
                return;
            }

            var totalPCBMinimum = DetailFournisseurs.Min(x => x.TotalPCB);
            var prixUnitaireMinimum = DetailFournisseurs.Min(x => x.PrixUnitaire);
            foreach (var detail in DetailFournisseurs)
            {
                detail.EstPrixPCBMinimum = detail.TotalPCB == totalPCBMinimum;
                detail.EstPrixUnitaireMinimum = detail.PrixUnitaire == prixUnitaireMinimum;
            }
        }
    }
}
