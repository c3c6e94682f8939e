using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using IxneRo;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Vues.Mercuriale;
using Newtonsoft.Json;

namespace MercuDynDonnees.Vues.Commande
{
    /// <summary>
    /// An order as the client edits it: its lines, one detail per supplier, and the version hash
    /// that detects a concurrent change (see DomaineCommande.ObtenirCommandeDetaillee). The basket
    /// is a detailed order that is not saved, with the id "PANIERPANIER". The line lists and totals
    /// follow the rules of Commande.
    /// </summary>
    [DebuggerDisplay("{CommandeId} {NomCommande} {LignesCommande.Count} lignes")]
    public class VueCommandeDetaillee
    {
        /// <summary>
        /// Id the client gives to its basket (Globals.Panier).
        /// </summary>
        private const string IdPanier = "PANIERPANIER";

        #region Propriétés

        public string CommandeId { get; set; }

        public string NomCommande { get; set; }

        public int EtablissementId { get; set; }

        /// <summary>
        /// Commande.GetVersionUnique() when the order was read.
        /// </summary>
        public int HashCode { get; set; }

        /// <summary>
        /// True when prices changed since the lines were priced; the order must be updated first.
        /// </summary>
        public bool PeutEtreMisAJour { get; set; }

        public DateTimeOffset DateModification { get; set; }

        public List<VueLigneCommande> LignesCommande { get; set; } = new List<VueLigneCommande>();

        public List<VueCommandeFournisseur> DetailFournisseurs { get; set; } = new List<VueCommandeFournisseur>();

        #endregion

        #region Propriétés calculées

        /// <summary>
        /// The basket rather than a saved order.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool EstPanier => CommandeId == IdPanier;

        /// <summary>
        /// Lines not deleted that can be ordered: with a supplier, and a quantity or a comment
        /// (Commande.LignesProduitsCommandables).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public List<VueLigneCommande> LignesCommandables =>
            LignesCommande.Where(x => !x.EstSupprime && (x.QuantiteDemandee > 0 || x.EstUnCommentaire) && x.FournisseurId != null).ToList();

        /// <summary>
        /// Product lines, deleted ones included.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public List<VueLigneCommande> LignesNonCommentaire => LignesCommande.Where(x => !x.EstUnCommentaire).ToList();

        /// <summary>
        /// Lines not deleted that have a supplier.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public List<VueLigneCommande> LignesAvecFournisseurs => LignesCommande.Where(x => !x.EstSupprime && x.FournisseurId != null).ToList();

        /// <summary>
        /// Suppliers that have lines in the order, those a purchase order can be printed for.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public List<VueCommandeFournisseur> FournisseursPourImpression => DetailFournisseurs.Where(x => !x.EstSupprime && x.NbLignes > 0).ToList();

        /// <summary>
        /// Supplier details changed since they were read, to send with the changed lines.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public List<VueCommandeFournisseur> DetailFournisseursASauvegarder => DetailFournisseurs.Where(x => x.EstLigneChangee && !x.EstSupprime).ToList();

        /// <summary>
        /// Number of lines that can be ordered (Commande.NbLignes).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public int NbLignes => LignesCommandables.Count;

        /// <summary>
        /// Lines that can be ordered over lines not deleted, e.g. "3 / 10" (as CommandePourListe).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public string TexteNbLignes => string.Format("{0} / {1}", NbLignes, LignesCommande.Count(x => !x.EstSupprime));

        /// <summary>
        /// Total excluding tax of the lines not deleted with a quantity (Commande.Total).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public decimal Total => LignesCommande.Where(x => !x.EstSupprime && x.QuantiteDemandee > 0).Sum(x => x.TotalHDT);

        /// <summary>
        /// Total including tax of the same lines (Commande.TotalTTC).
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public decimal TotalTTC => LignesCommande.Where(x => !x.EstSupprime && x.QuantiteDemandee > 0).Sum(x => x.TotalTTC);

        /// <summary>
        /// A line or a supplier detail was changed and is not saved yet.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool AModifications => LignesCommande.Any(x => x.EstLigneChangee) || DetailFournisseurs.Any(x => x.EstLigneChangee);

