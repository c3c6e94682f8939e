using System;
using System.Diagnostics;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// One line of a family's price list for one supplier: the product (or category) and the
    /// supplier's current tarif for it, if there is one.
    /// </summary>
    [DebuggerDisplay("{ProduitId} {DesignationVELTAVIK} {TarifId} {TextePrixAchat}")]
    public class VueDetailTarif
    {
        /// <param name="tarif">The supplier's tarif for the product; null when it has none.</param>
        /// <param name="produit">The product, category or sub-category of the line.</param>
        public VueDetailTarif(Tarif tarif, ProduitAbstrait produit)
        {
            ProduitId = produit.Id;
            Hierarchie = produit.Hierarchie;
            DesignationVELTAVIK = produit.Designation;
            UC = produit.UC;

            if (tarif == null)
            {
                TextePrixAchat = string.Empty;
                return;
            }

            TarifId = tarif.Id;
            Reference = tarif.Reference;
            Marque = tarif.Marque;
            DesignationFournisseur = tarif.Designation;
            PCB = tarif.PCB;
            TextePrixAchat = tarif.PrixAchat.PrixAffiche();
            DateDebut = tarif.DateDebut;
            DateFin = tarif.DateFin;
        }

        public string ProduitId { get; set; }
        public EHierarchieProduit Hierarchie { get; set; }

        /// <summary>
        /// Designation of the product in the market list.
        /// </summary>
        public string DesignationVELTAVIK { get; set; }
        public string UC { get; set; }

        /// <summary>
        /// Null when the line has no tarif.
        /// </summary>
        public string TarifId { get; set; }
        public bool AUnTarif => !string.IsNullOrEmpty(TarifId);
        public string Reference { get; set; }
        public string Marque { get; set; }

        /// <summary>
        /// Designation of the product in the supplier's tarif.
        /// </summary>
        public string DesignationFournisseur { get; set; }
        public decimal PCB { get; set; }

        /// <summary>
        /// Purchase price as shown (three decimals), empty when there is no tarif.
        /// </summary>
        public string TextePrixAchat { get; set; }
        public DateTime? DateDebut { get; set; }
        public DateTime? DateFin { get; set; }
    }
}
