/*
 * A dialog control where the user chooses which suppliers of an order to print and which to email,
 * then closes its dialog session with those choices. Preparer loads the distinct suppliers into
 * the two lists, preselecting all of them for printing, and sets the date and email options.
 * Sauver rebuilds the depot and email panels for the selected suppliers. If either panel has
 * content, Sauver shows it and returns without closing. Otherwise the edits gathered in
 * InfosFournisseurs are pushed to the establishment and the API, and the session closes with a
 * dictionary of supplier ids keyed "IMPRESSION" and "ENVOI".
 */
namespace MercuDyn4.Controles.Commandes
{
    using MercuDynDonnees.Modeles;
    using MercuDynDonnees.Modeles.Fournisseurs;
    using MercuDynDonnees.Modeles.Utilisateur;
    using MercuDynDonnees.Modeles.Infrastructure;
    using MercuDynDonnees.Vues.Commande;
    using MercuDynDonnees.Vues.Utilisateur;
    using Pages;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using DevExpress.Xpf.Editors;
    using Classes;
    using Classes.UI;

    /// <summary>
    /// Logique d'interaction pour PreparerImpressionControl.xaml
    /// </summary>
    public partial class PreparerImpressionControl : MercudynUserControl
    {
        /// <summary>
        /// Date de la commande.
        /// </summary>
        private DateTime _dateCommande;

        /// <summary>
        /// Indicateur d'imprimer contrôle à la réception ou non.
        /// </summary>
        private bool _imprimerControleAReception;

        /// <summary>
        /// Indicateur d'impression en format Excel.
        /// </summary>
        private bool _sortieenExcel;

        /// <summary>
        /// Indicateur pour trier par ordre alphabétique.
        /// </summary>
        private bool _trierAlpha;

        /// <summary>
        /// Indicateur si on affiche la colonne TVA dans le document.
        /// </summary>
        private bool _afficherTVA;

        /// <summary>
        /// Liste de fournisseurs.
        /// </summary>
        private List<FournisseurAbstrait> _fournisseurs;

        /// <summary>
        /// Lignes liées aux fournisseurs.
        /// </summary>
        public List<LigneFournisseur> _lignesfourinsseurs;

        /// <summary>
        /// Texte du bouton imprimer.
        /// </summary>
        private string _txtBtnImprimer;

        /// <summary>
        /// Permettre l'envoi par email ou juste à l'impression.
        /// </summary>
        private bool _permettreEnvoiEmail;

        /// <summary>
        /// Backing field of A3, like the other private fields here; each setter raises a change
        /// notification only when the value really changes.
        /// </summary>
        private bool _a3;

        /// <summary>
        /// A3 ou non.
        /// </summary>
        public bool A3
        {
            get => _a3;
            set
            {
                // Returning early on an equal value avoids a redundant PropertyChanged; the other
                // setters in this class follow the same pattern.
                if (value == _a3)
                {
                    return;
                }

                _a3 = value;
                OnPropertyChanged(nameof(A3));
            }
        }

        /// <summary>
        /// Obtenir ou définir la date de la commande.
        /// </summary>
        [Required]
        public DateTime DateCommande
        {
            get => _dateCommande;
            set
            {
                // DateTime.Equals compares ticks only, so two dates differing only in Kind count
                // as equal and raise no notification.
                if (value.Equals(_dateCommande))
                {
                    return;
                }

                _dateCommande = value;
                OnPropertyChanged(nameof(DateCommande));
            }
        }

        /// <summary>
        /// Obtenir ou définir l'indicateur pour imprimer le contrôle à réception.
        /// </summary>
        public bool ImprimerControleAReception
        {
            get => _imprimerControleAReception;
            set
            {
                if (value == _imprimerControleAReception)
                {
                    return;
                }

                _imprimerControleAReception = value;
                OnPropertyChanged(nameof(ImprimerControleAReception));
            }
        }

