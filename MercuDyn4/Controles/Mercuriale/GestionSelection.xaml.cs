/*
 * Dialog content for building or editing a named product selection for one family. The left grid
 * shows the family's mercuriale, which is loaded when the dialog opens and reloaded when the
 * product type choice changes. The right grid shows the selection's products. Routed commands copy
 * highlighted left rows into the selection, delete rows on the right, and move right rows up or
 * down by their Indice. Validating by button, or by Return in either grid or the four action
 * buttons, first aligns Indice with a designation sort if one is shown. It then updates or creates
 * the selection through Globals.Api and closes the dialog with its id.
 */
using IxneRo;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MercuDyn4.Classes;
using System.ComponentModel;
using System.Data;
using System.Windows.Input;
using MercuDynDonnees.Modeles.Fournisseurs;
using IxneRo.Interface;
using IxneRo.Helpers;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Enums;
using DevExpress.Data.Filtering;
using Globals = MercuDyn4.Classes.Globals;

namespace MercuDyn4.Controles.Mercuriale
{
    /// <summary>
    /// Interaction logic for GestionSelection.xaml
    /// </summary>
    public partial class GestionSelection : MercudynUserControl
    {
        /// <summary>
        /// Set only by the constructor that takes an existing VueSelection; on validation, true
        /// chooses MajSelection and false chooses CreerEtSauverSelection.
        /// </summary>
        private readonly bool _estEnModification;

        private string _filtreDesignation;

        private VueSelection _selection;

        /// <summary>
        /// Replaced on each call to ChargerGrilleGauche and null until the dialog has opened, which
        /// is why the properties below read it with ?.
        /// </summary>
        private DonneesMercuriale DonneesMercuriale { get; set; }
        protected VueMercuriale VueMercuriale => DonneesMercuriale?.VueMercuriale;

        /// <summary>
        /// Mercuriale du fournisseur ou client choisi
        /// </summary>
        public DataTable DataMercuriale => DonneesMercuriale?.DataMercuriale;

        #region Propriétés

