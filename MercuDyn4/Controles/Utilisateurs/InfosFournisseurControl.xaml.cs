/*
 * Code-behind for a dialog that edits one supplier's settings for one establishment. Preparer must
 * be called first. It stores the view model, loads the depots that can deliver to that
 * establishment, adds a "--" placeholder when there is not exactly one depot, selects the current
 * depot, and decides whether the supplier can be deleted. Saving either deletes the local supplier
 * or writes the chosen depot and the checked delivery days through the API and the chosen
 * establishment. Errors go into Erreurs and keep the dialog open. On success the mercuriale page
 * is flagged for refresh and the dialog closes.
 */
using IxneRo.Exceptions;
using IxneRo.Exceptions.Metier;
using DevExpress.Xpf.Grid;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using MercuDyn4.Pages;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VELTAVIK_EF;

namespace MercuDyn4.Controles.Utilisateurs
{
    public partial class InfosFournisseurControl : MercudynUserControl
    {
        #region Propriétés
        /// <summary>
        /// Cleared at the start of each save and filled with the messages returned by the API.
        /// </summary>
        public ObservableCollection<string> Erreurs { get; set; }
        private DepotFournisseur _depotActuel;
        private List<DepotFournisseur> _depotsPossibles;
        private bool _estSupprimable;

        public VueModifierInfoFournisseurParEtab Infos { get; set; }
        public DepotFournisseur DepotActuel
        {
            get { return _depotActuel; }
            set
            {
                if (Equals(value, _depotActuel)) return;
                _depotActuel = value;
                OnPropertyChanged("DepotActuel");
            }
        }
        public List<DepotFournisseur> DepotsPossibles
        {
            get { return _depotsPossibles; }
            set
            {
                if (Equals(value, _depotsPossibles)) return;
                _depotsPossibles = value;
                OnPropertyChanged("DepotsPossibles");
            }
        }
        /// <summary>
        /// Plain auto-property with no change notification; when true, Sauver deletes the supplier
        /// instead of saving its settings.
        /// </summary>
        public bool SupprimerFournisseurLocal { get; set; }
        public bool EstSupprimable
        {
            get { return _estSupprimable; }
            set
            {
                _estSupprimable = value;
                OnPropertyChanged("EstSupprimable");
            }
        }
        #endregion Propriétés
        #region Constructeur
        public InfosFournisseurControl()
        {
            // Created before InitializeComponent so that bindings to Erreurs find a collection
            // when the XAML loads.
            Erreurs = new ObservableCollection<string>();
            InitializeComponent();
        }
        #endregion

        #region Methodes Privé
        private void RafraichirPageMercuriale()
        {
            IMercudynPage mercuPage;
            Globals.PagesEnMemoire.TryGetValue("MercurialePage", out mercuPage);
            if (mercuPage != null)
            {
                mercuPage.DoitEtreMiseAjour = true;
            }
        }

        /// <summary>
        /// Empties the cache of each family returned by ObtenirFamilles.
        /// </summary>
        private void NettoyerCache()
        {
            foreach (var famId in Globals.Api.ObtenirFamilles().Select(x => x.FamilleId))
            {
                CacheFirstAccess.ViderCachePourFamille(famId);
            }
        }
        #endregion Methodes Privé

