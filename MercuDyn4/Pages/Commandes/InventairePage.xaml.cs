/*
 * Edits an establishment's stock inventory in two grids. The left grid shows products from a price
 * list loaded for the chosen family, selection or client list. The right grid shows
 * VueInventaire.Lignes, where the user enters quantities. Products moved from left to right get a
 * family id, a UC value and a purchase price, then FinMouvementSelection rebuilds the right-hand
 * list sorted and grouped under header lines that have no ProduitId. AEteModifie tracks unsaved
 * work and gates the save and cancel commands; before saving, the header lines are stripped, and
 * they are rebuilt once the server has stored the inventory.
 */
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Inventaire;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxneRo;
using IxneRo.Helpers;
using DevExpress.Data.Filtering;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using Microsoft.Win32;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using IxneRo.Interface;
using static MercuDyn4.Classes.Motifs;

namespace MercuDyn4.Pages.Commandes
{
    /// <summary>Affiche la page d'inventaire.</summary>
    public partial class InventairePage : MercudynPage
    {
        /// <summary>
        /// Holds the left-grid search text after EnleverAccents has been applied.
        /// </summary>
        private string _filtreDesignation;
        /// <summary>
        /// Holds the right-grid search text after EnleverAccents and lower-casing, the same form
        /// FiltrerGrilleDroite gives the designations it compares against.
        /// </summary>
        private string _filtreInventaire;
        /// <summary>
        /// Guard for ChoixRangement_SelectedIndexChanged: while false, a change of the storage
        /// choice is stored in the settings but the lines are not regrouped. The constructor keeps
        /// it false while it restores the saved choice.
        /// </summary>
        private bool peutMettreAJourVueInventaire = false;
        /// <summary>
        /// The property body creates a new Lazy on every read, so each read of Value fetches the
        /// list from the API. DeplacementADroite and FinMouvementSelection each read it once into a
        /// local, so each of their calls fetches it once.
        /// </summary>
        private Lazy<List<VueRechercheToutesFamilles>> _produitsPourRechercheToutesFamilles =>
            new Lazy<List<VueRechercheToutesFamilles>>(ObtenirProduitsPourRechercheToutesFamilles);

