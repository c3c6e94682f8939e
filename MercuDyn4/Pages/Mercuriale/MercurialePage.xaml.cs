/*
 * Shows a supplier price-comparison grid (the mercuriale) for one family or range, next to the
 * current order's ticket, and lets the user add products to that order, open or create tarifs and
 * products, manage selections, and export to Excel or PDF. The constructor loads the families and
 * the order. The Loaded handler then sets FamilleSelectionnee, and
 * CboChoixFamille_SelectionChanged rebuilds Selections and picks SelectionChoisie.
 * ChangementSelection then calls RemplirGrille, which fetches DonneesMercuriale, binds its table
 * and leads to SetUpColumnsAndBands grouping the generated columns into one band per supplier. The
 * shared state is FamilleSelectionnee, SelectionChoisie, DateMercuriale, DonneesMercuriale and
 * CommandeDetaillee. The reserved selection ids "-1", "-2", "-3" and "-4" choose both the data
 * source and the actions offered.
 */
#region imports
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IxneRo;
using IxneRo.Helpers;
using IxneRo.Interface;
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using DevExpress.Utils;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.ConditionalFormatting;
using DevExpress.Xpf.Grid;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Classes.UI;
using MercuDyn4.Controles.Commandes;
using MercuDyn4.Controles.Mercuriale;
using MercuDyn4.Controles.Produits;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.ViewModels;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Enums;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Modeles.Tarifs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;
using MercuDynDonnees.Vues.Utilisateur;
using GemBox.Spreadsheet;
using IxneRo.Infrastructure;
using MercuDyn4.Controles.Produits;
using DevExpress.Xpf.Grid;
using DevExpress.Export;

#endregion

// ReSharper disable once CheckNamespace
namespace MercuDyn4.Pages.Mercuriale
{

    public partial class MercurialePage
    {

        // From https://www.devexpress.com/Support/Center/Question/Details/Q441013 "How to implement an in-line XtraGrid banded view in WPF?"

    static readonly String SelectionIdMesProduits = "-3";
    /// <summary>
    /// Reserved selection ids: "-1" is the full mercuriale, "-2" the "create a selection" entry,
    /// "-3" (SelectionIdMesProduits) the hors-marché products and "-4" the local suppliers.
    /// PeutModifierSelection treats any id starting with "-" as one of these list entries rather
    /// than a stored selection.
    /// </summary>
    static readonly String SelectionIdLocal = "-4";

        /// <summary>
        /// Format conditions added by AddFormatCondition. Keeping them here lets
        /// ClearFormatConditions remove only these from the view and leave any other conditions
        /// alone.
        /// </summary>
        readonly List<FormatCondition> _codeBehindFormat = new List<FormatCondition>();
    /// <summary>
    /// Headers given to the three columns of every supplier band, in the order Marque, Réf., Tarif.
    /// </summary>
    const string EnteteTarif = "Tarif";
    const string EnteteReference = "Réf.";
    const string EnteteMarque = "Marque";
    /// <summary>
    /// Set to false in the constructor. CboChoixFamille_SelectionChanged reads it when no selection
    /// of the same name exists: true would fall back to Selections[1] (hors-marché), false falls
    /// back to the first entry (full mercuriale).
    /// </summary>
    readonly bool _estOuvertProduitClient;
    VueCommandeDetaillee _commandeDetaillee;
    DateTime _dateMercuriale;
    FamilleOuGamme _familleSelectionnee;
    string _filtreDesignation;
    VueSelection _selectionChoisie;
    List<VueSelection> _selections;
    /// <summary>
    /// Help balloon pointing at the basket button. It is created at most once per run (see the
    /// constructor) and is closed by _timer or by FermerInfobullePanier.
    /// </summary>
    Fenetres.FenetreBalloonPopup _balloon;

        /// <summary>
        /// Result of the latest RemplirGrille load. RemplirGrille sets it to null while it reloads,
        /// so VueMercuriale and DataMercuriale are null until the new data arrives.
        /// </summary>
        private DonneesMercuriale DonneesMercuriale { get; set; }
    #region accessors

        protected VueMercuriale VueMercuriale => DonneesMercuriale?.VueMercuriale;

        /// <summary>
        /// Table bound as the grid's ItemsSource in RemplirGrille.
        /// </summary>
        public DataTable DataMercuriale => DonneesMercuriale?.DataMercuriale;

        /// <summary>
        /// True only while DefinirListeSelection assigns Selections. ChangementSelection then skips
        /// its RemplirGrille call, so replacing the list does not reload the grid.
        /// </summary>
        private bool RafraichissementListeSelection { get; set; }
    #endregion

    #region Properties


        /// <summary>
        /// True only for a stored selection: any id other than "-1", "-3" and "-4".
        /// SelectionChoisie must be set. RafraichirItemMenu uses it to pick which export entries to
        /// show.
        /// </summary>
        public bool EstSurSelection => SelectionChoisie.SelectionId != "-1" && SelectionChoisie.SelectionId != "-3" && SelectionChoisie.SelectionId != "-4";

        /// <summary>
        /// Icon name for the order button. InitialiserTicketCommande sets "Save" when the order is
        /// a basket and "Eye" otherwise.
        /// </summary>
        public string IconCommande
    {
        get
        {
            return _iconCommande;
        }
        set
        {
            _iconCommande = value;
            OnPropertyChanged("IconCommande");
        }
    }

    /// <summary>
    /// Changed together with Fleche and ColSpanMercuriale by OuvrirPanier and FermerPanier.
    /// btnAfficherPanier_Click toggles between the two.
    /// </summary>
    public bool PanierEstOuvert
    {
        get { return _panierEstOuvert; }
        set { _panierEstOuvert = value; OnPropertyChanged("PanierEstOuvert"); }
    }
    public string Fleche
    {
        get { return _fleche; }
        set { _fleche = value; OnPropertyChanged("Fleche"); }
    }
    /// <summary>
    /// Column span of the mercuriale as a string: "1" while the basket is shown and "2" once
    /// FermerPanier hides it.
    /// </summary>
    public string ColSpanMercuriale
    {
        get { return _colSpanMercuriale; }
        set { _colSpanMercuriale = value; OnPropertyChanged("ColSpanMercuriale"); }
    }

        #endregion

    /// <summary>
    /// Reads straight from the current order, so CommandeDetaillee must be set before any binding
    /// reads it.
    /// </summary>
    public bool EstPanier
    {
        get { return CommandeDetaillee.EstPanier; }
    }

    private bool _panierEstOuvert = true;

    private string _fleche = "ArrowRight";

    private string _colSpanMercuriale = "1";

    private string _iconCommande = "Save";

    /// <summary>
    /// Runs for 7 seconds after the balloon is first set up. Its IsEnabled flag also tells
    /// FermerInfobullePanier and PositionnerTooltip that the balloon is still up.
    /// </summary>
    private DispatcherTimer _timer = new DispatcherTimer();

    #region Constructeurs

    /// <summary>
    /// The order of steps matters. Familles and the order are set before InitializeComponent so the
    /// first bindings find them. InitialisationFenetre sets DateMercuriale before any family or
    /// selection exists, so its setter does not load the grid yet. InitialiserTicketCommande runs
    /// after InitializeComponent because it uses TicketCommande and colRappelCommande from the
    /// markup.
    /// </summary>
    public MercurialePage(VueCommandeDetaillee commande, string buttonName) : base(buttonName)
    {
        // Sorting by EstGamme puts families (false) before ranges (true), each group ordered by
        // Indice. This makes Familles.First() in the Loaded handler the first family, when there
        // is one.
        Familles = Globals.Api.ObtenirFamillesEtGammesPourEtab(Globals.EtablissementChoisi.EtablissementId)
            .OrderBy(x => x.EstGamme).ThenBy(x => x.Indice).ToList();
        _estOuvertProduitClient = false;

        // Goes through the property so the change notice fires and bindings on the order refresh.
        CommandeDetaillee = commande;

        InitialisationFenetre();
        InitializeComponent();

        InitialisationPostComponent();

        InitialiserTicketCommande();

        // The grid binds to this page's properties (filter, selection, date and so on).
        grdMercuriale.DataContext = this;

        // The side flyout lists the orders. Picking one calls SurChangementCommande with that
        // order's id.
        Globals.FenetrePrincipale.FlyOutDroite.Content = new ListeCommande(this, SurChangementCommande);

        // The paper export menu entry is offered only to editor users.
        PopExportMercurialePapier.IsVisible = Globals.CurrentUser.EstEditeur;

            // A global flag limits the help balloon to the first page opened in a run. The flag is
            // set at once, so later pages skip this block. After 7 seconds Timer_Tick closes the
            // balloon; PositionnerTooltip shows and places it.
            if (!Globals.AideFermeturePanierDejaAfficheeUneFois)
            {
                _balloon = new Fenetres.FenetreBalloonPopup("Afficher ou masquer le panier");

                _timer.Interval = TimeSpan.FromSeconds(7);
                _timer.IsEnabled = true;
                _timer.Tick += Timer_Tick;
                Globals.AideFermeturePanierDejaAfficheeUneFois = true;
            }
        }

