/*
 * Code-behind for a dialog that creates a local supplier. The constructor loads the active
 * families and the current user's establishments, and starts from an empty supplier and depot that
 * the bound form fills in. Text-change handlers keep the supplier's franco amount and the depot's
 * company name in step with what is typed. Saving is enabled only when EstValide returns true. It
 * first rejects a company name or short name already used by a supplier of any of the user's
 * establishments. It then adds the supplier, its depot, the establishment links and the family
 * referencing, in that order, because each later step needs the new supplier id.
 */
using System.Collections.Generic;
using System.Linq;
using VELTAVIK_EF;
using IxneRo;
using IxneRo.Exceptions.Metier;
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Grid;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDyn4.Pages;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;

namespace MercuDyn4.Controles.Utilisateurs
{
    public partial class FournisseurLocalControl : MercudynUserControl
    {
        #region Propriétés
        private FournisseurLocal      _fournisseur;
        private DepotFournisseur      _depot;
        private List<Famille>         _familles;
        /// <summary>
        /// Holds the grid's selected items as plain objects and starts empty, so bindings have a
        /// collection before any selection; Sauver passes it unchanged to the family referencing
        /// call.
        /// </summary>
        private List<object>          _famillesSelectionnees = new List<object>();
        private List<Etablissement>   _etablissements;
        /// <summary>
        /// Sauver casts every item here to Etablissement, so only Etablissement instances may be
        /// placed in this list.
        /// </summary>
        private List<object>          _etablissementsSelectionnes = new List<object>();
        private bool                  _supprimerFournisseur;
        private bool                  _estSupprimable;
        public FournisseurLocal Fournisseur
        {
            get { return _fournisseur; }
            set
            {
                if (Equals(value, _fournisseur)) return;
                _fournisseur = value;
                OnPropertyChanged("Fournisseur");
            }
        }
        public string FrancoPort { get; set; }
        public DepotFournisseur Depot
        {
            get { return _depot; }
            set
            {
                if (Equals(value, _depot)) return;
                _depot = value;
                OnPropertyChanged("Depot");
            }
        }
        public List<Famille> Familles
        {
            get { return _familles; }
            set
            {
                _familles = value;
                OnPropertyChanged("Familles");
            }
        }
        public List<object> FamillesSelectionnees
        {
            get { return _famillesSelectionnees; }
            set
            {
                // List<object> does not override Equals, so this is a reference check: assigning
                // the same list with new contents raises no notification.
                if (Equals(value, _famillesSelectionnees))
                    return;
                _famillesSelectionnees = value;
                OnPropertyChanged("FamillesSelectionnees");
            }
        }
        public List<Etablissement> Etablissements
        {
            get { return _etablissements; }
            set
            {
                _etablissements = value;
                OnPropertyChanged("Etablissements");
            }
        }
        public List<object> EtablissementsSelectionnes
        {
            get { return _etablissementsSelectionnes; }
            set
            {
                if (Equals(value, _etablissementsSelectionnes))
                    return;
                _etablissementsSelectionnes = value;
                OnPropertyChanged("EtablissementsSelectionnes");
            }
        }
        /// <summary>
        /// Besides its own change, this raises the two derived style properties so the deletion
        /// label's colour and weight follow the flag.
        /// </summary>
        public bool SupprimerFournisseur
        {
            get { return _supprimerFournisseur; }
            set
            {
                if (Equals(value, _supprimerFournisseur)) return;
                _supprimerFournisseur = value;
                OnPropertyChanged("SupprimerFournisseur");
                OnPropertyChanged("CouleurSuppression");
                OnPropertyChanged("PoidsSuppression");
            }
        }
        /// <summary>
        /// Returns visibility names as strings for the binding to convert; Hidden, unlike
        /// Collapsed, keeps the element's layout space in creation mode.
        /// </summary>
        public string VisibiliteSuppression => !ModeCreation ? "Visible" : "Hidden";
        public string CouleurSuppression => SupprimerFournisseur ? "#A00000" : "#404040";
        public string PoidsSuppression => SupprimerFournisseur ? "Bold" : "Normal";

