/*
 * Drives the page that shows and edits one detailed order: its lines sit in GrdLignes and its
 * per-supplier details in GrdDetailsFournisseurs. The order is loaded into CommandeDetaillee, by
 * id or as an object, and edit and lock flags are then derived from API queries. Grid edits,
 * dialog results and optimisation commands all end in MiseAjourCommande, which recomputes the
 * order against supplier minimums and refreshes the grids and the bound totals. Saving goes
 * through a Yes/No/Cancel prompt, a server-side edit-mode recheck, a concurrent-modification check
 * and MajLignes, then broadcasts the order on the Messenger so other views reload; the page
 * ignores its own broadcasts. Preparer must be called after construction to load the order and
 * register for messages, Dispose unregisters, and a separate path exports lines to an external
 * partner over FTP.
 */
using DevExpress.Export;
using DevExpress.Mvvm;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Classes.UI;
using MercuDyn4.Controles.Commandes;
using MercuDynDonnees.Domaines;
using MercuDynDonnees.GenerationDocuments;
using MercuDynDonnees.GenerationDocuments.Parametres;
using MercuDynDonnees.Helpers;
using MercuDynDonnees.Modeles.Commande;
using MercuDynDonnees.Modeles.Fournisseurs;
using MercuDynDonnees.Modeles.Infrastructure;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues.Commande;
using MercuDynDonnees.Vues.Mercuriale;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxneRo;
using IxneRo.Enumerations;
using IxneRo.Exceptions;
using IxneRo.Infrastructure;
using IxneRo.Interface;
using IxneRo.Loggers;
using IxneRo.Helpers;

namespace MercuDyn4.Pages.Commandes
{
    /// <summary>
    /// Interaction logic for CommandeLignesPage.xaml
    /// </summary>
    public partial class CommandeLignesPage : MercudynPage
    {
        /// <summary>
        /// Button captions and tooltips. The setters of TitreBoutonAnnuler and
        /// TitreBoutonTransferer compare the caption against these exact strings to pick the
        /// tooltip, so a changed caption must stay in step with its tooltip. The leading underscore
        /// makes the next letter the WPF access key.
        /// </summary>
        private const string _libelleAnnuler = "_Annuler";
        private const string _libelleFermer = "_Fermer";
        private const string _libelleTransferer = "_Envoyer";
        private const string _libelleReinitialiser = "_Réinitialiser";
        private const string _libelleEnvoyer = "_Envoyer";
        private const string _commentaireAnnuler = "Annuler l'opération";
        private const string _commentaireFermer = "Fermer la fenêtre";
        private const string _commentaireTransferer = "Envoyer la commande à Hodis";
        private const string _commentaireReinitialiser = "Réinitialiser le statut Hodis";
        private const string _commentaireEnvoyer = "Demander la validation de la commande";
        /// <summary>
        /// Backing field of CommandeDetaillee; nearly every getter and handler below dereferences
        /// it, so the page is only usable after Preparer has loaded an order.
        /// </summary>
        private VueCommandeDetaillee _commandeDetaillee;
        private CommandePourListe _commandePourAjout;
        /// <summary>
        /// Re-entrancy guard. GererCocheDecoche and RafraichirGrilleDetails set it, so check
        /// changes raised while the supplier grid re-reads its unbound Selected column are ignored
        /// instead of reassigning suppliers a second time.
        /// </summary>
        private bool _enCoursAffectationFournisseur = false;
        /// <summary>
        /// Backing field of PresenceTarifsObsoletes; ChargerCommande sets it and the optimisation
        /// methods clear it.
        /// </summary>
        private bool _presenceTarifsObsoletes = false;
        /// <summary>
        /// The close/cancel caption starts as the close label; PeutSauver switches it to the cancel
        /// label whenever a save is possible.
        /// </summary>
        private string _titreBoutonAnnuler = _libelleFermer;
        private string _commentaireBoutonAnnuler = _commentaireFermer;
        private string _titreBoutonTransferer = _libelleTransferer;
        private string _commentaireBoutonTransferer = _commentaireTransferer;
        
        /// <summary>
        /// Indique s'il faut permettre les modifications
        /// </summary>
        public bool ModeEdition { get; set; }
        /// <summary>
        /// Indique si la commande a été envoyée à transfert puis est revenue en gestion
        /// </summary>
        public bool CmdEnvoyeeEnValidation { get; set; }
        /// <summary>
        /// Indique si la commande est envoyée à un des partenaires
        /// </summary>
        public bool CmdVerrouillee { get; set; }
        /// <summary>
        /// Permet à l'utilisateur de fermer la page pour retourner en arrière
        /// </summary>
        public string TitreBoutonAnnuler
        {
            get { return _titreBoutonAnnuler; }
            set
            {
                // Only the two known captions update the tooltip; any other caption leaves the
                // previous tooltip in place.
                _titreBoutonAnnuler = value;
                OnPropertyChanged("TitreBoutonAnnuler");
                if (_titreBoutonAnnuler == _libelleFermer)
                {
                    CommentaireBoutonAnnuler = _commentaireFermer;
                }
                else if (_titreBoutonAnnuler == _libelleAnnuler)
                {
                    CommentaireBoutonAnnuler = _commentaireAnnuler;
                }
            }
        }

        /// <summary>
        /// Retourne le commentaire du bouton à désigner l'action réalisée
        /// </summary>
        public string CommentaireBoutonAnnuler
        {
            get { return _commentaireBoutonAnnuler; }
            set
            {
                _commentaireBoutonAnnuler = value;
                OnPropertyChanged("CommentaireBoutonAnnuler");
            }
        }

        /// <summary>
        /// Permet d'envoyer la commande à Hodis puis de fermer la page
        /// </summary>
        public string TitreBoutonTransferer
        {
            get { return _titreBoutonTransferer; }
            set
            {
                // PeutTransfererHodis rewrites this caption on every command re-query, and
                // TransfererHodis chooses its action by comparing against the same constants.
                _titreBoutonTransferer = value;
                OnPropertyChanged("TitreBoutonTransferer");
                if (_titreBoutonTransferer == _libelleTransferer)
                {
                    CommentaireBoutonTransferer = _commentaireTransferer;
                }
                else if (_titreBoutonTransferer == _libelleReinitialiser)
                {
                    CommentaireBoutonTransferer = _commentaireReinitialiser;
                }
            }
        }
        /// <summary>
        /// Retourne le commentaire du bouton à désigner l'action réalisée
        /// </summary>
        public string CommentaireBoutonTransferer
        {
            get { return _commentaireBoutonTransferer; }
            set
            {
                _commentaireBoutonTransferer = value;
                OnPropertyChanged("CommentaireBoutonTransferer");
            }
        }

        /// <summary>
        /// Retourne le titre du bouton Enverver En Valididation
        /// </summary>
        public string TitreBoutonEnvoyer { get; set; } = _libelleEnvoyer;
        /// <summary>
        /// Retourne le commentaire du bouton à désigner l'action réalisée
        /// </summary>
        public string CommentaireBoutonEnvoyer { get; set; } = _commentaireEnvoyer;

        /// <summary>
        /// Indique s'il faut autoriser d'ajouter un produit fournisseur dans le catalogue
        /// </summary>
        public bool PeutAjouterProduitFournisseur { get; } = Globals.CurrentUser != null 
                                                             && !Globals.CurrentUser.UtilisateurMercudyn
                                                             .AProduitGeneriqueUniquement;

        /// <summary>
        /// InitializeComponent must run before ColHodis and GrdLignes are touched. DataContext is
        /// the page itself, so the XAML binds to the properties declared here. A layout saved
        /// earlier by SauverLayoutGLC is restored when the stored string is not empty.
        /// </summary>
        public CommandeLignesPage(string buttonName) : base(buttonName)
        {            
            InitializeComponent();
            InitialisationPostComponent();
            DataContext = this;
            ColHodis.Visible = AOptionHodis;
            if (!string.IsNullOrEmpty(Parametres.LayoutGLC))
            {
                GrdLignes.RestoreLayoutFromStream(Outils.GenerateStreamFromString(Parametres.LayoutGLC));
            }
        }

        ~CommandeLignesPage()
        {
        }

