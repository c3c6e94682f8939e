/*
 * Loads the orders of the chosen establishment into a grid and lets the user create, rename, open,
 * duplicate, delete, print and export them. The grid is filtered either by a period chosen in a
 * radio list or by a week and a year. Every filter change goes through the parameterless
 * RemplirGrille, which turns the current filter into a date range and calls the overload that
 * replaces ListeCommandes, the collection the grid binds to. Filter choices are saved in
 * Parametres, so the page reopens on the same filter. Dialog actions open a control through
 * Globals.OuvrirDialogue and finish in a closing callback that reads the dialog's parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Xpf.Grid;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Classes.UI;
using MercuDyn4.Controles.Commandes;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.Pages;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Vues.Commande;

namespace MercuDyn4.Pages.Commandes
{
    /// <summary>
    /// Interaction logic for CommandesPage.xaml
    /// </summary>
    public partial class CommandesPage : MercudynPage
    {
        /// <summary>
        /// Week numbers 1 to 53 shown by ComboBoxSemaine; filled once in the constructor.
        /// </summary>
        public List<int> Semaine { get; set; }

        /// <summary>
        /// Replaced as a whole by each load rather than edited in place.
        /// </summary>
        private ObservableCollection<CommandePourListe> _listeCommandes;

        public ObservableCollection<CommandePourListe> ListeCommandes
        {
            get { return _listeCommandes; }
            set
            {
                // Notifies only when the reference changes; adding or removing items in the same
                // collection raises neither notification.
                if (Equals(value, _listeCommandes)) return;
                _listeCommandes = value;
                OnPropertyChanged("ListeCommandes");
                // PeutCopierSurAutreEtablissement depends on the list's count, so it is refreshed
                // with it.
                OnPropertyChanged("PeutCopierSurAutreEtablissement");
            }
        }

        /// <summary>
        /// True when the current user is linked to more than one establishment.
        /// </summary>
        public bool APlusieursEtab
        {
            get
            {
                return Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Count > 1;
            }
        }

        /// <summary>
        /// Stays false while the constructor sets the filter controls, so their SelectionChanged
        /// handlers, which call RemplirGrille, do not reload the grid once per control.
        /// </summary>
        private bool peutRemplirGrille;
        /// <summary>
        /// Index of the tab last applied; lets TabControlFiltre_SelectionChanged skip repainting
        /// and reloading when the same tab is reported again.
        /// </summary>
        private int tabControlID;
        /// <summary>
        /// Filled by ChargerCommandes and handed to the document generator in
        /// SurFermeturePrepationImpression, so ChargerCommandes must run before generation.
        /// </summary>
        private List<VueCommandeDetaillee> commandeDetaillees;

        public CommandesPage(string buttonName): base(buttonName)
        {
            peutRemplirGrille = false;
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // this page.
            this.DataContext = this;
            InitializeComponent();

            //On initialise
            TabControlFiltre.SelectedIndex = Parametres.TabControlFiltreCommandeID;
            ((TabItem) TabControlFiltre.SelectedItem).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2,136,209));
            // Records the restored tab as already applied.
            tabControlID = Parametres.TabControlFiltreCommandeID;

            // Both columns appear only when the matching option is enabled.
            ColHodis.Visibility = (AOptionHodis) ? Visibility.Visible : Visibility.Collapsed;
            ColValidation.Visibility = (AOptionValidationCmd) ? Visibility.Visible : Visibility.Collapsed;

            RadioPeriode.SelectedIndex = Parametres.RadioPeriodeID;
            ((TextBox)RadioPeriode.Items[0]).Text = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(DateTime.Now.ToString("MMMM yyyy"));
            //Conversion numéro du mois en numéro du trimestre
            int intTrim = ((DateTime.Now.Month - 1) / 3) + 1;
            // Quarter from month: (month − 1) / 3 + 1, e.g. May gives 4 / 3 + 1 = 2; the first
            // quarter takes the French suffix "er", the others "ème".
            if (intTrim == 1)
            {
                ((TextBox)RadioPeriode.Items[2]).Text = intTrim + "er trimestre " + DateTime.Now.Year;
            }
            else
            {
                ((TextBox)RadioPeriode.Items[2]).Text = intTrim + "ème trimestre " + DateTime.Now.Year;
            }
            ((TextBox)RadioPeriode.Items[4]).Text = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(DateTime.Now.ToString("Année yyyy"));

            // Mode Semaine: up to week 53, which the years that have it need.
            Semaine = new List<int>();
            for (int i = 1; i <= 53; i++)
            {
                Semaine.Add(i);
            }
            ComboBoxSemaine.ItemsSource = Semaine;

            // Preselects the current week; the list starts at 1, so week n sits at index n − 1.
            ComboBoxSemaine.SelectedIndex = CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(DateTime.Now,
              CalendarWeekRule.FirstFourDayWeek,
              DayOfWeek.Monday) - 1;

            int anneeMax = DateTime.Now.Year;
            // In December the next year is offered too, so weeks of the coming year can be chosen.
            if (DateTime.Now.Month == 12)
            {
              anneeMax++;
            }

            // Years are listed newest first.
            for (int i = anneeMax; i >= 2016; i--)
            {
              ComboBoxAnnee.Items.Add(i);
            }

            // Defaults to the current year even when the next year is listed.
            ComboBoxAnnee.SelectedValue = DateTime.Now.Year;

            // Filters are set, so loads are allowed from here on; the next line is the single
            // initial load.
            peutRemplirGrille = true;

            RemplirGrille();

            // Any modified detailed order only flags this page; see OnCommandeModifiee.
            Messenger.Default.Register<EntiteMessage<VueCommandeDetaillee>>(this, OnCommandeModifiee);

            Globals.SupprimerPage("CommandeLignesPage");
            Outils.SupprimerCommandeSauvegardee();
        }

        public override void Dispose()
        {
            // Stops the messenger from calling OnCommandeModifiee on a disposed page.
            Messenger.Default.Unregister(this);
            base.Dispose();
        }

        private void OnCommandeModifiee(EntiteMessage<VueCommandeDetaillee> obj)
        {
            // Reloading is deferred to ApresNavigationSur, when the page is shown again.
            DoitEtreMiseAjour = true;
        }

        public override void ApresNavigationSur()
        {
            base.ApresNavigationSur();
            // Reloads only if a modification message arrived while the page was away.
            if (DoitEtreMiseAjour)
            {
                RemplirGrille();
                DoitEtreMiseAjour = true;
            }
        }

        private void DupliquerCommande()
        {
            // Needs at least one selected row; only the first selected order is duplicated.
            if ((GrdCommandes.SelectedItems?.Count ?? 0) > 0)
            {
                var optionsControl = new DuplicationCommandeControl();
                // Kept so SurFermetureDuplication still has the source order's id after the dialog
                // closes.
                EnCoursEdition = (CommandePourListe) GrdCommandes.SelectedItems[0];
                optionsControl.Preparer(EnCoursEdition.Nom);
                Globals.OuvrirDialogue(optionsControl, SurFermetureDuplication, null);
            }
        }

        private void ImprimerCommandes()
        {
            var commandes = ChargerCommandes();
            if (commandes != null)
            {
                var preparerImpressionControl = new PreparerImpressionControl();
                // The order state is read for the first selected order only.
                var etatCommande = Globals.Api.ObtenirEtatCommande(((CommandePourListe)GrdCommandes.SelectedItems[0]).CommandeId);

                // An order counts as already validated when its state is
                // EnAttenteValidationGestion and it has a TermineLe; that completion date is then
                // the date shown, otherwise the first order's last modification date.
                var estDejaValidee = etatCommande != null && etatCommande.EtatCommandeId == ConstantesEtatsCommandes.EnAttenteValidationGestion &&  etatCommande.TermineLe.HasValue;
               
                // Title is "3 commandes" when three rows are selected, otherwise the single
                // order's name.
                preparerImpressionControl.Preparer(GrdCommandes.SelectedItems.Count > 1 ? GrdCommandes.SelectedItems.Count + " commandes" : ((CommandePourListe)GrdCommandes.SelectedItems[0]).Nom, commandes, estDejaValidee ? etatCommande.TermineLe.Value.DateTime : ((CommandePourListe)GrdCommandes.SelectedItems[0]).DateModification.DateTime, estDejaValidee, false);

                Globals.OuvrirDialogue(preparerImpressionControl, SurFermeturePrepationImpression, null);
            }
        }

        private List<VueCommandeFournisseur> ChargerCommandes()
        {
            // Null with no selection; ImprimerCommandes treats null as nothing to print.
            if ((GrdCommandes.SelectedItems?.Count ?? 0) == 0) return null;

            var listeRetour = new List<VueCommandeFournisseur>();
            // A new list on each call, so repeated calls replace the details instead of adding to
            // them.
            commandeDetaillees = new List<VueCommandeDetaillee>();

            foreach (CommandePourListe commande in GrdCommandes.SelectedItems)
            {
                // One API call per selected order; supplier entries are flattened, e.g. two orders
                // with 2 and 3 suppliers give 5 entries.
                var commandeDetaillee = Globals.Api.ObtenirCommandeDetaillee(commande.CommandeId);
                commandeDetaillees.Add(commandeDetaillee);
                foreach (var laCommande in commandeDetaillee.FournisseursPourImpression)
                {
                    listeRetour.Add(laCommande);
                }
            }

            return listeRetour;
        }

        private void SurFermeturePrepationImpression(object sender, DialogClosingEventArgs eventargs)
        {

            // A null or empty dictionary means the dialog closed without asking to print.
            var resultatDialogue = (Dictionary<string, List<int>>)eventargs.Parameter;
            if (resultatDialogue == null || resultatDialogue.Count == 0) return;

            // Reloads the details so commandeDetaillees matches the selection when the dialog
            // closed.
            var commandes = ChargerCommandes();

            // The ints under "IMPRESSION" become the first argument of ParametresBDC.
            var lesFournisseurs = resultatDialogue["IMPRESSION"];

            try
            {
                var preparerImpressionControl = (PreparerImpressionControl)((DialogHost)sender).DialogContent;

                // Excel and PDF output exclude each other: the PDF flag is the negation of
                // SortirEnExcel.
                var parametres = new ParametresBDC(lesFournisseurs, preparerImpressionControl.A3, preparerImpressionControl.TrierAlpha, preparerImpressionControl.ImprimerTitreCommande, preparerImpressionControl.ImprimerControleAReception, preparerImpressionControl.DateCommande, !preparerImpressionControl.SortirEnExcel, preparerImpressionControl.SortirEnExcel, Globals.ParametresStandard.CheminTemporaireDocuments, preparerImpressionControl.AfficherTVA);

                // Name is "MD4-BCA3-" or "MD4-BCA4-" depending on A3, then day, hour on a 12-hour
                // clock, minutes and seconds, in the temporary documents folder.
                var nomFichier = Path.Combine(parametres.CheminDocument, "MD4-BCA" + (preparerImpressionControl.A3 ? "3" : "4") + "-" + DateTime.Now.ToString("ddhhmmss") + ".xlsx");

                // The factory picks the generator from the parameters; Generer then writes the
                // file from the detailed orders.
                var bon = GenerateurBonCommandeAbstrait.CreerGenerateurBDC(parametres);
                bon.Generer(nomFichier, commandeDetaillees, Globals.EtablissementChoisi);

                // Opens the produced Excel or PDF file with the system's default application.
                Process.Start(preparerImpressionControl.SortirEnExcel ? bon.DestinationExcel : bon.DestinationPDF);
            }
            catch (Exception ex)
            {
                // Any failure while building or opening the document is shown and logged; the page
                // stays as it is.
                Outils.AfficherEtLoggerErreur(ex, "Il y a eue une erreur grave sur la préparation de l'impression", "Erreur Préparation impression");
            }

        }

        /// <summary>
        /// Order chosen for duplication; set by DupliquerCommande and cleared after a confirmed
        /// duplication.
        /// </summary>
        public CommandePourListe EnCoursEdition { get; set; }

        private void SurFermetureDuplication(object sender, DialogClosingEventArgs eventargs)
        {
            var duplication = (DuplicationCommandeControl)((DialogHost)sender).DialogContent;
            // Only a true parameter confirms; a dialog closed otherwise carries null or false.
            if (eventargs.Parameter != null && (bool)eventargs.Parameter)
            {
                using (new WaitCursor())
                {
                    // The new order's id is returned; the grid is reloaded before the new order's
                    // lines are opened, so it already appears in the list.
                    var newId = Globals.Api.DupliquerCommande(duplication.NouveauNom, EnCoursEdition.CommandeId, duplication.DupliquerQuantite, duplication.DupliquerPrix, -1);
                    RemplirGrille();
                    Outils.OuvrirFenetreLigneCommande(newId);
                    EnCoursEdition = null;
                }
            }
        }

        private void Dupliquer(object sender, ExecutedRoutedEventArgs e)
        {
            DupliquerCommande();
        }

        private void PeutDupliquer(object sender, CanExecuteRoutedEventArgs e)
        {
            // Exactly one selected row; with no grid, null == 1 is false.
            e.CanExecute = GrdCommandes?.SelectedItems.Count == 1;
        }

        private void OuvrirDetailCommande(CommandePourListe commande)
        {
            AllerVersCommande(commande);
        }

        private void AllerVersCommande(CommandePourListe commande)
        {
            Outils.OuvrirFenetreLigneCommande(commande);
        }

        private void RemplirGrille()
        {
            if (peutRemplirGrille)
            {
                // Tab 0 filters by period; every other tab filters by week and year.
                switch (TabControlFiltre.SelectedIndex)
                {
                    case (0):
                        switch (RadioPeriode.SelectedIndex)
                        {
                            case (0):
                                // First day of the current month at the current time of day up to
                                // now, e.g. on the 15th it goes back 14 days.
                                RemplirGrille(DateTime.Now.Subtract(TimeSpan.FromDays(DateTime.Now.Day - 1)), DateTime.Now);
                                break;
                            case (1):
                                // Rolling last 30 days.
                                RemplirGrille(DateTime.Now.Subtract(TimeSpan.FromDays(30)), DateTime.Now);
                                break;
                            case (2):
                                DateTime dtDebutMois = DateTime.Now.Subtract(TimeSpan.FromDays(DateTime.Now.Day - 1));
                                // Month % 3 is 0 for months 3, 6, 9, 12 (back two months), 2 for
                                // 2, 5, 8, 11 (back one) and 1 for the first month of a quarter;
                                // e.g. August gives 8 % 3 = 2, so the range starts at the start of
                                // July.
                                switch (dtDebutMois.Month % 3)
                                {
                                    case (0):
                                        dtDebutMois = dtDebutMois.AddMonths(-2);
                                        break;
                                    case (2):
                                        dtDebutMois = dtDebutMois.AddMonths(-1);
                                        break;
                                }

                                RemplirGrille(dtDebutMois, DateTime.Now);
                                break;
                            case (3):
                                // Rolling three months back from now.
                                DateTime dtDebutTrimestre = DateTime.Now.AddMonths(-3);
                                RemplirGrille(dtDebutTrimestre, DateTime.Now);
                                break;
                            case (4):
                                // Going back DayOfYear − 1 days lands on the year's first day.
                                RemplirGrille(DateTime.Now.Subtract(TimeSpan.FromDays(DateTime.Now.DayOfYear - 1)), DateTime.Now);
                                break;
                            case (5):
                                // Rolling year back from now.
                                RemplirGrille(DateTime.Now.AddYears(-1), DateTime.Now);
                                break;
                            case (6):
                                // No bounds are passed.
                                RemplirGrille(null, null);
                                break;
                            case (7):
                                var dtDebutMoisDernier = DateTime.Now.AddMonths(-1);
                                // Whole previous month: during March the range is the first of
                                // February to AddMonths(1).AddDays(-1), the last day of February
                                // at midnight.
                                var dtDebutMoisDernierComplet = new DateTime(dtDebutMoisDernier.Year, dtDebutMoisDernier.Month, 1);
                                RemplirGrille(dtDebutMoisDernierComplet, dtDebutMoisDernierComplet.AddMonths(1).AddDays(-1));
                                break;
                            case (8):
                                var dtDebutMoisDernierDernier = DateTime.Now.AddMonths(-2);
                                // Same construction for the month before the previous one.
                                var dtDebutMoisDernierDernierComplet = new DateTime(dtDebutMoisDernierDernier.Year, dtDebutMoisDernierDernier.Month, 1);
                                RemplirGrille(dtDebutMoisDernierDernierComplet, dtDebutMoisDernierDernierComplet.AddMonths(1).AddDays(-1));
                                
                                break;
                        }

                        break;
                    default:

                        // Week mode loads nothing until a week is selected.
                        if (ComboBoxSemaine.SelectedItem != null)
                        {
                            var dtDebut = DateTime.Now;
                            // Days since Monday: Sunday (0) becomes 6, others lose one, e.g.
                            // Wednesday (3) gives 2, so dtDebut becomes this week's Monday.
                            int diff = (int)dtDebut.DayOfWeek;
                            if (diff == 0)
                                diff = 6;
                            else
                                diff--;
                            dtDebut = dtDebut.AddDays(-diff);

                            // Moves by whole weeks from the current week number to the selected
                            // one, e.g. current week 10, selected 12 adds 14 days.
                            dtDebut = dtDebut.AddDays((((int)ComboBoxSemaine.SelectedValue - CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(dtDebut, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday)) * 7));
                            // Then moves it to the same week of the chosen year, by the days
                            // between the Mondays of week 1 (the week of 4 January) of both years.
                            DateTime LundiSemaine1(int annee)
                            {
                                var quatreJanvier = new DateTime(annee, 1, 4);
                                // (DayOfWeek + 6) % 7 counts days back to Monday: Monday (1) gives
                                // 0, Sunday (0) gives 6, a Thursday (4) gives 3.
                                return quatreJanvier.AddDays(-(((int)quatreJanvier.DayOfWeek + 6) % 7));
                            }
                            // The shift is zero when the current year is selected.
                            dtDebut = dtDebut.Add(LundiSemaine1((int)ComboBoxAnnee.SelectedValue) - LundiSemaine1(DateTime.Now.Year));

                            // Seven days, Monday to Sunday, loaded through the week API.
                            RemplirGrille(dtDebut, dtDebut.AddDays(6), true);
                        }

                        break;
                }
            }
        }

        private void RemplirGrille(DateTime? debut, DateTime? fin, bool filtreSemaine = false)
        {
            // The wait indicator surrounds the synchronous API call.
            MettreEnAttente(true, "Chargement de la grille");
            EnAttente = true;
            if (filtreSemaine)
            {
                // Uses .Value, so both bounds must be set; the week branch always supplies them.
                ListeCommandes = Globals.Api.ObtenirListeCommandeParSemaine(debut.Value, fin.Value, Globals.EtablissementChoisi.EtablissementId);
            }
            else
            {
                ListeCommandes = Globals.Api.ObtenirListeCommande(debut, fin, Globals.EtablissementChoisi.EtablissementId, -1);
            }
            EnAttente = false;
        }

        private void BtnOuvrir(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;

            // A row button's DataContext is that row's order.
            CommandePourListe commande = (button).DataContext as CommandePourListe;
            OuvrirDetailCommande(commande);
        }

        private void GrdCommandes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender != null)
            {
                var grid = sender as DataGrid;

                OuvrirCommande(grid);
            }
        }

        private void OuvrirCommande(DataGrid grid)
        {
            if (grid.IsEditing()) return;
            // Opens only when exactly one row is selected, reading the order from the selected
            // row's container.
            if (grid != null && grid.SelectedItems != null && grid.SelectedItems.Count == 1)
            {
                //Affiche le détail des commandes
                CommandePourListe commande =
            (grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem) as DataGridRow).Item as CommandePourListe;

                OuvrirDetailCommande(commande);
            }
        }

        private void CreerUneCommande(object sender, RoutedEventArgs e)
        {
            var creationControl = new CreerCommandeControl();
            // The creation dialog's result is handled in SurFermertureCreation.
            creationControl.Preparer(false);

            Globals.OuvrirDialogue(creationControl, SurFermertureCreation);
        }

        private void SurFermertureCreation(object sender, DialogClosingEventArgs eventargs)
        {
            var commandeControl = (CreerCommandeControl)((DialogHost)sender).DialogContent;
            // True means confirmed; a dialog closed without a button gives no parameter.
            if (eventargs.Parameter != null && (bool) eventargs.Parameter)
            {
                using (new WaitCursor())
                {
                    // An empty name creates nothing, yet the grid is still reloaded below.
                    if (!string.IsNullOrEmpty(commandeControl.Nom))
                    {
                        // The new order goes to Outils as an Added entity, tagged with this page's
                        // hash code as text.
                        Outils.MettreAJourEtOuvrirCommande(Globals.Api.CreerCommande(commandeControl.Nom, commandeControl.EtablissementSelectionne.EtablissementId), null, EntityMessageType.Added, GetHashCode().ToString());
                    }
                }

                RemplirGrille();
            }
        }

        private void GrdCommandes_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Only committed edits are saved, with the name trimmed; a cancelled edit changes
            // nothing on the server.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                var commande = (CommandePourListe)e.Row.DataContext;
                Globals.Api.ModifierNomCommande(commande.CommandeId, commande.Nom.Trim());
            }
        }

        private void PeutSupprimer(object sender, CanExecuteRoutedEventArgs e)
        {
            // Deletable when exactly one row is selected and that order is not finished.
            bool bPeutSupprimer = (GrdCommandes?.SelectedItems.Count ?? 0) == 1;

            if (bPeutSupprimer)
            {
                var c = GrdCommandes.SelectedItem as CommandePourListe;
                bPeutSupprimer = bPeutSupprimer && !c.EstTerminee;
            }

            e.CanExecute = bPeutSupprimer;
        }

        public Boolean PeutCopierSurAutreEtablissement
        {
            // True only when a list is loaded and holds at least one order.
            get { return ListeCommandes != null ? ListeCommandes.Count > 0 : false; }
        }

        private void Supprimer(object sender, ExecutedRoutedEventArgs e)
        {
            if (GrdCommandes.SelectedItems.Count == 0) return;

            // Any answer other than No deletes the first selected order and reloads.
            Outils.OuvrirMessageBox("Etes vous sur de vouloir supprimer définitivement cette commande ?", null, MessageBoxButton.YesNo, EnumTypeDialog.Danger, resultat =>
            {
                if (resultat != MessageBoxResult.No)
                {
                    CommandePourListe commande = (CommandePourListe)GrdCommandes.SelectedItems[0];
                    Globals.Api.SupprimerCommande(commande.CommandeId);
                    RemplirGrille();
                }
            });
        }

        private void PeutOuvrir(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = GrdCommandes?.SelectedItems.Count == 1;
        }

        private void Ouvrir(object sender, ExecutedRoutedEventArgs e)
        {
            OuvrirCommande(GrdCommandes);
        }

        private void PeutTransfererHodis(object sender, CanExecuteRoutedEventArgs e)
        {
            // Disabled without the Hodis option or before the grid exists.
            if (GrdCommandes == null || !AOptionHodis)
            {
                e.CanExecute = false;
                return;
            }
            // Vérifier si au moins une commande de la grille est en état "POUR_HODIS" sans être déjà transférée

            bool bConditions = false;
            // Scans every row in the grid, not only the selected ones.
            foreach (var laCommande in GrdCommandes.Items.OfType<CommandePourListe>())
            {
                if (laCommande.AEtatParmi(ConstantesEtatsCommandes.PourHodis) && !laCommande.AEtatParmi(ConstantesEtatsCommandes.HodisFait))
                {
                    bConditions = true;
                    break;
                }
            }

            e.CanExecute = bConditions;
        }
        private void TransfererHodis(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void SurFermetureAssignationTiers(object sender, DialogClosingEventArgs eventargs)
        {

        }

        private void AffecterStatutHodis(AssignationTiersProduit controle,int retour)
        {
            //Envoyer affectation des tiers CodeHodis sur les produits :
            foreach (var laNote in controle.Affectations.Where(x => x.EstModifie))
            {
                // Only changed assignments are sent, each as a "HODIS" tier code.
                Globals.Api.AjoutOuModifierProduitTiers(laNote.ProduitId, null, "HODIS", laNote.CodeTiers);
            }

            // With retour 2, a warning appears if lines still lack a code, then the order is set
            // to PourHodis and the grid reloaded.
            if (retour == 2)
            {
                //Si il reste des lignes sans code tiers
                var lesLignesSansTiers = controle.Affectations.Any(x => string.IsNullOrWhiteSpace(x.CodeTiers));
                if (lesLignesSansTiers)
                {
                    Outils.OuvrirMessageBoxWindows("Il reste des lignes produits sans code Hodis", "Transfert impossible", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                Globals.Api.AffecterEtatCommande(controle.CommandeId, ConstantesEtatsCommandes.PourHodis);

                RemplirGrille();
            }

        }

        private void RadioPeriode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The chosen period is saved before reloading.
            Parametres.RadioPeriodeID = RadioPeriode.SelectedIndex;
            Parametres.Sauver();
            RemplirGrille();
        }

        private void TabControlFiltre_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Parametres.TabControlFiltreCommandeID = TabControlFiltre.SelectedIndex;
            Parametres.Sauver();

            // Repainting and reloading happen only when the tab really changed.
            if (TabControlFiltre.SelectedItem != null && tabControlID != TabControlFiltre.SelectedIndex)
            {
                //On efface la selection actuelle
                tabControlID = TabControlFiltre.SelectedIndex;
                foreach (var t in TabControlFiltre.Items)
                {
                    ((TabItem)t).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(3, 169, 244));
                }
                //on ecrit la selection courante
                ((TabItem)(TabControlFiltre.SelectedItem)).Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(2, 136, 209));

                RemplirGrille();
            }
        }

        private void ComboBoxSemaine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // During construction this reload is ignored through peutRemplirGrille.
            RemplirGrille();
        }

        private void AffecterHodis(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void PeutAffecterHodis(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = GrdCommandes?.SelectedItems.Count == 1 && AOptionHodis;
        }

        private void btnExporter_Click(object sender, RoutedEventArgs e)
        {
            // The message blocks until acknowledged, before the export call starts.
            System.Windows.MessageBox.Show("Le traitement peut-être long. Merci de patienter.");
            // Exports statistics for every loaded order, not only the selected ones.
            var xls = Globals.Api.ExporterStatsCommandes(ListeCommandes.Select(x => x.CommandeId).ToList());
            using (new WaitCursor())
            {
                if (xls == null)
                {
                    Outils.OuvrirMessageBox("Il y a eu un problème lors de l'export, veuillez réessayer.", "Export impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                    return;
                }

                // Name starts with "COM-" and the establishment's company name, in the temporary
                // documents folder.
                string sCheminFichier = GenerateurExcel.ObtenirNom("COM-" + Globals.EtablissementChoisi.RaisonSociale + "-", Globals.ParametresStandard.CheminTemporaireDocuments, false);
                var newFile = new FileStream(sCheminFichier, FileMode.Create);
                xls.CopyTo(newFile);
                // The file is closed before the next line opens it in its default application.
                newFile.Close();

                Process.Start(sCheminFichier);
            }
        }

        private void btnCopierSurAutreEtab_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives a new list holding the current orders.
            Globals.OuvrirDialogue(new CopieCommandesEtabControl(ListeCommandes.ToList()), SurFermertureCopieAutreEtab);
        }

        private void SurFermertureCopieAutreEtab(object sender, DialogClosingEventArgs eventArgs)
        {

        }

        private void ComboBoxAnnee_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reloads the week range for the newly chosen year.
            RemplirGrille();
        }

        private void PeutImprimer(object sender, CanExecuteRoutedEventArgs e)
        {
            // At least one selected row; with no grid the comparison with null is false.
            e.CanExecute = GrdCommandes?.SelectedItems?.Count > 0;
        }

        private void Imprimer(object sender, ExecutedRoutedEventArgs e)
        {
            ImprimerCommandes();
        }
    }
}
