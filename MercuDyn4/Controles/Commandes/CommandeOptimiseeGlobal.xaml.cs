/*
 * Computes a best-value optimisation of an order and reports how many lines it would change. The
 * constructor binds a clone of the order without deleted lines and runs the optimisation on its
 * non-comment lines straight away. DetecterLignesOptimisees compares the bound lines with an order
 * passed in, flags the changed ones and builds a summary message. The dialog closes with true on
 * confirm and false on cancel.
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
    /// Logique d'interaction pour CommandeOptimiseeGlobal.xaml
    /// </summary>
    public partial class CommandeOptimiseeGlobal : MercudynUserControl
    {
        private VueCommandeDetaillee _commandeDetaillee;
        

        private string _nbLignesOptimisees;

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

        public string NbLignesOptimisees
        {
            get => _nbLignesOptimisees;
            set
            {
                if (Equals(value, _nbLignesOptimisees))
                {
                    return;
                }

                _nbLignesOptimisees = value;
                OnPropertyChanged();
            }
        }

        public CommandeOptimiseeGlobal(VueCommandeDetaillee commande)
        {
            InitializeComponent();
            DataContext = this;
            CommandeDetaillee = commande.Clone();
            CommandeDetaillee.LignesCommande.RemoveAll(x => x.EstSupprime);
            // Runs during construction so the view opens already showing the optimised suppliers;
            // 0 and null mean no specific supplier and no exclusions.
            OptimiserMieuxDisant(CommandeDetaillee.LignesNonCommentaire, 0, null);
        }

        /// <summary>
        /// A negative fournisseurSpecifique excludes that supplier: -12 adds 12 to the exclusion
        /// list, which is created when null and never gets the same id twice. The API result is
        /// applied to the bound lines with the establishment's supplier minimums. The last flag is
        /// true for any non-zero value.
        /// </summary>
        private void OptimiserMieuxDisant(IEnumerable<VueLigneCommande> lignesAOptimiser, int fournisseurSpecifique, IList<int> idFournisseurExclus)
        {
            using (new WaitCursor())
            {
                if (fournisseurSpecifique < 0)
                {
                    var idFournisseur = Math.Abs(fournisseurSpecifique);
                    if (idFournisseurExclus == null)
                    {
                        idFournisseurExclus = new List<int>();
                    }
                    if (!idFournisseurExclus.Contains(idFournisseur)) idFournisseurExclus.Add(idFournisseur);
                }

                var resultatMieuxDisant = Globals.Api.OptimiserMieuxDisantPour(lignesAOptimiser, Globals.EtablissementChoisi.EtablissementId, idFournisseurExclus);
                CommandeDetaillee.AppliquerOffresParLigne(resultatMieuxDisant, fournisseurSpecifique, Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId),
                    fournisseurSpecifique != 0);
            }

        }

        public bool DetecterLignesOptimisees(VueCommandeDetaillee commande)
        {

            var nbLignesOptimisees = 0;
            var nbLignes = 0;

            // The non-deleted lines of commande must line up index by index with the bound lines,
            // as they do for the order that was cloned; if there are fewer of them, the index
            // lookup throws.
            for (var index = 0; index < CommandeDetaillee.LignesCommande.Count; index++)
            {
                var ligna = commande.LignesCommande.Where(x => ! x.EstSupprime).ToList()[index];
                var ligneb = CommandeDetaillee.LignesCommande[index];
                ligneb.AEteOptimise = ligna.FournisseurId != ligneb.FournisseurId || ligna.TarifId != ligneb.TarifId;
            }

            nbLignesOptimisees = CommandeDetaillee.LignesCommande.Where(x => x.AEteOptimise).Count();
            nbLignes = CommandeDetaillee.LignesCommande.Count;

            // When nothing changed, NbLignesOptimisees keeps its previous value and false is
            // returned.
            if (nbLignesOptimisees <= 0) return false;

            // For example, 10 of 10 gives the all-lines text, 1 of 10 the singular form, and 3 of
            // 10 gives "3 lignes sur 10 peuvent être optimisées."
            NbLignesOptimisees = nbLignesOptimisees == nbLignes
                ? "Toutes les lignes peuvent être optimisées."
                : nbLignesOptimisees == 1 ? nbLignesOptimisees + " ligne sur " + nbLignes + " peut être optimisée."
                : nbLignesOptimisees + " lignes sur " + nbLignes + " peuvent être optimisées.";

            return true;
        }

        private void btnValider_Click(object sender, RoutedEventArgs e)
        {
            // Closes with true; the optimised lines stay in CommandeDetaillee.
            if (!DialogSession.IsEnded) DialogSession.Close(true);
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            // Closes with false so the caller can tell a cancel from a confirm.
            if (!DialogSession.IsEnded) DialogSession.Close(false);

        }
    }
}
