/*
 * Code-behind for a dialog that names a new order and, when prepared for it, also lets the user
 * pick a recent order to receive the basket. Preparer must run before display to choose the mode,
 * the title and whether the list is loaded. Cancel closes the session with false, while create and
 * add close it with true. Only add keeps CommandePourAjout, because the other two clear it before
 * closing.
 */
using System.Linq;
using System.Windows.Input;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDyn4.Pages.Commandes;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;


namespace MercuDyn4.Controles.Commandes
{
    public partial class CreerCommandeControl
	{
		public CreerCommandeControl()
		{
			InitializeComponent();
			// The focus call comes after InitializeComponent, because txtNom exists only once the
			// XAML is loaded.
			txtNom.Focus();
		}

		#region CommandesPourAjoutPanier

        private IOrderedEnumerable<CommandePourListe>? _commandesPourAjoutPanier;

        public IOrderedEnumerable<CommandePourListe>? CommandesPourAjoutPanier
		{
			get => _commandesPourAjoutPanier;
			set
			{
                // For the ordered sequence, Equals compares references, so assigning a new query
                // always raises PropertyChanged.
                if (Equals(value, _commandesPourAjoutPanier)) return;
                _commandesPourAjoutPanier = value;
				OnPropertyChanged("CommandesPourAjoutPanier");
			}
		}

		#endregion

		#region CommandePourAjout

        private CommandePourListe? _commandePourAjout;

        public CommandePourListe? CommandePourAjout
		{
			get => _commandePourAjout;
			set
			{
                if (Equals(value, _commandePourAjout)) return;
                _commandePourAjout = value;
				OnPropertyChanged("CommandePourAjout");
			}
		}

		#endregion

		#region Nom

        private string? _nom;

        public string? Nom
		{
			get => _nom;
			set
			{
				if (value == _nom) return;
				_nom = value;
                OnPropertyChanged("Nom");
            }
		}

		#endregion

		public Etablissement EtablissementSelectionne => Globals.EtablissementChoisi;

		private void btnAnnuler_Click(object? sender, System.Windows.RoutedEventArgs e)
		{
			CommandePourAjout = null;
            // Checking IsEnded keeps the code from closing a session that has already ended.
            if (!DialogSession.IsEnded) DialogSession.Close(false);
        }

		#region Création commande

		private void Creer(object? sender, ExecutedRoutedEventArgs e)
        {
            // Clearing the selection tells the caller that a plain creation was chosen, even
            // though the dialog result is true.
            CommandePourAjout = null;
	        if (!DialogSession.IsEnded) DialogSession.Close(true);
        }

        private void PeutCreer(object? sender, CanExecuteRoutedEventArgs e)
        {
			// The null check guards the Length read. The name must exceed 3 characters, so "abc"
			// is refused and "abcd" is accepted.
			e.CanExecute = !string.IsNullOrEmpty(Nom) && Nom!.Length > 3;
        }

        public void Preparer(bool avecAjoutCommande)
        {
            stpAjout.Visibility = avecAjoutCommande ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            Separation.Visibility = stpAjout.Visibility;

            if (avecAjoutCommande)
            {
                Titre = "Transformation du panier";
                // The orders are sorted newest first by DateCreation. This needs both Api and
                // EtablissementChoisi to be set.
                CommandesPourAjoutPanier = Globals.Api!.ObtenirListeCommande(null, null, Globals.EtablissementChoisi.EtablissementId, 10).OrderByDescending(x => x.DateCreation);

                return;
            }

            Titre = "Création d'une commande";
            Hint.Content = "Nom de ma nouvelle commande";
        }
        #endregion

		#region Ajouter au panier
        private void AjouterPanier(object? sender, ExecutedRoutedEventArgs e)
        {
            if (!DialogSession.IsEnded) DialogSession.Close(true);
        }

        private void PeutAjouterPanier(object? sender, CanExecuteRoutedEventArgs e)
        {
	        if (CommandesPourAjoutPanier == null)
	        {
				e.CanExecute = false;
		        return;
	        }

            // Any() enumerates the ordered sequence on each CanExecute query. Adding requires a
            // non-empty list and a selected order.
            e.CanExecute = CommandesPourAjoutPanier.Any() && CommandePourAjout is not null;
        }
		#endregion
    }
}
