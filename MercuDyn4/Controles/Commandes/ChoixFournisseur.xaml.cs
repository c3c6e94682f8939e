/*
 * A WPF dialog control that lets the user pick a supplier offer for one order line and adjust its
 * quantity. PreparerPourOuvrir loads the offer for the line's product, requested quantity and
 * chosen establishment, then preselects the line's current supplier. Editing the quantity
 * recomputes the offer and rebinds the grid. A choice made by button, double-click or Return
 * writes the quantity into the chosen detail, hands it to Ligne.ChangeFournisseur and closes the
 * DialogSession with true. PreparerPourOuvrir must run before any quantity edit or selection,
 * since OffreProduit and DetailsFournisseurs stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxneRo;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MercuDyn4.Controles.Commandes
{
    /// <summary>
    /// Logique d'interaction pour ChoixFournisseur.xaml
    /// </summary>
    public partial class ChoixFournisseur : MercudynUserControl
    {

        private decimal _valeur;
        private string _entete;
        private List<DetailOffreFournisseur> _detailsFournisseurs;
        internal readonly VueLigneCommande Ligne;

        /// <summary>
        /// True once any detail is flagged ChoisiUI, and false before the list is loaded; it also
        /// gates the validate command through PeutChoisirEtFermer.
        /// </summary>
        private bool AChoisi
        {
            get
            {
                if (DetailsFournisseurs != null)
                    return DetailsFournisseurs.Any(x => x.ChoisiUI);
                return false;
            }
        }
        public decimal Valeur
        {
            get { return _valeur; }
            set
            {
                if (value == _valeur) return;
                _valeur = value;
                OnPropertyChanged("Valeur");
            }
        }

        public List<DetailOffreFournisseur> DetailsFournisseurs
        {
            get { return _detailsFournisseurs; }
            set
            {
                if (Equals(value, _detailsFournisseurs)) return;
                _detailsFournisseurs = value;
                OnPropertyChanged("DetailsFournisseurs");
            }
        }

        public OffresProduit OffreProduit { get; set; }

        public string Entete
        {
            get
            {
                return _entete;
            }
            set
            {
                if (value == _entete) return;
                _entete = value;
                OnPropertyChanged("Entete");
            }
        }

        /// <summary>
        /// Gives -1 when the line has no supplier, so PreparerPourOuvrir preselects nothing unless
        /// a detail carries that id.
        /// </summary>
        public int FournisseurActuellementChoisi
        {
            get
            {
                return Ligne.FournisseurId ?? -1;
            }
        }

        public bool EnCoursInit { get; set; }
        public bool EffacerLaLigne { get; set; }

        [Obsolete]
        public ChoixFournisseur()
        {
            InitializeComponent();
        }

        public ChoixFournisseur(VueLigneCommande ligne) {
            Ligne = ligne;
            // This title is replaced by the offer's designation in PreparerPourOuvrir.
            Titre = ligne.DesignationVELTAVIK + "(" + ligne.UC + ")";
            InitializeComponent();
        }

        /// <summary>
        /// Return pressed in the grid validates the dialog, and marking it Handled stops the grid's
        /// own Return handling.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            GrdLignes.PreviewKeyDown += GrdLignes_PreviewKeyDown;
            base.OnInitialized(e);
        }

        private void GrdLignes_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Key.Return == e.Key)
            {
                btnValider_Click();
                e.Handled = true;
            }
        }

        public void PreparerPourOuvrir()
        {
            OffreProduit = Globals.Api.OffrePourProduit(Ligne.ProduitId, Ligne.QuantiteDemandee, Globals.EtablissementChoisi.EtablissementId);
            DetailsFournisseurs = OffreProduit.DetailFournisseurs;
            var detailActuellementChoisi = DetailsFournisseurs.FirstOrDefault(x => x.FournisseurId == FournisseurActuellementChoisi);
            if (detailActuellementChoisi != null)
                detailActuellementChoisi.ChoisiUI = true;
            Titre = "Offre pour " + OffreProduit.Designation;
            Entete = "( " + OffreProduit.UC + " )";
            // The flag makes Quantite_EditValueChanged ignore the text set below, so filling the
            // box does not recompute the offer; with "0.#", 2.56 shows as "2.6" and 3 as "3".
            EnCoursInit = true;
            TxtQteDemandee.Text = OffreProduit.QuantiteCommandee.ToString("0.#");
            OnPropertyChanged("OffreProduit");
            OnPropertyChanged("DetailsFournisseurs");
            EnCoursInit = false;
        }

        private void ChangerLigneEtFermer(DetailOffreFournisseur detail)
        {
            // The separator is normalised because the text is parsed with the current
            // culture; text that is not a number leaves the dialog open.
            var text = TxtQteDemandee.Text.NormaliserSepDecimal();
            decimal qte;
            if (!decimal.TryParse(text, out qte)) return;
            detail.QuantiteDemandee = qte;
            Ligne.ChangeFournisseur(detail);
            // Checking IsEnded keeps Close from being called on a session that has already ended.
            if(!DialogSession.IsEnded)
                DialogSession.Close(true);
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            btnAnnuler.IsEnabled = false;
            // Cancel and delete both close with false, so callers tell them apart through
            // EffacerLaLigne.
            EffacerLaLigne = false;
            if(!DialogSession.IsEnded)
                DialogSession.Close(false);
        }

        private void btnSupprimerLigne(object sender, RoutedEventArgs e)
        {
            // Raising EffacerLaLigne here is what marks this close as a request to remove the
            // line.
            btnSupprimer.IsEnabled = EffacerLaLigne = true;
            if(!DialogSession.IsEnded) 
                DialogSession.Close(false);
        }
        

        private void Quantite_EditValueChanged(object sender, TextChangedEventArgs e)
        {
            if (EnCoursInit) return;
            decimal nvleQte;
            // Text that does not convert leaves the offer and grid as they were.
            if (Outils.ConversionVersDecimal(TxtQteDemandee.Text, out nvleQte))
            {
                OffreProduit.ChangerQuantite(nvleQte);
                RafraichirGrille();
            }
        }

        private void RafraichirGrille()
        {
            // The setter ignores a value equal to the current list, so going through null forces
            // two change notifications and the grid rebinds even when the offer returns the same
            // list instance.
            DetailsFournisseurs = null;
            DetailsFournisseurs = OffreProduit.DetailFournisseurs;
        }

        private void BtnChoisir_Click(object sender, RoutedEventArgs e)
        {
            var sender2 = (Button)sender;
            var ctx = (DetailOffreFournisseur)sender2.DataContext;
            // Clearing every flag first keeps at most one detail chosen, which the Single calls in
            // validation rely on.
            foreach (var fourn in DetailsFournisseurs)
            {
                fourn.ChoisiUI = false;
            }
            ctx.ChoisiUI = true;
        }

        private void PeutChoisirEtFermer(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = AChoisi;
        }

        private void btnValider_Click()
        {
            if (AChoisi)
            {
                // Single throws if several details are flagged, so exclusive selection in the
                // click handlers matters here.
                ChangerLigneEtFermer(DetailsFournisseurs.Single(x => x.ChoisiUI));
            }
        }

        private void btnValider_Click(object sender, RoutedEventArgs e)
        {
            btnValider_Click();
        }

        /// <summary>
        /// Double-click chooses the grid's current row and validates at once; a click with no
        /// current offer row does nothing.
        /// </summary>
        private void GrdLignes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var sender2 = (DataGrid)sender;
            DetailOffreFournisseur det = sender2.CurrentItem as DetailOffreFournisseur;
            if (det == null) return;
            foreach (var fourn in DetailsFournisseurs)
            {
                fourn.ChoisiUI = false;
            }
            det.ChoisiUI = true;
            ChangerLigneEtFermer(DetailsFournisseurs.Single(x => x.ChoisiUI));
        }
    }
}
