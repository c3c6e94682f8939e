using System;
using System.Diagnostics;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Infrastructure;

namespace MercuDynDonnees.Vues.Commande
{
    /// <summary>
    /// The part of an order that goes to one supplier: its line count and total, the wished
    /// delivery date, purchase order number and validation of CommandeDetailFournisseur, with the
    /// supplier's name, minimum order amount and state, the depot that delivers the site and the
    /// site's delivery days (see CommandeRepository.ObtenirDetailsDesFournisseurs). The sync flag
    /// tells which details to send back.
    /// </summary>
    [DebuggerDisplay("DetailFourn. {FournisseurId}:{NomFournisseur} {NbLignes} lignes {TotalHDT} €")]
    public class VueCommandeFournisseur : ObjetSynchro, IDetailCommandeParFournisseur
    {
        public int FournisseurId { get; set; }

        /// <summary>
        /// Company name of the supplier.
        /// </summary>
        public string NomFournisseur { get; set; }

        /// <summary>
        /// Number of lines of the order for this supplier.
        /// </summary>
        public int NbLignes { get; set; }

        /// <summary>
        /// Total excluding tax of those lines.
        /// </summary>
        public decimal TotalHDT { get; set; }

        public DateTime? DateLivraisonSouhaitee { get; set; }

        /// <summary>
        /// Purchase order number given by the site.
        /// </summary>
        public string BonDeCommande { get; set; }

        /// <summary>
        /// Commitment number given when the order is validated.
        /// </summary>
        public string Validation { get; set; }

        /// <summary>
        /// Minimum order amount excluding tax for free delivery (the supplier's FrancoPort).
        /// </summary>
        public decimal FrancoHT { get; set; }

        /// <summary>
        /// False for an inactive supplier.
        /// </summary>
        public bool EstActif { get; set; }

        /// <summary>
        /// Name of the depot that delivers the site, or a text saying there is none or several.
        /// </summary>
        public string NomDepot { get; set; }

        /// <summary>
        /// True when the depot named is known to deliver the site.
        /// </summary>
        public bool EstDepotValide { get; set; }

        /// <summary>
        /// The site's delivery days for this supplier, joined by commas ("Lundi,Jeudi").
        /// </summary>
        public string JoursLivraison { get; set; }

        /// <summary>
        /// Extra data (JSON) sent with the detail when it is saved.
        /// </summary>
        public string DonneesSupplementaires { get; set; }

        /// <summary>
        /// Zeroes the figures but keeps the detail, so its delivery date and order number remain.
        /// </summary>
        public void MettreNonUtilise()
        {
            NbLignes = 0;
            TotalHDT = 0;
        }

        /// <summary>
        /// A copy of the detail, for working on a copy of an order.
        /// </summary>
        internal VueCommandeFournisseur Copier()
        {
            return (VueCommandeFournisseur)MemberwiseClone();
        }

        /// <summary>
        /// The supplier's name, as the supplier lists of the print dialog show the detail.
        /// </summary>
        public override string ToString()
        {
            return NomFournisseur ?? FournisseurId.ToString();
        }
    }
}
