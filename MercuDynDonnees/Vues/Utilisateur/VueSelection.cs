/*
 * Holds a named product selection for a user, built from a price-list view or from a stored
 * selection. AjouterProduit appends a product at a new index and skips ids already present.
 * Contient ignores entries marked deleted. Business validation errors are kept in the list
 * inherited from ObjetGestionErreur and are replaced as a whole.
 */
using System.Collections.Generic;
using System.Linq;
using IxneRo.Interface;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Mercuriale;
using IxneRo;

namespace MercuDynDonnees.Vues.Utilisateur
{
    public class VueSelection : ObjetGestionErreur
    {
        public VueSelection(string selectionId, string nom, int utilisateurId) : this()
        {
            SelectionId = selectionId;
            Nom = nom;
            UtilisateurId = utilisateurId;
        }
        public VueSelection()
        {
            Produits = new List<VueProduitSelectionne>();
        }

        /// <summary>
        /// Adds products in the price list's row order, each at a new index. SelectionId, Nom and
        /// UtilisateurId stay unset.
        /// </summary>
        public VueSelection(VueMercuriale vue) : this()
        {
            foreach (var row in vue.LigneProduits)
            {
                AjouterProduit(row.ObtenirProduitId(), row.ObtenirDesignation(), row.ObtenirUC(), row.ObtenirHierarchieProduit());
            }
        }

        public VueSelection(UtilisateurSelection selection) : this()
        {
            SelectionId = selection.Id;
            Nom = selection.Nom;
            UtilisateurId = selection.UtilisateurId;
            FamilleId = selection.FamilleId;
            // Stored products are added in index order and keep their saved indices. Each Produit
            // must be loaded, because its designation, unit and hierarchy are read.
            foreach (var p in selection.ProduitsSelectionnes.OrderBy(t => t.Indice))
            {
                var np = new VueProduitSelectionne(p.ProduitId, p.Produit.Designation, p.Produit.UC, p.Produit.Hierarchie, p.Indice);
                Produits.Add(np);
            }
        }

        public string SelectionId { get; set; }
        public int? FamilleId { get; set; }
        public string Nom { get; set; }
        public List<VueProduitSelectionne> Produits { get; set; }
        public int? UtilisateurId { get; set; }

        public void AjouterProduit(string produitId, string designation, string uc, EHierarchieProduit hierarchieProduit)
        {
            // The duplicate check also looks at deleted entries, so re-adding a deleted product
            // leaves it deleted.
            if (Produits.All(x => x.ProduitId != produitId))
            {
                Produits.Add(new VueProduitSelectionne(produitId, designation, uc, hierarchieProduit, Produits.ObtenirNouvelIndice()));
            }
        }

        public void AjouterProduit(ProduitAbstrait produit)
        {
            AjouterProduit(produit.Id, produit.Designation, produit.UC, produit.Hierarchie);
        }

        public bool Contient(string produitId)
        {
            return Produits.Any(x => x.ProduitId == produitId && !x.Deleted);
        }

        /// <summary>
        /// Replaces any earlier errors with the given list instead of adding to them.
        /// </summary>
        public void RemplirValidationPar(List<string> listeErreur)
        {
            ErreurValidationMetier.Clear();
            ErreurValidationMetier.AddRange(listeErreur);
        }

        public void EffacerErreurValidationMetier()
        {
            ErreurValidationMetier.Clear();
        }
    }
}