        /// <summary>
        /// Drops every Messenger registration this page made in Preparer, so OnCommandeModifiee
        /// stops receiving broadcasts once the page is discarded.
        /// </summary>
        public override void Dispose()
        {
            Messenger.Default.Unregister(this);
            base.Dispose();
        }

        /// <summary>
        /// Détermine si la commande détaillée contient des modifications à sauvegarder
        /// </summary>
        public bool AModifications
        {
            // Reads straight from the loaded order, so it fails with a null reference if called
            // before Preparer.
            get
            {
                return CommandeDetaillee.AModifications;
            }
        }

        /// <summary>
        /// Retourne ou modifie l'entité CommandeDetaillee
        /// </summary>
        public VueCommandeDetaillee CommandeDetaillee
        {
            get { return _commandeDetaillee; }

            set
            {
                // The equality guard keeps bindings from refreshing when the same order is
                // assigned again.
                if (Equals(value, _commandeDetaillee)) return;
                _commandeDetaillee = value;
                OnPropertyChanged("CommandeDetaillee");
            }
        }

        /// <summary>
        /// Retourne ou modifie l'entité ajoutée sur le panel de gauche
        /// </summary>
        public CommandePourListe CommandePourAjout
        {
            get { return _commandePourAjout; }

            set
            {
                if (Equals(value, _commandePourAjout)) return;
                _commandePourAjout = value;
                OnPropertyChanged("CommandePourAjout");
            }
        }


        /// <summary>
        /// Passing true routes the prompt answer to SauvegarderEtFermerApplication, which closes
        /// the main window after a successful save.
        /// </summary>
        public override void PreparerFermeture()
        {
            Sauvegarder(true);
        }

        /// <summary>
        /// True when the order is editable and its prices can be updated. While true, the
        /// CanExecute handlers disable adding products, comments, optimisation, supplier choice and
        /// deletion, until BtnMiseAjourTarif_Click reloads the prices or an optimisation clears the
        /// flag.
        /// </summary>
        public bool PresenceTarifsObsoletes
        {
            get { return _presenceTarifsObsoletes; }
            set
            {
                if (value == _presenceTarifsObsoletes) return;
                _presenceTarifsObsoletes = value;
                OnPropertyChanged("PresenceTarifsObsoletes");
            }
        }

        public string TotalFormatePourVue
        {
            get
            {
                // This getter has no backing field, so the view learns of a new total only when
                // RafraichirRecapitulatifs raises its name.
                return "Total HDT : " +
                       MercuDynDonnees.Helpers.TarifHelper.PrixAffiche(CommandeDetaillee.Total);
            }
        }

        public string TotalTtcFormatePourVue
        {
            get
            {
                return "Total TTC : " + 
                    MercuDynDonnees.Helpers.TarifHelper.PrixAffiche(CommandeDetaillee.TotalTTC);
            }
        }


        public string NbLignesRecaps
        {
            get
            {
                return CommandeDetaillee.TexteNbLignes;
            }
        }

        public int NbFournisseursActifs
        {
            get
            {
                // Counts only suppliers that still carry lines; with details holding 4, 0 and 2
                // lines the result is 2.
                return CommandeDetaillee.DetailFournisseurs.Count(x => x.NbLignes > 0);
            }
        }

        public string NomCommande
        {
            // The null-conditional keeps this getter from failing before an order is loaded,
            // unlike the other summary getters.
            get { return CommandeDetaillee?.NomCommande; }
        }

        /// <summary>
        /// Retourne ou modifie l'heure de chargement de la commande
        /// </summary>
        public DateTimeOffset DateChargementCommande { get; set; }

        #region methodes

        /// <summary>
        /// The order is loaded before registering for change messages, so OnCommandeModifiee can
        /// always compare against a loaded CommandeDetaillee. The object overload does the same
        /// with an order already in hand.
        /// </summary>
        internal void Preparer(string idCommande)
        {
            ChargerCommande(idCommande);
            Globals.FenetrePrincipale.NotifierCommandeEncours();
            Messenger.Default.Register<EntiteMessage<VueCommandeDetaillee>>(this, OnCommandeModifiee);
        }

        internal void Preparer(VueCommandeDetaillee commande)
        {
            ChargerCommande(commande);
            Globals.FenetrePrincipale.NotifierCommandeEncours();
            Messenger.Default.Register<EntiteMessage<VueCommandeDetaillee>>(this, OnCommandeModifiee);
        }

        /// <summary>
        /// Enables selection-based commands only when at least one line is selected in GrdLignes.
        /// </summary>
        private void ADesSelections(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = GrdLignes.SelectedItems.Count > 0;
        }

        /// <summary>
        /// A blank text is replaced by the default unsaved-changes question. The callback receives
        /// Yes, No or Cancel, and each callback handles Cancel itself.
        /// </summary>
        private void AfficherDemandeConfirmation(Action<MessageBoxResult> surRetour, string texte = "")
        {
            if (string.IsNullOrWhiteSpace(texte))
            {
                texte = "Vous n'avez pas enregistré vos modifications, souhaitez-vous enregistrer ?";
            }
            Outils.OuvrirMessageBox(texte, null, MessageBoxButton.YesNoCancel, EnumTypeDialog.Warning, surRetour);
        }

        private void AjouterProduit(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.FenetrePrincipale.NaviguerVersMercuriale(CommandeDetaillee);
        }

        /// <summary>
        /// With unsaved edits in edit mode, the method asks the user and returns; the prompt
        /// callback then saves and navigates. Otherwise the page is removed and the order list
        /// shown at once, with no save.
        /// </summary>
        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            if (ModeEdition && AModifications)
            {
                Sauvegarder(false);
                return;
            }
            Globals.SupprimerPage(nameof(CommandeLignesPage));
            Globals.FenetrePrincipale.NaviguerVersCommandes(null);
        }

        /// <summary>
        /// The event is marked handled before the guard check, so a change raised by a grid refresh
        /// neither bubbles up nor triggers a new supplier assignment.
        /// </summary>
        private void ChangementCocheDetailFournisseur(object sender, RoutedEventArgs e)
        {
            var cbx = (CheckEdit)sender;
            e.Handled = true;
            if (_enCoursAffectationFournisseur) return;
            _enCoursAffectationFournisseur = true;
            GererCocheDecoche(cbx);
            _enCoursAffectationFournisseur = false;
        }

        /// <summary>
        /// Checking a supplier brings to it every line it offers; unchecking moves its lines to the
        /// best offers of the other suppliers, its detail being kept at zero.
        /// </summary>
        private void GererCocheDecoche(CheckEdit cbx)
        {
            // Depending on the cell template, the checkbox DataContext is either a GridCellData
            // wrapping the row or the row itself; both forms are reduced to the supplier detail,
            // and anything else is ignored.
            var detail = ((cbx.DataContext as GridCellData)?.RowData?.Row ?? cbx.DataContext) as VueCommandeFournisseur;
            if (detail == null) return;
            var lignes = CommandeDetaillee.LignesNonCommentaire.Where(x => !x.EstSupprime);
            // A checked box sends every non-deleted, non-comment line with the supplier id as-is.
            // An unchecked box sends only that supplier's lines with the id negated, which
            // OptimiserMieuxDisant reads as an exclusion; unchecking supplier 12 sends its lines
            // with -12.
            if (cbx.IsChecked == true)
                OptimiserMieuxDisant(lignes, detail.FournisseurId, null);
            else
                OptimiserMieuxDisant(lignes.Where(x => x.FournisseurId == detail.FournisseurId), -detail.FournisseurId, null);
        }

        private void ChargerCommande(string idCommande)
        {
            ChargerCommande(Globals.Api.ObtenirCommandeDetaillee(idCommande));
        }

        /// <summary>
        /// The load time is stamped in UTC. MajModeEdition runs before the price flag is set,
        /// because that flag depends on the ModeEdition it computes.
        /// </summary>
        private void ChargerCommande(VueCommandeDetaillee vcd)
        {
            DateChargementCommande = DateTimeOffset.UtcNow;
            CommandeDetaillee = vcd;
            MajModeEdition();
            PresenceTarifsObsoletes = ModeEdition && CommandeDetaillee.PeutEtreMisAJour;
        }