        /// <summary>
        /// Stops the timer so that later calls, and PositionnerTooltip, see IsEnabled false and do
        /// nothing. Called on the timer tick, on unload and when the basket button is clicked.
        /// </summary>
        private void FermerInfobullePanier()
        {
            if (_timer.IsEnabled)
            {
                _balloon.Close();
                _timer.Stop();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            FermerInfobullePanier();
        }

        #endregion

        #region Propriétés
        /// <summary>
        /// Shows the date picker only to advanced or editor users, and never on the hors-marché
        /// view.
        /// </summary>
        public bool AfficherChoixDateMercuriale
    {
        get
        {
            // la date de la mercuriale ne s'affiche pas sur le produit client
            return (Globals.CurrentUser.EstUtilisateurAvance || Globals.CurrentUser.EstEditeur) && !EstSurProduitClient;
        }
    }

    /// <summary>
    /// Assigning an equal order is ignored, so no change notice fires for it.
    /// </summary>
    public VueCommandeDetaillee CommandeDetaillee
    {
        get
        {
            return _commandeDetaillee;
        }
        set
        {
            if (Equals(value, _commandeDetaillee))
                return;
            _commandeDetaillee = value;

            OnPropertyChanged("CommandeDetaillee");
        }
    }

    /// <summary>
    /// Number of suppliers in the loaded mercuriale. It sets how many bands and format conditions
    /// are built, so VueMercuriale must already be loaded.
    /// </summary>
    protected int NbFournisseurs => VueMercuriale.Fournisseurs.Count;

    /// <summary>
    /// A new date reloads the grid, but only once both a family and a selection are chosen. During
    /// construction neither exists yet, so setting the date there loads nothing.
    /// </summary>
    public DateTime DateMercuriale
    {
        get
        {
            return _dateMercuriale;
        }
        set
        {
            if (value.Equals(_dateMercuriale)) return;
            _dateMercuriale = value;

            OnPropertyChanged("DateMercuriale");

            if (FamilleSelectionnee != null && SelectionChoisie != null)
                RemplirGrille(FamilleSelectionnee, SelectionChoisie.SelectionId);
        }
    }

    /// <summary>
    /// Both tests are null-safe. With no selection chosen yet they are false.
    /// </summary>
    public bool EstSurProduitClient => SelectionChoisie?.SelectionId == SelectionIdMesProduits;
    public bool EstSurLocal => SelectionChoisie?.SelectionId == SelectionIdLocal;

    /// <summary>
    /// Products can be added to the order only from today's mercuriale (the time of day is
    /// ignored), or from the hors-marché and local views whatever date is chosen.
    /// </summary>
    private bool EstAjoutableDansCommande => DateMercuriale.Date == DateTime.Now.Date || EstSurProduitClient || EstSurLocal;

    public IList<FamilleOuGamme> Familles { get; set; }

    /// <summary>
    /// Raises the change notice on every assignment, even of the same value. This setter does not
    /// reload the grid itself.
    /// </summary>
    public FamilleOuGamme FamilleSelectionnee
    {
        get
        {
            return _familleSelectionnee;
        }
        set
        {
            _familleSelectionnee = value;

            OnPropertyChanged("FamilleSelectionnee");
        }
    }

    public string FiltreDesignation
    {
        get
        {
            return _filtreDesignation;
        }
        set
        {
            // The stored filter is lowercased and stripped of accents. It is matched against the
            // accent-free designation column or the "refs" column, combined with a logical Or. An
            // empty or null value removes the filter altogether.
            if (_filtreDesignation != value)
            {
                var gridColumn = grdMercuriale.Columns.GetColumnByFieldName("DesignationSansAccents");
                    // The stored form is lowercased with accents removed. An entry of "Crème" is
                    // stored as "creme".
                    _filtreDesignation = value?.ToLowerInvariant().EnleverAccents();
                    // Emptiness is tested on the raw value, so an empty or null entry clears the
                    // grid filter entirely.
                    if (string.IsNullOrEmpty(value))
                    grdMercuriale.FilterCriteria = null;
                else
                {
                        // With "creme", a row stays when either its DesignationSansAccents or its
                        // refs column contains "creme".
                        grdMercuriale.FilterCriteria = new GroupOperator(GroupOperatorType.Or, new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("DesignationSansAccents"), _filtreDesignation),
                                                                          new FunctionOperator(FunctionOperatorType.Contains, new OperandProperty("refs"), _filtreDesignation));
                }
                OnPropertyChanged("FiltreDesignation");
            }
        }
    }

    /// <summary>
    /// Drives the basket-related buttons. It is raised by hand after every add, clear or order
    /// change.
    /// </summary>
    public bool PanierNonVide => CommandeDetaillee.LignesCommande.Any();

        /// <summary>
        /// Selections are compared by id, not by instance. After DefinirListeSelection rebuilds the
        /// list, picking the entry with the same id is ignored and the field keeps the old object.
        /// A null value is stored but raises no notice and does not refresh the menu.
        /// </summary>
        public VueSelection SelectionChoisie
    {
        get { return _selectionChoisie; }
        set
        {
            if (Equals(value?.SelectionId, _selectionChoisie?.SelectionId))
                return;
            _selectionChoisie = value;

            if (value != null)
            {
                OnPropertyChanged("SelectionChoisie");
                OnPropertyChanged("EstSurProduitClient");
                    OnPropertyChanged("EstSurLocal");
                    // Export menu entries depend on the selection kind, so they are refreshed on
                    // each real change.
                    RafraichirItemMenu();

                }
        }
    }

    public List<VueSelection> Selections
    {
        get { return _selections; }
        set
        {
            if (Equals(value, _selections))
                return;
            _selections = value;
            OnPropertyChanged("Selections");
            }
    }

    /// <summary>
    /// The order button saves a basket as a new or existing order, or shows an existing order's
    /// lines (see btnPanier_Click).
    /// </summary>
    public string ToolTipBoutonVoirCommande => CommandeDetaillee.EstPanier ? "Enregistrer le panier" : "Voir la commande";
    public string ToolTipBoutonAfficherCommande => !PanierEstOuvert ? "Afficher le panier" : "Masquer le panier";

    /// <summary>
    /// Shows the order name followed by its line count, for example "Semaine (12)".
    /// InitialiserTicketCommande raises its change notice.
    /// </summary>
    public object TitreCommande => $"{CommandeDetaillee.NomCommande} ({CommandeDetaillee.NbLignes})";

    public bool EstUtilisateurPrincipal => Globals.CurrentUser.EstUtilisateurPrincipal;

    /// <summary>
    /// The hors-marché rights: a principal user always has them, other users only with AHorsMarche.
    /// </summary>
    public bool PeutHorsMarche => Globals.CurrentUser.EstUtilisateurPrincipal || Globals.CurrentUser.UtilisateurMercudyn.AHorsMarche;

    /// <summary>
    /// Local suppliers are offered only on families, never on ranges, and only to users with
    /// AFournisseursLocaux. FamilleSelectionnee must be set.
    /// </summary>
    public bool PeutFournisseursLocaux => Globals.CurrentUser.UtilisateurMercudyn.AFournisseursLocaux && !FamilleSelectionnee.EstGamme;


    #endregion

    #region surcharges

    /// <summary>
    /// Saves the designation width first. If the order has unsaved line or supplier changes, the
    /// Yes/No/Cancel answer goes to SauvegarderEtFermer, which closes the main window. With no
    /// changes nothing more is done here.
    /// </summary>
    public override void PreparerFermeture()
    {
            SauverLargeurDesignation();
            if (CommandeEnCoursEstModifiee())
        {
            AfficherDemandeConfirmation(SauvegarderEtFermer);
        }
    }

    /// <summary>
    /// Cancel leaves everything as it is and the window stays open. Yes saves the changed lines and
    /// closes. No discards the changes and still closes.
    /// </summary>
    private void SauvegarderEtFermer(MessageBoxResult retour = MessageBoxResult.Yes)
    {
            if (retour != MessageBoxResult.Cancel)
        {
            SauverLargeurDesignation();
            Sauvegarder(retour);
            Globals.FenetrePrincipale.Close();
        }
    }

    /// <summary>
    /// Only lines flagged EstLigneChangee are sent, together with the supplier details to save. The
    /// change tracking of both collections is then reset through NettoyerSynchronisation, for Yes
    /// and No alike.
    /// </summary>
    private void Sauvegarder(MessageBoxResult retour = MessageBoxResult.Yes)
    {
        if (retour == MessageBoxResult.Yes)
        {
            var lignes = CommandeDetaillee.LignesCommande.Where(x => x.EstLigneChangee);
            Globals.Api.MajLignes(CommandeDetaillee.CommandeId, lignes.ToList(), CommandeDetaillee.DetailFournisseursASauvegarder);
        }
        SauverLargeurDesignation();
        CommandeDetaillee.LignesCommande.NettoyerSynchronisation();
        CommandeDetaillee.DetailFournisseurs.NettoyerSynchronisation();
    }

    /// <summary>
    /// Loads the order picked in the flyout by its id and refreshes every property bound to it. The
    /// order-lines page is kept only if it already shows this order. Otherwise it is removed,
    /// re-added and prepared with the new id.
    /// </summary>
    public void SurChangementCommande(string commandeDetaillee)
    {
        CommandeDetaillee = Globals.Api.ObtenirCommandeDetaillee(commandeDetaillee);
        OnPropertyChanged("PanierNonVide");
        OnPropertyChanged("ToolTipBoutonVoirCommande");
        OnPropertyChanged("ToolTipBoutonAfficherCommande");
        OnPropertyChanged("EstPanier");

        InitialiserTicketCommande();

        if (Globals.PageLigneCommande != null && Globals.PageLigneCommande.CommandeDetaillee.CommandeId != CommandeDetaillee.CommandeId)
            Globals.SupprimerPage("CommandeLignesPage");
        if (Globals.PageLigneCommande == null)
        {
            Globals.AjouterPageLigneCommande("BtnNavCommandeCours");
            Globals.PageLigneCommande.Preparer(commandeDetaillee);
        }

    }

    /// <summary>
    /// Saves the current order before taking Globals.CommandeEnCours as this page's order. The grid
    /// is reloaded only once, when DoitEtreMiseAjour was set while the page was away.
    /// </summary>
    public override void ApresNavigationSur()
    {
        Outils.SauverCommandeEnCours();
        CommandeDetaillee = Globals.CommandeEnCours;
        InitialiserTicketCommande();
        if (DoitEtreMiseAjour)
        {
            RemplirGrille(true);
            DoitEtreMiseAjour = false;
        }
    }

    #endregion



    #region commande

    /// <summary>
    /// A finished order, or one where PeutEtreMisAJour is true, never counts as modified. Otherwise
    /// any changed line or supplier detail makes it modified.
    /// </summary>
    private bool CommandeEnCoursEstModifiee()
    {
        if (!Globals.Api.CommandeEstTerminee(CommandeDetaillee.CommandeId) && !CommandeDetaillee.PeutEtreMisAJour)
        {
            return (CommandeDetaillee.LignesCommande.Any(x => x.EstLigneChangee) ||
                    CommandeDetaillee.DetailFournisseurs.Any(x => x.EstLigneChangee));
        }
        return false;
    }

    /// <summary>
    /// An empty or whitespace text is replaced by the default "unsaved changes" question. The
    /// Yes/No/Cancel result is passed to surRetour.
    /// </summary>
    private void AfficherDemandeConfirmation(Action<MessageBoxResult> surRetour, string texte = "")
    {
        if (string.IsNullOrWhiteSpace(texte))
            texte = "Vous n'avez pas enregistré vos modifications, souhaitez-vous enregistrer ?";
        Outils.OuvrirMessageBox(texte, null, MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, surRetour);
    }
    /// <summary>
    /// Hides the grid's loading panel once it is loaded. The sender must be a GridControl.
    /// </summary>
    protected virtual void GridControl_Loaded(object sender, RoutedEventArgs e)
    {
        var grid = sender as GridControl;
        grid.ShowLoadingPanel = false;
    }

    #endregion

    /// <summary>
    /// DateTime.Now keeps the time of day. EstAjoutableDansCommande compares only the date part.
    /// The messenger registration is undone in Dispose.
    /// </summary>
    protected void InitialisationFenetre()
    {
        DateMercuriale = DateTime.Now;

        Messenger.Default.Register<EntiteMessage<VueCommandeDetaillee>>(this, OnCommandeModifiee);

    }

        #region Synchronisations
        /// <summary>
        /// Unregisters every messenger handler of this page so that OnCommandeModifiee stops
        /// receiving order messages.
        /// </summary>
        public override void Dispose()
        {
            Messenger.Default.Unregister(this);

            // optimisation, release the memory
            this._balloon = null;
            this._timer = null;

            base.Dispose();
        }
        #endregion