        public bool EstSupprimable
        {
            get { return _estSupprimable; }
            set
            {
                if (Equals(value, _estSupprimable)) return;
                _estSupprimable = value;
                OnPropertyChanged("EstSupprimable");
            }
        }
        /// <summary>
        /// Defaults to true, so the deletion area stays hidden unless a caller sets this to false;
        /// it raises no change notification, so it must be set before bindings read
        /// VisibiliteSuppression.
        /// </summary>
        public bool ModeCreation { get; set; } = true;
        #endregion Propriétés
        #region Constructeurs
        public FournisseurLocalControl()
        {
            InitializeComponent();
            // Only families flagged Actif are offered for referencing.
            Familles = Globals.Api.ObtenirFamilles().Where(x => x.Actif).ToList();
            Etablissements = Globals.Api.ObtenirEtablissements(Globals.CurrentUser.UtilisateurMercudyn);
            // Id 0 with empty names is the blank supplier the form edits before it is created.
            Fournisseur = new FournisseurLocal(0, "", "");
            Depot = new DepotFournisseur();
        }
        #endregion Constructeurs
        #region Méthodes
        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = EstValide();
        }
        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                List<FournisseurMinimum> listFourn = new List<FournisseurMinimum>();
                foreach (var etb in Globals.CurrentUser.UtilisateurMercudyn.Etablissements)
                {
                    // When the API is the caching access, the forced refresh flag is set before
                    // each ObtenirFournisseurs call, so every establishment's supplier list is
                    // read fresh.
                    if (Globals.Api is CacheFirstAccess cache)
                        cache.ForceMiseAjourSurProchaineOperation = true;
                    listFourn.AddRange(Globals.Api.ObtenirFournisseurs(etb.EtablissementId));
                }
                // Uses ordinal string equality, so names that differ only in case pass this check;
                // the first clash is shown as a validation error on the supplier and the dialog
                // stays open.
                if (listFourn.Where(x => x.RaisonSociale == Fournisseur.RaisonSociale).Any())
                {
                    Fournisseur.RemplirValidationPar(new List<string> { "Il y a déjà un fournisseur avec cette raison sociale : " + Fournisseur.RaisonSociale });
                    OnPropertyChanged("Fournisseur");
                    return;
                }
                if (listFourn.Where(x => x.NomCourt == Fournisseur.NomCourt).Any())
                {
                    Fournisseur.RemplirValidationPar(new List<string> { "Il y a déjà un fournisseur avec ce nom court : " + Fournisseur.NomCourt });
                    OnPropertyChanged("Fournisseur");
                    return;
                }
                // The supplier's ErreurValidationMetier is checked after the add; if it holds
                // anything, the method returns before the depot, links and families are written,
                // and the dialog stays open.
                var idCree = Globals.Api.AjouterFournisseurLocal(Fournisseur);
                OnPropertyChanged("Fournisseur");
                if (Fournisseur.ErreurValidationMetier.Any())
                    return;
                // Ties the depot to the id returned for the new supplier; this must follow the
                // add.
                Depot.FournisseurId = idCree;
                Globals.Api.AjouterDepot(Depot);
                var listeEtabsLiesAuFournisseur = new List<int>();
                // Each selected establishment's cache is emptied so its supplier list is reloaded
                // with the new entry.
                foreach (Etablissement etabUtilisateur in EtablissementsSelectionnes.Cast<Etablissement>())
                {
                    listeEtabsLiesAuFournisseur.Add(etabUtilisateur.EtablissementId);
                    CacheFirstAccess.ViderCachePourEtab(etabUtilisateur.EtablissementId);
                }
                Globals.Api.AffecterFournisseurLocal(idCree,listeEtabsLiesAuFournisseur);
                Globals.Api.RemplacerReferencementFamillePar(FamillesSelectionnees, idCree);
                RafraichirPageEtablissement();

            }
            // Reached only when none of the early returns above fired.
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(true);
            }
        }

        /// <summary>
        /// Flags the establishment page for reload if it is held in memory; does nothing if that
        /// page is not loaded.
        /// </summary>
        private void RafraichirPageEtablissement()
        {
            IMercudynPage mercuPage;
            Globals.PagesEnMemoire.TryGetValue("MonEtablissementPage",out mercuPage);
            if (mercuPage != null)
            {
                mercuPage.DoitEtreMiseAjour = true;
            }
        }
        /// <summary>
        /// Reparses the bound text on every change and copies the result to the supplier, so the
        /// supplier's decimal follows the latest text.
        /// </summary>
        private void ValeurCalculChangee(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            IxneRo.Extensions.EssayerConvertir(FrancoPort, out decimal val);
            Fournisseur.FrancoPort = val;
        }
        /// <summary>
        /// Copies the supplier's company name to the depot on every change, so the depot created at
        /// save carries the same name.
        /// </summary>
        private void RaisonSocialeChangee(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Depot.RaisonSociale = Fournisseur.RaisonSociale;
        }

        #endregion Méthodes
    }
}
