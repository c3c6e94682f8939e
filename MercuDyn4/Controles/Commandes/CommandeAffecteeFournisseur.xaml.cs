/*
 * Lets the user choose one supplier for a whole order and previews the outcome before it is
 * confirmed. The constructor keeps the given order in _commandeOrigine and binds the view to its
 * clone without deleted lines. It also fills Fournisseurs with each supplier offering a product of
 * any non-comment line, listed once by FournisseurId. Choosing a supplier in the combo box asks
 * the API to assign the lines to it, applies the returned offers to the bound order, then flags
 * lines whose supplier or tariff now differs from the origin. Confirming closes the dialog with
 * the last offers, cancelling with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;

namespace MercuDyn4.Controles.Commandes
{
    /// <summary>
    /// Logique d'interaction pour CommandeAffecteeFournisseur.xaml
    /// </summary>
    public partial class CommandeAffecteeFournisseur : MercudynUserControl
    {
        /// <summary>
        /// Order as received; DetecterLignesModifiees compares the bound lines against it.
        /// </summary>
        private VueCommandeDetaillee _commandeOrigine;
        private VueCommandeDetaillee _commandeDetaillee;
        /// <summary>
        /// Offers from the last AffecterFournisseurA call; null until a supplier is chosen, and
        /// returned by the confirm button.
        /// </summary>
        private List<DetailOffreFournisseurParProduit> _offres { get; set; }
        private List<DetailOffreFournisseur> _fournisseurs;
        private DetailOffreFournisseur _fournisseur;

        public VueCommandeDetaillee CommandeDetaillee
        {
            get => _commandeDetaillee;
            set
            {
                if (Equals(value, _commandeDetaillee))
                {
                    return;
                }

                _commandeDetaillee = value;
                OnPropertyChanged();
            }
        }

        public List<DetailOffreFournisseur> Fournisseurs
        {
            get => _fournisseurs;
            set
            {
                if (Equals(value, _fournisseurs))
                {
                    return;
                }

                _fournisseurs = value;
                OnPropertyChanged();
            }
        }

        public DetailOffreFournisseur Fournisseur
        {
            get => _fournisseur;
            set
            {
                if (Equals(value, _fournisseur))
                {
                    return;
                }

                _fournisseur = value;
                OnPropertyChanged();
            }
        }

        public CommandeAffecteeFournisseur(VueCommandeDetaillee commande)
        {
            InitializeComponent();
            DataContext = this;
            _commandeOrigine = commande;
            CommandeDetaillee = _commandeOrigine.Clone();
            // Removing deleted lines makes the bound indexes match the origin's non-deleted lines,
            // which DetecterLignesModifiees relies on.
            CommandeDetaillee.LignesCommande.RemoveAll(x => x.EstSupprime);
            Fournisseurs = new List<DetailOffreFournisseur>();
            foreach (VueLigneCommande ligne in CommandeDetaillee.LignesNonCommentaire)
            {
                // Offers are requested per product with quantity 1 for the chosen establishment; a
                // supplier already listed is skipped, so the list keeps first-seen order without
                // duplicates.
                foreach (var fournisseur in Globals.Api.OffrePourProduit(ligne.ProduitId, 1, Globals.EtablissementChoisi.EtablissementId).DetailFournisseurs)
                {
                    if (! Fournisseurs.Any(f => f.FournisseurId == fournisseur.FournisseurId)) Fournisseurs.Add(fournisseur);
                }
            }
        }

        /// <summary>
        /// A negative fournisseurSpecifique asks to exclude that supplier: -7 adds 7 to the
        /// exclusion list, which is created when null and never gets the same id twice. Any
        /// non-zero value also sets the last flag passed to AppliquerOffresParLigne.
        /// </summary>
        private void AffecterFournisseurA(int idFournisseur, IEnumerable<VueLigneCommande> lignesAOptimiser, int fournisseurSpecifique, IList<int> idFournisseurExclus)
        {
            using (new WaitCursor())
            {
                if (fournisseurSpecifique < 0)
                {
                    var idFourni = Math.Abs(fournisseurSpecifique);
                    if (idFournisseurExclus == null)
                    {
                        idFournisseurExclus = new List<int>();
                    }
                    if (! idFournisseurExclus.Contains(idFourni)) idFournisseurExclus.Add(idFourni);
                }

                // The offers are kept in _offres so the dialog can return them, then applied to
                // the bound order along with the establishment's supplier minimums.
                _offres = Globals.Api.AffecterFournisseurA(idFournisseur, lignesAOptimiser, Globals.EtablissementChoisi.EtablissementId, idFournisseurExclus);
                CommandeDetaillee.AppliquerOffresParLigne(_offres, fournisseurSpecifique, Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId),
                    fournisseurSpecifique != 0);
            }
        }


        public bool DetecterLignesModifiees()
        {
            // Line i of the bound order is paired with the i-th non-deleted line of the origin,
            // which holds only while both keep the same order and count. A line is flagged when
            // its supplier or its tariff changed, so the same supplier with a new TarifId still
            // counts.
            for (var index = 0; index < CommandeDetaillee.LignesCommande.Count; index++)
            {
                var ligna = _commandeOrigine.LignesCommande.Where(x => !x.EstSupprime).ToList()[index];
                var ligneb = CommandeDetaillee.LignesCommande[index];
                ligneb.AEteOptimise = ligna.FournisseurId != ligneb.FournisseurId || ligna.TarifId != ligneb.TarifId;
            }
            var nbLignesOptimisees = CommandeDetaillee.LignesCommande.Where(x => x.AEteOptimise).Count();
            return nbLignesOptimisees > 0 ? true : false;
        }

        private void btnValider_Click(object sender, RoutedEventArgs e)
        {
            // The IsEnded check stops a second click from closing a session that has already
            // ended.
            if (!DialogSession.IsEnded) DialogSession.Close(_offres);
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            if (!DialogSession.IsEnded) DialogSession.Close(null);

        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each change of the selected supplier reruns the assignment over all non-comment,
            // non-deleted lines with no exclusions, then refreshes the per-line flags; the
            // returned bool is not used here.
            AffecterFournisseurA(Fournisseur.FournisseurId, CommandeDetaillee.LignesNonCommentaire.Where(x => ! x.EstSupprime), 0, null);
            DetecterLignesModifiees();
        }
    }
}