        /// <summary>
        /// Obtenir ou définir l'indicateur pour impression en excel ou non.
        /// </summary>
        public bool SortirEnExcel
        {
            get => _sortieenExcel;
            set
            {
                if (value == _sortieenExcel)
                {
                    return;
                }

                _sortieenExcel = value;
                OnPropertyChanged(nameof(SortirEnExcel));
            }
        }

        /// <summary>
        /// Obtenir ou définir l'indicateur pour trier par ordre alphabétique.
        /// </summary>
        public bool TrierAlpha
        {
            get => _trierAlpha;
            set
            {
                if (value == _trierAlpha)
                {
                    return;
                }

                _trierAlpha = value;
                OnPropertyChanged(nameof(TrierAlpha));
            }
        }

        /// <summary>
        /// Obtenir ou définir si on affiche la colonne TVA dans le document généré.
        /// </summary>
        public bool AfficherTVA
        {
            get => _afficherTVA;
            set
            {
                if (value == _afficherTVA)
                {
                    return;
                }

                _afficherTVA = value;
                // The choice is written through to Parametres.SelectionnerTva, which the
                // constructor reads back, so it carries over to the next opening of this control.
                Parametres.SelectionnerTva = _afficherTVA;
                OnPropertyChanged(nameof(AfficherTVA));
            }
        }

        /// <summary>
        /// Stored as the string "True" or "False" in Parametres. The getter is true only for
        /// exactly "True", so null or "true" read as false. Unlike the other properties, it has no
        /// backing field and raises no change notification.
        /// </summary>
        public bool ImprimerTitreCommande
        {
            get
            {
                return Parametres.ImprimerTitreCommande == "True";
            }

            set
            {
                if (value)
                {
                    Parametres.ImprimerTitreCommande = "True";
                }
                else
                {
                    Parametres.ImprimerTitreCommande = "False";
                }
            }
        }

        /// <summary>
        /// Obtenir ou définir la liste des fournisseurs.
        /// </summary>
        public List<FournisseurAbstrait> ListFournisseurs
        {
            get => _fournisseurs;
            set
            {
                if (value == _fournisseurs)
                {
                    return;
                }

                _fournisseurs = value;
                OnPropertyChanged(nameof(ListFournisseurs));
            }
        }

        /// <summary>
        /// Obtenir ou définir les lignes des fournisseurs.
        /// </summary>
        public List<LigneFournisseur> LignesFournisseurs
        {
            get => _lignesfourinsseurs;
            set
            {
                if (value == _lignesfourinsseurs)
                {
                    return;
                }

                _lignesfourinsseurs = value;
                OnPropertyChanged(nameof(LignesFournisseurs));
            }
        }

        /// <summary>
        /// Supplier entries changed in this dialog through a depot combo box or an email text box.
        /// Sauver sends each one to the establishment and to the API.
        /// </summary>
        private List<EtablissementInfoFournisseur> InfosFournisseurs { get; set; }

        /// <summary>
        /// Obtenir ou définir le texte du bouton imprimer.
        /// </summary>
        public string TxtBtnImprimer
        {
            get => _txtBtnImprimer;
            set
            {
                if (value == _txtBtnImprimer)
                {
                    return;
                }

                _txtBtnImprimer = value;
                OnPropertyChanged(nameof(TxtBtnImprimer));
            }
        }