        /// <summary>
        /// Maps a click to a supplier tarif. It returns null unless a product row's supplier cell
        /// was hit and that supplier has a tarif other than "-1"; other values, such as "-2", are
        /// returned as they are. produit is filled for any product row, even when there is no
        /// tarif. indiceFournisseur stays -1 off the product rows.
        /// </summary>
        protected string ObtenirTarifClique(GridControl grd, MouseButtonEventArgs e, ref ProduitMinimum produit, out int indiceFournisseur)
    {
        indiceFournisseur = -1;
        string tarifId = null;

        var hitInfo = ((TableView)grd.View).CalcHitInfo(e.OriginalSource as DependencyObject);
        if (hitInfo.InRowCell)
        {
            var column = hitInfo.Column;
            var rowData = (DataRowView)grd.GetRow(hitInfo.RowHandle);
            if ((int)rowData["HierarchieProduit"] == (int)EHierarchieProduit.Produit)
            {
                produit = ObtenirProduitFromDataRowView(rowData);

                    // Leading bands are skipped: two in a family and one in a range. In a family,
                    // a click in the band at visible index 2 gives supplier 0. A click in the
                    // leading bands gives a negative index and no tarif.
                    indiceFournisseur = column.ParentBand.VisibleIndex - (FamilleSelectionnee.EstGamme ? 1 : 2);
                if (indiceFournisseur >= 0)
                {
                    // Looks up the product's line in VueMercuriale.LigneProduits by the row's Id.
                    // First throws if that product has no line.
                    var tarifIdMeilleurPrix = MercurialeHelper.ObtenirTarifId(VueMercuriale.LigneProduits.First(x => MercurialeHelper.ObtenirProduitId(x) == rowData["Id"].ToString()), indiceFournisseur, VueMercuriale.NbColParFournisseur);
                    if (!String.IsNullOrEmpty(tarifIdMeilleurPrix) && tarifIdMeilleurPrix != "-1")
                    {
                        tarifId = Convert.ToString(tarifIdMeilleurPrix);
                    }
                }
            }
        }
        return tarifId;
    }

    /// <summary>
    /// Allows 70 px per column slot for each supplier plus one for the designation, and clamps the
    /// result to 1..3. With a width of 1400 and 4 suppliers, floor(1400 / 350) = 4, which gives 3.
    /// A width of 600 gives floor(1.71) = 1.
    /// </summary>
    private int NbColAAfficher()
    {
        var nbCol = (int)Math.Floor(TlwMercuriale.ActualWidth / ((NbFournisseurs + 1) * 70));
        {
            if (nbCol <= 3)
            {
                if (nbCol >= 1) return nbCol;
                    return 1;
            }
            return 3;
        }
    }
    /// <summary>
    /// Inside each supplier band, column 0 is Marque and column 1 is Référence. One slot shows only
    /// Tarif, two add Référence, three add Marque. Bands with a null header are skipped: the first
    /// band holding the product columns and the bin band.
    /// </summary>
    private void AfficherColonnesFournisseurs()
    {
        var nbCol = NbColAAfficher();
        var afficherSecondCol = (nbCol > 1);
        var afficherTroisiemeCol = (nbCol > 2);
        foreach (GridControlBand band in grdMercuriale.Bands)
        {
            if (band.Header != null)
            {
                band.Columns[0].Visible = afficherTroisiemeCol;
                band.Columns[1].Visible = afficherSecondCol;
            }
        }
    }

    /// <summary>
    /// The generated columns follow a fixed order. Columns 0, 1 and 3 go to the first band. For
    /// supplier i (from 1), columns 3i+1, 3i+2 and 3i+3 form one band: supplier 1 takes 4, 5 and 6,
    /// and supplier 2 takes 7, 8 and 9. Column 2 is put in no band, so it is not shown after
    /// Columns.Clear. Supplier bands are built first but added after the first band, so they appear
    /// to its right.
    /// </summary>
    protected void SetUpColumnsAndBands(GridControl gridControl)
    {
        var allBands = new ObservableCollectionCore<GridControlBand>();
        var band = (GridControlBand)null;
        var gridColumns = gridControl.Columns.ToArray();

        gridControl.Columns.Clear();

        for (var supplierIndex = 1; supplierIndex <= NbFournisseurs; supplierIndex++)
        {
            var controlBand = new GridControlBand();
            // The band header reuses the caption of the supplier's third column.
            controlBand.Header = gridColumns[supplierIndex * 3 + 3].HeaderCaption;
            band = controlBand;

            band.Columns.Add(gridColumns[supplierIndex * 3 + 1]);
            band.Columns.Add(gridColumns[supplierIndex * 3 + 2]);
            band.Columns.Add(gridColumns[supplierIndex * 3 + 3]);

            allBands.Add(band);
        }

        band = new GridControlBand();
        band.Columns.Add(gridColumns[0]);
        band.Columns.Add(gridColumns[1]);
        band.Columns.Add(gridColumns[3]);
        gridControl.Bands.Add(band);

        foreach (var gridControlBand in allBands)
            gridControl.Bands.Add(gridControlBand);

        // The first column (checkbox selection) has a fixed width of 38 and the style from the
        // NewStyle resource.
        band.Columns[0].Width = 38;
        band.Columns[0].FixedWidth = true;

        // style de la colonne de selection
        band.Columns[0].CellStyle = this.Resources["NewStyle"] as Style;

        // A designation width saved by SauverLargeurDesignation is reused, and fixed, only for
        // families. Ranges, and families with no saved width, start at 400 and stay resizable.
        if (Parametres.LargeursDesignations.ContainsKey(FamilleSelectionnee.Id) && !FamilleSelectionnee.EstGamme)
        {
            band.Columns[1].FixedWidth = true;
            band.Columns[1].Width = Parametres.LargeursDesignations[FamilleSelectionnee.Id];
        }
        else
        {
            band.Columns[1].Width = 400;
        }
        band.Columns[2].Width = 50;
        band.Columns[2].FixedWidth = true;
        band.Columns[2].ActualEditSettings.HorizontalContentAlignment = DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Center;

        foreach (var gridControlBand in allBands)
        {
            gridControlBand.HorizontalHeaderContentAlignment = HorizontalAlignment.Center;
            gridControlBand.Columns[0].Header = EnteteMarque;
            gridControlBand.Columns[1].Header = EnteteReference;
            gridControlBand.Columns[2].Header = EnteteTarif;
            gridControlBand.Columns[1].Width = 60;
            gridControlBand.Columns[1].FixedWidth = true;
            gridControlBand.Columns[2].Width = 55;
            gridControlBand.Columns[2].FixedWidth = true;
            gridControlBand.Columns[2].ActualEditSettings.HorizontalContentAlignment = DevExpress.Xpf.Editors.Settings.EditSettingsHorizontalAlignment.Center;

            gridControlBand.Columns[2].CellStyle = this.Resources["TarifStyle"] as Style;
        }
        // The bin column is added for the hors-marché view when the user has hors-marché rights.
        // It is also added for the local view, or for a stored selection the user owns, but only
        // for a principal user. Its band has no header, so AfficherColonnesFournisseurs leaves it
        // alone.
        if ((EstSurProduitClient && PeutHorsMarche) || ((EstSurLocal || PeutModifierSelection()) && EstUtilisateurPrincipal))
        {
            var colEffacer = new GridColumn { Name = "colEffacer", CellTemplate = this.Resources["BoutonEffacer"] as DataTemplate, Width = 40, FixedWidth = true, AllowBestFit = DefaultBoolean.False };
            band = new GridControlBand();
            band.Columns.Add(colEffacer);
            gridControl.Bands.Add(band);
        }
        // Applies the visible-column count for the current width right after the bands are built.
        AfficherColonnesFournisseurs();
    }

    /// <summary>
    /// Removes only the conditions this page added, then empties the list so the next load starts
    /// clean.
    /// </summary>
    private void ClearFormatConditions(TableView view)
    {
        foreach (FormatCondition cond in this._codeBehindFormat)
        {
            view.FormatConditions.Remove(cond);
        }
        this._codeBehindFormat.Clear();
    }

    /// <summary>
    /// Builds a green, white, semi-bold highlight for a tarif column. For a column "T" the
    /// expression is "[MeilleurPrix] == [T]", so the cell is colored when it holds the row's best
    /// price.
    /// </summary>
    private void AddFormatCondition(TableView view, string fieldName)
    {
        FormatCondition formatCondition =
            new FormatCondition { Expression = "[MeilleurPrix] == [" + fieldName + "]", FieldName = fieldName, Format = new Format { Background = Brushes.Green, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold } };
        this._codeBehindFormat.Add(formatCondition);
        view.FormatConditions.Add(formatCondition);
    }

    /// <summary>
    /// Adds every checked product row to the current order. Category and sub-category rows are
    /// skipped. Each row's product is fetched through the API. The order is saved and focus returns
    /// to the filter only if at least one add succeeded. The checkboxes are cleared in every case.
    /// </summary>
    private void BtnAjouterCocher_Click(object sender, RoutedEventArgs e)
    {
        var ajouteProduit = 0;
        using (new WaitCursor())
        {
            foreach (DataRowView o in grdMercuriale.SelectedItems)
            {
                var produit = ObtenirProduitFromDataRowView(o);
                if (produit.Hierarchie == EHierarchieProduit.Produit)
                {
                    if (Outils.AjouterProduitSansFournisseurACommande(produit, 0, CommandeDetaillee, GetHashCode().ToString()))
                        ajouteProduit++;
                }
            }
            if (ajouteProduit > 0)
            {
                    GererRetourApresAjout();
                }
            grdMercuriale.UnselectAll();
            OnPropertyChanged("PanierNonVide");
        }
    }

    /// <summary>
    /// Shows the basket first if it is hidden. A basket opens the create-order dialog so it can be
    /// saved as a new or existing order. A real order opens its lines window instead.
    /// </summary>
    private void btnPanier_Click(object sender, RoutedEventArgs e)
    {
            if (!PanierEstOuvert)
                OuvrirPanier();

            if (CommandeDetaillee.EstPanier)
        {
            CreerCommandeControl creerCommande = new CreerCommandeControl();
            creerCommande.Preparer(true);
            Globals.OuvrirDialogue(creerCommande, SurFermetureCreationCmd);
        }
        else
            Outils.OuvrirFenetreLigneCommande(CommandeDetaillee.CommandeId);
    }