        private void MajModeEdition()
        {
            // Each call asks the API again, so the flags follow server-side changes made since the
            // order was loaded.
            CmdEnvoyeeEnValidation = Globals.Api.CommandeEstEnValidation(CommandeDetaillee.CommandeId);
            // Locked means sent for validation with at least one supplier detail holding a
            // non-blank Validation value; in validation with no such value, the order stays
            // editable unless finished.
            CmdVerrouillee = CmdEnvoyeeEnValidation && CommandeDetaillee.DetailFournisseurs
                                 .Any(x => !string.IsNullOrWhiteSpace(x.Validation));
            ModeEdition = !(Globals.Api.CommandeEstTerminee(CommandeDetaillee.CommandeId) || CmdVerrouillee);
            // These three are auto-properties without notification, so their changes are raised by
            // hand here.
            OnPropertyChanged("CmdEnvoyeeEnValidation");
            OnPropertyChanged("CmdVerrouillee");
            OnPropertyChanged("ModeEdition");
        }

        private void CommentairesAjouter(object sender, ExecutedRoutedEventArgs e)
        {
            // Like the other dialog-opening handlers, it calls Outils.SauverCommandeEnCours before
            // the dialog opens.
            var stack = new GestionCommentaires();
            stack.PreparerPourAjouter(CommandeDetaillee.DetailFournisseurs);
            Outils.SauverCommandeEnCours();
            Globals.OuvrirDialogue(stack, SurFermetureAjoutCommentaires);
        }

        private void SurFermetureAjoutCommentaires(object sender, DialogClosingEventArgs eventargs)
        {
            // The dialog parameter is a bool; false means the dialog was cancelled and nothing is
            // added.
            var retour = (bool)eventargs.Parameter;
            if (!retour) return;
            var control = (GestionCommentaires)((DialogHost)sender).DialogContent;
            try
            {
                // Single throws unless exactly one supplier matches the chosen id; the catch below
                // reports that as a possibly lost comment.
                var fournisseur = Globals.Api.ObtenirFournisseurs().Single(x => x.FournisseurId == control.Fournisseur.FournisseurId);
                CommandeDetaillee.AjouterCommentaire(control.Commentaires, control.Reference, control.PCBDecimal, control.Unite,
                                                     control.PrixDecimal, control.TauxTVADecimal, 
                                                     control.QuantiteDecimal, fournisseur);
                // A null row handle asks for a full grid refresh, since the new comment line is
                // not yet a row.
                MiseAjourCommande(null);
            }
            catch (Exception exception)
            {
                Outils.AfficherEtLoggerErreur(exception, "Votre commentaire n'a peut être pas été ajouté, il est conseillé de sauver et de rouvrir cette commande", "Erreur Ajout Commentaire");
            }            
        }

        private void CommentairesModifier(VueLigneCommande ligne)
        {
            var stack = new GestionCommentaires();
            stack.PreparerPourModifier(ligne, CommandeDetaillee.DetailFournisseurs);
            // Tag carries the edited line through to SurFermetureModifierCommentaires.
            stack.Tag = ligne;
            Outils.SauverCommandeEnCours();
            Globals.OuvrirDialogue(stack, SurFermetureModifierCommentaires);
        }

        private void SurFermetureModifierCommentaires(object sender, DialogClosingEventArgs eventargs)
        {
            var retour = (bool)eventargs.Parameter;
            if (!retour) return;
            try
            {
                var control = (GestionCommentaires)((DialogHost)sender).DialogContent;
                var vlc = (VueLigneCommande)control.Tag;
                // The line is marked as modified before its fields change, so the save picks it up
                // among the changed lines.
                vlc.MarquerAModifier();
                vlc.Reference = control.Reference;
                vlc.PCB = control.PCBDecimal;
                vlc.UC = control.Unite;
                // Both designation fields receive the comment text.
                vlc.DesignationFournisseur = vlc.DesignationVELTAVIK = control.Commentaires;
                vlc.QuantiteDemandee = control.QuantiteDecimal;
                vlc.PrixUnitaire = control.PrixDecimal;
                vlc.TauxTVA = control.TauxTVADecimal;
                // Rounds the quantity up to the next whole multiple of PCB. Quantity 10 with PCB 4
                // leaves remainder 2, giving 4 × (2 + 1) = 12; quantity 8 leaves no remainder and
                // stays 4 × 2 = 8.
                vlc.QuantitePCB = (control.QuantiteDecimal % control.PCBDecimal) > 0
                                      ? control.PCBDecimal*(Decimal.Truncate(control.QuantiteDecimal/control.PCBDecimal) + 1)
                                      : control.PCBDecimal*Decimal.Truncate(control.QuantiteDecimal/control.PCBDecimal);
                // Without a chosen supplier, both the id and the name become null.
                vlc.FournisseurId = control.Fournisseur?.FournisseurId;
                vlc.NomFournisseur = control.Fournisseur?.NomFournisseur;
                
                // Only the first selected row is refreshed, on the assumption that the edited line
                // is the one selected.
                MiseAjourCommande(GrdLignes.GetSelectedRowHandles().First());

            }
            catch (Exception e)
            {
                Outils.AfficherEtLoggerErreur(e, "Votre commentaire n'a peut être pas été modifié, il est conseillé de sauver/valider et de rouvrir cette commande", "Erreur Modification Commentaire");
            }
        }

        private void DeplacementBas(object sender, ExecutedRoutedEventArgs e)
        {
            // Selected lines are ordered from highest to lowest Indice before the move down, the
            // mirror of DeplacementHaut.
            var selectionTriee =
                GrdLignes.SelectedItems.Cast<IAvecIndice>().OrderByDescending(x => x.Indice).ToList();
            SurIndice.DeplacementBas(selectionTriee, CommandeDetaillee.LignesCommande);
            FinMouvementSelection(selectionTriee);
        }

        private void DeplacementHaut(object sender, ExecutedRoutedEventArgs e)
        {
            var selectionTriee =
                GrdLignes.SelectedItems.Cast<IAvecIndice>().OrderBy(x => x.Indice).ToList();
            SurIndice.DeplacementHaut(selectionTriee, CommandeDetaillee.LignesCommande);
            FinMouvementSelection(selectionTriee);
        }

        private void FinMouvementSelection(IList<IAvecIndice> selection)
        {
            // LignesCommande is re-sorted by the new Indice values so the list order matches the
            // moves. The moved items are then selected again, so repeated clicks keep moving the
            // same lines.
            CommandeDetaillee.LignesCommande.Sort((x, y) => x.Indice.CompareTo(y.Indice));
            GrdLignes.RefreshData();
            GrdLignes.SelectedItems = selection.ToList();
        }
      
        private void EffacerLigne(object sender, ExecutedRoutedEventArgs e)
        {
            // Lines are only marked for deletion; later filters such as !EstSupprime exclude them,
            // and the full recompute updates the totals.
            foreach (VueLigneCommande vlc in GrdLignes.SelectedItems)
            {
                vlc.MarquerASupprimer();
            } 
            MiseAjourCommande(null);
        }

        private void GrdDetailsFournisseurs_CustomUnboundColumnData(object sender, GridColumnDataEventArgs e)
        {
            // Only the unbound Selected column is computed here. It reads as checked when the
            // supplier still has lines, and edits are not written back here:
            // ChangementCocheDetailFournisseur reacts to them instead.
            if(e.Column.FieldName!="Selected")return;
            int id = (int) e.GetListSourceFieldValue("FournisseurId");
            var detailFournisseur = CommandeDetaillee.DetailFournisseurs.FirstOrDefault(x => x.FournisseurId == id);
            if (detailFournisseur != null && e.IsGetData)
                e.Value = detailFournisseur.NbLignes > 0;
        }

        private void ImprimerCommande(object sender, ExecutedRoutedEventArgs e)
        {
            Outils.SauverCommandeEnCours();
            var stack = new PreparerImpressionControl();
            var lstFournisseurs = CommandeDetaillee.FournisseursPourImpression;
            EtatParCommande etatCmd = Globals.Api.ObtenirEtatCommande(CommandeDetaillee.CommandeId);
            // The order counts as validated only in the EnAttenteValidationGestion state with a
            // completion time. The dialog then shows that time; otherwise it shows the last
            // modification date.
            var estValideeCmd = etatCmd != null && etatCmd.EtatCommandeId==ConstantesEtatsCommandes.EnAttenteValidationGestion
                                                && etatCmd.TermineLe.HasValue;
            stack.Preparer(CommandeDetaillee.NomCommande, lstFournisseurs,
                estValideeCmd ? etatCmd.TermineLe.Value.DateTime : CommandeDetaillee.DateModification.DateTime, estValideeCmd,true);
            Globals.OuvrirDialogue(stack,SurFermeturePrepationImpression);
        }