        /// <summary>
        /// Obtenir ou définir si l'envoi par email est disponible ou non.
        /// </summary>
        public bool PermettreEnvoiEmail
        {
            get => _permettreEnvoiEmail;
            set
            {
                if (value == _permettreEnvoiEmail)
                {
                    return;
                }

                _permettreEnvoiEmail = value;
                OnPropertyChanged(nameof(PermettreEnvoiEmail));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PreparerImpressionControl"/> class.
        /// </summary>
        public PreparerImpressionControl()
        {
            // Printing the reception control is on by default for every new instance.
            ImprimerControleAReception = true;
            InitializeComponent();

            // Must exist before any depot or email handler fires, since both add to it.
            InfosFournisseurs = new List<EtablissementInfoFournisseur>();

            // Both panels stay hidden until Sauver finds that they have content.
            StackPanelChoixDepot.Visibility = Visibility.Collapsed;
            StackPanelSaisieEmails.Visibility = Visibility.Collapsed;

            TxtEmail.Text = Globals.EtablissementChoisi.Email;

            // A blank stored message is replaced by the default and saved into Parametres, so the
            // message box never starts empty.
            if (string.IsNullOrWhiteSpace(Parametres.MessageEmailBDC))
            {
                Parametres.MessageEmailBDC = MessageEmailBdcParDefaut;
            }

            TxtMessage.Text = Parametres.MessageEmailBDC;

            // No supplier is selected yet at this point, so the caption starts as "IMPRIMER".
            MettreAJourNomBoutonImprimer();

            // Assigning through the setter writes the same value back into
            // Parametres.SelectionnerTva.
            AfficherTVA = Parametres.SelectionnerTva;
        }

        /// <summary>
        /// The default message is the shared constant followed directly by the chosen
        /// establishment's RaisonSociale, with no separator added here.
        /// </summary>
        private string MessageEmailBdcParDefaut => $"{MercuDynDonnees.Modeles.Infrastructure.Constantes.MessageParDefautEmailBdc}{Globals.EtablissementChoisi.RaisonSociale}";

        /// <summary>
        /// Cancelling disables its button, clears both selections and closes with a null result,
        /// which tells the caller apart from a save that returns a dictionary.
        /// </summary>
        private void btnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            btnAnnuler.IsEnabled = false;

            LbeFournisseursPourImpression.SelectedItems.Clear();
            LbeFournisseursPourEnvoi.SelectedItems.Clear();

            // Close is only called while the session is still open.
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(null);
            }
        }

        /// <summary>
        /// Préparer le contrôle pour l'impression et l'envoi de la commande.
        /// </summary>
        /// <param name="titre">Titre du document.</param>
        /// <param name="fournisseurs">Fournisseurs de la commande.</param>
        /// <param name="dateBDC">Date du bon de commande.</param>
        /// <param name="estValidee">Indique si la commande est validée.</param>
        /// <param name="avecEnvoiEmail">Indique si l'envoi par email est possible.</param>
        public void Preparer(
            string titre,
            List<VueCommandeFournisseur> fournisseurs,
            DateTime dateBDC,
            bool estValidee,
            bool avecEnvoiEmail
            )
        {
            Titre = "Configuration de l'impression de " + titre;

            var fournisseursAChoisir = new List<VueCommandeFournisseur>();

            // Suppliers are deduplicated by FournisseurId, keeping the first occurrence. For
            // example, ids 4, 7, 4 give the list 4, 7. Each kept supplier is preselected for
            // printing.
            foreach (var vcf in fournisseurs)
            {
                if (fournisseursAChoisir.Exists(x => x.FournisseurId == vcf.FournisseurId)) { continue; }

                fournisseursAChoisir.Add(vcf);
                LbeFournisseursPourImpression.SelectedItems.Add(vcf);
            }

            DateCommande = dateBDC;
            // The order date stays editable only while the order is not validated.
            DateBDC.IsEnabled = !estValidee;

            LbeFournisseursPourImpression.ItemsSource = fournisseursAChoisir;
            // The email list shows only the active suppliers of the deduplicated list, or nothing
            // when email is not allowed. Where is evaluated lazily over fournisseursAChoisir.
            LbeFournisseursPourEnvoi.ItemsSource = !avecEnvoiEmail ? new List<VueCommandeFournisseur>() : fournisseursAChoisir.Where(x => x.EstActif);

            // The depot and email panels are filled here but stay hidden; only Sauver makes them
            // visible.
            RemplirComboBox();

            RemplirChampsEmails();

            PermettreEnvoiEmail = avecEnvoiEmail;
            // The last column of the layout grid is widened to 400 when email is allowed, and
            // sized to its content otherwise.
            GrdMiseEnPage.ColumnDefinitions.LastOrDefault().Width = PermettreEnvoiEmail ? new GridLength(400) : GridLength.Auto;
        }

