using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Mvvm;
using IxneRo;
using IxneRo.Loggers;
using MercuDyn4.Classes;
using MercuDyn4.Classes.Messages;
using MercuDyn4.Controles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues.Commande;
using Newtonsoft.Json;

namespace MercuDyn4
{
    /// <summary>
    /// What the pages and controls share: message boxes, error reports, opening an order, the copy
    /// of the order in progress kept for a restart after a crash, and the entry of decimal numbers.
    /// </summary>
    public static class Outils
    {
        #region Messages

        /// <summary>
        /// Shows a message in the main window's dialog host. The answer goes to apresFermeture
        /// when the dialog closes; closing it without a button gives the "dismissed" answer of its
        /// button set (No, Cancel or OK).
        /// </summary>
        public static void OuvrirMessageBox(string texte, string titre = null,
            MessageBoxButton boutons = MessageBoxButton.OK, EnumTypeDialog typeDialog = EnumTypeDialog.Info,
            Action<MessageBoxResult> apresFermeture = null)
        {
            var messageBox = new MercuMessageBox(texte, titre, boutons, typeDialog, apresFermeture);
            Globals.OuvrirDialogue(messageBox, (sender, eventArgs) =>
            {
                var resultat = eventArgs.Parameter is MessageBoxResult choisi ? choisi : messageBox.Resultat;
                messageBox.ActionApresFermeture?.Invoke(resultat);
            });
        }

        /// <summary>
        /// A modal Windows message box, over the main window when there is one.
        /// </summary>
        public static MessageBoxResult OuvrirMessageBoxWindows(string texte, string titre, MessageBoxButton boutons,
            MessageBoxImage image)
        {
            var fenetre = Application.Current?.MainWindow;
            return fenetre != null && fenetre.IsVisible
                ? MessageBox.Show(fenetre, texte, titre, boutons, image)
                : MessageBox.Show(texte, titre, boutons, image);
        }