        private void SurFermeturePrepationImpression(object sender, DialogClosingEventArgs eventargs)
        {
            // The dialog returns a dictionary with IMPRESSION and ENVOI supplier-id lists; null or
            // empty means it was cancelled.
            var retour = (Dictionary<string,List<int>>)eventargs.Parameter;
            if (retour == null || retour.Count == 0) return;
            var lstIdImpr = retour["IMPRESSION"];
            var lstIdEnvoi = retour["ENVOI"];
            try
            {
                // In edit mode the order is saved first, staying on the page, so the printed and
                // sent documents use the saved lines. Printing then runs before sending.
                if (ModeEdition)
                {
                    Sauvegarder(MessageBoxResult.Yes, false);
                }

                var control = (PreparerImpressionControl) ((DialogHost) sender).DialogContent;

                Imprimer(lstIdImpr, control.A3, control.ImprimerTitreCommande, control.ImprimerControleAReception,
                    control.DateCommande, control.SortirEnExcel, control.TrierAlpha, control.AfficherTVA);

                Envoyer(lstIdEnvoi, control.TxtMessage.Text, control.TxtEmail.Text, control.A3, 
                    control.ImprimerTitreCommande, control.ImprimerControleAReception,
                    control.DateCommande, control.SortirEnExcel, control.TrierAlpha, control.AfficherTVA);

            }
            catch (ExceptionVELTAVIK eVeltavik)
            {
                Outils.AfficherEtLoggerErreur(eVeltavik, eVeltavik.Message, "");
            }
            catch(Exception e)
            {
                Outils.AfficherEtLoggerErreur(e,"Il y a eu une erreur grave sur la préparation de l'impression","Erreur Préparation impression");
            }
        }

        private void Imprimer(List<int> fournisseurs, bool a3, 
            bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateCommande,
            bool sortirEnExcel, bool trierAlpha, bool imprimerTVA)
        {
            // No selected supplier means there is nothing to print.
            if (fournisseurs == null || fournisseurs.Count()==0)
            {
                return;
            }

            // The two output flags are complementary, !sortirEnExcel and sortirEnExcel, so exactly
            // one output kind is requested.
            IGenerateurBonCommande impression = 
                GenerateurBonCommandeAbstrait.CreerGenerateurBDC(
                    new ParametresBDC(fournisseurs,a3,trierAlpha,imprimerTitreCommande,imprimerControleAReception,dateCommande,
                        !sortirEnExcel, sortirEnExcel, Globals.ParametresStandard.CheminTemporaireDocuments, imprimerTVA));
            impression.Generer(CommandeDetaillee, Globals.EtablissementChoisi);
            // The generated file is opened with the application the shell associates with its
            // type.
            Process.Start(impression.FichierResultat);
        }

        private void Envoyer(List<int> fournisseurs, string message, string emetteur,
          bool a3, bool imprimerTitreCommande, bool imprimerControleAReception, DateTime dateCommande,
          bool sortirEnExcel, bool trierAlpha, bool imprimerTVA)
        {
            if (fournisseurs == null || fournisseurs.Count() == 0)
            {
                return;
            }

            var parametres = new ParametresEnvoiBDC(fournisseurs, a3, trierAlpha, imprimerTitreCommande,
                imprimerControleAReception, dateCommande,
                !sortirEnExcel, sortirEnExcel, Globals.ParametresStandard.CheminTemporaireDocuments, imprimerTVA, emetteur, message);

            // The API builds and sends the purchase orders for the chosen suppliers, using the
            // sender and message typed in the dialog.
            Globals.Api.EnvoyerBDC(CommandeDetaillee.CommandeId, parametres);

            // The success notice waits for ApplicationIdle and picks the singular or plural text
            // from the supplier count.
            Dispatcher.BeginInvoke(new Action(() => 
                { AfficherNotifEnvoiMessage(fournisseurs.Count == 1 ? "Le bon de commande a été envoyé avec succès" : "Les bons de commandes ont été envoyés avec succès"); })
                , DispatcherPriority.ApplicationIdle);

             // When the user option locks orders after sending, the page saves and returns to the
             // order list.
             if(Globals.CurrentUser.UtilisateurMercudyn.AVerrouillageApresEnvoiCommande)
                SauvegarderEtRetourArriere();
        }

        private void AfficherNotifEnvoiMessage(string message)
        {
            var notification = this.AppNotificationService.CreatePredefinedNotification(message, null, null, null);
            notification.ShowAsync();
        }