        /// <summary>
        /// La méthode éxécutée lorsqu'on sauve.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Évènements.</param>
        private void Sauver(object sender, ExecutedRoutedEventArgs e)
        {
            // The message is saved before the checks below, so it is kept even when the save stops
            // to ask for depots or emails.
            Parametres.MessageEmailBDC = TxtMessage.Text;

            RemplirComboBox();

            RemplirChampsEmails();

            // If any selected supplier still needs a depot or an email, the matching panel is
            // shown and the dialog stays open. The user has to complete those fields and save
            // again.
            if (StackPanelChoixDepot.Children.Count > 0 || StackPanelSaisieEmails.Children.Count > 0)
            {
                if (StackPanelChoixDepot.Children.Count > 0)
                {
                    StackPanelChoixDepot.Visibility = Visibility.Visible;
                    OnPropertyChanged(nameof(StackPanelChoixDepot));
                }

                if (StackPanelSaisieEmails.Children.Count > 0)
                {
                    StackPanelSaisieEmails.Visibility = Visibility.Visible;
                    OnPropertyChanged(nameof(StackPanelSaisieEmails));
                }

                return;
            }

            // The print button is disabled once the save goes ahead, so it cannot run a second
            // time.
            btnImprimer.IsEnabled = false;

            // Each edited entry is applied both to the in-memory establishment and through the
            // API.
            foreach (var infoFournisseur in InfosFournisseurs)
            {
                Globals.EtablissementChoisi.MajInfoFournisseurs(new VueModifierInfoFournisseurParEtab(infoFournisseur));
                Globals.Api.MajEtabInfosFournisseurs(new VueModifierInfoFournisseurParEtab(infoFournisseur));
            }

            // The cached establishment page, if any, is flagged so that it reloads the supplier
            // information changed here.
            Globals.PagesEnMemoire.TryGetValue("MonEtablissementPage", out var page);

            if (page != null)
            {
                page.DoitEtreMiseAjour = true;
            }

            var fournisseurAImprimersList = LbeFournisseursPourImpression.SelectedItems.Select(x => (x as VueCommandeFournisseur).FournisseurId).ToList();
            var fournisseurAEnvoyerEmailList = LbeFournisseursPourEnvoi.SelectedItems.Select(x => (x as VueCommandeFournisseur).FournisseurId).ToList();

            // For example, printing suppliers 4 and 7 and emailing 7 gives {"IMPRESSION": [4, 7],
            // "ENVOI": [7]}.
            var dictionnaire = new Dictionary<string, List<int>>();

            dictionnaire.Add("IMPRESSION", fournisseurAImprimersList);
            dictionnaire.Add("ENVOI", fournisseurAEnvoyerEmailList);

            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(dictionnaire);
            }
        }

        /// <summary>
        /// La méthode exécutée pour le peutsauver.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Événement.</param>
        private void PeutSauver(object sender, CanExecuteRoutedEventArgs e)
        {
            // Saving is allowed when the form is valid and either both the message and the sender
            // email are filled, or no supplier is selected for email. With an empty email
            // selection, only EstValide matters.
            e.CanExecute = EstValide() && ((!string.IsNullOrWhiteSpace(TxtMessage.Text) && !string.IsNullOrWhiteSpace(TxtEmail.Text)) || !LbeFournisseursPourEnvoi.SelectedItems.Any());
        }

