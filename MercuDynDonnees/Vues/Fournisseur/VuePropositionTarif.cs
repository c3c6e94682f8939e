using System.Collections.Generic;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;

namespace MercuDynDonnees.Vues.Fournisseur
{
    /// <summary>
    /// The price a supplier offers for a product: either its current tariff or one of its pending
    /// price proposals, with, when compared, the gaps to its old price and to the other suppliers'
    /// average.
    /// </summary>
    [DebuggerDisplay("{ProduitId}/{FournisseurId} {RaisonSociale} {Prix} Propo:{EstProposition}")]
    public class VuePropositionTarif
    {
        public VuePropositionTarif()
        {
        }

        /// <summary>
        /// The supplier's current tariff, with the data sheet of its reference (null when none).
        /// </summary>
        public VuePropositionTarif(Tarif tarif, ProduitFicheTech ficheTechnique)
        {
            FournisseurId = tarif.FournisseurId;
            ProduitId = tarif.ProduitId;
            Reference = tarif.Reference;
            Prix = tarif.PrixAchat;
            FicheTechnique = ficheTechnique;
        }

        /// <summary>
        /// A pending price proposal; its price is the base-100 price it proposes.
        /// </summary>
        public static VuePropositionTarif DePropositionTarif(PropositionTarif proposition)
        {
            return new VuePropositionTarif
            {
                FournisseurId = proposition.FournisseurId,
                ProduitId = proposition.ProduitId,
                Reference = proposition.Reference,
                Prix = proposition.PrixBase100,
                EstProposition = true
            };
        }

        public int FournisseurId { get; set; }

        /// <summary> Raison sociale du fournisseur </summary>
        public string RaisonSociale { get; set; }

        public string ProduitId { get; set; }

        /// <summary> Référence fournisseur </summary>
        public string Reference { get; set; }

        /// <summary> Prix d'achat du tarif ou prix proposé </summary>
        public decimal Prix { get; set; }

        /// <summary> Vient d'une proposition de tarif (sinon du tarif actuel) </summary>
        public bool EstProposition { get; set; }

        /// <summary> Fiche technique de la référence, pour un tarif actuel </summary>
        public ProduitFicheTech FicheTechnique { get; set; }

        /// <summary> Écart au tarif actuel : (valeur, pourcentage) </summary>
        public KeyValuePair<decimal, decimal> EcartAncienTarifs { get; set; }

        /// <summary> Écart au prix moyen des autres fournisseurs : (valeur, pourcentage de l'ancien prix) </summary>
        public KeyValuePair<decimal, decimal> EcartMoyenne { get; set; }
    }
}
