using System.Diagnostics;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Tarifs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// What one supplier offers for one product and one quantity: its tarif, the price per unit
    /// for the user's rate, and the totals. <see cref="OffresProduit"/> marks the cheapest offers
    /// among those of a product.
    /// </summary>
    [DebuggerDisplay("{FournisseurId}:{NomFournisseur} {TarifId} {PrixUnitaire} x {QuantiteDemandee}")]
    public class DetailOffreFournisseur
    {
        public int FournisseurId { get; set; }

        /// <summary>
        /// Company name of the supplier, shown in the supplier lists.
        /// </summary>
        public string NomFournisseur { get; set; }

        public string TarifId { get; set; }

        /// <summary>
        /// The tarif of the offer, null when no offer was found.
        /// </summary>
        public Tarif Tarif { get; set; }

        /// <summary>
        /// Price per unit (UC) excluding tax, after the supplier's rate for the user.
        /// </summary>
        public decimal PrixUnitaire { get; set; }

        /// <summary>
        /// VAT rate of the product, in percent.
        /// </summary>
        public decimal TauxTVA { get; set; }

        public decimal QuantiteDemandee { get; set; }

        /// <summary>
        /// The quantity rounded up to whole packs of the tarif's PCB.
        /// </summary>
        [JsonIgnore]
        public decimal QuantitePCB => Tarif == null || Tarif.PCB <= 0 ? QuantiteDemandee : QuantiteDemandee.QuantiteSelonPCB(Tarif.PCB);

        /// <summary>
        /// Total excluding tax for the quantity asked.
        /// </summary>
        [JsonIgnore]
        public decimal TotalHDT => PrixUnitaire.MultiplicationPrix(QuantiteDemandee);

        /// <summary>
        /// Total excluding tax for the quantity delivered in whole packs.
        /// </summary>
        [JsonIgnore]
        public decimal TotalPCB => PrixUnitaire.MultiplicationPrix(QuantitePCB);

        /// <summary>
        /// True when no other offer for the product costs less for the quantity in whole packs.
        /// </summary>
        public bool EstPrixPCBMinimum { get; set; }

        /// <summary>
        /// True when no other offer for the product has a lower price per unit.
        /// </summary>
        public bool EstPrixUnitaireMinimum { get; set; }

        /// <summary>
        /// The offer picked in the supplier choice dialog (client side only).
        /// </summary>
        [JsonIgnore]
        public bool ChoisiUI { get; set; }

        /// <summary>
        /// Fills the offer from a tarif: the price per unit is the tarif's price for the rate
        /// <paramref name="tauxId"/> (the tarif must be loaded with its supplier and the supplier's
        /// rates unless its price is final).
        /// </summary>
        public void RemplirDetail(decimal quantiteDemandee, string tauxId, Tarif tarif, decimal tauxTVA)
        {
            Tarif = tarif;
            TarifId = tarif.Id;
            FournisseurId = tarif.FournisseurId;
            NomFournisseur = tarif.Fournisseur?.RaisonSociale;
            PrixUnitaire = TarifHelper.ObtenirPrix(tarif, tauxId);
            TauxTVA = tauxTVA;
            QuantiteDemandee = quantiteDemandee;
        }

        /// <summary>
        /// The supplier's name (its id when the name is not known), as the supplier lists show the
        /// offer.
        /// </summary>
        public override string ToString()
        {
            return NomFournisseur ?? FournisseurId.ToString();
        }
    }
}