        /// <summary>Obtient ou définit la demande de filtre de produit.</summary>
        /// <value>Le demande de filtre.</value>
        public string FiltreDesignation
        {
            get { return _filtreDesignation; }
            set
            {
                if (_filtreDesignation != value)
                {
                    grdMercuriale.Columns.GetColumnByFieldName("DesignationSansAccents");
                    _filtreDesignation = value.EnleverAccents();
                    if (string.IsNullOrEmpty(value))
                    {
                        // An empty text removes the grid filter so every row shows again.
                        grdMercuriale.FilterCriteria = null;
                    }
                    else
                    {
                        // A row is kept when either DesignationSansAccents or refs contains the
                        // stored unaccented text.
                        grdMercuriale.FilterCriteria = new GroupOperator(GroupOperatorType.Or, new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("DesignationSansAccents"), new OperandValue(_filtreDesignation)), new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("refs"), new OperandValue(_filtreDesignation)));
                    }
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Fetches from the API the product list whose DesignationProduit and IdFamille are used to
        /// map a product seen under a range (EstGamme) to its own family.
        /// </summary>
        private static List<VueRechercheToutesFamilles> ObtenirProduitsPourRechercheToutesFamilles()
        {
            return Globals.Api.ObtenirProduitsPourRechercheToutesFamilles();
        }

        /// <summary>Obtient ou définit la demande de filtre d'inventaire.</summary>
        /// <value>Le demande de filtre.</value>
        public string FiltreInventaire
        {
            get { return _filtreInventaire; }
            set
            {
                if (_filtreInventaire != value)
                {
                    // Stored before FiltrerGrilleDroite runs, so when FinMouvementSelection later
                    // assigns "" again the setter sees no change and does not call back into the
                    // filter.
                    _filtreInventaire = value.EnleverAccents().ToLower();
                    FiltrerGrilleDroite(_filtreInventaire);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>Obtient ou définit les lignes d'inventaire après le filtre direct.</summary>
        /// <value>Les lignes d'inventaire après le filtre direct.</value>
        public System.Collections.ObjectModel.ObservableCollection<VueInventaireLigne> LignesInventaireFiltrees { get; set; }

        private decimal _totalInventaire;
        /// <summary>Get ou set le total de l'inventaire.</summary>
        /// <value>Le total de l'inventaire.</value>
        public decimal TotalInventaire
        {
            get { return _totalInventaire; }
            set
            {
                if (value.Equals(_totalInventaire))
                {
                    return;
                }

                _totalInventaire = value;
                OnPropertyChanged();
            }
        }

        private VueInventaire _vueInventaire;
        /// <summary>Obtient ou définit la vue d'inventaire.</summary>
        /// <value>La vue d'inventaire.</value>
        public VueInventaire VueInventaire
        {
            get { return _vueInventaire; }
            set
            {
                if (Equals(value, _vueInventaire)) { return; }
                _vueInventaire = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaced by ChargerGrilleGauche on each reload; until the first load it is null, so
        /// VueMercuriale and DataMercuriale are null as well.
        /// </summary>
        private DonneesMercuriale DonneesMercuriale { get; set; }
        private VueMercuriale VueMercuriale => DonneesMercuriale?.VueMercuriale;
        /// <summary>
        /// Computed from DonneesMercuriale, so ChargerGrilleGauche raises its change notification
        /// itself after replacing the data.
        /// </summary>
        public DataTable DataMercuriale => DonneesMercuriale?.DataMercuriale;

        /// <summary>Obtient ou définit les familles.</summary>
        /// <value>Les familles.</value>
        public IList<FamilleOuGamme> Familles { get; set; }

        private List<VueSelection> _selections;
        /// <summary>Obtient ou définit les sélections.</summary>
        /// <value>Les sélections.</value>
        public List<VueSelection> Selections
        {
            get { return _selections; }
            set
            {
                if (Equals(value, _selections)) { return; }
                _selections = value;
                OnPropertyChanged();
            }
        }

        private FamilleOuGamme _familleSelectionnee;
        /// <summary>Obtient ou définit la famille sélectionnée.</summary>
        /// <value>La famille sélectionnée.</value>
        public FamilleOuGamme FamilleSelectionnee
        {
            get { return _familleSelectionnee; }
            set
            {
                if (Equals(value, _familleSelectionnee)) { return; }
                _familleSelectionnee = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Assure que les modifications en attente seront sauvegardées.</summary>
        public override void PreparerFermeture()
        {
            Sauvegarder(true);
        }

        /// <summary>Initialise une nouvelle instance de la <see cref="InventairePage"/> classe.</summary>
        /// <param name="buttonName">Le nom du bouton.</param>
        /// <param name="vue">La vue.</param>
        public InventairePage(string buttonName, VueInventaire vue) : base(buttonName)
        {
            // Families and ranges for the inventory's establishment; First() throws on an empty
            // list, so at least one entry is required.
            Familles = Globals.Api.ObtenirFamillesEtGammesPourEtab(vue.EtablissementId);
            FamilleSelectionnee = Familles.First();
            // Controls exist only after InitializeComponent, and ChoixRangement is used just
            // below.
            InitializeComponent();
            InitialisationPostComponent();
            VueInventaire = vue;
            // Keeps the rangement change handler from regrouping while the saved choice is
            // restored.
            peutMettreAJourVueInventaire = false;
            ChoixRangement.SelectedIndex = Parametres.ChoixRangementID;
            // Index 1 of ChoixRangement means sorting by storage zone; FinMouvementSelection
            // groups by family name only when the index is 0.
            VueInventaire.TrierParZoneStockage = ChoixRangement.SelectedIndex == 1;
            peutMettreAJourVueInventaire = true;
            DefinirListeSelection();
            MettreAJoutTotal();
        }

        /// <summary>Déclenche l'événement <see cref="E:System.Windows.FrameworkElement.Initialized" />. Cette méthode est appelée chaque fois que la propriété <see cref="P:System.Windows.FrameworkElement.IsInitialized" /> est affectée <see langword="true" /> dans le code internes.</summary>
        /// <param name="e">Un <see cref="T:System.EventArgs" /> qui contient les données d'événement.</param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        /// <summary>
        /// Sizes columns by position, so it depends on the column order of the loaded DataTable:
        /// column 0 is collapsed to zero width, column 1 is widened and column 2 kept narrow. Type,
        /// Refs and HierarchieProduit stay hidden, and the hidden DesignationSansAccents column
        /// filters with Contains, in line with the criteria built in FiltreDesignation.
        /// </summary>
        private void grdMercuriale_AutoGeneratedColumns(object sender, RoutedEventArgs e)
        {
            var grille = (GridControl)sender;
            grille.Columns[0].Width = new GridColumnWidth(0);
            grille.Columns[0].FixedWidth = true;
            //Nom du produit
            grille.Columns[1].Width = new GridColumnWidth(800);
            //Colonne expand.
            grille.Columns[2].Width = new GridColumnWidth(10);
            grille.Columns[2].FixedWidth = true;
            grille.Columns.GetColumnByFieldName("Type").Visible = false;
            grille.Columns.GetColumnByFieldName("Refs").Visible = false;
            grille.Columns.GetColumnByFieldName("HierarchieProduit").Visible = false;
            var colonneSansAccents = grille.Columns.GetColumnByFieldName("DesignationSansAccents");
            colonneSansAccents.AutoFilterCondition = AutoFilterCondition.Contains;
            colonneSansAccents.Visible = false;
        }

        /// <summary>
        /// The move command is enabled only while at least one left-grid row is selected.
        /// </summary>
        private void PeutDeplacerVersDroite(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = grdMercuriale.SelectedItems.Count > 0;

        /// <summary>
        /// Adds the selected left-grid products to the inventory. Only rows whose HierarchieProduit
        /// is 1 are taken, and a product whose best price is 0 is refused with a warning. After the
        /// loop, missing purchase prices are fetched in a single API call, the lines are regrouped
        /// and the first added line gets the focus.
        /// </summary>
        private void DeplacementADroite(object sender, ExecutedRoutedEventArgs e)
        {
            // Set once any product has been added; only then are prices fetched and the list
            // regrouped.
            var ancienInventaireVide = false;
            VueInventaireLigne ligneInventaireModifiee = null;
            var produits = _produitsPourRechercheToutesFamilles.Value;
            foreach (DataRowView selectedItem in grdMercuriale.SelectedItems)
            {
                if (Convert.ToInt32(selectedItem["HierarchieProduit"]) == 1)
                {
                    var idProduit = Convert.ToString(selectedItem["Id"]);
                    var designationProduit = selectedItem["Désignation"].ToString();
                    if (MercurialeHelper.ObtenirMeilleurPrix(VueMercuriale.ObtenirLigneProduit(idProduit), VueMercuriale) == 0m)
                    {
                        Outils.OuvrirMessageBox(
                            $"Le produit \"{designationProduit}\" ne peut pas être ajouté à l'inventaire car il ne possède aucun tarif !",
                            "Attention !", MessageBoxButton.OK, EnumTypeDialog.Warning, null);
                        continue;
                    }
                    // A range is not a family, so for a range the real family id is looked up by
                    // the trimmed designation. If no product matches, the row is skipped.
                    var produitGamme = FamilleSelectionnee.EstGamme
                        ? produits.FirstOrDefault(x => x.DesignationProduit.Trim() ==
                                                    MercurialeHelper
                                                        .ObtenirDesignation(VueMercuriale.ObtenirLigneProduit(idProduit))
                                                        .Trim())
                        : null;
                    if (FamilleSelectionnee.EstGamme && produitGamme == null)
                    {
                        continue;
                    }
                    var familleId = FamilleSelectionnee.EstGamme
                        ? produitGamme.IdFamille
                        : FamilleSelectionnee.Id;
                    var vil = VueInventaire.AjouterProduit(idProduit, designationProduit, 0, familleId);

                    using (new WaitCursor())
                    {
                        // UC is read from the product's price-list row while the wait cursor
                        // shows.
                        vil.UC = MercurialeHelper.ObtenirUC(VueMercuriale.ObtenirLigneProduit(idProduit));
                    }
                    // Remembers the first line added, which gets the selection and focus at the
                    // end.
                    if (ligneInventaireModifiee == null)
                    {
                        ligneInventaireModifiee = vil;
                    }
                    ancienInventaireVide = true;
                }
            }
            if (ancienInventaireVide)
            {
                // Only lines without a purchase price and with a non-zero FamilleId are priced, so
                // lines already priced keep their value.
                var lignesSansPrix = VueInventaire.Lignes.Where(x => !x.PrixAchat.HasValue && x.FamilleId != 0).ToList();
                var produitIds = lignesSansPrix.Select(x => x.ProduitId).ToArray();
                var vrmp = Globals.Api.ObtenirPrixInventairePour(Globals.EtablissementChoisi.EtablissementId, produitIds);
                // Each line takes the price returned for its ProduitId, or null when none is
                // returned; SingleOrDefault throws if the answer holds the same ProduitId twice.
                lignesSansPrix.ForEach(x => x.PrixAchat = vrmp.ListePrix.SingleOrDefault(y => y.ProduitId == x.ProduitId)?.PrixAchat);
                AEteModifie                 = true;
                // Regrouping replaces VueInventaire.Lignes with a new collection built from the
                // same line objects, so ligneInventaireModifiee can still be selected in it.
                FinMouvementSelection();
                grdInventaire.Focus();
                grdInventaire.SelectedItem                  = ligneInventaireModifiee;
                grdInventaire.CurrentItem                   = ligneInventaireModifiee;
                // The cursor is placed on the third column of the chosen line.
                grdInventaire.CurrentColumn                 = grdInventaire.Columns[2];
            }
        }

        /// <summary>
        /// Unsaved-changes flag. It enables the save and cancel commands and decides whether
        /// import, export and reload ask before going on.
        /// </summary>
        private bool _aEteModifie;

        /// <summary>Obtient ou définit une valeur indiquant si a ete modifié.</summary>
        /// <value>La valeur indiquant si a ete modifié.</value>
        public bool AEteModifie
        {
            get { return _aEteModifie; }
            set
            {
                if (Equals(value, _aEteModifie))
                {
                    return;
                }

                _aEteModifie = value;
                OnPropertyChanged();
            }
        }

        private void PeutAnnuler(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = AEteModifie;

        /// <summary>
        /// Discards local edits by reloading the stored inventory of the same establishment from
        /// the API, then regroups it and recomputes the total.
        /// </summary>
        private void AnnulerModifications()
        {
            VueInventaire = Globals.Api.ObtenirInventaire(VueInventaire.EtablissementId);
            AEteModifie   = false;
            FinMouvementSelection();
            MettreAJoutTotal();
        }

        /// <summary>
        /// Asks the save question without closing: Yes saves, No reloads the stored inventory,
        /// Cancel leaves everything unchanged.
        /// </summary>
        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            Sauvegarder(false);
        }

        /// <summary>Sauvegardes l'inventaire.</summary>
        /// <param name="fermerApplication">si l'application est en cours de fermeture.</param>
        public void Sauvegarder(bool fermerApplication)
        {
            // Both branches ask the same question; only the callback differs, and it alone decides
            // whether the main window closes.
            if (fermerApplication)
            {
                Outils.OuvrirMessageBox("Vous n'avez pas enregistré vos modifications, souhaitez-vous enregistrer ?", "Question", MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, SauvegarderEtFermer);
            }
            else
            {
                Outils.OuvrirMessageBox("Vous n'avez pas enregistré vos modifications, souhaitez-vous enregistrer ?", "Question", MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, SauvegarderSansFermer);
            }
        }

        /// <summary>
        /// Callback of the save question when the application closes. Sauvegarder() here is the
        /// parameterless overload that writes to the server, not the prompting one. Called with no
        /// argument it saves and closes.
        /// </summary>
        private void SauvegarderEtFermer(MessageBoxResult retour = MessageBoxResult.Yes)
        {
            switch (retour)
            {
                case MessageBoxResult.Yes:
                    Sauvegarder();
                    break;

                case MessageBoxResult.No:
                    AnnulerModifications();
                    break;
            }
            // Yes and No both end by closing the main window; only Cancel keeps the application
            // open.
            if (retour != MessageBoxResult.Cancel)
            {
                Globals.FenetrePrincipale.Close();
            }
        }

        /// <summary>
        /// Like SauvegarderEtFermer without closing the window: Yes saves, No reloads, and any
        /// other answer does nothing.
        /// </summary>
        private void SauvegarderSansFermer(MessageBoxResult retour = MessageBoxResult.Yes)
        {
            switch (retour)
            {
                case MessageBoxResult.Yes:
                    Sauvegarder();
                    break;

                case MessageBoxResult.No:
                    AnnulerModifications();
                    break;
            }
        }

        /// <summary>
        /// Removes every inventory line whose ProduitId matches a selected line. The inner loop
        /// walks a copy of Lignes, so Remove can be called while looping. A selected header line
        /// has a null ProduitId and so matches every header; FinMouvementSelection rebuilds the
        /// headers right after.
        /// </summary>
        private void SupprimerDeSelection(object sender, ExecutedRoutedEventArgs e)
        {
            var idsSelection = grdInventaire.SelectedItems.Cast<VueInventaireLigne>().Select(x => x.ProduitId).ToList();
            foreach (var idSelection in idsSelection)
            {
                foreach (var item in VueInventaire.Lignes.ToList())
                {
                    if (item.ProduitId == idSelection)
                    {
                        VueInventaire.Lignes.Remove(item);
                    }
                }
            }
            AEteModifie = true;
            FinMouvementSelection();
            MettreAJoutTotal();
        }

        /// <summary>
        /// Sums Total over every line in Lignes, header lines included; an empty inventory gives 0.
        /// </summary>
        private void MettreAJoutTotal()
        {
            TotalInventaire = VueInventaire.Lignes.Sum(x => x.Total);
        }

        /// <summary>
        /// Reports false while grdInventaire is null.
        /// </summary>
        private void ADesSelectionsADroite(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = grdInventaire != null && grdInventaire.SelectedItems.Count > 0;

        /// <summary>
        /// Works in two modes. A non-empty filter, or an empty one when no filtered list exists
        /// yet, builds LignesInventaireFiltrees and shows it instead of VueInventaire.Lignes.
        /// Clearing the filter after a filtered view merges the filtered lines back into the full
        /// list and regroups it.
        /// </summary>
        private void FiltrerGrilleDroite(string filtre)
        {
            if (filtre == "" && LignesInventaireFiltrees != null && LignesInventaireFiltrees.Any())
            {
                // A filtered line missing from VueInventaire.Lignes by ProduitId is added back,
                // and a differing quantity is copied over.
                foreach (var ligne in LignesInventaireFiltrees.Where(x => x.ProduitId != null))
                {
                    var vil = VueInventaire.Lignes.FirstOrDefault(x => x.ProduitId == ligne.ProduitId);
                    if (vil == null)
                    {
                        VueInventaire.Lignes.Add(ligne);
                    }
                    else if (vil.Quantite != ligne.Quantite)
                    {
                        vil.Quantite = ligne.Quantite;
                    }
                }
                // FinMouvementSelection sets FiltreInventaire to "" again, which changes nothing
                // because the field already holds "".
                FinMouvementSelection();
                grdInventaire.ItemsSource = null;
                grdInventaire.ItemsSource = VueInventaire.Lignes;
            }
            else
            {
                // Keeps lines whose designation, unaccented and lower-cased, contains the filter,
                // plus all header lines. Example: filter "sel" keeps "Sel fin", since "sel fin"
                // contains "sel"; an empty filter keeps every line because every string contains
                // "".
                LignesInventaireFiltrees = VueInventaire.Lignes.Where(x => x.Designation.EnleverAccents().ToLower().Contains(filtre) || x.ProduitId == null).ToList().ToObservableCollection();
                grdInventaire.ItemsSource = null;
                grdInventaire.ItemsSource = LignesInventaireFiltrees;
            }
        }

        /// <summary>
        /// Rebuilds VueInventaire.Lignes. Product lines are paired with a grouping key and sorted
        /// by key then designation, and a header line carrying only the key as Designation is
        /// inserted before each new key. Header lines from the previous build are dropped and
        /// regenerated, and a product line whose FamilleId is not in Familles is left out of the
        /// new list.
        /// </summary>
        private void FinMouvementSelection()
        {
            var produitsAvecFamilles = new List<Tuple<string, VueInventaireLigne>>();
            // Global family list supplying ZoneStockage when grouping by storage zone.
            var familles = Globals.Api.ObtenirFamilles();
            var produits = _produitsPourRechercheToutesFamilles.Value;
            foreach (var ligne in VueInventaire.Lignes.Where(x => x.ProduitId != null))
            {
                var famille = Familles.FirstOrDefault(x => x.Id == ligne.FamilleId);
                if (famille != null)
                {
                    // With ChoixRangement at index 0 the key is the family name; otherwise it is a
                    // storage zone.
                    var zoneStockage = famille.Nom;
                    if (ChoixRangement.SelectedIndex != 0)
                    {
                        // For a range, the real family is found through the product whose trimmed
                        // DesignationProduit equals the line's trimmed designation, and that
                        // family's storage zone is used.
                        if (famille.EstGamme)
                        {
                            zoneStockage = familles
                                .FirstOrDefault(x => x.FamilleId == (produits.FirstOrDefault(y => 
                                                                                                 y.DesignationProduit
                                                                                                  .Trim() == 
                                                                                             ligne.Designation.Trim()))
                                                                             .IdFamille)
                                .ZoneStockage;
                        }
                        else
                        {
                            zoneStockage = familles.FirstOrDefault(x => x.FamilleId == ligne.FamilleId).ZoneStockage;
                        }
                    }

                    produitsAvecFamilles.Add(new Tuple<string, VueInventaireLigne>(zoneStockage, ligne));
                }
            }
            // index is the position in nouvellesLignes of the next product; it moves one extra
            // step for each inserted header. Example with sorted pairs (A,p1),(A,p2),(B,p3): the
            // list [p1,p2,p3] becomes [A,p1,p2,p3], then [A,p1,p2,B,p3].
            var index        = 0;
            string zoneCourante = "";
            var nouvellesLignes     = produitsAvecFamilles.OrderBy(x => x.Item1).ThenBy(y => y.Item2.Designation).Select(x => x.Item2).ToList();
            // Repeats the ordering of nouvellesLignes so each step lines up with the product at
            // index.
            foreach (var produitAvecFamille in
                produitsAvecFamilles.OrderBy(x => x.Item1).ThenBy(y => y.Item2.Designation))
            {
                if (zoneCourante != produitAvecFamille.Item1)
                {
                    zoneCourante                    = produitAvecFamille.Item1;
                    var nouvelleVil = new VueInventaireLigne { Designation = zoneCourante };
                    nouvellesLignes.Insert(index++, nouvelleVil);
                }

                index++;
            }
            // Renumbers Indice over the rebuilt list; Sauvegarder uses Indice - 1 as a line's
            // position when stripping headers.
            nouvellesLignes.RecalculerIndex();
            // Clears the inventory filter so the grid shows the full rebuilt list.
            FiltreInventaire           = "";
            VueInventaire.Lignes       = nouvellesLignes.ToObservableCollection();
            // Clearing ItemsSource before assigning forces the grid to rebind to the new
            // collection.
            grdInventaire.ItemsSource  = null;
            grdInventaire.ItemsSource  = VueInventaire.Lignes;
        }

        private void ChoixTypeProduits_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            DefinirListeSelection();
            ChargerGrilleGauche();
        }

        /// <summary>
        /// Reloads the left grid's data according to ChoixTypeProduits. Index 0 loads the price
        /// list of the selected family, or of the chosen selection when one other than the
        /// full-list entry is picked. Index 1 loads the client list, and any other index keeps the
        /// current data.
        /// </summary>
        private void ChargerGrilleGauche()
        {
            // Nothing is loaded while ChoixTypeProduits is null.
            if (ChoixTypeProduits == null)
            {
                return;
            }

            using (new WaitCursor())
            {
                VueSelection maSelectionCourante = (VueSelection)CboChoixSelection.SelectedItem;
                switch (ChoixTypeProduits.SelectedIndex)
                {
                    case 0:
                        // The family's full list is used with no selection, with only the "-1"
                        // entry added by DefinirListeSelection, or when that entry is chosen. The
                        // SelectedItem null test comes first, so SelectionId is never read from a
                        // null cast.
                        if (CboChoixSelection.SelectedItem == null || Selections.Count < 2 ||
                            maSelectionCourante.SelectionId == "-1")
                        {
                            DonneesMercuriale = Globals.Api.ObtenirMercuriale(FamilleSelectionnee,
                                Globals.EtablissementChoisi.EtablissementId, null, true);
                        }
                        else
                        {
                            DonneesMercuriale = Globals.Api.ObtenirMercurialePourSelection(Globals.EtablissementChoisi.EtablissementId,
                                DateTime.Now, maSelectionCourante.SelectionId, true);
                        }
                        break;

                    case 1:
                        DonneesMercuriale = Globals.Api.ObtenirMercurialeClient(FamilleSelectionnee,
                            Globals.EtablissementChoisi.EtablissementId, true);
                        break;

                }
                OnPropertyChanged(nameof(DataMercuriale));
                // Only an inventory that already has an Id is regrouped and refreshed here.
                if (VueInventaire.Id != null)
                {
                    FinMouvementSelection();
                    grdInventaire.Refresh();
                }
            }
        }

        /// <summary>
        /// Commits a quantity typed in the inventory grid, and a line whose Indice is -1 cannot be
        /// edited. An empty text counts as 0: the edit is cancelled, but the quantity is still set
        /// to 0 below. Text that does not convert leaves the quantity as it was. Example: typing 3
        /// on a line at 0 sets Quantite to 3, flags the inventory and recomputes the total.
        /// </summary>
        private void grdInv_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Commit)
            {
                var ligne = (VueInventaireLigne)e.Row.Item;
                if (ligne.Indice == -1)
                {
                    e.Cancel = true;
                    return;
                }
                // Decimal separators are normalised before Convert.ToDecimal, which reads the text
                // with the current culture.
                var numeriqueString = ((TextBox)e.EditingElement).Text.NormaliserSepDecimal();
                if (string.IsNullOrEmpty(numeriqueString))
                {
                    numeriqueString = "0";
                    if (ligne.Quantite != 0)
                    {
                        AEteModifie = true;
                    }
                    e.Cancel = true;
                }
                decimal quantite;
                try
                {
                    quantite = Convert.ToDecimal(numeriqueString);
                }
                catch
                {
                    // An unconvertible value is dropped without a message.
                    return;
                }
                if (ligne.Quantite != quantite)
                {
                    ligne.Quantite = quantite;
                    AEteModifie = true;
                }
                // The total is recomputed whenever the inventory is flagged, even if the flag came
                // from an earlier edit.
                if (AEteModifie)
                {
                    MettreAJoutTotal();
                }
            }
        }

        private void TextBoxFilter_KeyDown(object sender, KeyEventArgs e)
        {
            // Tests Escape through Keyboard.IsKeyDown rather than e.Key, and clears the box while
            // it is held.
            if (Keyboard.IsKeyDown(Key.Escape))
            {
                TextBoxFilter.Clear();
            }
        }

        private void CboChoixFamille_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DefinirListeSelection();
            ChargerGrilleGauche();
        }

        /// <summary>
        /// Fills Selections for the selected family. CboChoixSelection is shown only when type 0 is
        /// chosen and the family has selections besides the "-1" full-list entry inserted first.
        /// </summary>
        private void DefinirListeSelection()
        {
            if (ChoixTypeProduits != null)
            {
                if (ChoixTypeProduits.SelectedIndex == 0)
                {
                    CboChoixSelection.Visibility = Visibility.Visible;
                    var selections = Globals.Api.ObtenirSelections(FamilleSelectionnee.Id).ToList();
                    // The "-1" entry is what ChargerGrilleGauche treats as the whole price list.
                    selections.Insert(0, new VueSelection("-1", "Mercuriale complète", -1));
                    Selections = selections;
                    if (CboChoixSelection == null)
                    {
                        return;
                    }

                    if (Selections.Count > 1)
                    {
                        CboChoixSelection.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        CboChoixSelection.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    CboChoixSelection.Visibility = Visibility.Collapsed;
                }
            }
        }
        private void CboChoixSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChargerGrilleGauche();
        }

        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // With unsaved changes the user must accept saving first; the import then runs after
            // the save.
            if (AEteModifie)
            {
                Outils.OuvrirMessageBox("Votre inventaire va être validé, voulez-vous continuer ?", "Validation", MessageBoxButton.YesNo, EnumTypeDialog.Warning, SurFermetureValidationImport);
            }
            else
            {
                Importer();
            }
        }

        private void SurFermetureValidationImport(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                Sauvegarder();
                Importer();
            }
        }

        /// <summary>
        /// Imports a file chosen by the user through the API. On failure the listed errors are
        /// shown under a singular or plural heading and nothing changes. On success the imported
        /// view replaces the current one and is marked modified, as it is not yet saved.
        /// </summary>
        private void Importer()
        {
            OpenFileDialog ofd = new OpenFileDialog { Title = "Import d'inventaire" };
            if (ofd.ShowDialog() == true)
            {
                using (new WaitCursor())
                {
                    var vrInv = Globals.Api.ImporterInventaire(ofd.FileName, VueInventaire.EtablissementId);
                    if (vrInv.AUneErreur)
                    {
                        var message = "L'import de l'inventaire a échoué !\n";
                        message += vrInv.Erreur.Liste.Count == 1
                            ? "\n" + "Il a rencontré l'erreur suivante :"
                            : "\nIl a rencontré les erreurs suivantes :";
                        foreach (var s in vrInv.Erreur.Liste)
                        {
                            message += s;
                        }

                        Outils.OuvrirMessageBox(message, "Import impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                        return;
                    }
                    VueInventaire = vrInv.Resultat;
                    AEteModifie   = true;
                    FinMouvementSelection();
                    MettreAJoutTotal();
                    grdInventaire.Refresh();
                }
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to export when the inventory has no lines at all.
            if (!VueInventaire.Lignes.Any())
            {
                Outils.OuvrirMessageBox("Aucune ligne n'est sélectionnée dans l'inventaire, l'export ne peut pas être réalisé !", "Export impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                return;
            }

            if (AEteModifie)
            {
                Outils.OuvrirMessageBox("Votre inventaire va être validé, voulez-vous continuer ?", "Validation", MessageBoxButton.YesNo, EnumTypeDialog.Warning, SurFermetureValidationExport);
            }
            else
            {
                Exporter();
            }
        }

        private void SurFermetureValidationExport(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                Sauvegarder();
                Exporter();
            }
        }

        /// <summary>
        /// Asks the API for the spreadsheet or, with pdf set, a PDF; a null stream means an empty
        /// inventory. The stream is written to a file in the temporary documents folder, named by
        /// GenerateurExcel.ObtenirNom from the INV- prefix and the establishment's company name,
        /// and the file is then started.
        /// </summary>
        private void Exporter(bool pdf = false)
        {
            Stream wb = Globals.Api.ExporterInventaire(VueInventaire, pdf);
            if (wb == null)
            {
                Outils.OuvrirMessageBox("L'inventaire est vide, aucun export n'a été réalisé !", "Export impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                return;
            }
            using (new WaitCursor())
            {
                var chemin = $"{GenerateurExcel.ObtenirNom($"INV-{VueInventaire.RaisonSocialeEtab}-", Globals.ParametresStandard.CheminTemporaireDocuments , pdf)}";
                FileStream file = new FileStream(chemin, FileMode.Create);
                wb.CopyTo(file);
                file.Close();
                Process.Start(chemin);
            }
        }

        private void btnExportPDF_Click(object sender, RoutedEventArgs e)
        {
            // Same checks and confirmation as the spreadsheet export, then exports with pdf set.
            if (!VueInventaire.Lignes.Any())
            {
                Outils.OuvrirMessageBox("Aucune ligne n'est sélectionnée dans l'inventaire, l'export ne peut pas être réalisé !", "Export impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                return;
            }

            if (AEteModifie)
            {
                Outils.OuvrirMessageBox("Votre inventaire va être validé, voulez-vous continuer ?", "Validation", MessageBoxButton.YesNo, EnumTypeDialog.Warning, SurFermetureValidationExportPDF);
            }
            else
            {
                Exporter(true);
            }
        }

        private void SurFermetureValidationExportPDF(MessageBoxResult result)
        {
            if (result == MessageBoxResult.Yes)
            {
                Sauvegarder();
                Exporter(true);
            }
        }

        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = AEteModifie;
        }

        /// <summary>
        /// Writes the inventory to the server. Header lines are removed first, always the last one
        /// still present, so earlier headers keep positions that match their Indice. Indice - 1 is
        /// taken as the zero-based position. The returned Id is stored, the flag cleared and the
        /// headers rebuilt.
        /// </summary>
        private void Sauvegarder()
        {
            while (VueInventaire.Lignes.Any(x => x.ProduitId == null))
            {
                VueInventaire.Lignes.RemoveAt(VueInventaire.Lignes.LastOrDefault(x => x.ProduitId == null).Indice - 1);
            }
            VueInventaire.Lignes.RecalculerIndex();
            // A new inventory gets its Id here; from then on ChargerGrilleGauche also regroups the
            // lines.
            VueInventaire.Id = Globals.Api.SauverInventaire(VueInventaire);
            AEteModifie      = false;
            FinMouvementSelection();
        }

        private void btnValider_Click(object sender, RoutedEventArgs e)
        {
            Sauvegarder();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Outils.OuvrirMessageBox("Attention, tous les tarifs vont être mis à jour. Voulez-vous continuer ?", "Avertissement", MessageBoxButton.YesNo, EnumTypeDialog.Warning, confirmationRefreshTarifs);
        }

        /// <summary>
        /// On Yes, fetches current purchase prices for every product line in one call. Each
        /// non-null price, rounded by ArrondiVELTAVIK, replaces the line's price when it differs.
        /// The grid is refreshed and the total recomputed when the inventory is flagged, which can
        /// also come from earlier edits.
        /// </summary>
        private void confirmationRefreshTarifs(MessageBoxResult retour = MessageBoxResult.No)
        {
            if (MessageBoxResult.Yes == retour)
            {
                using (new WaitCursor())
                {
                    var produitAvecTarif = VueInventaire.Lignes.Where(x => x.ProduitId != null).ToList();
                    if (produitAvecTarif.Any())
                    {
                        var produitIds = produitAvecTarif.Select(x => x.ProduitId).ToArray();
                        var vrmp = Globals.Api.ObtenirPrixInventairePour(Globals.EtablissementChoisi.EtablissementId, produitIds);
                        foreach (var modif in vrmp.ListePrix)
                        {
                            var ligne = produitAvecTarif.FirstOrDefault(x => x.ProduitId == modif.ProduitId);
                            if (ligne != null)
                            {
                                if (modif.PrixAchat != null)
                                {
                                    var newValue = modif.PrixAchat.Value.ArrondiVELTAVIK();
                                    if (ligne.PrixAchat != newValue)
                                    {
                                        ligne.PrixAchat = newValue;
                                        AEteModifie = true;
                                    }
                                }
                            }
                        }
                    }
                    if (AEteModifie)
                    {
                        grdInventaire.Refresh();
                        MettreAJoutTotal();
                    }
                }

            }
        }

        private void TextBoxInventaireFilter_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Escape))
            {
                TextBoxInventaireFilter.Clear();
            }
        }

        private void grdInventaire_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return and Down move focus to the element below, Up to the element above. Marking
            // the key handled stops the grid from processing it itself.
            var o = e.OriginalSource as UIElement;
            if (e.Key == Key.Return || e.Key == Key.Down)
            {
                if (o != null)
                {
                    e.Handled = true;
                    o.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
                }
            }
            if (e.Key == Key.Up && o != null)
            {
                e.Handled = true;
                o.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
            }
        }

        private void InventairePage_Loaded(object sender, RoutedEventArgs e)
        {
            ChargerGrilleGauche();
        }

        private void btnRaz_Click(object sender, RoutedEventArgs e)
        {
            Outils.OuvrirMessageBox("Attention, toutes les quantités vont être remises à zéro. Voulez-vous continuer ?", "Avertissement", MessageBoxButton.YesNo, EnumTypeDialog.Warning, confirmationRAZ);
        }

        private void confirmationRAZ(MessageBoxResult retour = MessageBoxResult.No)
        {
            if (retour == MessageBoxResult.Yes)
            {
                // Only lines whose quantity is not zero are touched, so the modified flag is set
                // only when something actually changes. The total is recalculated afterwards.
                foreach (var ligne in VueInventaire.Lignes)
                {
                    if (ligne.Quantite != 0)
                    {
                        ligne.Quantite = 0;
                        AEteModifie  = true;
                    }
                }
                MettreAJoutTotal();
            }
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            // With unsaved changes, Yes saves, No reloads from the server and Cancel does nothing;
            // without changes the stored inventory is reloaded directly.
            if (AEteModifie)
            {
                Outils.OuvrirMessageBox("Vous n'avez pas enregistré vos modifications, souhaitez-vous enregistrer ?", "Question", MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, SauvegarderSansFermer);
            }
            else
            {
                AnnulerModifications();
            }

        }

        private void ChoixRangement_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            // Stores the choice in Parametres so the constructor restores it next time, sets the
            // sort flag on the view, and regroups except while the constructor runs.
            Parametres.ChoixRangementID = ChoixRangement.SelectedIndex;
            VueInventaire.TrierParZoneStockage = ChoixRangement.SelectedIndex == 1;
            if (peutMettreAJourVueInventaire)
            {
                FinMouvementSelection();
            }
        }
    }
}
