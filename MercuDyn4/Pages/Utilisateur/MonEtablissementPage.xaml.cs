/*
 * Shows the active establishment, the user's establishments and the supplier information of the
 * active establishment, and exports that supplier information to Excel or PDF. Etablissement is a
 * shallow copy of Globals.EtablissementChoisi, and the establishment grid reads the shared user
 * list. Supplier rows come from the API when connected, or are built from the establishment's own
 * data in disconnected mode. Dialog closing handlers update the shared list and rebind. The
 * supplier grid reloads after a confirmed supplier dialog, on navigation when DoitEtreMiseAjour is
 * set, and when the active establishment is switched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.Fenetres;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Utilisateur;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;

namespace MercuDyn4.Pages.Utilisateur
{
    /// <summary>
    /// Logique d'interaction pour MonEtablissementPage.xaml
    /// </summary>
    public partial class MonEtablissementPage : MercudynPage
    {
        private Etablissement _etablissement;
        private List<Etablissement> _etablissements;
        /// <summary>
        /// Rows of the supplier grid; this is replaced as a whole on each reload rather than edited
        /// in place.
        /// </summary>
        private ObservableCollection<VueModifierInfoFournisseurParEtab> _rensFournisseurs;

        public Etablissement Etablissement
        {
            get => _etablissement;
            set
            {
                if (Equals(value, _etablissement))
                    return;

                _etablissement = value;
                OnPropertyChanged();
            }
        }

        public Etablissement EtablissementChoisi => Globals.EtablissementChoisi;

        public bool PeutCreerEtablissement => !ModeDeconnecte && Globals.ParametrageGlobal.AutorisationMultiEtablissement;

        public List<Etablissement> Etablissements
        {
            get => _etablissements;
            set
            {
                // Reference equality, so RafraichirGrilleEtablissements sets null first to force
                // the grid to rebind.
                if (Equals(value, _etablissements))
                    return;

                _etablissements = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<VueModifierInfoFournisseurParEtab> RensFournisseurs
        {
            get => _rensFournisseurs;
            set
            {
                if (Equals(value, _rensFournisseurs))
                    return;

                _rensFournisseurs = value;
                OnPropertyChanged();
            }
        }

        public MonEtablissementPage(string buttonName) : base(buttonName)
        {
            DataContext = this;

            // Init des données
            Etablissement = Globals.EtablissementChoisi.ShallowCopy();
            // Runs before InitializeComponent and may replace Globals.EtablissementChoisi with a
            // freshly loaded one.
            RafraichirGrilleFournisseurs();

            InitializeComponent();
            InitialisationPostComponent();

            Etablissements = Globals.CurrentUser.UtilisateurMercudyn.Etablissements;
            // Raised explicitly because assigning the unchanged value through the setter would not
            // notify.
            OnPropertyChanged(nameof(Etablissement));

            // The dtgHodis grid is shown only when AOptionHodis is set.
            dtgHodis.Visibility = AOptionHodis ? Visibility.Visible : Visibility.Collapsed;
        }

        public override void ApresNavigationSur()
        {
            base.ApresNavigationSur();
            // Reloads once and then clears the flag, so later navigations skip the reload until
            // the flag is set again.
            if (DoitEtreMiseAjour)
            {
                RafraichirGrilleFournisseurs();
                DoitEtreMiseAjour = false;
            }
        }

        private void RafraichirGrilleFournisseurs()
        {
            // Pour affichage grille, on s'assure d'utiliser l'infos fourn à jour venant de API (ou Bdd si deco)
            RensFournisseurs = null;

            // When the supplier information is missing, the establishment is reloaded by id
            // through the API and replaces the global one, so the lines below read the loaded
            // data.
            if (Globals.EtablissementChoisi.InfoFournisseurs == null)
                Globals.EtablissementChoisi = Globals.Api.ObtenirEtablissement(Globals.CurrentUser.UtilisateurMercudyn, Globals.EtablissementChoisi.EtablissementId);

            // In disconnected mode the views are built from the establishment's own supplier
            // information, and no API call is made.
            if (Globals.ModeDeconnecte)
            {
                var vues = VueModifierInfoFournisseurParEtab.CreerDe(Globals.EtablissementChoisi.InfoFournisseurs);
                RensFournisseurs = new ObservableCollection<VueModifierInfoFournisseurParEtab>(vues);
                return;    
            }
            
            // When connected, the rows are the non-excluded supplier information that the API
            // returns for the active establishment.
            RensFournisseurs = new ObservableCollection<VueModifierInfoFournisseurParEtab>(Globals.Api.ObtenirInfoNonExclueFourEtab(Globals.EtablissementChoisi));
            
           
        }
        
        private void BtnEditerFournisseur_Click(object sender, RoutedEventArgs e)
        {
            VueModifierInfoFournisseurParEtab obj = (VueModifierInfoFournisseurParEtab)((Button)sender).DataContext;
            EditerFournisseur(obj);
        }

        private void EditerFournisseur(VueModifierInfoFournisseurParEtab obj)
        {
            // In disconnected mode editing does nothing, so neither the grid button nor the double
            // click opens a dialog.
            if (Globals.ModeDeconnecte) return;//Cas sql Lite =? Rien à faire

            InfosFournisseurControl dialog = new InfosFournisseurControl();
            // The dialog gets a new view built from the row, with TiersApplicatifFournisseurId
            // copied explicitly, so the grid row itself is not edited.
            VueModifierInfoFournisseurParEtab vue = new VueModifierInfoFournisseurParEtab((EtablissementInfoFournisseur)obj) { TiersApplicatifFournisseurId = obj.TiersApplicatifFournisseurId };
            dialog.Preparer(vue);
            Globals.OuvrirDialogue(dialog, SurFermetureInfo);
        }

        private void SurFermetureInfo(object sender, DialogClosingEventArgs eventargs)
        {
            InfosFournisseurControl info = (InfosFournisseurControl)((DialogHost)sender).DialogContent;

            // The grid reloads only when the dialog closes with a true parameter.
            if ((Boolean)eventargs.Parameter)
            {
                using (new Classes.UI.WaitCursor())
                {
                    RafraichirGrilleFournisseurs();
                }
            }
        }

        private void GrdFournisseurs_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            VueModifierInfoFournisseurParEtab selec = (VueModifierInfoFournisseurParEtab)GrdFournisseurs.CurrentItem;
            if (selec == null) return;
            EditerFournisseur(selec);
        }

        private void BtnAjouterEta(object sender, RoutedEventArgs e)
        {
            EtablissementControl dialog = new EtablissementControl();
            dialog.PreparerPourAjouter();
            Globals.OuvrirDialogue(dialog, SurFermertureCreation);
        }

        private void SurFermertureCreation(object sender, DialogClosingEventArgs eventargs)
        {
            EtablissementControl dialog = (EtablissementControl)((DialogHost)sender).DialogContent;

            if (dialog.ACliqueSurOk && dialog.Etablissement != null)
            {
                using (new Classes.UI.WaitCursor())
                {
                    // The establishment is created through the API before it is added to the
                    // shared list.
                    Globals.Api.CreerEtablissement(dialog.Etablissement);
                    Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Add(dialog.Etablissement);
                    RafraichirGrilleEtablissements();
                }
            }
        }

        private void BtnEditerEtablissement_Click(object sender, RoutedEventArgs e)
        {
            Etablissement obj = (Etablissement)((Button)sender).DataContext;
            AfficherModifierEtablissement(obj);
        }

        private void SurFermetureModification(object sender, DialogClosingEventArgs eventargs)
        {
            EtablissementControl control = (EtablissementControl)((DialogHost)sender).DialogContent;

            if (control.ACliqueSurOk && control.Etablissement != null)
            {
                // Deleting removes the establishment locally; otherwise the edits are copied back
                // into it.
                if (control.SupprimerEtablissement)
                {
                    // When the active establishment is deleted, the first other establishment
                    // becomes active first; First throws when no other one exists.
                    if (Globals.EtablissementChoisi.EtablissementId == control.Etablissement.EtablissementId)
                    {
                        Globals.ChangerEtablissementEnCours(Globals.CurrentUser.UtilisateurMercudyn.Etablissements
                                                  .First(x => x.EtablissementId != control.Etablissement.EtablissementId));
                    }

                    // Every entry with this id is removed from the shared list.
                    Globals.CurrentUser.UtilisateurMercudyn.Etablissements.RemoveAll(x =>
                                                 x.EtablissementId == control.Etablissement.EtablissementId);
                    RafraichirGrilleEtablissements();
                    Globals.FenetrePrincipale.RafraichirTitresEtRepartirAccueil();
                }
                else
                {
                    // Single throws unless exactly one establishment has this id; CopierDe keeps
                    // the existing instance.
                    Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Single(x => x.EtablissementId == control.Etablissement.EtablissementId)
                           .CopierDe(control.Etablissement);
                    RafraichirGrilleEtablissements();
                    Globals.FenetrePrincipale.RafraichirTitresEtRepartirAccueil();
                }
            }
        }

        private void RafraichirGrilleEtablissements()
        {
            Etablissements = null;
            Etablissements = Globals.CurrentUser.UtilisateurMercudyn.Etablissements;
        }
        
        private void BtnUtiliser_Click(object sender, RoutedEventArgs e)
        {
            Etablissement obj = (Etablissement)((Button)sender).DataContext;
            // After switching, both grids reload, and the label is set directly from the chosen
            // establishment's name.
            Globals.ChangerEtablissementEnCours(obj);
            ((FenetrePrincipale)Application.Current.MainWindow).RafraichirTitresEtRepartirAccueil();
            RafraichirGrilleEtablissements();
            RafraichirGrilleFournisseurs();
            TxtEtsChoisi.Text = obj.RaisonSociale;
        }

        private void GrdEtablissements_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Etablissement selc = (Etablissement)GrdEtablissements.CurrentItem;
            if (selc == null) return;
            AfficherModifierEtablissement(selc);
        }

        private void AfficherModifierEtablissement(Etablissement obj)
        {
            Etablissement selec = new Etablissement(obj.UtilisateurId);
            selec.CopierDe(obj);
            selec.EtablissementId = obj.EtablissementId;
            EtablissementControl dialog = new EtablissementControl();
            dialog.PreparerPourModification(selec);
            Globals.OuvrirDialogue(dialog, SurFermetureModification);
        }

        private void ClickOpen(object sender, RoutedEventArgs e)
        {
            Button bp = (Button)sender;
            // A left click opens the button's context menu, which offers the export choices.
            bp.ContextMenu.IsOpen = true;
        }

        private void ClicExportExcel(object sender, RoutedEventArgs e)
        {
            var exporteur = GenererExport(false, true);
            // The Excel file is generated and then opened with its associated application through
            // Process.Start.
            Process.Start(((GenerateurExcel)exporteur).DestinationExcel);
        }
        /// <summary>
        /// Both exports read the supplier information of Globals.EtablissementChoisi, not the
        /// page's copy. The flags choose the output, files go to the temporary documents folder,
        /// and the establishment's company name and a name derived from "InfoFournisseurs" are
        /// passed to Generer.
        /// </summary>
        private GenerateurFromDatatable GenererExport(bool sortieEnPDF, bool sortieEnExcel)
        {
            var dt = EtablissementInfoFournisseur.GenererDataTable(EtablissementChoisi.InfoFournisseurs);
            var parametres = new ParametresCommuns(sortieEnPDF, sortieEnExcel, Globals.ParametresStandard.CheminTemporaireDocuments);
            var exporteur = new GenerateurFromDatatable(parametres);
            exporteur.Generer(dt, EtablissementChoisi.RaisonSociale, ((GenerateurExcel)exporteur).ObtenirNom("InfoFournisseurs"));
            return exporteur;
        }

        private void ClicExportPDF(object sender, RoutedEventArgs e)
        {
            var exporteur = GenererExport(true, false);
            // The PDF is generated and then opened with its associated application.
            Process.Start(((GenerateurExcel)exporteur).DestinationPDF);
        }
    }
}
