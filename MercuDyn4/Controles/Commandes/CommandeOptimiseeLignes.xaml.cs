/*
 * Builds a working copy of an order and reassigns each non-comment line to the best offer that the
 * API returns for the chosen establishment. The copy takes the supplier minimums into account.
 * DetecterLignesOptimisees then compares the copy with the original line by line, flags the lines
 * whose supplier or tariff changed, and writes a summary sentence. The dialog closes with true to
 * validate or false to cancel.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Commande;

#endregion

namespace MercuDyn4.Controles.Commandes
{
	public partial class CommandeOptimiseeLignes : MercudynUserControl
	{
		VueCommandeDetaillee _commandeDetaillee;

		public VueCommandeDetaillee CommandeDetaillee
		{
			get { return _commandeDetaillee; }
			set
			{
				if (Equals(value, _commandeDetaillee)) return;
				_commandeDetaillee = value;
				OnPropertyChanged();
			}
		}

		string _nbLignesOptimisees;

		public string NbLignesOptimisees
		{
			get { return _nbLignesOptimisees; }
			set
			{
				if (Equals(value, _nbLignesOptimisees)) return;
				_nbLignesOptimisees = value;
				OnPropertyChanged();
			}
		}

		public CommandeOptimiseeLignes(VueCommandeDetaillee commande)
		{
			this.InitializeComponent();
			this.DataContext = this;

			// Working on a clone leaves the caller's order unchanged, so it can later be compared
			// with the optimized copy.
			CommandeDetaillee = commande.Clone();
			// Dropping deleted lines makes the copy's indexes match the original's non-deleted
			// lines in DetecterLignesOptimisees.
			CommandeDetaillee.LignesCommande.RemoveAll(x => x.EstSupprime);

			// Zero means no specific supplier and no exclusions, so every line is open to any
			// offer.
			OptimiserMieuxDisant(CommandeDetaillee.LignesNonCommentaire, 0, null);
		}

		private void OptimiserMieuxDisant(IEnumerable<VueLigneCommande> lignesAOptimiser, int fournisseurSpecifique, IList<int> idFournisseurExclus)
		{
			using (new WaitCursor())
			{
				// A negative value asks to exclude that supplier. For example, -12 adds 12 to the
				// exclusion list, and the list is created if it is null. A caller's list is
				// modified in place.
				if (fournisseurSpecifique < 0)
				{
					var idF = Math.Abs(fournisseurSpecifique);
					idFournisseurExclus = idFournisseurExclus ?? new List<int>();
					if (!idFournisseurExclus.Contains(idF))
						idFournisseurExclus.Add(idF);
				}

				var offres = Globals.Api.ObtenirMieuxDisantPour(lignesAOptimiser, Globals.EtablissementChoisi.EtablissementId, idFournisseurExclus);

				var fournisseursMinimums = Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId);

				// The last flag is true for any non-zero supplier, whether positive or excluded.
				// The signed value is passed through unchanged.
				CommandeDetaillee.AppliquerOffresParLigne(offres, fournisseurSpecifique, fournisseursMinimums, fournisseurSpecifique != 0);
			}
		}

		public bool DetecterLignesOptimisees(VueCommandeDetaillee commande)
		{
			int nbOptimisees = 0, nbLignes = 0;

			for (int i = 0; i < CommandeDetaillee.LignesCommande.Count; i++)
			{
				// Lines are matched by position, so the original must have the same non-deleted
				// lines, in the same order and count, as the copy. The filtered list is rebuilt on
				// each pass.
				var ligneInitiale = commande.LignesCommande.Where(x => !x.EstSupprime).ToList()[i];
				var nouvelleLigne = CommandeDetaillee.LignesCommande[i];
				// A line counts as optimized when its supplier or its tariff differs from the
				// original.
				nouvelleLigne.AEteOptimise = ligneInitiale.FournisseurId != nouvelleLigne.FournisseurId || ligneInitiale.TarifId != nouvelleLigne.TarifId;
			}

			nbOptimisees = CommandeDetaillee.LignesCommande.Where(x => x.AEteOptimise).Count();
			nbLignes = CommandeDetaillee.LignesCommande.Count();

			// When nothing changed, the method returns false and leaves the previous summary as it
			// was.
			if (nbOptimisees <= 0) return false;

			// With 5 lines, 5 changed gives the "all lines" sentence, 1 gives "1 ligne sur 5
			// peut…", and 3 gives "3 lignes sur 5 peuvent…".
			NbLignesOptimisees = nbOptimisees == nbLignes ? "Toutes les lignes peuvent être optimisées." :
								nbOptimisees == 1 ? $"{nbOptimisees} ligne sur {nbLignes} peut être optimisée." :
													$"{nbOptimisees} lignes sur {nbLignes} peuvent être optimisées.";
			return true;
		}

		private void btnValider_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (!DialogSession.IsEnded) DialogSession.Close(true);
		}

		private void btnAnnuler_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (!DialogSession.IsEnded) DialogSession.Close(false);
		}
	}
}