        public string FiltreDesignation
        {
            get { return _filtreDesignation; }
            set
            {
                if (_filtreDesignation != value)
                {
                    var colonne = grdMercuriale.Columns.GetColumnByFieldName("DesignationSansAccents");
                    _filtreDesignation = value.EnleverAccents();
                    // Empty text removes the filter; otherwise a row stays visible when either its
                    // DesignationSansAccents or its refs value contains the accent-stripped text.
                    grdMercuriale.FilterCriteria = string.IsNullOrEmpty(value)
                        ? null
                        : new GroupOperator(GroupOperatorType.Or,
                            new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("DesignationSansAccents"), _filtreDesignation),
                            new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("refs"), _filtreDesignation));
                    OnPropertyChanged("FiltreDesignation");
                }
            }
        }

        /// <summary>
        /// Met à jour ou copie la sélection en cours
        /// </summary>
        public VueSelection Selection
        {
            get { return _selection; }
            set
            {
                // Assigning the instance already held raises no change notification.
                if (Equals(value, _selection)) return;
                _selection = value;
                OnPropertyChanged(nameof(Selection));
            }
        }

        /// <summary>
        /// Charge la mercuriale complète de la famille en cours
        /// </summary>
        public FamilleOuGamme Famille { get; set; }

        #endregion

        #region Constructeurs

        public GestionSelection(FamilleOuGamme famille)
        {
            Famille = famille;
            Titre = "Création d'une sélection pour " + Famille.Nom;
            // A new selection starts tied to the family and to the current user's id.
            Selection = new VueSelection { FamilleId = Famille.Id, UtilisateurId = Globals.CurrentUser.UtilisateurMercudyn.UtilisateurId };
            InitializeComponent();
        }

        public GestionSelection(VueSelection vue, FamilleOuGamme famille)
        {
            Titre = "Modification de " + vue.Nom;
            // In edit mode the caller's VueSelection instance itself is edited, not a copy.
            Selection = vue;
            Famille = famille;
            _estEnModification = true;
            InitializeComponent();
        }

        #endregion

        #region Gestion des évènements

        public override void SurOuverture(object sender, MaterialDesignThemes.Wpf.DialogOpenedEventArgs eventargs)
        {
            base.SurOuverture(sender, eventargs);
            // The mercuriale is fetched only once the dialog is shown, not in the constructor.
            ChargerGrilleGauche();
        }

        protected override void OnInitialized(EventArgs e)
        {
            // Return pressed in either grid or in any of these four buttons validates the dialog.
            grdMercuriale.PreviewKeyDown += Ctrl_PreviewKeyDown;
            GrdSelection.PreviewKeyDown += Ctrl_PreviewKeyDown;
            btnAjouter.PreviewKeyDown += Ctrl_PreviewKeyDown;
            btnSupprimer.PreviewKeyDown += Ctrl_PreviewKeyDown;
            btnMonter.PreviewKeyDown += Ctrl_PreviewKeyDown;
            btnDescendre.PreviewKeyDown += Ctrl_PreviewKeyDown;
            base.OnInitialized(e);
        }

        #endregion

        #region Events

        //Appuyer entrée = appuyer sur valider :)
        private void Ctrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ActionSurValider();
                // Marking the key handled keeps Return from also reaching the grid or the focused
                // button.
                e.Handled = true;
            }
        }

        private void grdMercuriale_AutoGeneratedColumns(object sender, RoutedEventArgs e)
        {
            var grille = (DevExpress.Xpf.Grid.GridControl)sender;
            grille.Columns[0].Width = 0;
            grille.Columns[0].FixedWidth = true;
            grille.Columns[0].AllowBestFit = DevExpress.Utils.DefaultBoolean.False;
            grille.Columns[1].Width = 250;
            grille.Columns[3].Width = 50;
            grille.Columns[3].AllowBestFit = DevExpress.Utils.DefaultBoolean.False;
            grille.Columns[3].ActualEditSettings.HorizontalContentAlignment = DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Right;
            // HierarchieProduit stays in the data because DeplacementADroite reads it;
            // DesignationSansAccents keeps a Contains auto filter even while hidden.
            grille.Columns.GetColumnByFieldName("HierarchieProduit").Visible = false;
            grille.Columns.GetColumnByFieldName("Type").Visible = false;
            grille.Columns.GetColumnByFieldName("Refs").Visible = false;
            var col = grille.Columns.GetColumnByFieldName("DesignationSansAccents");

            col.AutoFilterCondition = DevExpress.Xpf.Grid.AutoFilterCondition.Contains;
            col.Visible = false;
        }

        private void PeutDeplacerVersDroite(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = grdMercuriale.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Ajoute des produits de la grille d'à droite à celle d'à gauche
        /// </summary>
        private void DeplacementADroite(object sender, ExecutedRoutedEventArgs e)
        {
            var aMAJ = false;
            // Each highlighted row is copied by its Id, Désignation, UC and HierarchieProduit
            // columns, the last holding the enum's integer value.
            foreach (DataRowView row in grdMercuriale.SelectedItems)
            {
                var id = Convert.ToString(row["Id"]);
                var designation = row["Désignation"].ToString();
                var uc = row["UC"].ToString();
                var hierarchie = (EHierarchieProduit)Convert.ToInt32(row["HierarchieProduit"]);
                Selection.AjouterProduit(id, designation, uc, hierarchie);
                aMAJ = true;
            }
            // The right grid is refreshed only when at least one row was added.
            if (aMAJ)
            {
                GrdSelection.RefreshData();
            }
        }

        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(null);
            }
        }

        private void SupprimerDeSelection(object sender, ExecutedRoutedEventArgs e)
        {
            // Handles are taken into a list before any deletion and deleted from highest to
            // lowest, so removing one row cannot shift the handles still to process; handles 1 and
            // 3 are deleted as 3 then 1.
            foreach (var rowHandle in GrdSelection.GetSelectedRowHandles().OrderByDescending(h => h).ToList())
            {
                TblSelections.DeleteRow(rowHandle);
            }
        }

        private void ADesSelectionsADroite(object sender, CanExecuteRoutedEventArgs e)
        {
            // The null check keeps this from failing if command status is queried before the grid
            // is created.
            e.CanExecute = GrdSelection != null && GrdSelection.SelectedItems.Count > 0;
        }

        private void DeplacementBas(object sender, ExecutedRoutedEventArgs e)
        {
            // Moving down hands SurIndice the highlighted products highest Indice first, and
            // moving up hands them lowest first, so the item nearest the edge it moves toward
            // comes first.
            var selection = GrdSelection.SelectedItems.Cast<IAvecIndice>().OrderByDescending(x => x.Indice).ToList();
            SurIndice.DeplacementBas(selection, Selection.Produits);
            FinMouvementSelection(selection);
        }

        private void DeplacementHaut(object sender, ExecutedRoutedEventArgs e)
        {
            var selection = GrdSelection.SelectedItems.Cast<IAvecIndice>().OrderBy(x => x.Indice).ToList();
            SurIndice.DeplacementHaut(selection, Selection.Produits);
            FinMouvementSelection(selection);
        }

        private void FinMouvementSelection(IList<IAvecIndice> selection)
        {
            // After SurIndice changes Indice values, the list is re-sorted to match them, the grid
            // is refreshed and the moved items are highlighted again, so repeated clicks keep
            // moving the same items.
            Selection.Produits.Sort((x, y) => x.Indice.CompareTo(y.Indice));
            GrdSelection.RefreshData();
            GrdSelection.SelectedItems = selection.ToList();
        }

        private void ChoixTypeProduits_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            ChargerGrilleGauche();
        }

        /// <summary>
        /// Charge les produits de la mercuriale
        /// </summary>
        private void ChargerGrilleGauche()
        {
            using (new WaitCursor())
            {
                // Index 0 loads through ObtenirMercuriale and index 1 through
                // ObtenirMercurialeClient; any other index leaves the previously loaded data in
                // place.
                switch (ChoixTypeProduits.SelectedIndex)
                {
                    case 0:
                        DonneesMercuriale = Globals.Api.ObtenirMercuriale(Famille, Globals.EtablissementChoisi.EtablissementId, null, true);
                        break;
                    case 1:
                        DonneesMercuriale = Globals.Api.ObtenirMercurialeClient(Famille, Globals.EtablissementChoisi.EtablissementId, true);
                        break;
                }
                // DataMercuriale is computed from DonneesMercuriale, so its binding must be told
                // explicitly that it changed.
                OnPropertyChanged(nameof(DataMercuriale));
                if (Selection.SelectionId != null && !Selection.SelectionId.StartsWith("-")) //si c'est un nouvel enregistrement, c'est trop tôt pour cela
                {
                    GrdSelection.RefreshData();
                }
            }
        }

        private void TextBoxFilter_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape empties the filter box; the key state is read from Keyboard rather than from
            // e.Key.
            if (Keyboard.IsKeyDown(Key.Escape))
            {
                TextBoxFilter.Clear();
            }
        }

        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            // ActionSurValider repeats this check because Return reaches it without going through
            // the command.
            e.CanExecute = Selection != null && !string.IsNullOrEmpty(Selection.Nom);
        }

        private void ActionSurValider()
        {
            // Stays null unless saving yields an id; it becomes the dialog's result.
            string id = null;
            try
            {
                if (Selection == null || string.IsNullOrEmpty(Selection.Nom))
                {
                    // This return still runs the finally block, so the dialog can close with a
                    // null id when the selection reports no business validation errors.
                    return;
                }

                // When Designation is the right grid's first sort column, the stored product order
                // is rebuilt to match what is displayed before saving.
                if (GrdSelection.SortInfo.Count > 0 && GrdSelection.SortInfo[0].FieldName == "Designation")
                {
                    if (GrdSelection.SortInfo[0].SortOrder == 0)
                    {
                        // Ascending order puts null designations first: "b", null, "a" becomes
                        // null, "a", "b".
                        Selection.Produits.Sort((x, y) =>
                            x.Designation != null || y.Designation != null
                                ? x.Designation != null
                                    ? (y.Designation != null ? x.Designation.CompareTo(y.Designation) : 1)
                                    : -1
                                : 0);
                    }
                    else if (GrdSelection.SortInfo[0].SortOrder == ListSortDirection.Descending)
                    {
                        // Descending order puts null designations last: "b", null, "a" becomes
                        // "b", "a", null.
                        Selection.Produits.Sort((x, y) =>
                            x.Designation != null || y.Designation != null
                                ? (y.Designation != null ? (x.Designation != null ? y.Designation.CompareTo(x.Designation) : 1) : -1)
                                : 0);
                    }

                    // Indice is renumbered from 1 in list order, so the three products above get
                    // 1, 2 and 3; under any other sort column Indice keeps the values the up and
                    // down moves left.
                    var j = 1;
                    foreach (var p in Selection.Produits)
                    {
                        p.Indice = j++;
                    }
                }

                if (_estEnModification)
                {
                    Globals.Api.MajSelection(Selection);
                    // An update keeps the existing id, while creation takes the id returned by the
                    // API.
                    id = Selection.SelectionId;
                }
                else
                {
                    id = Globals.Api.CreerEtSauverSelection(Selection);
                }

                // Raised so that bindings on Selection re-read it after the API call.
                OnPropertyChanged(nameof(Selection));
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user and logged with the current user's context.
                Outils.OuvrirMessageBoxWindows("Une erreur est survenue : " + ex.Message, "Erreur technique", MessageBoxButton.OK, MessageBoxImage.Hand);
                Globals.Logger.LogError("Erreur dans btnValider_Click/Selection", new IxneRo.Loggers.ContexteLog(Globals.CurrentUser), ex);
            }
            finally
            {
                // The dialog closes with id whenever the selection has no business validation
                // errors, even after an early return or a caught exception, when id may still be
                // null.
                if (Selection != null && !Selection.ErreurValidationMetier.Any() && !DialogSession.IsEnded)
                {
                    DialogSession.Close(id);
                }
            }
        }
        private void btnValider_Click(object sender, RoutedEventArgs e)
        {
            // Takes the same path as pressing Return.
            ActionSurValider();
        }

        #endregion
    }
}
