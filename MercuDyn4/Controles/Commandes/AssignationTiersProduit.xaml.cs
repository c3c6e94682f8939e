/*
 * Turns order lines that still need a third-party code into editable rows, and closes the dialog
 * with 0 for cancel, 1 for assign, or 2 for assign and transfer. Preparer fills Affectations and
 * sets the title and the order and third-party context. The two CanExecute handlers enable the
 * assign commands according to how many rows have a non-blank code. Preparer only appends rows, so
 * a second call adds them again.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using DevExpress.Data;
using DevExpress.Xpf.Grid;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Commande;

#endregion

namespace MercuDyn4.Controles.Commandes
{
	public partial class AssignationTiersProduit : MercudynUserControl
	{
		public List<LigneAffectation> Affectations { get; set; } = new List<LigneAffectation>();
		private string _nomTiers;

		public AssignationTiersProduit()
		{
			this.InitializeComponent();
		}

		private void btnAnnuler_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// The IsEnded guard stops a second close on a session that has already ended.
			if (!DialogSession.IsEnded) DialogSession.Close(0);
		}

		private void AffecterTiers(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			if (!DialogSession.IsEnded) DialogSession.Close(1);
		}

		public void Preparer(List<VueLigneCommande> tiersAIndique, string commandeId, string nomTiers)
		{
			Titre = "Codes " + nomTiers + " à renseigner";
			CommandeId = commandeId;
			NomTiers = nomTiers;

			foreach (VueLigneCommande ligne in tiersAIndique)
			{
				// The supplier id's Value is read, so every incoming line must carry one. Any
				// existing ChampSupplementaire1 pre-fills the editable code.
				Affectations.Add(new LigneAffectation(ligne.DesignationVELTAVIK, ligne.DesignationFournisseur, ligne.NomFournisseur, ligne.FournisseurId.Value, ligne.ProduitId, ligne.Famille)
				{
					CodeTiers = ligne.ChampSupplementaire1
				});
			}
		}

		public string NomTiers
		{
			get { return _nomTiers; }
			set
			{
				// Assigning the same name again raises no change notification.
				if (value == _nomTiers) return;
				_nomTiers = value;
				OnPropertyChanged();
			}
		}

		public string CommandeId { get; set; }

		private void PeutAffecterTiers(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			// Enabled once at least one row has a non-blank code. With no rows at all, it stays
			// disabled.
			e.CanExecute = Affectations.Any(x => !string.IsNullOrWhiteSpace(x.CodeTiers));
		}

		private void PeutAffecterTiersEtTransferer(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
		{
			// Every row must have a non-blank code. All returns true on an empty list, so with no
			// rows this command is enabled.
			e.CanExecute = Affectations.All(x => !string.IsNullOrWhiteSpace(x.CodeTiers));
		}

		private void AffecterTiersEtTransferer(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			if (!DialogSession.IsEnded) DialogSession.Close(2);
		}
	}

	public class LigneAffectation : MercuDynDonnees.Modeles.Infrastructure.ObjetSynchro
	{
		public LigneAffectation(string designationVELTAVIK, string designationFournisseur, string fournisseur, int fournisseurId, string produitId, string famille)
		{
			DesignationVELTAVIK = designationVELTAVIK;
			DesignationFournisseur = designationFournisseur;
			Fournisseur = fournisseur;
			FournisseurId = fournisseurId;
			ProduitId = produitId;
			Famille = famille;
		}

		public string Famille { get; set; }

		public string ProduitId { get; set; }

		public int FournisseurId { get; set; }

		public string DesignationVELTAVIK { get; set; }

		public string DesignationFournisseur { get; set; }

		public string Fournisseur { get; set; }


		string _codeTiers;
		public string CodeTiers
		{
			get { return _codeTiers; }
			set
			{
				// An empty string is stored as null, so clearing a code that was already null
				// counts as no change. Whitespace-only text is kept as typed.
				if (value == "")
					value = null;
				if (_codeTiers != value)
				{
					// The row is marked as modified only when the normalized value really differs.
					MarquerAModifier();
					_codeTiers = value;
				}
			}
		}
	}
}