    /// <summary>
    /// Nothing happens unless the dialog was confirmed. A non-empty name creates a new order and
    /// sends the basket to it as Added. With no name, the basket goes to the existing order the
    /// user picked, as Changed.
    /// </summary>
    private void SurFermetureCreationCmd(object sender, DialogClosingEventArgs eventargs)
    {
        var control = (CreerCommandeControl)((DialogHost)sender).DialogContent;
        if ((bool)eventargs.Parameter)
        {
            using (new WaitCursor())
            {
                if (!string.IsNullOrEmpty(control.Nom))
                {
                    // Création de la nouvelle commande vers laquelle ouvrir le panier actuel
                    Outils.MettreAJourEtOuvrirCommande(
                        Globals.Api.CreerCommande(control.Nom, control.EtablissementSelectionne.EtablissementId),
                        CommandeDetaillee, EntityMessageType.Added, GetHashCode().ToString());
                }
                else
                {
                    // Sélection d'une commande existante : déplacer le panier actuel
                    Outils.MettreAJourEtOuvrirCommande(control.CommandePourAjout, CommandeDetaillee,
                        EntityMessageType.Changed, GetHashCode().ToString());
                }
            }
        }
    }

    #region Mercuriale

    /// <summary>
    /// Keeps the selection name from the previous family. A stored selection, or a reserved entry
    /// such as "Fournisseurs Locaux", stays chosen when the new family has an entry with the same
    /// name. When it has none, for example local suppliers on a range, the fallback from
    /// _estOuvertProduitClient applies.
    /// </summary>
    private void CboChoixFamille_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Remplir sélection
        var NomSelectionChoisie = SelectionChoisie?.Nom;

        // Remplir la liste des sélections
        DefinirListeSelection();

        // On cherche une selection de nom identique
            VueSelection selection = null;
            if (Selections.Where(x => x.Nom == NomSelectionChoisie).Any())
                selection = Selections.Where(x => x.Nom == NomSelectionChoisie).FirstOrDefault();
        if (selection != null)
            SelectionChoisie = selection;
        else
            SelectionChoisie = _estOuvertProduitClient ? Selections[1] : Selections.First();
    }

    /// <summary>
    /// Widths are saved under the current family's id, so the width must be saved before the
    /// dropdown can change the family.
    /// </summary>
    private void CboChoixFamille_DropDownOpened(object sender, EventArgs e)
    {
        SauverLargeurDesignation();
    }

    /// <summary>
    /// The new tarif is a client tarif for the clicked supplier and product. The supplier name
    /// is taken from the same index in VueMercuriale.Fournisseurs.
    /// </summary>
    private void OuvrirTarifPourCreation(int indiceFournisseurClique, List<string> donneesProduit, ProduitMinimum produit)
    {
        // The new tarif has type Cient and takes the supplier id and product id read from the
        // product's line at the clicked supplier index. The dialog is given the tarif through Tag
        // so SurFermetureCreationTarif can find it again.
        var tarif = new Tarif(MercurialeHelper.ObtenirFournisseurId(donneesProduit, indiceFournisseurClique, VueMercuriale.NbColParFournisseur), MercurialeHelper.ObtenirProduitId(donneesProduit)) { TypeTarif = ETypeTarif.Cient };
        var detailOffre = new VueDetailOffre(tarif)
        {
            NomFournisseur = VueMercuriale.Fournisseurs[indiceFournisseurClique]
        };
        var detailOffreControl = new DetailProduit(!produit.EstProduitClient && !produit.EstProduitLocal, CommandeDetaillee, false) { Tag = tarif };
        detailOffreControl.PreparerPourAjouter(detailOffre, produit);
        Globals.OuvrirDialogue(detailOffreControl, SurFermetureCreationTarif);
    }

    /// <summary>
    /// On confirmation, the dialog's details are copied into the tarif kept in Tag. The tarif is
    /// then added and the grid reloaded. The order follow-up runs only when the dialog also added
    /// the product to the order.
    /// </summary>
    private void SurFermetureCreationTarif(object sender, DialogClosingEventArgs eventargs)
    {
        if ((bool)eventargs.Parameter)
        {
            var control = (DetailProduit)((DialogHost)sender).DialogContent;
            var tarif = (Tarif)control.Tag;
            tarif.MettreAjourTarifHorsMarche(control.DetailTarif);
            Globals.Api.AjouterTarif(tarif);
            RemplirGrille(true);
            if (control.AAjouteDansCommande)
                GererRetourApresAjout();
        }
    }

    /// <summary>
    /// The ticket and grid are refreshed only when the API accepted the change. A refusal is
    /// reported by ModifierInfoProduits.
    /// </summary>
    private void GererModifProduitClient(ProduitMinimum produit)
    {
        if (ModifierInfoProduits(produit))
        {
            TicketCommande.MettreAjourDonneesProduit(produit);
            RemplirGrille(true);
        }
    }

        /// <summary>
        /// Only hors-marché and local products can be edited here. Their changes are saved when the
        /// dialog reports a modification. Their range list is then replaced in every case, with an
        /// empty list when none is chosen, and the grid is reloaded. The basket notices are raised
        /// even when the dialog was cancelled.
        /// </summary>
        private void SurFermetureAffichageProduitSansFour(object sender, DialogClosingEventArgs eventargs)
    {
        if ((bool)eventargs.Parameter)
        {
            var control = (DetailProduitSansFournisseur)((DialogHost)sender).DialogContent;

            // si c'est un produit client, on peut avoir modifié la designation et il faut enregistrer dans la bdd
            if (control.Produit.EstProduitClient || control.Produit.EstProduitLocal)
            {
                if (control.AEteModifie)
                {
                    GererModifProduitClient(control.Produit);
                }
                Globals.Api.ModifGammesDansProduit(control.Produit.Id, control.GammesSelectionnees?.Cast<Gamme>().Select(x => x.Id).ToList() ?? new List<int>());
                RemplirGrille(true);
            }
            if (control.AAjouteDansCommande)
                GererRetourApresAjout();
        }
        OnPropertyChanged("PanierNonVide");
        OnPropertyChanged("EstPanier");
    }
    /// <summary>
    /// A read-only tarif dialog can only add to the order, so that is the only outcome handled.
    /// </summary>
    private void SurFermetureAfficherTarif(object sender, DialogClosingEventArgs eventargs)
    {
            if ((bool)eventargs.Parameter && ((DetailProduit)((DialogHost)sender).DialogContent).AAjouteDansCommande)
                GererRetourApresAjout();
    }

    /// <summary>
    /// The tarif is saved only if it has an id. The grid is reloaded after any confirmation.
    /// </summary>
    private void SurFermetureModifierTarif(object sender, DialogClosingEventArgs eventargs)
    {
        if ((bool)eventargs.Parameter)
        {
            var control = (DetailProduit)((DialogHost)sender).DialogContent;
            if (!string.IsNullOrEmpty(control.DetailTarif.TarifId))
            {
                Globals.Api.ModifierTarif(control.DetailTarif);
            }
            RemplirGrille(true);
            if (((DetailProduit)((DialogHost)sender).DialogContent).AAjouteDansCommande)
                GererRetourApresAjout();
        }
    }

    /// <summary>
    /// Saves the order after any add. Focus returns to the filter box at ContextIdle, once the
    /// pending dialog and layout work has run, so the user can type the next search at once.
    /// </summary>
    private void GererRetourApresAjout()
    {
        Outils.SauverCommandeEnCours();
            Dispatcher.BeginInvoke(new Action(() =>
            {

                TextBoxFilter.Focus();
            }), DispatcherPriority.ContextIdle);
        }