        /// <summary>
        /// Every product line not deleted and with a quantity has a supplier and a product that is
        /// still referenced, so the order can be sent as it is.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        public bool EstValide => LignesNonCommentaire
            .Where(x => !x.EstSupprime && x.QuantiteDemandee > 0)
            .All(x => x.FournisseurId != null && !x.ProduitDereference);

        #endregion

        #region Méthodes

        /// <summary>
        /// Adds a comment line for the supplier at the end of the order, marked to add; the caller
        /// then updates the supplier details (<see cref="MiseAJour"/>).
        /// </summary>
        public void AjouterCommentaire(string commentaire, string reference, decimal pcb, string unite, decimal prix,
            decimal tauxTVA, decimal quantite, FournisseurAbstrait fournisseur)
        {
            var ligne = new VueLigneCommande(commentaire, fournisseur.FournisseurId, LignesCommande.ObtenirNouvelIndice())
            {
                NomFournisseur = fournisseur.RaisonSociale,
                Reference = reference,
                PCB = pcb,
                UC = unite,
                PrixUnitaire = prix,
                TauxTVA = tauxTVA,
                QuantiteDemandee = quantite
            };
            ligne.MettreAjourValeursPCB();
            LignesCommande.Add(ligne);
        }

        /// <summary>
        /// Recomputes the supplier details from the lines and renumbers the lines if needed
        /// (DomaineCommande.MiseAJour). With <paramref name="garderDetails"/>, a supplier left
        /// without lines keeps its detail, emptied.
        /// </summary>
        public void MiseAJour(IList<FournisseurMinimum> listeFournisseurs, bool garderDetails = false)
        {
            DomaineCommande.MiseAJour(this, listeFournisseurs, garderDetails);
        }

        /// <summary>
        /// Same as <see cref="MiseAJour"/> (both spellings are called).
        /// </summary>
        public void MiseAjour(IList<FournisseurMinimum> listeFournisseurs, bool garderDetails = false)
        {
            MiseAJour(listeFournisseurs, garderDetails);
        }

        /// <summary>
        /// Gives each product line not deleted the offer found for its product, then updates the
        /// supplier details. Offers without a tarif (none found) leave their lines as they are.
        /// A positive <paramref name="fournisseurSpecifique"/> keeps only that supplier's offers; a
        /// negative one (a supplier to leave) changes only the lines of that supplier.
        /// </summary>
        public void AppliquerOffresParLigne(List<DetailOffreFournisseurParProduit> offres, int fournisseurSpecifique,
            IList<FournisseurMinimum> listeFournisseurs, bool garderDetails)
        {
            if (offres != null)
            {
                foreach (var offre in offres.Where(x => x.TarifId != null))
                {
                    if (fournisseurSpecifique > 0 && offre.FournisseurId != fournisseurSpecifique)
                    {
                        continue;
                    }

                    foreach (var ligne in LignesNonCommentaire.Where(x => !x.EstSupprime && x.ProduitId == offre.ProduitId))
                    {
                        if (fournisseurSpecifique < 0 && ligne.FournisseurId != -fournisseurSpecifique)
                        {
                            continue;
                        }

                        // A line already on this tarif is left alone, so it is not marked changed.
                        if (ligne.TarifId == offre.TarifId && ligne.FournisseurId == offre.FournisseurId)
                        {
                            continue;
                        }

                        ligne.AppliquerOffre(offre);
                    }
                }
            }

            MiseAJour(listeFournisseurs, garderDetails);
        }

        /// <summary>
        /// A copy with its own copies of the lines and supplier details, so that changes to it
        /// leave this order untouched.
        /// </summary>
        public VueCommandeDetaillee Clone()
        {
            var copie = (VueCommandeDetaillee)MemberwiseClone();
            copie.LignesCommande = LignesCommande.Select(x => x.Copier()).ToList();
            copie.DetailFournisseurs = DetailFournisseurs.Select(x => x.Copier()).ToList();
            return copie;
        }

        /// <summary>
        /// Empties the basket: removes every line and supplier detail.
        /// </summary>
        public void Vider()
        {
            LignesCommande.Clear();
            DetailFournisseurs.Clear();
        }

        #endregion
    }
}