        /// <summary>
        /// Logs the exception with the last service calls, then tells the user.
        /// </summary>
        public static void AfficherEtLoggerErreur(Exception exception, string message, string titre)
        {
            var appelsPrecedents = new List<string>();
            while (Globals.HistoriqueService.TryDequeue(out var appel))
                appelsPrecedents.Add(appel);

            var texteLog = message;
            if (appelsPrecedents.Any())
                texteLog += Environment.NewLine + "Derniers appels : " + string.Join(" | ", appelsPrecedents);
            Globals.Logger?.LogError(texteLog, new ContexteLog(Globals.CurrentUser), exception);

            var texte = Globals.FullDebug && exception != null
                ? message + Environment.NewLine + Environment.NewLine + TexteException(exception)
                : message;
            OuvrirMessageBoxWindows(texte, string.IsNullOrWhiteSpace(titre) ? "Erreur" : titre, MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        /// <summary>
        /// The exception with its inner exceptions and stack traces.
        /// </summary>
        public static string TexteException(Exception exception)
        {
            return exception?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Keeps the call among the last ones (Globals.HistoriqueService, written into error reports)
        /// and logs it at debug level.
        /// </summary>
        public static void LoggerAppelService(string appel)
        {
            Globals.HistoriqueService.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + appel);
            Globals.Logger?.LogDebug(appel, new ContexteLog(Globals.CurrentUser));
        }

        #endregion

        #region Version

        /// <summary>
        /// The program's version: the ClickOnce version when deployed that way, else the
        /// assembly's. With detail, the build date follows.
        /// </summary>
        public static string ChaineVersion(bool detail)
        {
            var version = ApplicationDeployment.IsNetworkDeployed
                ? ApplicationDeployment.CurrentDeployment.CurrentVersion
                : Assembly.GetExecutingAssembly().GetName().Version;

            if (!detail)
                return " " + version.ToString(3);

            return $"Version {version} du {RetrieveLinkerTimestamp():dd/MM/yyyy HH:mm}";
        }

        /// <summary>
        /// When the program was built: the time its file was written. (The PE header's link time
        /// is not a date in a deterministic build.)
        /// </summary>
        public static DateTime RetrieveLinkerTimestamp()
        {
            var chemin = Assembly.GetExecutingAssembly().Location;
            return string.IsNullOrEmpty(chemin) || !File.Exists(chemin) ? DateTime.Now : File.GetLastWriteTime(chemin);
        }

        /// <summary>
        /// The price list letter of the signed-in user, e.g. " (B)"; empty when no user or no
        /// letter. It is shown in the window title and in the name of the exported price list.
        /// </summary>
        public static string ObtenirMercurialeParPassword()
        {
            var taux = Globals.CurrentUser?.UtilisateurMercudyn?.TauxId;
            return string.IsNullOrWhiteSpace(taux) ? string.Empty : $" ({taux})";
        }

        #endregion

        #region Commande en cours

        /// <summary>
        /// The file keeping the order in progress while it has unsaved changes, beside the user's
        /// preferences.
        /// </summary>
        public static string NomCommandeSauvegardee =>
            Path.Combine(Path.GetDirectoryName(Parametres.CheminFichier) ?? string.Empty, "CommandeEnCours.json");

        /// <summary>
        /// Writes the order in progress (Globals.CommandeEnCours) to NomCommandeSauvegardee when it
        /// has changes not yet sent, so that it can be offered back after a crash. An order with
        /// nothing unsaved is not written.
        /// </summary>
        public static void SauverCommandeEnCours()
        {
            SauverCommandeEnCours(Globals.CommandeEnCours);
        }

        /// <summary>
        /// Writes this order in progress, as above.
        /// </summary>
        public static void SauverCommandeEnCours(VueCommandeDetaillee commande)
        {
            if (commande == null || !commande.AModifications)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(NomCommandeSauvegardee));
            File.WriteAllText(NomCommandeSauvegardee, JsonConvert.SerializeObject(commande));
        }

        /// <summary>
        /// The order kept by SauverCommandeEnCours, with its unsaved changes; null when there is no
        /// file.
        /// </summary>
        public static VueCommandeDetaillee ChargerCommandeSauvegardee()
        {
            return File.Exists(NomCommandeSauvegardee)
                ? JsonConvert.DeserializeObject<VueCommandeDetaillee>(File.ReadAllText(NomCommandeSauvegardee))
                : null;
        }

        /// <summary>
        /// Deletes the kept order, once its changes are saved or refused.
        /// </summary>
        public static void SupprimerCommandeSauvegardee()
        {
            if (File.Exists(NomCommandeSauvegardee))
                File.Delete(NomCommandeSauvegardee);
        }

        #endregion

        #region Ouverture des commandes

        /// <summary>
        /// Opens the order lines page on the order. A lines page already open on that order is
        /// shown as it is, with its unsaved changes; any other is replaced.
        /// </summary>
        public static void OuvrirFenetreLigneCommande(string commandeId)
        {
            if (Globals.PageLigneCommande?.CommandeDetaillee?.CommandeId != commandeId)
            {
                Globals.AjouterPageLigneCommande(Constantes.NomBoutonCommandeEnCours);
                Globals.PageLigneCommande!.Preparer(commandeId);
            }
            Globals.FenetrePrincipale!.NaviguerVers(nameof(Pages.Commandes.CommandeLignesPage), null);
        }

        public static void OuvrirFenetreLigneCommande(CommandePourListe commande)
        {
            OuvrirFenetreLigneCommande(commande.CommandeId);
        }

        /// <summary>
        /// Opens the order lines page on this copy of the order, with its unsaved changes (an order
        /// taken back after a crash).
        /// </summary>
        public static void OuvrirFenetreLigneCommande(VueCommandeDetaillee commande)
        {
            Globals.AjouterPageLigneCommande(Constantes.NomBoutonCommandeEnCours);
            Globals.PageLigneCommande!.Preparer(commande);
            Globals.FenetrePrincipale!.NaviguerVers(nameof(Pages.Commandes.CommandeLignesPage), null);
        }

        /// <summary>
        /// Opens the order after moving into it the lines of the given basket (the basket is then
        /// emptied). The other pages are told of the change (type, sent by source).
        /// </summary>
        /// <param name="commandeId">The order to open.</param>
        /// <param name="panier">The basket whose lines go into the order; null for none.</param>
        /// <param name="typeMessage">Added for a new order, Changed for an existing one.</param>
        /// <param name="source">The sender, whose own messages are ignored.</param>
        public static void MettreAJourEtOuvrirCommande(string commandeId, VueCommandeDetaillee panier,
            EntityMessageType typeMessage, string source)
        {
            var lignesPanier = panier?.LignesCommande.Where(x => !x.EstSupprime).ToList() ?? new List<VueLigneCommande>();
            if (lignesPanier.Any())
            {
                var commande = Globals.Api!.ObtenirCommandeDetaillee(commandeId);
                foreach (var ligne in lignesPanier)
                {
                    ligne.Indice = commande.LignesCommande.ObtenirNouvelIndice();
                    ligne.MarquerAAjouter();
                    commande.LignesCommande.Add(ligne);
                }
                commande.MiseAJour(Globals.Api.ObtenirFournisseursMinimums(commande.EtablissementId));
                Globals.Api.MajLignes(commandeId, commande.LignesCommande.Where(x => x.EstLigneChangee).ToList(),
                    commande.DetailFournisseursASauvegarder);
                panier!.Vider();
            }

            var commandeAJour = Globals.Api!.ObtenirCommandeDetaillee(commandeId);
            Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(commandeAJour, typeMessage, source));
            OuvrirFenetreLigneCommande(commandeAJour);
        }