    /// <summary>
    /// Clears format conditions, columns, bands and the data before loading, so nothing from the
    /// previous family is left. The "-3" and "-4" views use their own sources, "-1" uses the dated
    /// mercuriale, and any other id is loaded as a stored selection. Setting ItemsSource
    /// regenerates the columns, and grdMercuriale_AutoGeneratedColumns then builds the bands.
    /// </summary>
    private void RemplirGrille(FamilleOuGamme famille, string selectionId, bool garderPosition = false)
    {
        // In chrono mode the stopwatch is read only at ApplicationIdle. The time shown therefore
        // includes the grid's rendering, not just the data load.
        if (Globals.ModeChrono)
        {
            var stopwatch = Stopwatch.StartNew();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                AfficherTermine(stopwatch.ElapsedMilliseconds, famille.Nom);
            }), DispatcherPriority.ApplicationIdle);
        }

        using (new WaitCursor())
        {
            ClearFormatConditions(TlwMercuriale);
            grdMercuriale.Columns.Clear();
            grdMercuriale.Bands.Clear();
            grdMercuriale.ItemsSource = null;
            DonneesMercuriale = null;

            if (!EstUnSelectionId(selectionId))
            {
                if (EstSurProduitClient)
                    DonneesMercuriale = Globals.Api.ObtenirMercurialeClient(famille, Globals.EtablissementChoisi.EtablissementId, false);
                else if (EstSurLocal)
                    DonneesMercuriale = Globals.Api.ObtenirMercurialeLocale(famille, Globals.EtablissementChoisi.EtablissementId, DateMercuriale);
                else
                    DonneesMercuriale = Globals.Api.ObtenirMercuriale(famille, Globals.EtablissementChoisi.EtablissementId, DateMercuriale, false);
            }
            else
            {
                DonneesMercuriale = Globals.Api.ObtenirMercurialePourSelection(Globals.EtablissementChoisi.EtablissementId, DateMercuriale, selectionId, false);
            }

            // Supplier groups start at column 4 and take 3 columns each. The tarif is the third,
            // at index +2. With 3 suppliers the loop visits 4, 7 and 10 and highlights columns 6,
            // 9 and 12.
            for (var indiceColonne = 4; indiceColonne < 4 + NbFournisseurs * 3; indiceColonne += 3)
            {
                AddFormatCondition(TlwMercuriale, DonneesMercuriale.DataMercuriale.Columns[indiceColonne + 2].ToString());
            }

            grdMercuriale.ItemsSource = DataMercuriale;
            // The checkbox selector, and so adding checked rows, is offered only on families.
            TlwMercuriale.ShowCheckBoxSelectorColumn = !FamilleSelectionnee.EstGamme;
        }
    }

    /// <summary>
    /// Reloads with the current family and selection. SelectionChoisie must be set.
    /// </summary>
    private void RemplirGrille(bool garderPosition)
    {
        RemplirGrille(FamilleSelectionnee, SelectionChoisie.SelectionId, garderPosition);
    }

    /// <summary>
    /// Converts milliseconds to seconds with four decimals: 1234 ms is shown as 1.2340 seconds.
    /// </summary>
    private void AfficherTermine(long stopwatchElapsedMilliseconds, string nomFamille)
    {
        var message = string.Format("{0} affichée en {1:0.0000} secondes", nomFamille, (decimal)stopwatchElapsedMilliseconds / 1000m);
        AppNotificationService.CreatePredefinedNotification("Mode Chrono : " + message, message, message, null).ShowAsync();
    }

    /// <summary>
    /// True for any id other than "-1", "-3" and "-4", including "-2". RemplirGrille loads such ids
    /// as stored selections.
    /// </summary>
    private bool EstUnSelectionId(string selectionId)
    {
        return selectionId != "-1" && selectionId != SelectionIdLocal && selectionId != SelectionIdMesProduits;
    }

    /// <summary>
    /// Bands are built only when data is bound, not when the columns are cleared with no source.
    /// </summary>
    private void grdMercuriale_AutoGeneratedColumns(object sender, RoutedEventArgs e)
    {
        if (grdMercuriale.ItemsSource != null)
            SetUpColumnsAndBands(grdMercuriale);
    }

    /// <summary>
    /// Recomputes how many columns per supplier fit, once a mercuriale is loaded.
    /// </summary>
    private void grdMercuriale_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (VueMercuriale != null)
            AfficherColonnesFournisseurs();
    }

    /// <summary>
    /// Handles a click on a grid cell. A click in the "Sélection" column cascades the check to the
    /// rows below (see SelectionAutoCategories). The action is Add when the clicked row is now
    /// selected and Remove otherwise. Any other cell opens the tarif or product dialog for product
    /// rows only.
    /// </summary>
    private void TlwMercuriale_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ProduitMinimum produit = null;
        var hitInfo = ((TableView)grdMercuriale.View).CalcHitInfo(e.OriginalSource as DependencyObject);
        if (!hitInfo.InRowCell)
            return;

        if (hitInfo.Column.HeaderCaption.ToString() == "Sélection")
        {
            SelectionAutoCategories(grdMercuriale.GetListIndexByRowHandle(hitInfo.RowHandle),
                grdMercuriale.GetSelectedRowHandles().Any(x => x == hitInfo.RowHandle) ? CollectionChangeAction.Add : CollectionChangeAction.Remove);
            return;
        }

        int indiceFournisseur;
        var tarifId = ObtenirTarifClique(grdMercuriale, e, ref produit, out indiceFournisseur);
        if (produit == null || produit.Hierarchie != EHierarchieProduit.Produit)
            return;

        // The tarif id "-2" gets an information message in place of a dialog.
        if (tarifId == "-2")
        {
            Outils.OuvrirMessageBox("Ce fournisseur ne répond pas à la famille de ce produit !", null, MessageBoxButton.OK, EnumTypeDialog.Info, null);
            return;
        }

        // With a tarif, a hors-marché or local product opens for editing and any other product
        // opens read-only. With no tarif, a supplier cell of a hors-marché or local product opens
        // tarif creation, if the user has the matching rights. A click outside any supplier column
        // opens the product dialog.
        if (tarifId != null || (indiceFournisseur >= 0 && (produit.EstProduitClient || produit.EstProduitLocal)))
        {
            var detailProduit = new DetailProduit(!produit.EstProduitClient && !produit.EstProduitLocal, CommandeDetaillee, EstAjoutableDansCommande);
            if (tarifId != null)
            {
                if (produit.EstProduitClient || produit.EstProduitLocal)
                {
                    var detailOffre = Globals.Api.ObtenirDetailOffre(tarifId);
                    detailProduit.PreparerPourModifier(detailOffre, produit);
                    Globals.OuvrirDialogue(detailProduit, SurFermetureModifierTarif);
                }
                else if (produit.Hierarchie == EHierarchieProduit.Produit)
                {
                    detailProduit.PreparerPourOuvrirSimple(tarifId, produit, Globals.EtablissementChoisi.EtablissementId);
                    Globals.OuvrirDialogue(detailProduit, SurFermetureAfficherTarif);
                }
            }
            else if ((produit.EstProduitClient && PeutHorsMarche) || (produit.EstProduitLocal && PeutFournisseursLocaux))
            {
                var donneesProduit = VueMercuriale.LigneProduits.First(x => MercurialeHelper.ObtenirProduitId(x) == produit.Id);
                OuvrirTarifPourCreation(indiceFournisseur, donneesProduit, produit);
            }
        }
        else
        {
            // From this dialog a product can be added to the order only when today's date is
            // shown.
            var detailProduitSansFournisseur = new DetailProduitSansFournisseur(!produit.EstProduitClient && !produit.EstProduitLocal, CommandeDetaillee,
                DateMercuriale.Date == DateTime.Now.Date && produit.Hierarchie == EHierarchieProduit.Produit);
            detailProduitSansFournisseur.PreparePourOuvrir(produit, produit.EstProduitClient, FamilleSelectionnee.EstGamme);
            Globals.OuvrirDialogue(detailProduitSansFournisseur, SurFermetureAffichageProduitSansFour);
        }
    }

    /// <summary>
    /// Keeps the appearance coming from the format conditions as the cell's result, so the
    /// best-price highlight is what the cell shows.
    /// </summary>
    private void TlwMercuriale_CustomCellAppearance(object sender, CustomCellAppearanceEventArgs e)
    {
        e.Result = e.ConditionalValue;
        e.Handled = true;
    }

    private void BtnReorganiser_Click(object sender, RoutedEventArgs e)
    {
        // Opens the reorder dialog on the loaded mercuriale. A confirmed close reloads the grid.
        Globals.OuvrirDialogue(new OrdreMercurialeClient(VueMercuriale), FermetureReorganisation);
    }

    private void FermetureReorganisation(object sender, DialogClosingEventArgs eventargs)
    {
        if ((bool)eventargs.Parameter)
            RemplirGrille(false);
    }

    /// <summary>
    /// Stores the current header width of grid column 1 under the current family's id and saves the
    /// settings. Nothing is saved when the grid has fewer than two columns, as during a reload.
    /// Widths stored for ranges are never read back by SetUpColumnsAndBands.
    /// </summary>
    public void SauverLargeurDesignation()
    {
        if (grdMercuriale.Columns.Count > 1)
        {
            Parametres.LargeursDesignations[FamilleSelectionnee.Id] = grdMercuriale.Columns[1].ActualHeaderWidth;
            Parametres.Sauver();
        }
    }

    #endregion

    #region Selection

    /// <summary>
    /// Builds the list shown for the current family. Stored selections of other users get
    /// UtilisateurId 0, so PeutModifierSelection refuses them. The reserved entries are then
    /// inserted in front. For a principal user on a family the list is: full mercuriale,
    /// hors-marché, local suppliers if allowed, "create a selection", then the stored selections.
    /// </summary>
    private void DefinirListeSelection()
    {
            List<VueSelection> selections = Globals.Api.ObtenirSelections(FamilleSelectionnee.Id).ToList();

            foreach (var selection in selections.Where(x => x.UtilisateurId != Globals.CurrentUser.Id))
            {
                selection.UtilisateurId = 0;
            }

            selections.Insert(0, new VueSelection("-1", "Mercuriale complète", -1));

            if (PeutHorsMarche)
                selections.Insert(1, new VueSelection(SelectionIdMesProduits, "Produits Hors Marché", -1));
            else
                selections.Insert(1, new VueSelection(SelectionIdMesProduits, "Produits Hors Marché", 0));

            int indice = 2;
            if (PeutFournisseursLocaux)
                selections.Insert(indice++, new VueSelection(SelectionIdLocal, "Fournisseurs Locaux", 1));

            if (Globals.CurrentUser.EstUtilisateurPrincipal || Globals.CurrentUser.UtilisateurMercudyn.ASousCompteSelections)
            {
                if (!FamilleSelectionnee.EstGamme)
                    selections.Insert(indice++, new VueSelection("-2", "Créer une sélection", 1));
            }

        // The flag stops ChangementSelection from reloading the grid while the bound list is
        // replaced.
        RafraichissementListeSelection = true;
            Selections = selections;
        RafraichissementListeSelection = false;
    }

    /// <summary>
    /// Rebuilds the list and selects the entry with the given id. First throws if that id is not in
    /// the rebuilt list.
    /// </summary>
    private void ReinitialiserEtAfficherSelection(string selectionId)
    {
        DefinirListeSelection();
        SelectionChoisie = Selections.First(x => x.SelectionId == selectionId);
    }
    #endregion

        #region menu

        private void BtnCreerProduits_Click(object sender, RoutedEventArgs e)
        {
            OuvrirFenetreProduit(EHierarchieProduit.Produit);
        }

        /// <summary>
        /// The product dialog is opened with no order and no adding, for creation in the current
        /// family or range.
        /// </summary>
        private void OuvrirFenetreProduit(EHierarchieProduit hierarchie)
        {

            var detailPorduitControl = new DetailProduitSansFournisseur(false, null, false);
            detailPorduitControl.PreparePourCreerProduit(FamilleSelectionnee.Id, FamilleSelectionnee.EstGamme, hierarchie);
            Globals.OuvrirDialogue(detailPorduitControl, SurFermetureCreationProduit);
        }


        /// <summary>
        /// A product is created only on the hors-marché or local view; on other views the confirmed
        /// dialog creates nothing. UC and VAT are copied only for product rows, not for headings.
        /// The chosen ranges are assigned to the new id and the grid is reloaded.
        /// </summary>
        private void SurFermetureCreationProduit(object sender, DialogClosingEventArgs eventargs)
        {
            if ((bool)eventargs.Parameter)
            {
                var control = (DetailProduitSansFournisseur)((DialogHost)sender).DialogContent;

                if (control.ProduitACreer)
                {
                    ProduitMinimum produit = null;
                    if (SelectionChoisie.SelectionId == SelectionIdMesProduits)
                    {
                        produit = new ProduitClient(control.Produit.FamilleId, Globals.CurrentUser.Id, control.Produit.Hierarchie);
                    }
                    else if (SelectionChoisie.SelectionId == SelectionIdLocal)
                    {
                        produit = new ProduitLocal(control.Produit.FamilleId, Globals.CurrentUser.Id, control.Produit.Hierarchie);
                    }
                    if (produit != null)
                    {
                        produit.Designation = control.Produit.Designation;
                        if (control.Produit.Hierarchie == EHierarchieProduit.Produit)
                        {
                            produit.UC = control.Produit.UC;
                            produit.TauxTVA = control.Produit.TauxTVA;
                        }

                        var id = "";
                        if (produit is ProduitLocal produitLocal) id = Globals.Api.AjouterProduitLocal(produitLocal);
                        else if (produit is ProduitClient produitClient)id = Globals.Api.AjouterProduitHorsMarche(produitClient);
                        Globals.Api.AffecterGammesDansProduit(id, control.GammesSelectionnees.Cast<Gamme>().Select(x => x.Id).ToList());
                        RemplirGrille(FamilleSelectionnee, SelectionChoisie.SelectionId, true);
                    }
                }
            }
        }

        private void BtnCreerFournisseurLocal_Click(object sender, RoutedEventArgs e)
        {
            Globals.OuvrirDialogue(new FournisseurLocalControl(), SurFermetureCreationFournisseurLocal);
        }

        /// <summary>
        /// A new local supplier adds a column group, so the grid is rebuilt.
        /// </summary>
        private void SurFermetureCreationFournisseurLocal(object sender, DialogClosingEventArgs eventargs)
        {
            if ((bool)eventargs.Parameter)
                RemplirGrille(FamilleSelectionnee, SelectionChoisie.SelectionId);
        }

        /// <summary>
        /// Bin column (added in SetUpColumnsAndBands): after a confirmation, deletes the row's
        /// hors-marché product on "-3" or local product on "-4", or takes the product out of the
        /// user's own selection, and reloads the grid as after the other product changes. A
        /// refused hors-marché deletion is reported and nothing is reloaded.
        /// </summary>
        private void BoutonEffacer_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in the column's cell template: its data context is the grid cell,
            // whose row is the DataRowView of the line.
            var cellule = (sender as FrameworkElement)?.DataContext;
            // Accepts either a cell data context holding the row or a DataRowView directly.
            // Anything else ends the click with no action.
            var ligne = (cellule as GridCellData)?.RowData?.Row as DataRowView ?? cellule as DataRowView;
            if (ligne == null)
                return;

            var produitId = Convert.ToString(ligne["Id"]);
            var designation = Convert.ToString(ligne["Désignation"]);
            // The question, and so the action, depends on the view. On any other view the click
            // does nothing.
            string question;
            if (EstSurProduitClient)
                question = $"Voulez-vous supprimer le produit hors marché \"{designation}\" ?";
            else if (EstSurLocal)
                question = $"Voulez-vous supprimer le produit local \"{designation}\" ?";
            else if (PeutModifierSelection())
                question = $"Voulez-vous retirer \"{designation}\" de la sélection \"{SelectionChoisie.Nom}\" ?";
            else
                return;

            // The deletion runs only after a Yes, inside the dialog callback.
            Outils.OuvrirMessageBox(question, null, MessageBoxButton.YesNo, EnumTypeDialog.Danger, result =>
            {
                if (result != MessageBoxResult.Yes)
                    return;

                using (new WaitCursor())
                {
                    if (EstSurProduitClient)
                    {
                        var retour = Globals.Api.SupprimerProduitclient(produitId);
                        if (retour.AUneErreur)
                        {
                            Outils.OuvrirMessageBoxWindows(retour.Erreur.Message, "Erreur lors de la suppression du produit", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else if (EstSurLocal)
                    {
                        Globals.Api.SupprimerProduitLocal(produitId);
                    }
                    else
                    {
                        // A product left out of the selection's list is removed from it on update.
                        var selection = Globals.Api.ObtenirSelection(SelectionChoisie.SelectionId);
                        selection.Produits.RemoveAll(x => x.ProduitId == produitId);
                        Globals.Api.MajSelection(selection);
                    }
                    RemplirGrille(true);
                }
            });
        }

        #endregion

        /// <summary>
        /// Rebuilds the ticket's view model from the current order on every call and resets the
        /// ticket column to 300 px. The title notice and the button icon follow the order's basket
        /// state.
        /// </summary>
        private void InitialiserTicketCommande()
        {
            TicketCommande.DataContext = TicketCommandeViewModel.Creer(CommandeDetaillee);
            colRappelCommande.Width = new GridLength(300);
            OnPropertyChanged("TitreCommande");
            if (CommandeDetaillee.EstPanier)
                IconCommande = "Save";
            else
                IconCommande = "Eye";

        }

        /// <summary>
        /// Keeps the family already chosen when the page is loaded again, and falls back to the
        /// first family otherwise. The assignment waits for ContextIdle, after the pending loading
        /// work, so the family combobox reacts once the page is ready. Familles.First throws if the
        /// list is empty.
        /// </summary>
        private void MercudynPage_Loaded_1(object sender, RoutedEventArgs e)
    {
            var famille = FamilleSelectionnee ?? Familles.First();
            Dispatcher.BeginInvoke(new Action(() =>
        {

            FamilleSelectionnee = famille;

        }), DispatcherPriority.ContextIdle);

        PositionnerTooltip();
        }

        private void MercudynPage_Unloaded(object sender, RoutedEventArgs e)
        {
            FermerInfobullePanier();
        }

        private void MercudynPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionnerTooltip();
        }

        /// <summary>
        /// Acts only while the help timer runs: it moves the balloon next to the basket button and
        /// shows it if hidden.
        /// </summary>
        public void PositionnerTooltip()
        {
            if (_timer.IsEnabled)
            {
                _balloon.Positionner(btnAfficherPanier);
                if (!_balloon.IsVisible)
                    _balloon.Show();
            }
        }

    #region UI

    /// <summary>
    /// Returns true when the API saved the product. An error is shown to the user and false is
    /// returned.
    /// </summary>
    private bool ModifierInfoProduits(ProduitMinimum produit)
    {
        var retour = Globals.Api.ModifierProduit(produit);

        if (retour.AUneErreur)
        {
                Outils.OuvrirMessageBoxWindows(retour.Erreur.Message, "Erreur lors de la modification du produit", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return !retour.AUneErreur;
    }

    /// <summary>
    /// Fetches the product for a row by its Id column, with one API call per row.
    /// </summary>
    private ProduitMinimum ObtenirProduitFromDataRowView(DataRowView rowData)
    {
        return Globals.Api.ObtenirProduitMinimum(Convert.ToString(rowData["Id"]));
    }

    /// <summary>
    /// Escape clears the filter. The TextBox change then clears the grid filter through
    /// FiltreDesignation.
    /// </summary>
    private void TextBoxFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.IsKeyDown(Key.Escape))
            TextBoxFilter.Clear();
    }

    private void TextBoxFilter_GotFocus(object sender, RoutedEventArgs e)
    {
        (sender as TextBox).SelectAll();
    }

    /// <summary>
    /// Each call opens the order list flyout when it is closed and closes it when it is open.
    /// </summary>
    private void OuvrirChangementCommande(object sender, RoutedEventArgs e)
    {
        var flyout = Globals.FenetrePrincipale.FlyOutDroite;
        flyout.Header = "Liste des commandes";
        flyout.IsOpen = !flyout.IsOpen;
    }

    /// <summary>
    /// Clears the order only after a Yes, then rebuilds the ticket so it shows the empty order.
    /// </summary>
    private void btnViderPanier_Click(object sender, RoutedEventArgs e)
    {
        Outils.OuvrirMessageBox("Voulez-vous vider le panier ?", null, MessageBoxButton.YesNo, EnumTypeDialog.Danger, result =>
        {
            if (result == MessageBoxResult.Yes)
            {
                CommandeDetaillee.Vider();
                InitialiserTicketCommande();
                OnPropertyChanged("PanierNonVide");
            }
        });
    }

    private void btnAfficherPanier_Click(object sender, RoutedEventArgs e)
    {
        FermerInfobullePanier();
        if (PanierEstOuvert)
            FermerPanier();
        else
            OuvrirPanier();
    }

    public void OuvrirPanier()
    {
        PanierEstOuvert = true;
        Fleche = "ArrowRight";
        ColSpanMercuriale = "1";
        OnPropertyChanged("ToolTipBoutonAfficherCommande");
    }

    public void FermerPanier()
    {
        PanierEstOuvert = false;
        Fleche = "ArrowLeft";
        ColSpanMercuriale = "2";
        OnPropertyChanged("ToolTipBoutonAfficherCommande");
    }
    #endregion

    #region évènements
    /// <summary>
    /// Messages about other orders are ignored. A message for this order replaces it and refreshes
    /// the ticket.
    /// </summary>
    private void OnCommandeModifiee(EntiteMessage<VueCommandeDetaillee> message)
    {
        if (message.Entite != null && message.Entite.CommandeId == CommandeDetaillee.CommandeId)
        {
            CommandeDetaillee = message.Entite;
            InitialiserTicketCommande();
            OnPropertyChanged("PanierNonVide");
        }
    }
    #endregion


        /// <summary>
        /// A null selection is treated as "-1". The "-2" entry opens the dialog for creating a
        /// selection instead of loading data. Other ids reload the grid unless the list is being
        /// rebuilt.
        /// </summary>
        private void ChangementSelection(object sender, SelectionChangedEventArgs e)
        {
            var selectionId = SelectionChoisie?.SelectionId ?? "-1";
            if (selectionId == "-2")
            {
                Globals.OuvrirDialogue(new GestionSelection(FamilleSelectionnee), SurFermetureCreationSelection);
            }
            else
            {
                if (!RafraichissementListeSelection)
                    RemplirGrille(FamilleSelectionnee, selectionId);
            }
        }

        /// <summary>
        /// The dialog returns the new selection's id. A non-empty id clears the filter and shows
        /// that selection. A cancel puts the combobox back on its first entry (full mercuriale).
        /// </summary>
        private void SurFermetureCreationSelection(object sender, DialogClosingEventArgs eventargs)
    {
        var id = (string)eventargs.Parameter;
        if (!string.IsNullOrEmpty(id))
        {
            // on applique pas le filtre designation sinon le changement de sélection fait trop de bruit et est pénible.
            FiltreDesignation = null;
            ReinitialiserEtAfficherSelection(id);
        }
        else
            CboChoixSelection.SelectedIndex = 0;
    }

    /// <summary>
    /// After a Yes, the selection is deleted and the list is rebuilt on the full mercuriale.
    /// </summary>
    private void EffacerSelection(object sender, ExecutedRoutedEventArgs e)
    {
        Outils.OuvrirMessageBox($"Voulez-vous supprimer la sélection \"{SelectionChoisie.Nom}\" ?", null,
            MessageBoxButton.YesNo, EnumTypeDialog.Danger, result =>
            {
                if (result == MessageBoxResult.Yes)
                {
                    Globals.Api.SupprimerSelection(SelectionChoisie.SelectionId);
                    ReinitialiserEtAfficherSelection("-1");
                }
            });
    }
    /// <summary>
    /// Fetches the full selection so the dialog can edit it. On a confirmed close, the list is
    /// rebuilt and the same selection shown again.
    /// </summary>
    private void OuvrirSelection(object sender, ExecutedRoutedEventArgs e)
    {
            var selection = Globals.Api.ObtenirSelection(SelectionChoisie.SelectionId);
        Globals.OuvrirDialogue(new GestionSelection(selection, FamilleSelectionnee), SurFermetureModifSelection);
    }

    private void SurFermetureModifSelection(object sender, DialogClosingEventArgs eventargs)
    {
        var id = (string)eventargs.Parameter;
        if (!string.IsNullOrEmpty(id))
            ReinitialiserEtAfficherSelection(SelectionChoisie.SelectionId);
    }

    /// <summary>
    /// True only for a stored selection owned by the current user. Reserved ids start with "-", and
    /// other users' selections had UtilisateurId reset to 0 by DefinirListeSelection.
    /// </summary>
    private bool PeutModifierSelection()
    {
        if (SelectionChoisie != null)
            return !SelectionChoisie.SelectionId.StartsWith("-") && SelectionChoisie.UtilisateurId == Globals.CurrentUser.Id;
        return false;
    }

    /// <summary>
    /// The delete and open commands are enabled by the same ownership rule.
    /// </summary>
    private void PeutEffacerSelection(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = PeutModifierSelection();
    }

    private void PeutOuvrirSelection(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = PeutModifierSelection();
    }

        /// <summary>
        /// Export Mercuriale en Papier
        /// </summary>
        private void PopupExportMercurialePapier(object sender, ItemClickEventArgs e)
        {
            // Writes the paper mercuriale returned by the API to a temporary file and opens it
            // with its associated program. A null stream means there is nothing to export. Any
            // exception is shown to the user and written to the console.
            try
            {
                var stream = Globals.Api.ExporterMercuPapier(Globals.EtablissementChoisi.EtablissementId, DateMercuriale);
                if (stream == null)
                {
                    Outils.OuvrirMessageBox("Meruriale papier vide, aucun export n'a été réalisé !",
                        "Export impossible !", MessageBoxButton.OK, EnumTypeDialog.Info, null);
                    return;
                }

                using (new WaitCursor())
                {
                    var nomFichier = GenerateurExcel.ObtenirNom("Mercuriale" + Outils.ObtenirMercurialeParPassword() + "-",
                        Globals.ParametresStandard.CheminTemporaireDocuments, false);

                    // The file is closed before Process.Start so the opening program can read it
                    // fully.
                    var fileStream = new FileStream(nomFichier, FileMode.Create);
                    stream.CopyTo(fileStream);
                    fileStream.Close();
                    System.Diagnostics.Process.Start(nomFichier);
                }
            }
            catch (Exception erreur)
            {
                MessageBox.Show(erreur.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                Console.WriteLine(erreur);
            }

        }

        /// <summary>
        /// Export Mercuriale Excel Actuelle
        /// </summary>
        private void PopupExportExcel(object sender, ItemClickEventArgs e)
	    {
            // The name uses the day of the month, a 12-hour hour, minutes and seconds, with an
            // .xls extension, in the temporary documents folder.
            var fileName = Path.Combine(Globals.ParametresStandard.CheminTemporaireDocuments,
                "Mercu-export" + DateTime.Now.ToString("ddhhmmss") + ".xls");

            // WYSIWYG exports the grid as displayed. Best-fitting with PrintAutoWidth off makes
            // the file keep each column's fitted width instead of stretching columns to the page.
            ExportSettings.DefaultExportType = ExportType.WYSIWYG;
            TlwMercuriale.PrintAutoWidth = false;
            TlwMercuriale.BestFitColumns();
            TlwMercuriale.ExportToXls(fileName);

            Process.Start(fileName);
        }

        /// <summary>
        /// Family-wide exports are offered on the full and hors-marché views. Selection exports are
        /// offered only on stored selections. ExportTouteFamille relies on this, since it loads
        /// data only for "-1" and "-3".
        /// </summary>
        private void RafraichirItemMenu()
        {
            PopExportTouteFamilleExcel.IsVisible = !EstSurSelection && SelectionChoisie.SelectionId != SelectionIdLocal;
            PopExportTouteFamillePDF.IsVisible = PopExportTouteFamilleExcel.IsVisible;
            PopExportTouteSelectionExcel.IsVisible = EstSurSelection;
            PopExportTouteSelectionPDF.IsVisible = EstSurSelection;
            PopExportTouteSelectionNomExcel.IsVisible = EstSurSelection;
            PopExportTouteSelectionNomPDF.IsVisible = EstSurSelection;
        }
		private void PopupExportTouteFamilleExcel(object sender, ItemClickEventArgs e)
        {
            Process.Start(ExportTouteFamille());
        }
		/// <summary>
		/// Builds the Excel workbook first, then loads it and saves all of it as a PDF next to it
		/// with the same name, then opens the PDF.
		/// </summary>
		private void PopupExportTouteFamillePDF(object sender, ItemClickEventArgs e)
		{
            var chemin = ExportTouteFamille(true);
            ExcelFile ef = ExcelFile.Load(chemin);

            var chemin2 = Path.ChangeExtension(chemin, "pdf");

            PdfSaveOptions options = new PdfSaveOptions() { SelectionType = SelectionType.EntireFile };
            ef.Save(chemin2, options);
            Process.Start(chemin2);
        }
        /// <summary>
        /// Appends one sheet for a mercuriale. Sheet names are cut to 31 characters, the Excel
        /// limit. When the cut name already exists, the name is cut to 29 and " 2" is added. Two
        /// families both named with a 35-character name give a first sheet of 31 characters and a
        /// second of 29 characters plus " 2". The sheet name is also written at B1.
        /// </summary>
        private ExcelFile Exporter(ExcelFile ef, VueMercuriale mercu, string nomOnglet)
        {
            if (ef.Worksheets.Where(x => x.Name == (nomOnglet.Length > 31 ? nomOnglet.Substring(0, 31) : nomOnglet)).Count() > 0)
            {
                if (nomOnglet.Length > 29)
                {
                    nomOnglet = nomOnglet.Substring(0, 29);
                }
                nomOnglet = nomOnglet + " 2";
            }
            if (nomOnglet.Length > 31)
            {
                nomOnglet = nomOnglet.Substring(0, 31);
            }

            var ws = ef.Worksheets.Add(nomOnglet);

            ws.Cells[0, 1].Value = nomOnglet;

            // Layout: row 0 holds the supplier names from column 3 on, each merged over 3 columns.
            // Row 1 holds the headers. Products start at row 2.
            int ligne = 0;
            int col = 3;

            // set the column for the supplier
            // first row
            // have to merge 3 col for the supplier name
            foreach (string fournisseur in mercu.Fournisseurs)
            {
                ws.Cells.GetSubrangeAbsolute(ligne, col, ligne, col + 3 - 1).Merged = true;
                ws.Cells[ligne, col].Value = fournisseur;
                ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                col = col + 3;
            }
            // With 2 suppliers, col ends at 9, so col_max is 8: the last Tarif column.
            ligne++;

            // update the max coll
            var col_max = col - 1;

            // second row
            // others col
            col = 0;
            ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
            ws.Cells[ligne, col++].Value = "ID";
            ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
            ws.Cells[ligne, col++].Value = "Désignation";
            ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
            ws.Cells[ligne, col++].Value = "UC";
            // Each supplier gets Marque, Référence and Tarif headers, matching the three merged
            // columns above.
            for (int i = 0; i < mercu.NbFournisseurs; i++)
            {
                ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                ws.Cells[ligne, col++].Value = "Marque";
                ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                ws.Cells[ligne, col++].Value = "Référence";
                ws.Cells[ligne, col].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                ws.Cells[ligne, col++].Value = "Tarif";
            }
            // background first row and 2 first col
            ws.Cells.GetSubrangeAbsolute(0, 0, 1, col_max).Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromArgb(250, 250, 250), SpreadsheetColor.FromArgb(250, 250, 250));

            // Data rows start at row 2. The ID column is hidden but kept in the file.
            ligne++;

            // hide id
            ws.Columns[0].Hidden = true;

            // next rows
            foreach (List<string> produit in mercu.LigneProduits)
            {
                col = 0;

                ws.Cells[ligne, col++].Value = MercurialeHelper.ObtenirProduitId(produit);
                ws.Cells[ligne, col++].Value = MercurialeHelper.ObtenirDesignation(produit);
                ws.Cells[ligne, col++].Value = MercurialeHelper.ObtenirUC(produit);

                for (int i = 0; i < mercu.NbFournisseurs; i++)
                {
                    ws.Cells[ligne, col++].Value = MercurialeHelper.ObtenirMarque(produit, i, mercu.NbColParFournisseur);
                    ws.Cells[ligne, col++].Value = MercurialeHelper.ObtenirReference(produit, i, mercu.NbColParFournisseur);
                    // highlight dark green for the cel containing the lowest price
                    if (MercurialeHelper.ObtenirPrixVente(produit, i, mercu.NbColParFournisseur) == MercurialeHelper.ObtenirMeilleurPrix(produit, mercu) && MercurialeHelper.ObtenirMeilleurPrix(produit, mercu) != 0)
                    {
                        ws.Cells[ligne, col].Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromName(ColorName.DarkGreen), SpreadsheetColor.FromName(ColorName.DarkGreen));
                        ws.Cells[ligne, col].Style.Font.Color = SpreadsheetColor.FromName(ColorName.White);
                    }
                    if (MercurialeHelper.ObtenirPrixVente(produit, i, mercu.NbColParFournisseur) != 0)
                    {
                        ws.Cells[ligne, col++].Value = CalculsHelper.ArrondiVELTAVIK(MercurialeHelper.ObtenirPrixVente(produit, i, mercu.NbColParFournisseur));
                    }
                    else
                    {
                        col++;
                    }
                }

                // highlight lines of categories and sections
                var hierarchie = MercurialeHelper.ObtenirHierarchieProduit(produit);
                // Heading rows take a fill across every column up to col_max: light blue for
                // sub-categories and light grey for categories. They get one outline border and
                // skip the per-cell borders that product rows receive.
                if (hierarchie == EHierarchieProduit.SousCategorie)
                {
                    // highlight light blue for section
                    ws.Cells.GetSubrangeAbsolute(ligne, 0, ligne, col_max).Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromArgb(135, 206, 250), SpreadsheetColor.FromArgb(135, 206, 250));
                    ws.Cells.GetSubrangeAbsolute(ligne, 0, ligne, col_max).Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                    ligne++;
                    continue;

                }
                if (hierarchie == EHierarchieProduit.Categorie)
                {
                    // highlight light grey for category
                    ws.Cells.GetSubrangeAbsolute(ligne, 0, ligne, col_max).Style.FillPattern.SetPattern(FillPatternStyle.Solid, SpreadsheetColor.FromArgb(211, 211, 211), SpreadsheetColor.FromArgb(211, 211, 211));
                    ws.Cells.GetSubrangeAbsolute(ligne, 0, ligne, col_max).Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                    ligne++;
                    continue;
                }

                for (int e = 0; e <= col_max; e++)
                {
                    ws.Cells[ligne, e].Style.Borders.SetBorders(MultipleBorders.Outside, SpreadsheetColor.FromName(ColorName.Black), LineStyle.Thin);
                }

                ligne++;
            }

            // fit the size of the row with the largest content, for each coll
            for (int i = 0; i <= 4 + (3 * (mercu.NbFournisseurs - 1)); i++)
            {
                ws.Columns[i].AutoFit();
            }
            return ef;
        }

        /// <summary>
        /// Builds one sheet per family and range of the establishment that has lines. The full
        /// mercuriale is used on "-1" and the hors-marché products on "-3". Every sheet is then set
        /// to landscape, one page wide, with fixed margins, and the workbook is saved to a
        /// temporary name that is returned.
        /// </summary>
        private string ExportTouteFamille(bool exportPDF = false)
        {
            var fileName = Path.Combine(Globals.ParametresStandard.CheminTemporaireDocuments,
                "Mercu-export" + DateTime.Now.ToString("ddhhmmss") + ".xls");

            GenerateurExcel.ReglerLicenseGemBox();

            ExcelFile ef = new ExcelFile();

            foreach (var familleToutePage in Globals.Api.ObtenirFamillesEtGammesPourEtab(Globals.EtablissementChoisi.EtablissementId))
            {
                #region Pour chaque famille
                VueMercuriale mercu = null;
                if (SelectionChoisie.SelectionId == "-1") // mercu complete
                {
                    mercu = Globals.Api.ObtenirMercuriale(familleToutePage, Globals.EtablissementChoisi.EtablissementId, DateMercuriale, false).VueMercuriale;
                }
                else if (SelectionChoisie.SelectionId == SelectionIdMesProduits) // produit hors marche
                {
                    mercu = Globals.Api.ObtenirMercurialeClient(familleToutePage, Globals.EtablissementChoisi.EtablissementId, false).VueMercuriale;
                }
                // Families or ranges with no product lines get no sheet.
                if (mercu.LigneProduits.Count > 0)
                {
                    #region Mettre dans l'export
                    ef = Exporter(ef, mercu, familleToutePage.Nom);
                    #endregion
                }
                #endregion
            }
            foreach (var ws in ef.Worksheets)
            {
                ws.PrintOptions.Portrait = false;
                ws.PrintOptions.FitWorksheetWidthToPages = 1;
                ws.PrintOptions.BottomMargin = 1.91;
                ws.PrintOptions.TopMargin = 1.91;
                ws.PrintOptions.LeftMargin = 0.64;
                ws.PrintOptions.RightMargin = 0.64;
            }
            ef.Save(fileName);
            return fileName;
        }

		private void PopupExportTouteSelectionNomExcel(object sender, ItemClickEventArgs e)
		{
            var chemin = ExportTouteSelectionNom();
            if (!string.IsNullOrEmpty(chemin))
            {
                Process.Start(chemin);
            }
        }
		private void PopupExportTouteSelectionNomPDF(object sender, ItemClickEventArgs e)
		{
            var chemin = ExportTouteSelectionNom(true);
            if (!string.IsNullOrEmpty(chemin))
            {
                ExcelFile ef = ExcelFile.Load(chemin);

                var chemin2 = Path.ChangeExtension(chemin, "pdf");

                PdfSaveOptions options = new PdfSaveOptions() { SelectionType = SelectionType.EntireFile };
                ef.Save(chemin2, options);
                Process.Start(chemin2);
            }
        }

		private void PopupExportTouteSelectionExcel(object sender, ItemClickEventArgs e)
		{
            var chemin = ExportTouteSelection();
            if (!string.IsNullOrEmpty(chemin))
            {
                Process.Start(chemin);
            }
        }
		private void PopupExportTouteSelectionPDF(object sender, ItemClickEventArgs e)
		{
            var chemin = ExportTouteSelection(true);
            if (!string.IsNullOrEmpty(chemin))
            {
                ExcelFile ef = ExcelFile.Load(chemin);

                var chemin2 = Path.ChangeExtension(chemin, "pdf");

                PdfSaveOptions options = new PdfSaveOptions() { SelectionType = SelectionType.EntireFile };
                ef.Save(chemin2, options);
                Process.Start(chemin2);
            }
        }

        /// <summary>
        /// Export de toutes les sélections par familles
        /// </summary>
        /// <returns></returns>
        private string ExportTouteSelection(bool exportPDF = false)
        {
            // Builds one sheet per stored selection of every family, named family-selection, even
            // when the selection is empty. A family holding two selections with the same name
            // stops the export with a message. "" is then returned, and the callers open nothing.
            var fileName = Path.Combine(Globals.ParametresStandard.CheminTemporaireDocuments,
                "Mercu-export" + DateTime.Now.ToString("ddhhmmss") + ".xls");

            GenerateurExcel.ReglerLicenseGemBox();

            ExcelFile ef = new ExcelFile();

            foreach (var famille in Globals.Api.ObtenirFamilles())
            {
                #region Vérification: Pas 2 selection avec le même nom dans une mm famille
                // Duplicate names in one family would give the same sheet name. The selections are
                // fetched twice for this check.
                if (Globals.Api.ObtenirSelections(famille.FamilleId).Count() != Globals.Api.ObtenirSelections(famille.FamilleId).Select(x => x.Nom).Distinct().Count())
                {
                    System.Windows.MessageBox.Show("Il existe plusieurs sélections avec le même nom dans la famille " + famille.Nom + ". Veuillez renommer les sélections de manière à ce qu'elles aient toutes un nom différent, puis réextraire les sélections svp.", "Erreur");
                    return "";
                }
                #endregion
                #region Pour chaque sélection
                foreach (var selection in Globals.Api.ObtenirSelections(famille.FamilleId))
                {
                    var mercu = Globals.Api.ObtenirMercurialePourSelection(Globals.EtablissementChoisi.EtablissementId, DateMercuriale, selection.SelectionId, false).VueMercuriale;
                    ef = Exporter(ef, mercu, famille.Nom + "-" + selection.Nom);
                }
                #endregion
            }
            foreach (var ws in ef.Worksheets)
            {
                ws.PrintOptions.Portrait = false;
                ws.PrintOptions.FitWorksheetWidthToPages = 1;
                ws.PrintOptions.BottomMargin = 1.91;
                ws.PrintOptions.TopMargin = 1.91;
                ws.PrintOptions.LeftMargin = 0.64;
                ws.PrintOptions.RightMargin = 0.64;
            }
            ef.Save(fileName);
            return fileName;
        }

        /// <summary>
        /// Export d'une sélection choisie par la famille
        /// </summary>
        /// <returns></returns>
        private string ExportTouteSelectionNom(bool exportPDF = false)
        {
            // Same as ExportTouteSelection, but keeps only selections named like the current one.
            // A name shared by three families gives three sheets, one per family.
            var fileName = Path.Combine(Globals.ParametresStandard.CheminTemporaireDocuments,
                "Mercu-export" + DateTime.Now.ToString("ddhhmmss") + ".xls");

            GenerateurExcel.ReglerLicenseGemBox();

            ExcelFile ef = new ExcelFile();

            foreach (var famille in Globals.Api.ObtenirFamilles())
            {
                #region Vérification: Pas 2 selection avec le même nom dans une mm famille
                if (Globals.Api.ObtenirSelections(famille.FamilleId).Count() != Globals.Api.ObtenirSelections(famille.FamilleId).Select(x => x.Nom).Distinct().Count())
                {
                    System.Windows.MessageBox.Show("Il existe plusieurs sélections avec le même nom dans la famille " + famille.Nom + ". Veuillez renommer les sélections de manière à ce qu'elles aient toutes un nom différent, puis réextraire les sélections svp.", "Erreur");
                    return "";
                }
                #endregion
                #region Pour chaque sélection
                // The match is on the name, so same-named selections of other families are
                // exported too.
                foreach (var selection in Globals.Api.ObtenirSelections(famille.FamilleId).Where(x => x.Nom == SelectionChoisie.Nom))
                {
                    var mercu = Globals.Api.ObtenirMercurialePourSelection(Globals.EtablissementChoisi.EtablissementId, DateMercuriale, selection.SelectionId, false).VueMercuriale;
                    ef = Exporter(ef, mercu, famille.Nom + "-" + selection.Nom);
                }
                #endregion
            }
            foreach (var ws in ef.Worksheets)
            {
                ws.PrintOptions.Portrait = false;
                ws.PrintOptions.FitWorksheetWidthToPages = 1;
                ws.PrintOptions.BottomMargin = 1.91;
                ws.PrintOptions.TopMargin = 1.91;
                ws.PrintOptions.LeftMargin = 0.64;
                ws.PrintOptions.RightMargin = 0.64;
            }
            ef.Save(fileName);
            return fileName;
        }

        /// <summary>
        /// Checking a section or category row also checks every following row until the next row of
        /// the same hierarchy level or the next Categorie (top-level) row. Unchecking it unchecks them the same way. Checking a plain
        /// product row changes nothing else.
        /// </summary>
        private void SelectionAutoCategories(int indiceSelection, CollectionChangeAction action)
        {
            // Only section and category rows cascade. The hierarchy is read through the API for
            // each row visited.
            var hierarchie = ObtenirProduitFromDataRowView((DataRowView)grdMercuriale.GetRowByListIndex(indiceSelection)).Hierarchie;
            if (hierarchie == EHierarchieProduit.Produit)
                return;

            // The walk starts on the row just below the clicked one.
            indiceSelection = indiceSelection + 1;
            DataRowView ligne;
            // The walk stops at the end of the list, where GetRowByListIndex gives no DataRowView,
            // at the next row of the same level, or at the next Categorie row (the top level).
            while ((ligne = grdMercuriale.GetRowByListIndex(indiceSelection) as DataRowView) != null
                   && ObtenirProduitFromDataRowView(ligne).Hierarchie is var hierarchieLigne
                   && hierarchieLigne != hierarchie && hierarchieLigne != EHierarchieProduit.Categorie)
            {
                // Rows are selected or unselected to match the clicked row's new state.
                if (action == CollectionChangeAction.Add)
                {
                    grdMercuriale.SelectItem(grdMercuriale.GetRowHandleByListIndex(indiceSelection));
                }
                else if (action == CollectionChangeAction.Remove)
                {
                    grdMercuriale.UnselectItem(grdMercuriale.GetRowHandleByListIndex(indiceSelection));
                }
                indiceSelection = indiceSelection + 1;
            }
        }

        private void PopupCopier(object sender, ItemClickEventArgs e)
        {
            // Copies the focused cell's text without surrounding spaces.
            Clipboard.SetText(grdMercuriale.CurrentCellValue.ToString().Trim());
        }

        private void BtnRechercheToutesFamilles_Click(object sender, RoutedEventArgs e)
        {
            // The search over all families starts from the current filter text.
            Globals.OuvrirDialogue(new RechercheToutesFamilles(TextBoxFilter.Text), SurFermetureRechercheToutesFamilles);

        }

        /// <summary>
        /// The dialog returns "familyId;text". With "12;Tomate", family 12, which must be a family
        /// and not a range, becomes current and the filter becomes "tomate". Single throws unless
        /// exactly one family matches. A null result changes nothing.
        /// </summary>
        private void SurFermetureRechercheToutesFamilles(object sender, DialogClosingEventArgs eventArgs)
        {
            if (eventArgs.Parameter != null)
            {
                var idFamille = Convert.ToInt32(Convert.ToString(eventArgs.Parameter).Split(';')[0]);

                var famille = Familles.Single(x => x.Id == idFamille && x.EstGamme == false);
                FamilleSelectionnee = famille;

                FiltreDesignation = Convert.ToString(eventArgs.Parameter).ToLowerInvariant().Split(';')[1];


            }
            }

    }
}
