/*
 * Lets the user choose, for each product family, which supplier choices are active for the chosen
 * establishment, and edit a supplier's establishment information. The family list comes from the
 * API when the page is built, and again on navigation when the page is flagged for update.
 * Families without any choice are dropped. Each toggle handler changes Actif on the loaded items
 * and sends each changed choice to the API one at a time. It then sets PrefParFamille to null and
 * back to refresh the bindings, and collects the ids of the families it touched. GererCaches uses
 * those ids to clear the family and establishment caches and to drop any MercurialePage held in
 * memory. Toggle handlers do nothing in disconnected mode, while editing reads the locally held
 * supplier information there.
 */
using DevExpress.Xpf.Core;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes.UI;
using MercuDyn4.Controles.Utilisateurs;
using MercuDyn4.Pages.Mercuriale;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Utilisateur;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MercuDyn4.Pages.Utilisateur
{
    /// <summary>
    /// Logique d'interaction pour ChoixFourniParEtabEtFamPage.xaml
    /// </summary>
    public partial class ChoixFourniParEtabEtFamPage
    {
        private List<VueChoixFournisseurParFamille> _prefParFamille;
        public List<VueChoixFournisseurParFamille> PrefParFamille
        {
            get => _prefParFamille;
            set
            {
                // Equals on two lists compares references, so assigning the same list raises no
                // notification; this is why the handlers assign null first and then the list
                // again.
                if (Equals(value, _prefParFamille)) return;
                _prefParFamille = value;
                OnPropertyChanged(nameof(PrefParFamille));
            }
        }

        /// <summary>
        /// ChargerFamilles runs before InitializeComponent so that PrefParFamille is already filled
        /// when the XAML is built.
        /// </summary>
        public ChoixFourniParEtabEtFamPage(string buttonName) : base(buttonName)
        {
            ChargerFamilles();
            InitializeComponent();
            InitialisationPostComponent();
        }

        private void ChargerFamilles()
        {
            PrefParFamille = Globals.Api.ObtenirPreferenceFournisseur(Globals.EtablissementChoisi.EtablissementId);
            // Only families with at least one supplier choice remain, so every family shown offers
            // something to toggle.
            PrefParFamille.RemoveAll(x => !x.ChoixFournisseurs.Any());
        }

        public override void ApresNavigationSur()
        {
            // The list is read again from the API only when the page has been flagged; otherwise
            // the items already in memory are shown as they are.
            if (DoitEtreMiseAjour)
                ChargerFamilles();

            base.ApresNavigationSur();
        }

        /// <summary>
        /// Shows "Tout désactiver" only when every choice of every family is active; a single
        /// inactive choice anywhere gives "Tout activer". With no family at all, All returns true
        /// and the text is "Tout désactiver".
        /// </summary>
        public string TexteBtnTousActif => PrefParFamille.All(x => x.ChoixFournisseurs.All(y => y.Actif))
            ? "Tout désactiver"
            : "Tout activer";

        public bool PeutAfficherBtnTousActif => Globals.CurrentUser.EstUtilisateurAvance;

        /// <summary>
        /// Toggles the one choice whose CleCompose equals the menu item's Tag, then stops at the
        /// first family that holds it, so a key found in several families changes only its first
        /// occurrence.
        /// </summary>
        private void ClickActif(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;
            var bt = (MenuItem)sender;
            var id = bt.Tag.ToString();
            var famillesAffectees = new List<int>();
            foreach (var famille in PrefParFamille)
            {
                var ch = famille.ChoixFournisseurs.FirstOrDefault(x => x.CleCompose == id);

                if (ch == null) continue;
                MettreEnAttente(true, "Mise à jour données");
                ch.Actif = !ch.Actif;
                Globals.Api.MajPrefFournisseur(ch);
                // Assigning null and then the same list makes the setter raise PropertyChanged
                // twice, so the views bound to PrefParFamille re-read the changed Actif values.
                var pref = PrefParFamille;
                PrefParFamille = null;
                PrefParFamille = pref;
                if (!famillesAffectees.Contains(famille.FamilleId))
                    famillesAffectees.Add(famille.FamilleId);
                MettreEnAttente(false, null);
                break;
            }

            // When no family holds the key, the list is empty and GererCaches does nothing.
            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        private void NotifierPageMercuriale()
        {
            // Removes the MercurialePage from the pages kept in memory, if one is held there;
            // otherwise nothing happens.
            Globals.PagesEnMemoire.TryGetValue(typeof(MercurialePage).Name, out var page);
            if (page != null)
                Globals.SupprimerPage(typeof(MercurialePage).Name);
        }

        private void ClickOpen(object sender, RoutedEventArgs e)
        {
            var bt = (Button)sender;
            var dataContext = (VueChoixFournisseur)bt.DataContext;
            // A ContextMenu is not part of the button's visual tree and does not inherit its
            // DataContext, so the clicked choice is passed to it explicitly for its items and for
            // ContextMenu_OnOpened.
            if (bt.ContextMenu == null) return;

            bt.ContextMenu.DataContext = dataContext;
            bt.ContextMenu.IsOpen = true;
        }

        private void ClickEdit(object sender, RoutedEventArgs e)
        {
            var VCF = (VueChoixFournisseur)((MenuItem)sender).DataContext;
            VueModifierInfoFournisseurParEtab obj = null;
            // In disconnected mode the information is taken from the establishment's local list,
            // matched on both establishment and supplier id. When connected, it is fetched from
            // the API.
            if (ModeDeconnecte)
            {
                var infoFour = Globals.EtablissementChoisi.InfoFournisseurs.SingleOrDefault(p =>
                    p.EtablissementId == VCF.EtablissementId && p.FournisseurId == VCF.FournisseurId);

                if (infoFour == null)
                {
                    Outils.OuvrirMessageBox("Informations fournisseurs non trouvées. Veuillez relancer l'application.",
                        null, MessageBoxButton.OK, EnumTypeDialog.Danger, null);
                    return;
                }

                obj = new VueModifierInfoFournisseurParEtab(infoFour);
            }
            else
            {
                obj = Globals.Api.ObtenirInfoFourEtab(VCF.EtablissementId, VCF.FournisseurId);
            }

            EditerFournisseur(obj);
        }

        /// <summary>
        /// On active tous les fournisseurs, s'ils sont déjà tous actifs, on les désactive tous
        /// </summary>
        private void ClickToutActif(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;

            var famillesAffectees = new List<int>();
            // This is computed once, before any change, so every choice gets the same value. For
            // example, 3 active choices and 1 inactive one make all 4 active, while 4 active ones
            // make all 4 inactive.
            var toutesActives = PrefParFamille.All(x => x.ChoixFournisseurs.All(y => y.Actif));
            foreach (var famille in PrefParFamille)
            {
                foreach (var ch in famille.ChoixFournisseurs)
                {
                    MettreEnAttente(true, "Mise à jour données");
                    ch.Actif = !toutesActives;
                    Globals.Api.MajPrefFournisseur(ch);
                    var pref = PrefParFamille;
                    PrefParFamille = null;
                    PrefParFamille = pref;
                    if (!famillesAffectees.Contains(famille.FamilleId))
                        famillesAffectees.Add(famille.FamilleId);
                    MettreEnAttente(false, null);
                }
            }

            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        /// <summary>
        /// In the first family holding the key, every other choice is made inactive and then the
        /// chosen one is made active, which leaves it as that family's only active supplier.
        /// </summary>
        private void ClickUniqueActif(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;
            var famillesAffectees = new List<int>();
            var bt = (MenuItem)sender;
            var id = bt.Tag.ToString();
            foreach (var famille in PrefParFamille)
            {
                var cherche = famille.ChoixFournisseurs.FirstOrDefault(x => x.CleCompose == id);

                if (cherche == null) continue;

                foreach (var ch in famille.ChoixFournisseurs)
                {
                    // This is a reference comparison: the selected item itself is skipped, and
                    // every other item in the family is switched off.
                    if (cherche == ch) continue;
                    MettreEnAttente(true, "Mise à jour données");
                    ch.Actif = false;
                    Globals.Api.MajPrefFournisseur(ch);
                    var pref = PrefParFamille;
                    PrefParFamille = null;
                    PrefParFamille = pref;
                    if (!famillesAffectees.Contains(famille.FamilleId))
                        famillesAffectees.Add(famille.FamilleId);
                    MettreEnAttente(false, null);
                }

                cherche.Actif = true;
                Globals.Api.MajPrefFournisseur(cherche);
                var prefChoisi = PrefParFamille;
                PrefParFamille = null;
                PrefParFamille = prefChoisi;
                if (!famillesAffectees.Contains(famille.FamilleId))
                    famillesAffectees.Add(famille.FamilleId);

                break;
            }

            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        /// <summary>
        /// Clears the cache of each touched family, then the establishment's cache, then drops the
        /// in-memory MercurialePage; an empty list skips all three steps.
        /// </summary>
        private void GererCaches(List<int> famillesAffectees)
        {
            if (famillesAffectees.Any())
            {
                foreach (var q in famillesAffectees)
                {
                    CacheFirstAccess.ViderCachePourFamille(q); // pour les familles où on a choisi des fournisseurs on vide le cache
                }

                CacheFirstAccess.ViderCachePourEtab(Globals.EtablissementChoisi.EtablissementId);

                NotifierPageMercuriale();
            }
        }

        /// <summary>
        /// Activates every choice of the first family holding the key. Choices that are already
        /// active are sent to the API as well, one call each.
        /// </summary>
        private void ClickTousActif(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;
            var famillesAffectees = new List<int>();
            var bt = (MenuItem)sender;
            var id = bt.Tag.ToString();
            foreach (var famille in PrefParFamille)
            {
                var cherche = famille.ChoixFournisseurs.FirstOrDefault(x => x.CleCompose == id);

                if (cherche == null) continue;

                foreach (var ch in famille.ChoixFournisseurs)
                {
                    MettreEnAttente(true, "Mise à jour données");
                    ch.Actif = true;
                    Globals.Api.MajPrefFournisseur(ch);
                    var pref = PrefParFamille;
                    PrefParFamille = null;
                    PrefParFamille = pref;
                    if (!famillesAffectees.Contains(famille.FamilleId))
                        famillesAffectees.Add(famille.FamilleId);
                    MettreEnAttente(false, null);
                }

                break;
            }

            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        /// <summary>
        /// Matches on supplier name instead of key and goes through every family. In each family,
        /// the first choice with that name is activated.
        /// </summary>
        private void ClickActifTouteFamille(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;
            var famillesAffectees = new List<int>();
            var choix = (VueChoixFournisseur)((MenuItem)sender).DataContext;
            var nom = choix.FournisseurNom;
            foreach (var famille in PrefParFamille)
            {
                var cherche = famille.ChoixFournisseurs.FirstOrDefault(x => x.FournisseurNom == nom);
                if (cherche == null) continue;
                {
                    MettreEnAttente(true, "Mise à jour données");
                    cherche.Actif = true;
                    Globals.Api.MajPrefFournisseur(cherche);
                    var pref = PrefParFamille;
                    PrefParFamille = null;
                    PrefParFamille = pref;
                    if (!famillesAffectees.Contains(famille.FamilleId))
                        famillesAffectees.Add(famille.FamilleId);
                    MettreEnAttente(false, null);
                }
            }

            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        /// <summary>
        /// This is the same walk as ClickActifTouteFamille, but it deactivates the first choice
        /// with that supplier name in every family.
        /// </summary>
        private void ClickInactifTouteFamille(object sender, RoutedEventArgs e)
        {
            if (ModeDeconnecte) return;
            var famillesAffectees = new List<int>();
            var choix = (VueChoixFournisseur)((MenuItem)sender).DataContext;
            var nom = choix.FournisseurNom;
            foreach (var famille in PrefParFamille)
            {
                var cherche = famille.ChoixFournisseurs.FirstOrDefault(x => x.FournisseurNom == nom);
                if (cherche == null) continue;
                {
                    MettreEnAttente(true, "Mise à jour données");
                    cherche.Actif = false;
                    Globals.Api.MajPrefFournisseur(cherche);
                    var pref = PrefParFamille;
                    PrefParFamille = null;
                    PrefParFamille = pref;
                    if (!famillesAffectees.Contains(famille.FamilleId))
                        famillesAffectees.Add(famille.FamilleId);
                    MettreEnAttente(false, null);
                }
            }

            GererCaches(famillesAffectees);

            OnPropertyChanged(nameof(TexteBtnTousActif));
        }

        private void EditerFournisseur(VueModifierInfoFournisseurParEtab obj)
        {
            var usercontrol = new InfosFournisseurControl();
            usercontrol.Preparer(obj);
            // SurFermetureInfo runs when the dialog closes and decides whether the edited
            // information is saved.
            Globals.OuvrirDialogue(usercontrol, SurFermetureInfo);
        }

        private void SurFermetureInfo(object sender, DialogClosingEventArgs eventargs)
        {
            var userControl = (InfosFournisseurControl)((DialogHost)sender).DialogContent;
            // Parameter true means the dialog was confirmed; any other closing leaves everything
            // unchanged.
            if (!(bool)eventargs.Parameter) return;
            using (new WaitCursor())
            {
                // A deleted local supplier leaves no information to save: the list is read again
                // without it.
                if (userControl.Infos == null)
                {
                    ChargerFamilles();
                    return;
                }
                // The information is saved through the API and then passed to the establishment
                // held in Globals, whose InfoFournisseurs list ClickEdit reads in disconnected
                // mode.
                Globals.Api.MajEtabInfosFournisseurs(userControl.Infos);
                Globals.EtablissementChoisi.MajInfoFournisseurs(userControl.Infos);
            }
        }

        private void ContextMenu_OnOpened(object sender, RoutedEventArgs e)
        {
            var menu = (ContextMenu)sender;
            // The first menu item is taken to be the toggle, and its header names the action it
            // will perform given the choice's current Actif state.
            if (((VueChoixFournisseur)menu.DataContext).Actif)
                ((MenuItem)menu.Items.GetItemAt(0)).Header = "Rendre inactif";
            else
                ((MenuItem)menu.Items.GetItemAt(0)).Header = "Rendre actif";
        }
    }
}
