using System;
using System.Diagnostics;
using System.Xml.Serialization;
using IxneRo;
using IxneRo.Helpers;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Vues.Mercuriale;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Commande
{
    /// <summary>
    /// One order line as the client shows and edits it: the line of CommandeLignes with its
    /// product's family code and designation, its supplier's name and whether the product is
    /// still referenced (see the query of CommandeRepository.ObtenirLigneCommandes). The sync
    /// flag (<see cref="ObjetSynchro.FlagSynchro"/>) tells which lines to send back:
    /// Commande.AppliquerLignes adds ("A"), updates ("M") or deletes ("S") them.
    /// </summary>
    [DebuggerDisplay("{Id} {Indice} {Designation} F:{FournisseurId} {QuantiteDemandee} x {PrixUnitaire}")]
    [XmlInclude(typeof(VueLigneCommandeAvecId))]
    public class VueLigneCommande : ObjetSynchro, IVueLigneCommande
    {
        #region Constructeurs

        /// <summary>
        /// Used when reading lines from the database and by serialisation; marks nothing.
        /// </summary>
        public VueLigneCommande()
        {
        }

        /// <summary>
        /// A new product line priced with the tarif for the user's rate, for the quantity asked
        /// (rounded up to whole packs in <see cref="QuantitePCB"/>). The tarif should come with its
        /// product and supplier loaded. The line gets a new id and is marked to add.
        /// </summary>
        public VueLigneCommande(Tarif tarif, decimal qteDemandee, IUtilisateur utilisateur, int indice)
            : this(tarif.Produit, indice)
        {
            // Without its loaded product the line still needs the product id (it is then a
            // catalogue product line).
            ProduitId = tarif.ProduitId;
            FournisseurId = tarif.FournisseurId;
            NomFournisseur = tarif.Fournisseur?.RaisonSociale;
            TarifId = tarif.Id;
            PrixUnitaire = TarifHelper.ObtenirPrix(tarif, utilisateur);
            PCB = tarif.PCB;
            Marque = tarif.Marque;
            Reference = tarif.Reference;
            DesignationFournisseur = string.IsNullOrWhiteSpace(tarif.Designation) ? DesignationVELTAVIK : tarif.Designation;
            QuantiteDemandee = qteDemandee;
            MettreAjourValeursPCB();
        }

        /// <summary>
        /// A new line for a product with no supplier yet (no price, no pack); the caller sets the
        /// quantity. The line gets a new id and is marked to add.
        /// </summary>
        public VueLigneCommande(ProduitMinimum produit, int indice)
        {
            Id = Guid.NewGuid().ToString();
            Indice = indice;
            TypeLigneCommande = TypeLignePour(produit);
            if (produit != null)
            {
                ProduitId = produit.Id;
                DesignationVELTAVIK = produit.Designation;
                DesignationFournisseur = produit.Designation;
                UC = produit.UC;
                TauxTVA = produit.TauxTVA;
                Famille = (produit as ProduitAbstrait)?.Famille?.Code;
            }

            MarquerAAjouter();
        }

        /// <summary>
        /// A new comment line (free text, no product) for a supplier, so that it is printed on that
        /// supplier's purchase order. The line gets a new id and is marked to add.
        /// </summary>
        public VueLigneCommande(string commentaire, int fournisseurId, int indice)
        {
            Id = Guid.NewGuid().ToString();
            Indice = indice;
            TypeLigneCommande = ETypeLigneCommande.Commentaire.GetDescription();
            DesignationVELTAVIK = commentaire;
            DesignationFournisseur = commentaire;
            FournisseurId = fournisseurId;

            MarquerAAjouter();
        }

        #endregion

        #region Propriétés lues en base

        /// <summary>
        /// Id of the CommandeLignes row.
        /// </summary>
        public string Id { get; set; }

        public int Indice { get; set; }

        /// <summary>
        /// Null for a comment line.
        /// </summary>
        public string ProduitId { get; set; }

        /// <summary>
        /// Null while the line has no supplier.
        /// </summary>
        public int? FournisseurId { get; set; }

        /// <summary>
        /// Company name of the supplier (column alias NomFournisseur).
        /// </summary>
        public string NomFournisseur { get; set; }

        /// <summary>
        /// Code of the product's family.
        /// </summary>
        public string Famille { get; set; }

        /// <summary>
        /// Designation of the product in the catalogue (column alias DesignationVELTAVIK).
        /// </summary>
        public string DesignationVELTAVIK { get; set; }

        /// <summary>
        /// Designation stored on the order line: the supplier's one, or the text of a comment.
        /// </summary>
        public string DesignationFournisseur { get; set; }

        /// <summary>
        /// Description of the line's <see cref="ETypeLigneCommande"/> ("Produit", "ProduitClient",
        /// "ProduitLocal", "Commentaire", ...); CommandeLigne turns it back into the enum.
        /// </summary>
        public string TypeLigneCommande { get; set; }

        public string Marque { get; set; }

        public string Reference { get; set; }

        /// <summary>
        /// Unité de commande
        /// </summary>
        public string UC { get; set; }

        /// <summary>
        /// Number of units per pack.
        /// </summary>
        public decimal PCB { get; set; }

        /// <summary>
        /// Quantity asked, rounded up to whole packs.
        /// </summary>
        public decimal QuantitePCB { get; set; }

        public decimal QuantiteDemandee { get; set; }

        /// <summary>
        /// Price per unit excluding tax (column PU).
        /// </summary>
        public decimal PrixUnitaire { get; set; }

        /// <summary>
        /// VAT rate in percent.
        /// </summary>
        public decimal TauxTVA { get; set; }

        public string TarifId { get; set; }

        /// <summary>
        /// True when the product is inactive or outside its validity dates: the line can no longer
        /// be edited nor given another supplier.
        /// </summary>
        public bool ProduitDereference { get; set; }

        /// <summary>
        /// Extra data (JSON) written onto the order line when it is saved.
        /// </summary>
        public string DonneesSupplementaires { get; set; }

        /// <summary>
        /// The product's code in a third-party application (Hodis) when the user has that option.
        /// </summary>
        public string ChampSupplementaire1 { get; set; }

        #endregion

        #region Propriétés calculées

        /// <summary>
        /// Set by the optimisation dialogs on their copy of the order: the line got another
        /// supplier or tarif.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool AEteOptimise { get; set; }

        /// <summary>
        /// A line without a product is a free-text comment.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool EstUnCommentaire => ProduitId == null;

        /// <summary>
        /// The supplier designation, or the catalogue one when the supplier gives none (the rule of
        /// CommandeLigne.RemplirPar).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string Designation => string.IsNullOrWhiteSpace(DesignationFournisseur) ? DesignationVELTAVIK : DesignationFournisseur;

        /// <summary>
        /// Total excluding tax for the quantity asked.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public decimal TotalHDT => TarifHelper.MultiplicationPrix(PrixUnitaire, QuantiteDemandee);

        /// <summary>
        /// Total including tax for the quantity asked, rounded like CommandeLigne.TotalTTC.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public decimal TotalTTC => CalculsHelper.ArrondiVELTAVIK(
            TarifHelper.MultiplicationPrix(TarifHelper.ApplicationTva(PrixUnitaire, TauxTVA), QuantiteDemandee));

        /// <summary>
        /// The pack size as text for editing, empty when zero.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string PCBTexte => PCB == decimal.Zero ? "" : PCB.ToString("0.###");

        /// <summary>
        /// The quantity asked as text for editing, empty when zero.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string QuantiteDemandeeSiNon0 => QuantiteDemandee == decimal.Zero ? "" : QuantiteDemandee.ToString("0.###");

        /// <summary>
        /// The quantity in whole packs as printed on the purchase order, empty when zero.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string QuantitePCBTexte => QuantitePCB == decimal.Zero ? "" : QuantitePCB.ToString("0.##");

        #endregion

        #region Méthodes

        /// <summary>
        /// Recomputes the quantity in whole packs after the quantity asked changed: 7 asked with a
        /// PCB of 3 gives 9. Without a pack size the quantity is kept as asked.
        /// </summary>
        public void MettreAjourValeursPCB()
        {
            QuantitePCB = PCB > decimal.Zero ? TarifHelper.QuantiteSelonPCB(QuantiteDemandee, PCB) : QuantiteDemandee;
        }

        /// <summary>
        /// Gives the line the offer chosen for it, with the quantity the offer was asked for, and
        /// marks the line modified.
        /// </summary>
        public void ChangeFournisseur(DetailOffreFournisseur detail)
        {
            QuantiteDemandee = detail.QuantiteDemandee;
            AppliquerOffre(detail);
        }

        /// <summary>
        /// Takes the offer's supplier, tarif, price and pack data, keeps the quantity asked and
        /// recomputes the packs, and marks the line modified (a line still to add stays to add).
        /// </summary>
        internal void AppliquerOffre(DetailOffreFournisseur offre)
        {
            FournisseurId = offre.FournisseurId;
            NomFournisseur = offre.NomFournisseur;
            TarifId = offre.TarifId;
            PrixUnitaire = offre.PrixUnitaire;
            if (offre.Tarif != null)
            {
                PCB = offre.Tarif.PCB;
                Marque = offre.Tarif.Marque;
                Reference = offre.Tarif.Reference;
                DesignationFournisseur = string.IsNullOrWhiteSpace(offre.Tarif.Designation) ? DesignationVELTAVIK : offre.Tarif.Designation;
            }

            MettreAjourValeursPCB();
            MarquerAModifier();
        }

        /// <summary>
        /// A copy of the line (same runtime type), for working on a copy of an order.
        /// </summary>
        internal VueLigneCommande Copier()
        {
            return (VueLigneCommande)MemberwiseClone();
        }

        /// <summary>
        /// The line type of a product: off-market (client) product, local product or catalogue
        /// product, as the description that <see cref="TypeLigneCommande"/> holds.
        /// </summary>
        private static string TypeLignePour(ProduitMinimum produit)
        {
            var type = ETypeLigneCommande.Produit;
            if (produit is ProduitClient || (produit != null && produit.EstProduitClient))
            {
                type = ETypeLigneCommande.HorsMarche;
            }
            else if (produit is ProduitLocal || (produit != null && produit.EstProduitLocal))
            {
                type = ETypeLigneCommande.Local;
            }

            return type.GetDescription();
        }

        #endregion
    }
}