        /// <summary>
        /// Méthode permettant de remplir la comboBox contenant les différents dépots d'un fournisseur
        /// </summary>
        private void RemplirComboBox()
        {
            // Union merges the ids from both lists without duplicates; printing {4, 7} and
            // emailing {7, 9} checks {4, 7, 9} against the full supplier list from the API.
            ListFournisseurs =
                Globals.EtablissementChoisi.VerifierDepotsPresentsToList(
                    LbeFournisseursPourImpression.SelectedItems
                        .Select(x => (x as VueCommandeFournisseur).FournisseurId)
                        .Union(
                            LbeFournisseursPourEnvoi.SelectedItems
                                .Select(x => (x as VueCommandeFournisseur).FournisseurId))
                        .ToList(),
                    Globals.Api.ObtenirFournisseurs());

            LignesFournisseurs = new List<LigneFournisseur>();
            // Only active suppliers get a depot row. Each item is cast to FournisseurMinimum here
            // and to Fournisseur below.
            var fournisseurList = ListFournisseurs.Where(x => ((FournisseurMinimum)x).Actif);
            foreach (var f in fournisseurList)
            {
                var ligneFourniseur = new LigneFournisseur((Fournisseur)f);

                LignesFournisseurs.Add(ligneFourniseur);
            }

            // The panel is cleared first, so each Sauver rebuilds the rows instead of appending to
            // them. The red instruction text is added only when there is at least one row.
            StackPanelChoixDepot.Children.Clear();
            if (LignesFournisseurs.Count > 0)
            {
                var textBlock = new TextBlock
                {
                    Text = @"Veuillez sélectionner les dépots pour les fournisseurs suivants avant d'imprimer et/ou envoyer la commande.",
                    Foreground = Brushes.Red,
                    Padding = new Thickness(5),
                };

                StackPanelChoixDepot.Children.Add(textBlock);
            }

            foreach (var ligne in LignesFournisseurs)
            {
                var stackpanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                var textBlock = new TextBlock
                {
                    Text = ((FournisseurMinimum)ligne.Fournisseur).RaisonSociale,
                    Margin = new Thickness(0, 5, 10, 0),
                    MinWidth = 200
                };

                stackpanel.Children.Add(textBlock);

                // Each combo box lists the depots of its supplier by RaisonSociale; its handler
                // records the chosen depot in InfosFournisseurs.
                var comboBox = new ComboBox
                {
                    ItemsSource = ligne.Depots,
                    DisplayMemberPath = "RaisonSociale",
                    Width = 300
                };

                comboBox.SelectionChanged += ComboBoxDepots_SelectedIndexChanged;

                stackpanel.Children.Add(comboBox);
                StackPanelChoixDepot.Children.Add(stackpanel);
            }
        }

        /// <summary>
        /// La méthode permettant de remplir les champs concernant les emails.
        /// </summary>
        private void RemplirChampsEmails()
        {
            // Missing emails are checked only for suppliers selected for sending, not for those
            // selected for printing.
            var infoFournisseurList = Globals.EtablissementChoisi.VerifierEmailsPresentsToList(LbeFournisseursPourEnvoi.SelectedItems.Select(x => (x as VueCommandeFournisseur).FournisseurId).ToList());

            // Cleared before rebuilding, like the depot panel, with the red header shown only when
            // some email is missing.
            StackPanelSaisieEmails.Children.Clear();
            if (infoFournisseurList.Count > 0)
            {
                var textblock = new TextBlock();
                textblock.Text =
                    "Veuillez renseigner les emails pour les fournisseurs suivants avant d'envoyer la commande.";
                textblock.Foreground = Brushes.Red;
                textblock.Padding = new Thickness(5);

                StackPanelSaisieEmails.Children.Add(textblock);
            }

            foreach (var f in infoFournisseurList)
            {
                var stackpanel = new StackPanel();
                stackpanel.Orientation = Orientation.Horizontal;
                stackpanel.HorizontalAlignment = HorizontalAlignment.Stretch;

                var textBlock = new TextBlock();
                textBlock.Text = f.Fournisseur.RaisonSociale;
                textBlock.Margin = new Thickness(0, 15, 10, 0);
                textBlock.MinWidth = 200;
                stackpanel.Children.Add(textBlock);

                var textbox = new TextBox();

                textbox.Margin = new Thickness(0, 10, 0, 0);

                // The text box edits the supplier's EtablissementInfoFournisseur entry. Its Text
                // binding is two-way by default, and the PropertyChanged trigger writes Email back
                // on every keystroke. ValidatesOnDataErrors reports errors from the entry if it
                // supplies any.
                textbox.DataContext = f;

                System.Windows.Data.Binding b = new System.Windows.Data.Binding("Email");
                b.NotifyOnValidationError = true;
                b.ValidatesOnDataErrors = true;
                b.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;

                textbox.SetBinding(TextBox.TextProperty, b);
                textbox.Width = 300;
                // The email input is limited to 50 characters.
                textbox.MaxLength = 50;

                // Besides the binding, this handler writes Email itself and registers the entry in
                // InfosFournisseurs so that Sauver sends it.
                textbox.TextChanged += TextBoxDepots_TextChanged;

                stackpanel.Children.Add(textbox);
                StackPanelSaisieEmails.Children.Add(stackpanel);
            }
        }

