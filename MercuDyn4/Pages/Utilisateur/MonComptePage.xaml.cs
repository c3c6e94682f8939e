/*
 * Lets the signed-in user change their company name, toggle two login settings and manage their
 * establishments, with the page bound to itself as data context. Values are read from
 * Globals.CurrentUser.UtilisateurMercudyn at construction. The establishment dialogs, opened
 * through Globals.OuvrirDialogue, report back to closing handlers that update that shared user
 * object and then rebind the grid. The two setting toggles write into Parametres and save at once
 * through Parametres.Sauver.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IxneRo.Infrastructure;
using MercuDyn4.Classes;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.Fenetres;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Utilisateur;
using MaterialDesignThemes.Wpf;

namespace MercuDyn4.Pages.Utilisateur
{
    /// <summary>
    /// Logique d'interaction pour MonComptePage.xaml
    /// </summary>
    public partial class MonComptePage : MercudynPage
    {
        private string _raisonSociale;
        private List<Etablissement> _etablissements;
        private List<Personne> _personnes;

        /// <summary>
        /// Creation is offered only when connected and when the global settings allow several
        /// establishments.
        /// </summary>
        public bool PeutCreerEtablissement => !ModeDeconnecte && Globals.ParametrageGlobal.AutorisationMultiEtablissement;
        public List<Etablissement> Etablissements
        {
            get => _etablissements;
            set
            {
                // Equals on lists compares references, so assigning the same instance raises no
                // notification; RafraichirGrille gets around this by going through null.
                if (Equals(value, _etablissements))
                    return;

                _etablissements = value;
                OnPropertyChanged();
            }
        }

        public List<Personne> Personnes
        {
            get => _personnes;
            set
            {
                if (Equals(value, _personnes))
                    return;

                _personnes = value;
                OnPropertyChanged();
            }
        }

        public Etablissement EtablissementChoisi => Globals.EtablissementChoisi;

        public string RaisonSociale
        {
            get => _raisonSociale;
            set
            {
                if (value == _raisonSociale)
                    return;

                _raisonSociale = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reads true whenever a non-empty stored password exists; the setter checks that same
        /// test, so setting the current state neither rewrites nor saves the settings.
        /// </summary>
        public bool MotDePasseEnregistre
        {
            get => !string.IsNullOrEmpty(Parametres.MotDePasseEnregistre);
            set
            {
                if (value == !string.IsNullOrEmpty(Parametres.MotDePasseEnregistre))
                    return;

                // Turning on stores the current user's password encrypted with _lpr; turning off
                // stores an empty string, which the getter reads as false.
                Parametres.MotDePasseEnregistre = value ? _lpr.EncryptToString(Globals.CurrentUser.Password) : string.Empty;
                Parametres.Sauver();
                OnPropertyChanged();
            }
        }

        readonly LocalPasswordReversible _lpr = new LocalPasswordReversible();

        public bool SouvenirDernierEtablissementUtilise
        {
            get => Parametres.NePlusAfficherChoixEtab;
            // There is no equality check, so every assignment saves the settings, and no change
            // notification is raised.
            set
            {
                Parametres.NePlusAfficherChoixEtab = value;
                Parametres.Sauver();
            }
        }

        public MonComptePage(string buttonName) : base(buttonName)
        {
            // The data context is set before InitializeComponent, so the XAML bindings resolve
            // against this page's properties.
            DataContext = this;

            // Init des données
            RaisonSociale = Globals.CurrentUser.UtilisateurMercudyn.RaisonSociale;
            // This is the user's own list, not a copy, so establishments added by the handlers
            // appear after a rebind.
            Etablissements = Globals.CurrentUser.UtilisateurMercudyn.Etablissements;
            Personnes = Globals.CurrentUser.UtilisateurMercudyn.Personnes;
            
            InitializeComponent();
            InitialisationPostComponent();
            // ColEditer only exists after InitializeComponent; the edit column is hidden in
            // disconnected mode.
            ColEditer.Visibility = ModeDeconnecte ? Visibility.Collapsed : Visibility.Visible;

        }
        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            // Saving is enabled only for a non-blank name that differs from the stored one; for
            // example, stored "Dupont" and typed "Dupont " differ, so saving is allowed.
            e.CanExecute = !string.IsNullOrWhiteSpace(RaisonSociale) && RaisonSociale != Globals.CurrentUser.UtilisateurMercudyn.RaisonSociale;
        }

        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            // The API is called before the local copy is updated, so an exception there leaves the
            // local name unchanged; once both match, PeutSauver disables saving again.
            Globals.Api.MajUtilisateur(RaisonSociale);
            Globals.CurrentUser.UtilisateurMercudyn.RaisonSociale = RaisonSociale;
        }

        private void BtnAjouterEta(object sender, RoutedEventArgs e)
        {
            EtablissementControl dialog = new EtablissementControl();
            dialog.PreparerPourAjouter();
            Globals.OuvrirDialogue(dialog, SurFermertureCreation);
        }

        private void SurFermertureCreation(object sender, DialogClosingEventArgs eventargs)
        {
            // The sender is the DialogHost, and its content is the dialog created in
            // BtnAjouterEta.
            EtablissementControl dialog = (EtablissementControl)((DialogHost)sender).DialogContent;

            // A cancelled dialog or a null establishment leaves everything untouched.
            if (dialog.ACliqueSurOk && dialog.Etablissement != null)
            {
                using (new Classes.UI.WaitCursor())
                {
                    Globals.Api.CreerEtablissement(dialog.Etablissement);
                    Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Add(dialog.Etablissement);
                    RafraichirGrille();
                }
            }
        }

        private void BtnEditerEtablissement_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the establishment of its grid row.
            Etablissement obj = (Etablissement)((System.Windows.Controls.Button)sender).DataContext;
            Modifier(obj);
        }

        private void SurFermetureModification(object sender, DialogClosingEventArgs eventargs)
        {
            EtablissementControl control = (EtablissementControl)((DialogHost)sender).DialogContent;

            if (control.ACliqueSurOk && control.Etablissement != null)
            {
                // Single throws unless exactly one establishment has this id; CopierDe writes the
                // edits into the existing shared instance, so its reference is kept.
                Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Single(x => x.EtablissementId == control.Etablissement.EtablissementId)
                       .CopierDe(control.Etablissement);
                RafraichirGrille();
                Globals.FenetrePrincipale.RafraichirTitresEtRepartirAccueil();
            }
        }

        private void RafraichirGrille()
        {
            // Going through null gives two notifications, so the grid rebinds even though the list
            // instance is the same.
            Etablissements = null;
            Etablissements = Globals.CurrentUser.UtilisateurMercudyn.Etablissements;
        }
        private void BtnUtiliser_Click(object sender, RoutedEventArgs e)
        {
            Etablissement obj = (Etablissement)((System.Windows.Controls.Button)sender).DataContext;
            Globals.ChangerEtablissementEnCours(obj);
            ((FenetrePrincipale)Application.Current.MainWindow).RafraichirTitresEtRepartirAccueil();
            RafraichirGrille();
        }

        private void GrdEtablissements_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // CurrentItem is null when no row is current, and the double click is then ignored.
            Etablissement selc = (Etablissement)GrdEtablissements.CurrentItem;
            if (selc != null)
                Modifier(selc);
        }

        private void Modifier(Etablissement obj)
        {
            // Works on a detached copy so the shared establishment changes only through
            // SurFermetureModification; the id is set explicitly so that handler can find the
            // original.
            Etablissement selec = new Etablissement(obj.UtilisateurId);
            selec.CopierDe(obj);
            selec.EtablissementId = obj.EtablissementId;
            EtablissementControl dialog = new EtablissementControl();
            dialog.PreparerPourModification(selec);
            Globals.OuvrirDialogue(dialog, SurFermetureModification);
        }

    }
}
