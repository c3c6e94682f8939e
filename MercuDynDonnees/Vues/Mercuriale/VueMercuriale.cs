using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Fournisseurs;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Mercuriale
{
    /// <summary>
    /// The price list of a family, a range or a selection at one date, as
    /// DomaineMercuriale.CreerMercuriale builds it: the suppliers' short names, in column order,
    /// and one line of strings per category, sub-category or product (positions read by
    /// <see cref="MercurialeHelper"/>: id, hierarchy, "New", UC, designation, code, then one block
    /// of <see cref="NbColParFournisseur"/> cells per supplier, then type and best price).
    /// </summary>
    [DebuggerDisplay("{DateMercuriale} {Colonnage} {NbFournisseurs} fournisseurs, {LigneProduits.Count} lignes")]
    public class VueMercuriale
    {
        /// <summary>
        /// For deserialisation (the client's REST calls need a parameterless constructor).
        /// </summary>
        public VueMercuriale() : this(ParametreCreationMercuriale.EnumColonnes.Base)
        {
        }

        public VueMercuriale(ParametreCreationMercuriale.EnumColonnes colonnage)
        {
            Colonnage = colonnage;
            Fournisseurs = new List<string>();
            ObjetsFournisseurs = new List<FournisseurAbstrait>();
            LigneProduits = new List<List<string>>();
        }

        /// <summary>
        /// Which cells each supplier block holds besides supplier id, price and tarif id.
        /// </summary>
        public ParametreCreationMercuriale.EnumColonnes Colonnage { get; set; }

        /// <summary>
        /// Date at which the tarifs were read.
        /// </summary>
        public DateTime DateMercuriale { get; set; }

        /// <summary>
        /// Short names (NomCourt) of the suppliers, in the order of their blocks in each line.
        /// </summary>
        public List<string> Fournisseurs { get; set; }

        /// <summary>
        /// The suppliers themselves, in the same order as <see cref="Fournisseurs"/>. Server side
        /// only: the client reads the names.
        /// </summary>
        [JsonIgnore]
        public List<FournisseurAbstrait> ObjetsFournisseurs { get; set; }

        /// <summary>
        /// One line per category, sub-category or product, in display order.
        /// </summary>
        public List<List<string>> LigneProduits { get; set; }

        [JsonIgnore]
        public int NbFournisseurs => Fournisseurs?.Count ?? 0;

        /// <summary>
        /// Cells per supplier block: supplier id, price and tarif id, plus reference and brand
        /// (AvecMarqueEtRef), reference and PCB (AvecRefEtPCB), or reference, brand, designation
        /// and PCB (AvecMarqueRefDesigEtPCB).
        /// </summary>
        [JsonIgnore]
        public int NbColParFournisseur
        {
            get
            {
                switch (Colonnage)
                {
                    case ParametreCreationMercuriale.EnumColonnes.AvecMarqueEtRef:
                    case ParametreCreationMercuriale.EnumColonnes.AvecRefEtPCB:
                        return 5;
                    case ParametreCreationMercuriale.EnumColonnes.AvecMarqueRefDesigEtPCB:
                        return 7;
                    default:
                        return 3;
                }
            }
        }

        /// <summary>
        /// The line of this product, null when the price list does not hold it.
        /// </summary>
        public List<string> ObtenirLigneProduit(string produitId)
        {
            return LigneProduits.FirstOrDefault(x => x.ObtenirProduitId() == produitId);
        }

        /// <summary>
        /// Ids of the product lines (categories and sub-categories left out), each once.
        /// </summary>
        public List<string> ObtenirIdProduits()
        {
            return LigneProduits.Where(x => x.ObtenirHierarchieProduit() == EHierarchieProduit.Produit)
                .Select(x => x.ObtenirProduitId())
                .Distinct()
                .ToList();
        }
    }
}