        /// <summary>
        /// La méthode exécutée lorsqu'un seleectedIndexChange d'une comboBox est appelé.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Évènements.</param>
        private void ComboBoxDepots_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            var combobox = (ComboBox)sender;
            var depot = (DepotFournisseur)combobox.SelectedItem;

            // An entry already tracked for this supplier is reused. Otherwise the establishment's
            // existing entry for that supplier is tracked, so changing the depot twice updates one
            // entry instead of adding a second.
            var infoExistant =
                InfosFournisseurs.FirstOrDefault(x => x.FournisseurId == depot.FournisseurId);

            if (infoExistant == null)
            {
                infoExistant = Globals.EtablissementChoisi.InfoFournisseurs.FirstOrDefault(x => x.FournisseurId == depot.FournisseurId);
                InfosFournisseurs.Add(infoExistant);
            }

            // Both the depot object and its id are set on the entry before it is sent by Sauver.
            infoExistant.DepotFournisseur = depot;
            infoExistant.DepotFournisseurId = depot.DepotFournisseurId;
        }

        private void TextBoxDepots_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            // The DataContext is the entry assigned in RemplirChampsEmails; the Contains check
            // keeps it in the list only once, however many keystrokes occur.
            var infoFournisseur = (EtablissementInfoFournisseur)textbox.DataContext;

            if (!InfosFournisseurs.Contains(infoFournisseur))
            {
                InfosFournisseurs.Add(infoFournisseur);
            }

            infoFournisseur.Email = textbox.Text;
        }

        /// <summary>
        /// The caption follows the selections: no supplier to email gives "IMPRIMER", suppliers to
        /// email and to print give "IMP./ENV.", and suppliers to email only give "ENVOYER".
        /// </summary>
        private void MettreAJourNomBoutonImprimer()
        {
            if (!LbeFournisseursPourEnvoi.SelectedItems.Any())
            {
                TxtBtnImprimer = "IMPRIMER";
                return;
            }

            if (LbeFournisseursPourImpression.SelectedItems.Any())
            {
                TxtBtnImprimer = "IMP./ENV.";
                return;
            }

            TxtBtnImprimer = "ENVOYER";
        }

        /// <summary>
        /// Both list selection handlers only refresh the button caption.
        /// </summary>
        private void LbeFournisseursPourEnvoi_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            MettreAJourNomBoutonImprimer();
        }

        private void LbeFournisseursPourImpression_SelectedIndexChanged(object sender, RoutedEventArgs e)
        {
            MettreAJourNomBoutonImprimer();
        }

        /// <summary>
        /// Only the text box is reset; Parametres gets the new text at the next Sauver.
        /// </summary>
        private void btnReinitialiserMessage_Click(object sender, RoutedEventArgs e)
        {
            TxtMessage.Text = MessageEmailBdcParDefaut;
        }
    }

    /// <summary>
    /// One row of the depot panel: a supplier paired with the depots that deliver to the chosen
    /// establishment.
    /// </summary>
    public class LigneFournisseur
    {
        public Fournisseur Fournisseur { get; set; }
        public List<DepotFournisseur> Depots { get; set; }

        public LigneFournisseur(Fournisseur f)
        {
            Fournisseur = f;

            // With a null supplier, the null-conditional leaves Depots null.
            Depots = f?.ObtenirDepotsLivrant(Globals.EtablissementChoisi);
        }
    }
}