        #region Methodes public
        public void Preparer(VueModifierInfoFournisseurParEtab info)
        {
            Infos = info;
            Titre = Infos.FournisseurNom ?? "";
            OnPropertyChanged("Infos");
            // On recup la liste des dépots des fournisseurs
            var fourInfo = Globals.Api.ObtenirFournisseurs(info.EtablissementId)
                .Single(x => x.FournisseurId == info.FournisseurId);
            // Both Single calls throw unless exactly one match exists, so info must name a
            // supplier listed for one of the current user's establishments.
            var etabChoisi = Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Single(x => x.EtablissementId == info.EtablissementId);
            DepotsPossibles = fourInfo.ObtenirDepotsLivrant(etabChoisi);
            // With exactly one depot, that depot is used directly; with none or several, a "--"
            // entry with id 0 goes first to stand for no depot, e.g. three depots become four
            // entries, and First() still works when there are none.
            if (DepotsPossibles.Count != 1)
            {
                // Inserting into the same list keeps its reference, so the setter does not notify
                // and the change is raised by hand.
                DepotsPossibles.Insert(0, new DepotFournisseur { DepotFournisseurId = 0, RaisonSociale = "--" });
                OnPropertyChanged("DepotsPossibles");
            }
            if (info.DepotFournisseurId == null)
            {
                DepotActuel = DepotsPossibles.First();
            }
            else
            {
                // A stored depot id that is no longer in the list falls back to the first entry,
                // which is the placeholder when one was inserted.
                DepotActuel = DepotsPossibles.SingleOrDefault(x => x.DepotFournisseurId == info.DepotFournisseurId) ?? DepotsPossibles.First();
            }

            // Only a supplier whose runtime type is exactly FournisseurLocal counts as deletable;
            // a derived type would not match.
            EstSupprimable = fourInfo != null && fourInfo.GetType() == typeof(FournisseurLocal);
        }
        #endregion Methodes Public

        #region Methodes Event
        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = EstValide();
        }
        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            if (SupprimerFournisseurLocal)
            {
                Erreurs.Clear();
                // The supplier id is taken from the shown supplier; on error the messages are
                // shown and the dialog stays open.
                var r = Globals.Api.SupprimerFournisseurLocal(Infos.FournisseurId);
                if (r.AUneErreur)
                {
                    foreach (var msg in r.Erreur.Liste)
                    {
                        Erreurs.Add(msg);
                    }
                    return;
                }
                Infos = null;

                RafraichirPageMercuriale();
            }
            else
            {
                Erreurs.Clear();
                // A null selection, or one whose FournisseurId is 0, clears both the depot id and
                // the depot object; otherwise both are set from the selection.
                if (DepotActuel == null || DepotActuel.FournisseurId == 0)
                {
                    Infos.DepotFournisseurId = null;
                    Infos.DepotFournisseur = null;
                }
                else
                {
                    Infos.DepotFournisseurId = DepotActuel.DepotFournisseurId;
                    Infos.DepotFournisseur = DepotActuel;
                }
                // Joins the texts of the checked delivery-day entries with commas, e.g. checked
                // entries "A" and "B" give "A,B".
                Infos.JoursLivraison = string.Join(",", Infos.ListeJoursLivraisonsPourBinding.Where(x => x.EstChecke).Select(x => x.Texte));
                try
                {
                    // The API update runs before the in-memory establishment is updated, so a
                    // failing call leaves the local copy unchanged; business errors show Message,
                    // VELTAVIK errors show MessageInterne.
                    Globals.Api.MajEtabInfosFournisseurs(Infos);
                    Globals.EtablissementChoisi.MajInfoFournisseurs(Infos);
                }
                catch (ErreurMetierException ex)
                {

                    Erreurs.Add(ex.Message);
                    return;
                }
                catch (ExceptionVELTAVIK ex)
                {

                    Erreurs.Add(ex.MessageInterne);
                    return;
                }
                Globals.Api.ObtenirFamilles();
                // Every family's cache is emptied after the update, and only in this branch, not
                // after a deletion.
                NettoyerCache();
                RafraichirPageMercuriale();
            }
            // Reached by both branches only when no error caused an early return.
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(true);
            }
        }

        /// <summary>
        /// When Return is pressed and the text already contains a line break, the key is marked
        /// handled, so typing can add at most one line break.
        /// </summary>
        private void CommentairesTextBox_OnKeyDown(object sender,KeyEventArgs e )
        {
            var txtBox = sender as System.Windows.Controls.TextBox;
            
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                if (txtBox.Text.Contains(Environment.NewLine))
                {
                    e.Handled = true;
                }
            }
        }
        #endregion Methodes Event
    }
}
