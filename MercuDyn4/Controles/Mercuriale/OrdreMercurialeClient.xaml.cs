using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using IxneRo.Helpers;
using IxneRo.Interface;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDyn4.Controles.Mercuriale
{
    /// <summary>
    /// Dialog to reorder the lines of the hors-marché ("-3") or local ("-4") price list shown:
    /// lines are moved up or down, and on Valider their new positions, numbered from 1 in the
    /// order shown, are saved through ModifierIndiceProduitsClients or
    /// ModifierIndiceProduitsLocaux. It closes with true once saved, false otherwise.
    /// </summary>
    public partial class OrdreMercurialeClient : MercudynUserControl
    {
        private readonly bool _estLocal;

        public OrdreMercurialeClient(VueMercuriale vueMercuriale)
        {
            // The price list's lines become positions 1, 2, 3… in the order they are shown.
            var indice = 1;
            Produits = (vueMercuriale?.LigneProduits ?? new List<List<string>>())
                .Select(x => new VueProduitSelectionne(x.ObtenirProduitId(), x.ObtenirDesignation(), x.ObtenirUC(), x.ObtenirHierarchieProduit(), indice++))
                .ToList();

            // The lines do not carry their type, so it is read on the first one: a price list
            // holds only hors-marché products or only local products. Market products cannot be
            // reordered.
            var premier = Produits.Any() ? Globals.Api.ObtenirProduitMinimum(Produits[0].ProduitId) : null;
            _estLocal = premier != null && premier.EstProduitLocal;
            PeutReorganiser = premier != null && (premier.EstProduitClient || premier.EstProduitLocal);

            Titre = PeutReorganiser
                ? (_estLocal ? "Ordre des produits locaux" : "Ordre des produits hors marché")
                : "Seuls les produits hors marché et locaux peuvent être réorganisés";
            InitializeComponent();
        }

        public List<VueProduitSelectionne> Produits { get; }

        public bool PeutReorganiser { get; }

        private void ADesProduitsSelectionnes(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PeutReorganiser && LstProduits != null && LstProduits.SelectedItems.Count > 0;
        }

        private void DeplacementHaut(object sender, ExecutedRoutedEventArgs e)
        {
            var selection = LstProduits.SelectedItems.Cast<IAvecIndice>().OrderBy(x => x.Indice).ToList();
            SurIndice.DeplacementHaut(selection, Produits);
            FinDeplacement(selection);
        }

        private void DeplacementBas(object sender, ExecutedRoutedEventArgs e)
        {
            var selection = LstProduits.SelectedItems.Cast<IAvecIndice>().OrderByDescending(x => x.Indice).ToList();
            SurIndice.DeplacementBas(selection, Produits);
            FinDeplacement(selection);
        }

        /// <summary>
        /// The list is sorted again by position and redrawn, and the moved lines stay selected.
        /// </summary>
        private void FinDeplacement(IList<IAvecIndice> selection)
        {
            Produits.Sort((x, y) => x.Indice.CompareTo(y.Indice));
            LstProduits.Items.Refresh();
            LstProduits.SelectedItems.Clear();
            foreach (var produit in selection)
                LstProduits.SelectedItems.Add(produit);
        }

        /// <summary>
        /// Enabled once a line has moved.
        /// </summary>
        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = PeutReorganiser && Produits.Any(x => x.IndiceModifie);
        }

        /// <summary>
        /// Every line is sent, so that the saved positions follow the order shown as a whole.
        /// </summary>
        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                if (_estLocal)
                    Globals.Api.ModifierIndiceProduitsLocaux(Produits);
                else
                    Globals.Api.ModifierIndiceProduitsClients(Produits);
            }

            if (!DialogSession.IsEnded)
                DialogSession.Close(true);
        }
    }
}