        private void MiseAjourCommande(int? rowHandle, bool garderDetails = false)
        {
            // Supplier minimums for the chosen establishment are fetched on each call.
            // garderDetails is passed through; the optimisation paths set it when they target a
            // particular supplier.
            CommandeDetaillee.MiseAjour(Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId), 
                garderDetails);
            // A row handle refreshes just that row, while null refreshes the whole line grid.
            if (!rowHandle.HasValue)
            {
                GrdLignes.RefreshData();
            }
            else
            {
                GrdLignes.RefreshRow(rowHandle.Value);
            }
            RafraichirGrilleDetails();
            // Both selections are cleared, so selection-based commands are disabled after every
            // recompute.
            GrdDetailsFournisseurs.SelectedItems.Clear();
            GrdLignes.SelectedItems.Clear();
            RafraichirRecapitulatifs();
        }

        private void RafraichirRecapitulatifs()
        {
            // The summary getters are computed on read, so their names are raised here after any
            // change to the order.
            OnPropertyChanged("TotalFormatePourVue");
            OnPropertyChanged("TotalTtcFormatePourVue");
            OnPropertyChanged("NbLignesRecaps");
            OnPropertyChanged("NbFournisseursActifs");
        }

        private void OnCommandeModifiee(EntiteMessage<VueCommandeDetaillee> message)
        {
            // Three filters apply: empty messages, messages this page sent (their source is this
            // page's hash code as text), and messages about other orders.
            if(message.Entite==null) return;
            // on est émetteur!
            if (message.Source == GetHashCode().ToString()) return;

            if (message.Entite.CommandeId == CommandeDetaillee.CommandeId)
            {
                // The whole order object is replaced with the broadcast instance, then the totals
                // and both grids are refreshed.
                CommandeDetaillee = message.Entite;
                RafraichirRecapitulatifs();
                GrdLignes.RefreshData();
                RafraichirGrilleDetails();
            }
        }
        #endregion

        #region Optimisation Lignes

        /// <summary>
        /// fournisseurSpecifique selects the mode: 0 looks for the best offer across all suppliers,
        /// a positive id targets that supplier, and a negative id excludes its absolute value. With
        /// -7, supplier 7 is added to the exclusion list. The wait cursor shows for the whole
        /// operation.
        /// </summary>
        private void OptimiserMieuxDisant(IEnumerable<VueLigneCommande> lignesAOptimiser, int fournisseurSpecifique, 
                                          IList<int> idFournisseurExclus)
        {
            using (new WaitCursor())
            {
                List<DetailOffreFournisseurParProduit> offres;
                if (fournisseurSpecifique < 0)
                {
                    var idAexclure = Math.Abs(fournisseurSpecifique);
                    if (idFournisseurExclus == null)
                    {
                        idFournisseurExclus = new List<int>();
                    }
                    // The exclusion list is only added to when the id is not already there, so it
                    // holds no duplicates.
                    if (!idFournisseurExclus.Contains(idAexclure))
                        idFournisseurExclus.Add(idAexclure);
                }
                offres = Globals.Api.ObtenirMieuxDisantPour(lignesAOptimiser, 
                    Globals.EtablissementChoisi.EtablissementId,idFournisseurExclus);
                // The last argument and MiseAjourCommande's garderDetails are true for any
                // non-zero target, so supplier details are kept when a particular supplier is
                // being checked or unchecked.
                CommandeDetaillee.AppliquerOffresParLigne(offres, fournisseurSpecifique,
                Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId), 
                                                          fournisseurSpecifique!=0);
                MiseAjourCommande(null, fournisseurSpecifique != 0);
                
                // Applying fresh offers makes the prices current, so the obsolete-price state is
                // cleared and the blocked commands become available again.
                CommandeDetaillee.PeutEtreMisAJour = false;
                PresenceTarifsObsoletes = false;
                RafraichirRecapitulatifs();
            }
        }

        /// <summary>
        /// Works like OptimiserMieuxDisant, except that the offers come from the API's
        /// OptimiserMieuxDisantPour; it serves the global optimisation dialog.
        /// </summary>
        private void OptimiserMieuxDisantG(IEnumerable<VueLigneCommande> lignesAOptimiser, int fournisseurSpecifique, 
                                          IList<int> idFournisseurExclus)
        {
            using (new WaitCursor())
            {
                List<DetailOffreFournisseurParProduit> offres;
                if (fournisseurSpecifique < 0)
                {
                    var idAexclure = Math.Abs(fournisseurSpecifique);
                    if (idFournisseurExclus == null)
                    {
                        idFournisseurExclus = new List<int>();
                    }
                    if (!idFournisseurExclus.Contains(idAexclure))
                        idFournisseurExclus.Add(idAexclure);
                }
                offres = Globals.Api.OptimiserMieuxDisantPour(lignesAOptimiser,
                    Globals.EtablissementChoisi.EtablissementId, idFournisseurExclus);
                CommandeDetaillee.AppliquerOffresParLigne(offres, fournisseurSpecifique,
                Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId),
                                                          fournisseurSpecifique != 0);
                MiseAjourCommande(null, fournisseurSpecifique != 0);
                
                CommandeDetaillee.PeutEtreMisAJour = false;
                PresenceTarifsObsoletes = false;
                RafraichirRecapitulatifs();
            }
        }

        /// <summary>
        /// Applies offers already chosen in the supplier-assignment dialog, so no offer lookup is
        /// made. Afterwards it follows the same refresh and flag-clearing steps as the optimisation
        /// methods.
        /// </summary>
        private void AffecterFournisseurA(List<DetailOffreFournisseurParProduit> offres,
            IEnumerable<VueLigneCommande> lignesAOptimiser, 
                                          int fournisseurSpecifique, IList<int> idFournisseurExclus)
        {
            using (new WaitCursor())
            {
                if (fournisseurSpecifique < 0)
                {
                    var idAexclure = Math.Abs(fournisseurSpecifique);
                    if (idFournisseurExclus == null)
                    {
                        idFournisseurExclus = new List<int>();
                    }
                    if (!idFournisseurExclus.Contains(idAexclure))
                        idFournisseurExclus.Add(idAexclure);
                }
                CommandeDetaillee.AppliquerOffresParLigne(offres,fournisseurSpecifique,
                Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId),
                                                          fournisseurSpecifique != 0);
                MiseAjourCommande(null, fournisseurSpecifique != 0);
                CommandeDetaillee.PeutEtreMisAJour = false;
                PresenceTarifsObsoletes = false;
                RafraichirRecapitulatifs();
            }
        }

        private void OptimiserMieuxDisantParLigne(object sender, ExecutedRoutedEventArgs e)
        {
            Outils.SauverCommandeEnCours();
            var ctrl = new CommandeOptimiseeLignes(CommandeDetaillee);
            // The dialog opens only when DetecterLignesOptimisees reports lines to optimise;
            // otherwise an information box says that every line is already optimised.
            if (ctrl.DetecterLignesOptimisees(CommandeDetaillee))
                Globals.OuvrirDialogue(ctrl, SurFermetureOptimisation);
            else
            {
                 Outils.OuvrirMessageBox("Toutes les lignes sont déjà optimisées au fournisseur le moins-disant.", "Information", MessageBoxButton.OK, EnumTypeDialog.Info);
            }
        }

        private void OptimiserMieuxDisantGlobal(object sender, ExecutedRoutedEventArgs e)
        {
            Outils.SauverCommandeEnCours();
            var ctrl = new CommandeOptimiseeGlobal(CommandeDetaillee);
            if (ctrl.DetecterLignesOptimisees(CommandeDetaillee))
                Globals.OuvrirDialogue(ctrl, SurFermetureOptimisationGlobale);
            else
            {
                Outils.OuvrirMessageBox("Toutes les lignes sont déjà optimisées au fournisseur le moins-disant.", "Information", MessageBoxButton.OK, EnumTypeDialog.Info);
            }
        }

        private void AffecterFournisseurA(object sender, ExecutedRoutedEventArgs e)
        {
            Outils.SauverCommandeEnCours();
            Globals.OuvrirDialogue(new CommandeAffecteeFournisseur(CommandeDetaillee),
                SurFermetureAffectationFournisseur);
        }

        private void SurFermetureOptimisation(object sender, DialogClosingEventArgs eventargs)
        {
            // A true result re-optimises every non-deleted, non-comment line with target 0,
            // meaning the best offer across all suppliers.
            var retour = (bool)eventargs.Parameter;
            if (retour)
                OptimiserMieuxDisant(CommandeDetaillee.LignesNonCommentaire.Where(x => !x.EstSupprime), 0, null);
        }
        private void SurFermetureOptimisationGlobale(object sender, DialogClosingEventArgs eventargs)
        {
            var retour = (bool)eventargs.Parameter;
            if (retour)
                OptimiserMieuxDisantG(CommandeDetaillee.LignesNonCommentaire.Where(x => !x.EstSupprime), 0, null);
        }

        private void SurFermetureAffectationFournisseur(object sender, DialogClosingEventArgs eventargs)
        {
            // The assignment dialog returns its chosen offers, or null when cancelled.
            var offres = (List<DetailOffreFournisseurParProduit>) eventargs.Parameter;
            if(offres != null)
                AffecterFournisseurA(offres,CommandeDetaillee.LignesNonCommentaire.Where(x => !x.EstSupprime),
                    0,null);
        }

        private void PeutImprimerCommande(object sender, CanExecuteRoutedEventArgs e)
        {
            // Without the validation option, printing needs at least one orderable line. With the
            // option, it needs an order that is no longer editable and not locked, such as one
            // that is finished.
            e.CanExecute = (!AOptionValidationCmd && CommandeDetaillee.LignesCommandables.Any())
                           || (AOptionValidationCmd && !ModeEdition && !CmdVerrouillee);
        }

        internal void PeutAjouterCommentaire(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CommandeDetaillee.LignesAvecFournisseurs.Any() && !PresenceTarifsObsoletes;
        }

        private void PeutOptimiserMieuxDisantParLigne(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CommandeDetaillee.LignesNonCommentaire.Any() && !PresenceTarifsObsoletes;
        }

        private void PeutOptimiserMieuxDisantGlobal(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CommandeDetaillee.LignesNonCommentaire.Any() && !PresenceTarifsObsoletes;
        }

        private void PeutChoisirFournisseur(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CommandeDetaillee.LignesNonCommentaire.Any() && !PresenceTarifsObsoletes;
        }

        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            // Saving needs an editable order with current prices and at least one changed line or
            // supplier detail.
            e.CanExecute = ModeEdition
                           && !CommandeDetaillee.PeutEtreMisAJour
                           && ((CommandeDetaillee.LignesCommande.Any(ligne => ligne.EstLigneChangee))
                           || (CommandeDetaillee.DetailFournisseurs.Any(ligne => ligne.EstLigneChangee)));
            // The caption is changed as a side effect of the CanExecute query, so the close/cancel
            // button reads as cancel exactly while a save is possible.
            if (e.CanExecute)
            {
                TitreBoutonAnnuler = _libelleAnnuler;
            }
            else
            {
                TitreBoutonAnnuler = _libelleFermer;
            }
        }

        private void PeutSupprimer(object sender, CanExecuteRoutedEventArgs e)
        {
            // Deleting needs edit mode, a selection and current prices.
            e.CanExecute = ModeEdition && GrdLignes.SelectedItems.Count > 0 && !PresenceTarifsObsoletes;
        }

        private void SauvegarderEtFermerApplication(MessageBoxResult retour = MessageBoxResult.Yes)
        {
            // Cancel aborts. No still calls Sauvegarder, which skips writing but clears the
            // pending state and returns true, so the window closes and the edits are dropped.
            if (retour == MessageBoxResult.Cancel) return;
            if(Sauvegarder(retour,true))
                Globals.FenetrePrincipale.Close();
        }

        /// <summary>
        /// Same answer handling as SauvegarderEtFermerApplication, but on success the page is
        /// removed and the order list shown.
        /// </summary>
        private void SauvegarderEtRetourArriere(MessageBoxResult retour = MessageBoxResult.Yes)
        {
            if (retour == MessageBoxResult.Cancel) return;
            if (Sauvegarder(retour, true))            
            {
                Globals.SupprimerPage(nameof(CommandeLignesPage));
                Globals.FenetrePrincipale.NaviguerVersCommandes(null);
            }
        }

        public void Sauvegarder(bool fermerApplication)
        {
            // note : la sauvegarde du layout n'est pas conditionnée à la modification
            SauverLayoutGLC();
            // The flag only chooses which callback receives the prompt answer: closing the
            // application or returning to the order list.
            if (fermerApplication)
            {
                AfficherDemandeConfirmation(SauvegarderEtFermerApplication);
            }
            else
            {
                AfficherDemandeConfirmation(SauvegarderEtRetourArriere);
            }
        }

        /// <summary>
        /// Only Yes writes to the server. It first rechecks edit mode, then checks for a concurrent
        /// modifier, writes the changed lines and the supplier details to save, reloads unless the
        /// page is closing, and broadcasts the order. Every answer that reaches the end also clears
        /// the synchronisation state, saves the layout, deletes the saved working copy and returns
        /// true.
        /// </summary>
        private bool Sauvegarder(MessageBoxResult retour = MessageBoxResult.Yes, bool surFermeturePage = false)
        {
            if (retour == MessageBoxResult.Yes)
            {
                // Edit mode is read again from the server because the order may have been sent or
                // finished since it was loaded.
                MajModeEdition();
                if (!ModeEdition)
                {
                    MessageBox.Show("Cette commande a été envoyée à Hodis, elle ne peut donc plus être modifiée. Vos modifications ne seront pas enregistrées.", null, 
                        MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                    return false;
                }
                // The check compares the order's HashCode with the server copy and returns the
                // name of whoever changed it in between.
                var utilisateurMod = Globals.Api.ObtenirModifieurConcurrent(CommandeDetaillee.CommandeId,
                    CommandeDetaillee.HashCode);
                if(utilisateurMod!="")
                {
                    var retourDemande = MessageBox.Show("Cette commande a été modifiée par une autre personne (" + utilisateurMod + ").\n" + "Souhaitez-vous dupliquer la commande avant d'enregistrer vos modifications ?",
                        null, MessageBoxButton.YesNoCancel, MessageBoxImage.Error, MessageBoxResult.Cancel);
                    // Cancel aborts the save. Yes saves a copy named after the order with a _save
                    // suffix before overwriting. No overwrites without a copy.
                    if (retourDemande == MessageBoxResult.Cancel)
                    {
                        return false;
                    }else if (retourDemande == MessageBoxResult.Yes)
                    {
                        Globals.Api.DupliquerCommande(CommandeDetaillee.NomCommande + "_save",CommandeDetaillee.CommandeId,
                            true,true,CommandeDetaillee.EtablissementId);
                    }
                }
                // Only lines flagged as changed are sent to MajLignes.
                var lignesModif = CommandeDetaillee.LignesCommande.Where(ligne => ligne.EstLigneChangee).ToList();
                Globals.Api.MajLignes(CommandeDetaillee.CommandeId, lignesModif, CommandeDetaillee.DetailFournisseursASauvegarder);
                // On recharge la commande depuis la base de donnés pour rafraîchir les lignes pour les sauvegardes suivantes
                if (!surFermeturePage)
                {
                    ChargerCommande(CommandeDetaillee.CommandeId);
                }
                // On Indique qu'il y a eu une modification de la commande pour rafraichir les composants liés.
                Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(CommandeDetaillee, EntityMessageType.Changed,
                    GetHashCode().ToString()));
            }
            // Runs for every answer that gets here, including No, so the change flags behind
            // PeutSauver are reset even when nothing was written.
            CommandeDetaillee.LignesCommande.NettoyerSynchronisation();
            CommandeDetaillee.DetailFournisseurs.NettoyerSynchronisation();
            SauverLayoutGLC();
            Outils.SupprimerCommandeSauvegardee();
            return true;
        }

        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            // The save command saves and then leaves the page.
            SauvegarderEtRetourArriere();
        }

        private void TableView_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Only edits to the delivery-date and purchase-order columns mark a supplier detail
            // for saving.
            if(e.Column.Name==ColDateLivraison.Name || e.Column.Name == ColBonCommande.Name)
                ((VueCommandeFournisseur)e.Row).MarquerAModifier();
        }

        private void TableView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opening the supplier chooser needs the permission computed in
            // PeutAjouterProduitFournisseur.
            if (!PeutAjouterProduitFournisseur )
                return;
            var hitInfo = ((TableView)sender).CalcHitInfo(e.OriginalSource as DependencyObject);
            // Only columns carrying a Tag react to clicks, and the Tag text names the action.
            var colonne = hitInfo.Column?.Tag?.ToString();
            if (hitInfo.InRowCell && !string.IsNullOrEmpty(colonne))
            {
                // Row handles follow the grid's sort and filter, so the handle is converted to a
                // list index before indexing LignesCommande.
                var pos = GrdLignes.GetListIndexByRowHandle(hitInfo.RowHandle);
                var curVLC = CommandeDetaillee.LignesCommande[pos];
                // produit dereferencé, on n'autorise pas d'en ajouter un nouveau
                if (curVLC.ProduitDereference) return;
                // On a comment line, a click in the ColP or CF column opens the comment editor,
                // and other columns are ignored.
                if (curVLC.EstUnCommentaire)
                {
                    if (colonne != "ColP" && colonne != "CF") return;
                    CommentairesModifier(curVLC);
                    return;
                }
                if (colonne == "CF")
                {
                    var stack = new ChoixFournisseur(curVLC);
                    stack.PreparerPourOuvrir();
                    // The list index travels with the dialog so SurFermetureChoixFournisseur can
                    // refresh the right row.
                    Globals.OuvrirDialogue(stack, SurFermetureChoixFournisseur, pos);
                }
            }            
        }

        private void SurFermetureChoixFournisseur(object sender, DialogClosingEventArgs eventargs)
        {
            var retour = (bool)eventargs.Parameter;
            var control = (ChoixFournisseur)((DialogHost)sender).DialogContent;
            try
            {
                if (retour)
                {
                    // The list index stored when the dialog opened is read back from the dialog
                    // host and turned into the current row handle.
                    var pos = (int) Globals.FenetrePrincipale.DlgHost.Tag;
                    GrdLignes.RefreshRow(GrdLignes.GetRowHandleByListIndex(pos));
                    CommandeDetaillee.MiseAJour(Globals.Api.ObtenirFournisseursMinimums(Globals.EtablissementChoisi.EtablissementId));
                    RafraichirRecapitulatifs();
                    RafraichirGrilleDetails();
                }
                else 
                {
                    // A cancelled chooser can still ask for its line to be removed; the line is
                    // marked deleted and the order recomputed.
                    if (control.EffacerLaLigne)
                    {
                        CommandeDetaillee.LignesCommande.FirstOrDefault(x => x.Id == control.Ligne.Id).MarquerASupprimer();
                        MiseAjourCommande(null);
                    }
                }
            }
            catch (Exception exception)
            {
                Outils.AfficherEtLoggerErreur(exception,"Il y a eu une erreur pendant l'opération. Fermez et rouvrez cette commande","Erreur Modification Commentaire");
            }
        }

        private void RafraichirGrilleDetails()
        {
            // The guard stays on during the refresh so check changes raised by the Selected column
            // are ignored.
            _enCoursAffectationFournisseur = true;
            GrdDetailsFournisseurs.RefreshData();
            _enCoursAffectationFournisseur = false;
        }

        private void TblLignes_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Only a real change marks the line modified, recomputes its PCB values and refreshes
            // its row.
            if (e.OldValue != e.Value)
            {
                var vlc = (VueLigneCommande)e.Row;
                vlc.MarquerAModifier();
                vlc.MettreAjourValeursPCB();
                MiseAjourCommande(e.RowHandle);
            }
        }

        private void TblLignes_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            var vlc = (VueLigneCommande) e.Row;
            // produit commentaire non éditable
            e.Cancel = vlc.EstUnCommentaire || vlc.ProduitDereference;
        }

        private void PeutAjouterProduit(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !PresenceTarifsObsoletes;
        }

        private void BtnMiseAjourTarif_Click(object sender, RoutedEventArgs e)
        {
            // The API refreshes the prices and returns the order, and ChargerCommande recomputes
            // the edit and price flags. The save that follows stays on the page and so reloads the
            // order once more.
            ChargerCommande(Globals.Api.MaJEtObtenirCommandeDetaillee(CommandeDetaillee.CommandeId));
            OnPropertyChanged("TotalFormatePourVue");
            OnPropertyChanged("TotalTtcFormatePourVue");
            Sauvegarder(MessageBoxResult.Yes, false);
            
        }

        private void SauverLayoutGLC()
        {
            // The stream is rewound after writing, otherwise the reader would start at the end and
            // store an empty layout.
            var me = new MemoryStream();
            GrdLignes.SaveLayoutToStream(me);
            me.Position = 0;
            Parametres.LayoutGLC = new StreamReader(me).ReadToEnd();
            Parametres.Sauver();
        }

        private void GrdLignes_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter moves focus to the next row and opens its editor, for row-by-row data
                // entry.
                TblLignes.FocusedRowHandle++;
                TblLignes.ShowEditor();
                e.Handled = true;
            }
        }

        private void GrdDetailsFournisseurs_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Same Enter behaviour as in the line grid, applied to the supplier grid's table
                // view.
                var tblv = GrdDetailsFournisseurs.View as TableView;
                tblv.FocusedRowHandle++;
                tblv.ShowEditor();
                e.Handled = true;
            }
        }

    
        #endregion

        #region Hodis

        /// <summary>
        /// The caption is reset to the send label on every query, then possibly switched below.
        /// </summary>
        private void PeutTransfererHodis(object sender, CanExecuteRoutedEventArgs e)
        {
            // Si peut Modif alors permet pour bouton envoyer Hodis
            
            TitreBoutonTransferer = _libelleTransferer;
            // Sending needs an editable order, the transfer option and no unsaved changes.
            e.CanExecute = ModeEdition && AOptionHodis && !AModifications;
            // Sinon si Autorisé à désactiver le statut envoyé à Hodis alors on met le titre à Reinitialiser
            // et on autorise à désactiver !
            if (!e.CanExecute)
            {
                // When sending is not possible, an admin can still reset an order that is no
                // longer editable; the caption then turns into the reset label. A non-admin with
                // unsaved changes gets a disabled send button.
                e.CanExecute = !ModeEdition && ARoleAdminHodis;
                if (e.CanExecute)
                {
                    TitreBoutonTransferer = _libelleReinitialiser;
                }
            }
        }

        private void TransfererHodis(object sender, ExecutedRoutedEventArgs e)
        {
            // The action follows the caption set by PeutTransfererHodis: the reset label cancels
            // the transfer instead of sending.
            if (TitreBoutonTransferer == _libelleReinitialiser)
            {
                Globals.Api.AnnulerTransfertHodisSurCommande(CommandeDetaillee.CommandeId);
                // On Indique qu'il y a eu une modification de la commande pour rafraichir les composants liés.
                Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(CommandeDetaillee, EntityMessageType.Changed,
                    GetHashCode().ToString()));
                // After the reset, edit mode is read again so the order becomes editable if
                // nothing else locks it.
                MajModeEdition();
                return;
            }
            {
                string message = "Attention, la commande ne pourra plus être modifiée lorsqu'elle sera envoyée à Hodis ! Confirmez-vous l'envoi ?";
                // Anything other than Yes makes AffecterEtTransfererHodis do nothing.
                AffecterEtTransfererHodis(MessageBox.Show(message, null, MessageBoxButton.YesNo, MessageBoxImage.Warning));
            }
        }

        private void AffecterEtTransfererHodis(MessageBoxResult retour = MessageBoxResult.Yes)
        {
            if (retour == MessageBoxResult.Yes)
            {
                // Compter les produits non Hodis des commandes à transférer, on filtre bien sur les lignes à commander
                var lgc = CommandeDetaillee.LignesCommandables.OrderBy(x => x.ChampSupplementaire1).ThenBy(x => x.DesignationVELTAVIK).ToList();
                // The assignment dialog opens when at least one line lacks a code, and always for
                // an admin; otherwise the order is marked for transfer and sent at once.
                if (lgc.Any(x => string.IsNullOrWhiteSpace(x.ChampSupplementaire1)) || ARoleAdminHodis)
                {
                    var stack = new AssignationTiersProduit();
                    stack.Preparer(lgc, CommandeDetaillee.CommandeId, "Hodis");
                    Globals.OuvrirDialogue(stack, SurFermetureAssignationTiers);
                }
                else
                {
                    Globals.Api.AffecterEtatCommande(CommandeDetaillee.CommandeId, ConstantesEtatsCommandes.PourHodis);
                    EnvoyerVersHodis();
                }
            }
        }

        private void SurFermetureAssignationTiers(object sender, DialogClosingEventArgs eventargs)
        {
            var control = (AssignationTiersProduit)((DialogHost)sender).DialogContent;
            // The dialog result is converted to an integer, and 0 means cancelled.
            var retour = Convert.ToInt32(eventargs.Parameter);
            // 1 si validation
            if (retour != 0)
            {
                // The order is reloaded whether or not the send went ahead, so the page shows the
                // new state and codes.
                if (AffecterStatutHodis(control, retour)) 
                {
                    EnvoyerVersHodis();
                }                
                ChargerCommande(CommandeDetaillee.CommandeId);
            }
        }
        
        private bool AffecterStatutHodis(AssignationTiersProduit controle, int retour)
        {
            // On vérifie que chaque ligne a un fournisseur renseigné
            if (controle.Affectations.Any(x => string.IsNullOrWhiteSpace(x.CodeTiers)))
            {
                Outils.OuvrirMessageBoxWindows("Il reste des lignes produits sans code Hodis", "Transfert impossible", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Il n'y a pas de problème, pour chaque ligne modifiée on met à jour le produit
            foreach (var cf in controle.Affectations.Where(x => x.EstModifie))
            {
                                        Globals.Api.AjoutOuModifierProduitTiers(cf.ProduitId, null, "HODIS", cf.CodeTiers);
            }
            Globals.Api.AffecterEtatCommande(controle.CommandeId, ConstantesEtatsCommandes.PourHodis);
            return true;
        }

        private void EnvoyerVersHodis()
        {
            // The establishment setting is split on its IP, DIR, LG and PW markers with empty
            // pieces removed, leaving four pieces in the order server, directory, login, password.
            var donneesSupplementaires = Globals.EtablissementChoisi.DonneesSupplementairesJSon["HODIS-FTP"]
                                    .Split(new [] {"IP:", "-DIR:", "-LG:", "-PW:"}, StringSplitOptions.RemoveEmptyEntries);
            var serveurFTP = donneesSupplementaires[0];
            var urlDistant_FTP = donneesSupplementaires[1];
            var login = donneesSupplementaires[2];
            var password = donneesSupplementaires[3];

            // With a debugger attached, local values replace the configuration and the FTP upload
            // below is skipped.
            if (Debugger.IsAttached)
            {
                serveurFTP = "127.0.0.1";
                urlDistant_FTP = "";
                login = "test";
                password = "test";
            }
            // The name is stamped to the minute, so two sends within the same minute share a name.
            var nomFichierHodis = "Mercudyn4" + $"{DateTime.Now:ddMMyyyy-HHmm}.xml";
            try
            {
                // On récupère le flux data
                RetourDomaine<byte[]> rb = Globals.Api.TransfererHodis(Globals.EtablissementChoisi.EtablissementId);

                if (rb.AUneErreur)
                {
                    var mess = "La génération du fichier d'export des commandes vers Hodis a échoué :";
                    // Each error message is appended on its own line behind a dash.
                    mess = rb.Erreur.Liste.Aggregate(mess, (current, er) => current + (Environment.NewLine + "- " + er));
                    MessageBox.Show(mess, null, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // S'il n'y a pas d'erreur avec le flux alors on lance l'envoi par FTP
                // On Indique qu'il y a eu une modification de la commande pour rafraichir les composants liés.
                Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(CommandeDetaillee, EntityMessageType.Changed,
                    GetHashCode().ToString()));

                // One stream wraps the export bytes and is reused for the upload, the mail and the
                // local log; the later two rewind it.
                MemoryStream ms = new MemoryStream(rb.Resultat);
                if (!Debugger.IsAttached)
                {
                    var param = new ParametresFTP("ftp://" + serveurFTP + "/" + urlDistant_FTP + "/", login, password, false);
                    //  on envoie par ftp
                    EnvoiFTP.Envoyer(ms, nomFichierHodis, param);
                    // ensuite on veut vérifier que le fichier est bien là avec un timeout de 5 secondes
                    int compteurEssais = 5;
                    // The pre-decrement limits the retries: with a counter of 5 the loop checks
                    // presence, waits one second and uploads again up to four times, so there are
                    // at most five uploads and about four seconds of waiting on the calling
                    // thread, followed by one final check.
                    while (!ReceptionFTP.EstPresent(nomFichierHodis, param) && --compteurEssais > 0)
                    {
                        Thread.Sleep(1000);
                        // sinon, on retente l'envoi
                        EnvoiFTP.Envoyer(ms, nomFichierHodis, param);
                    }
                    // si toujours rien, pas de chance ... on quitte et on dit que ça n'a pas marché
                    if (!ReceptionFTP.EstPresent(nomFichierHodis, param))
                    {
                        MessageBox.Show("Impossible d'envoyer la commande à l'application HODIS. Veuillez réessayer plus tard.");
                        return;
                    }
                }
                // par contrecoup, si ça marche alors on notifie la base de données
                RetourDomaine<bool> rrc = Globals.Api.ValiderTransfertHodisSurCommandes(Globals.EtablissementChoisi.EtablissementId);

                if (rrc.AUneErreur)
                {
                    var mess = "La validation de l'export des commandes vers Hodis a échoué :";
                    mess = rrc.Erreur.Liste.Aggregate(mess, (current, er) => current + (Environment.NewLine + "-" + er));
                    MessageBox.Show(mess, null, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // ensuite envoi un log du fichier par mail si possible..
                if (!EnvoyerUnLog(nomFichierHodis, ms, CommandeDetaillee) || Debugger.IsAttached)
                {
                    LogLocalFichierHodis(nomFichierHodis, ms);
                }

                // On Indique qu'il y a eu une modification de la commande pour rafraichir les composants liés.
                Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(CommandeDetaillee, EntityMessageType.Changed,
                    GetHashCode().ToString()));

                MajModeEdition();

                Dispatcher.BeginInvoke(new Action(() => { AfficherNotifEnvoiMessage("L'envoi vers Hodis des commandes s'est déroulé avec succès"); }), 
                    DispatcherPriority.ApplicationIdle);
            }
            catch (Exception e)
            {
                // The message shown takes the exception text, then any non-blank internal message
                // from ExceptionVELTAVIK, and an inner exception's message overrides both.
                var message = e.Message;
                var exceptionVeltavik = e as ExceptionVELTAVIK;
                if (exceptionVeltavik != null)
                {
                    if (!string.IsNullOrWhiteSpace(exceptionVeltavik.MessageInterne))
                    {
                        message = exceptionVeltavik.MessageInterne;
                    }
                }
                if(e.InnerException!=null) message = e.InnerException.Message;
                Outils.AfficherEtLoggerErreur(e, "Le transfert des commandes vers Hodis a échoué : " + message, "Echec de transfert vers Hodis");
            }
        }

        private static void LogLocalFichierHodis(string nomFichierHodis, MemoryStream ms)
        {
            // The shared stream is rewound so the whole export is copied into the log folder.
            ms.Seek(0, SeekOrigin.Begin);
            FileStream file = new FileStream(Path.Combine(Globals.ParametresStandard.CheminTemporaireLogs, nomFichierHodis), FileMode.CreateNew);
            ms.CopyTo(file);
            file.Close();
        }

        public bool EnvoyerUnLog(string nomFichierHodis, MemoryStream ms, VueCommandeDetaillee vcd)
        {
            var retour = true;
            try
            {
                // The export is copied into a new stream rewound to zero, so the attachment keeps
                // its own position apart from the shared stream.
                var lstPj = new Dictionary<string, MemoryStream>();
                ms.Seek(0, SeekOrigin.Begin);
                var mscopieSeekable = new MemoryStream();
                ms.CopyTo(mscopieSeekable);
                mscopieSeekable.Seek(0, SeekOrigin.Begin);
                lstPj.Add(nomFichierHodis, mscopieSeekable);
                // The subject includes the order name and the machine name; the body includes the
                // order id and the local send time.
                EnvoiDeMail.EnvoiMailAvecPiecesJointes(
                    new ParamEmail("logs@journaux.example", "Envoi Hodis " + vcd?.NomCommande + " " + Environment.MachineName, "Fichier " + vcd?.CommandeId +
                                     " envoyé à Hodis " + DateTime.Now.ToString("G") + " : " + Environment.NewLine + " cf. pièce jointe.", ETypeSmtp.VELTAVIK), lstPj);
            }
            catch (Exception e)
            {
                var message = "Erreur envoi du log de la commande Hodis";
                Globals.Logger.LogError(message, new ContexteLog(Globals.CurrentUser), e);
                AppNotificationService.CreatePredefinedNotification(message, e.ToString(), null, null).ShowAsync();
                retour = false;
            }
            return retour;
        }

    public bool ARoleAdminHodis 
            {
            get 
            {
                // Needs the transfer option and, in the user's extra data, an admin key whose
                // value equals bool.TrueString exactly; the comparison is ordinal, so only "True"
                // counts.
                return AOptionHodis && (Globals.CurrentUser.UtilisateurMercudyn as MercuDynDonnees.Modeles.Utilisateur.Utilisateur).DonneesSupplementairesJSon.ContainsKey("HODIS-ADMIN")
                && (Globals.CurrentUser.UtilisateurMercudyn as MercuDynDonnees.Modeles.Utilisateur.Utilisateur).DonneesSupplementairesJSon["HODIS-ADMIN"] == bool.TrueString;
            }
        }
        #endregion


        #region Validation de commandes
        
        private void PeutEnvoyerEnValidation(object sender, CanExecuteRoutedEventArgs e)
        {
            // Requesting validation needs the validation option, an editable order not yet sent
            // for validation, no unsaved changes, a valid order with current prices, and at least
            // one line.
            e.CanExecute = AOptionValidationCmd && ModeEdition && !CmdEnvoyeeEnValidation && !AModifications
                           && CommandeDetaillee.EstValide && !CommandeDetaillee.PeutEtreMisAJour 
                           && CommandeDetaillee.LignesCommande.Any();
        }

        private void EnvoyerEnValidation(object sender, ExecutedRoutedEventArgs e)
        {
            Globals.Api.DemanderValidationCommande(CommandeDetaillee.CommandeId);
            // The reload reruns MajModeEdition, so the page picks up the in-validation state right
            // away.
            ChargerCommande(CommandeDetaillee.CommandeId);
            MessageBox.Show("La demande de validation est prise en compte", null, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion

        private void PopExportExcel_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
        {
            // datetime en fichier name
            string filepathToCheck = Path.Combine(Globals.ParametresStandard.CheminTemporaireDocuments, $"Commande-export{DateTime.Now:ddhhmmss}.xls");
            // DefaultExportType is a static setting, so WYSIWYG export stays in force for later
            // exports in the process.
            ExportSettings.DefaultExportType = ExportType.WYSIWYG;
            TblLignes.PrintAutoWidth = false;
            // Auto width is turned off and columns are fitted to their content before the grid
            // view is written to the XLS file, which is then opened with the associated
            // application.
            TblLignes.BestFitColumns();
            TblLignes.ExportToXls(filepathToCheck);
            Process.Start(filepathToCheck);
              
        }
    }
}
