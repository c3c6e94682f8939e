using System.Collections.Generic;
using System.Diagnostics;
using MercuDynDonnees.Modeles.Fournisseurs;

namespace MercuDynDonnees.Vues
{
    /// <summary>
    /// A current tariff, or the pending proposal that replaces it, for one product and one
    /// supplier; filled by LINQ projections in DomaineFournisseur.ObtenirTarifsOuPropositionsPour.
    /// </summary>
    [DebuggerDisplay("{ProduitId}/{FournisseurId} {Reference} {PrixAchat} Propo:{EstPropo}")]
    public class VueTarifOuProposition
    {
        public int FournisseurId { get; set; }

        /// <summary> Raison sociale du fournisseur </summary>
        public string FournisseurRs { get; set; }

        public string ProduitId { get; set; }

        public string ProduitDesignation { get; set; }

        /// <summary> Unité de commande du produit </summary>
        public string Uc { get; set; }

        /// <summary> Nom de la famille du produit </summary>
        public string Famille { get; set; }

        /// <summary> Référence fournisseur </summary>
        public string Reference { get; set; }

        /// <summary> Prix d'achat du tarif, ou prix base 100 de la proposition </summary>
        public decimal PrixAchat { get; set; }

        /// <summary> Taux du fournisseur par mercuriale </summary>
        public ICollection<FournisseurTauxValeur> Taux { get; set; }

        /// <summary> Vient d'une proposition de tarif </summary>
        public bool EstPropo { get; set; }

        /// <summary> Fiche technique de la proposition </summary>
        public string FicheTech { get; set; }
    }
}