        public static void MettreAJourEtOuvrirCommande(CommandePourListe commande, VueCommandeDetaillee panier,
            EntityMessageType typeMessage, string source)
        {
            MettreAJourEtOuvrirCommande(commande.CommandeId, panier, typeMessage, source);
        }

        /// <summary>
        /// Adds the product to the order with no supplier yet. False, and nothing added, when the
        /// order already has a line for it.
        /// </summary>
        public static bool AjouterProduitSansFournisseurACommande(ProduitMinimum produit, decimal quantite,
            VueCommandeDetaillee commande, string source)
        {
            if (produit == null || commande.LignesCommande.Any(x => !x.EstSupprime && x.ProduitId == produit.Id))
                return false;

            commande.LignesCommande.Add(new VueLigneCommande(produit, commande.LignesCommande.ObtenirNouvelIndice())
            {
                QuantiteDemandee = quantite
            });
            Messenger.Default.Send(new EntiteMessage<VueCommandeDetaillee>(commande, EntityMessageType.Changed, source));
            return true;
        }

        #endregion

        #region Saisie des nombres

        /// <summary>
        /// Reads a decimal typed with a point or a comma, whatever the culture.
        /// </summary>
        public static bool ConversionVersDecimal(string texte, out decimal valeur)
        {
            valeur = 0;
            return texte != null && texte.EssayerConvertir(out valeur);
        }

        /// <summary>
        /// The text box already holds a decimal separator (point or comma).
        /// </summary>
        public static bool ContientDejaVirgule(object sender)
        {
            var texte = (sender as TextBox)?.Text ?? string.Empty;
            return texte.Contains(",") || texte.Contains(".");
        }

        /// <summary>
        /// The keypad's decimal key and the comma key type the culture's decimal separator into
        /// the field that has the key.
        /// </summary>
        public static void ConvertirPointSurPreviewKeyDown(KeyEventArgs e, object sender)
        {
            if (e.Key != Key.Decimal && e.Key != Key.OemComma)
                return;

            e.Handled = true;
            var separateur = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var cible = sender as IInputElement ?? Keyboard.FocusedElement;
            if (separateur.Length > 0 && cible != null)
                cible.RaiseEvent(new TextCompositionEventArgs(InputManager.Current.PrimaryKeyboardDevice,
                        new TextComposition(InputManager.Current, cible, separateur))
                    { RoutedEvent = TextCompositionManager.TextInputEvent });
        }

        #endregion

        /// <summary>
        /// A stream on the UTF-8 text, at its start (to restore a layout saved as text).
        /// </summary>
        public static Stream GenerateStreamFromString(string texte)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(texte ?? string.Empty));
        }
    }
}
