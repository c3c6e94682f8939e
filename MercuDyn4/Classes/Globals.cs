/*
 * Holds application-wide state shared by pages and controls: the API client, the user, the chosen
 * establishment, the basket, the logger and a cache of pages by name. Changing establishment saves
 * the new id into Parametres and the basket, disposes every cached page, and then notifies the
 * main window. CommandeEnCours returns the order of the cached "CommandeLignesPage" when one
 * exists and the basket otherwise. Dialogs open through one shared helper that declines to open
 * when the host already shows one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using IxneRo.Infrastructure;
using IxneRo.Interface;
using IxneRo.Loggers;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes.UI;
using MercuDyn4.Fenetres;
using MercuDyn4.Pages;
using MercuDyn4.Pages.Commandes;
using MercuDynDonnees.Interfaces;
using MercuDynDonnees.Modeles.Utilisateur;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Commande;
using MessageBox = System.Windows.MessageBox;

namespace MercuDyn4.Classes
{
    internal static class Globals
    {
        public static IMercudynAPI? Api { get; set; }

        public static IIdentiteMercudyn? CurrentUser { get; set; }

        #region Etablissement

        public static Etablissement? EtablissementChoisi { get; set; }

        #endregion Etablissement

        #region Logger

        public static void LoggerErreur(string message)
        {
            // Logger must be assigned before either overload is called; the current user, which
            // may be null, is attached to each entry.
            Logger!.LogError(message, new ContexteLog(CurrentUser));
        }

        public static void LoggerErreur(string message, Exception ex)
        {
            Logger!.LogError(message, new ContexteLog(CurrentUser), ex);
        }

        public static IMyLogger? Logger { get; internal set; }

        #endregion Logger

        #region Connexion

        public static bool ModeDeconnecte { get; set; }

        /// <summary>
        /// Derived value, so it can never disagree with ModeDeconnecte.
        /// </summary>
        public static bool ModeConnecte
        {
            get { return !ModeDeconnecte; }
        }   

        #endregion Connexion

        #region ParametrageGlobal

        public static ParametrageGlobal? ParametrageGlobal { get; set; }

        #endregion

        #region Etablissement

        /// <summary>
        /// The id is written to both Parametres and the basket before Sauver, so the saved settings
        /// hold the new establishment. The page cache is then cleared, so no page built before the
        /// change is reused.
        /// </summary>
        public static void ChangerEtablissementEnCours(Etablissement etablissement)
        {
            EtablissementChoisi = etablissement;
            Parametres.DernierIdEtablissement = EtablissementChoisi.EtablissementId;
            Panier.EtablissementId = EtablissementChoisi.EtablissementId;
            Parametres.Sauver();

            SupprimerToutesPages();
            FenetrePrincipale.NotifierCommandeEncours();
        }
        #endregion Etablissement

        #region Boîte de Dialogue

        /// <summary>
        /// Détermine s’il faut afficher la boîte de dialogue indiquant qu’il est
        /// nécessaire de saisie le nom d'une commande pour le fermer.
        /// </summary>
        public static bool AideFermeturePanierDejaAfficheeUneFois { get; set; }

        #endregion Boîte de Dialogue

        #region Pages

        public static CommandeLignesPage? PageLigneCommande
        {
	        get
	        {
		        // A missing key leaves page null, and an entry of another type fails the as-cast,
		        // so either case yields null.
		        PagesEnMemoire.TryGetValue("CommandeLignesPage", out IMercudynPage? page);
		        return page as CommandeLignesPage;
	        }
        }

        public static Dictionary<string, string>? Arguments { get; set; } = new();

        #endregion

        #region Fenetre

        /// <summary>
        /// The main window is cast on each access. A null MainWindow gives null, and a window of
        /// another type throws InvalidCastException.
        /// </summary>
        public static FenetrePrincipale? FenetrePrincipale => (FenetrePrincipale)Application.Current.MainWindow;

        #endregion Fenetre

        public static ParametrageStandard? ParametresStandard = new ParametrageStandard("Mercudyn4");

        /// <summary>
        /// Définit si l'application en mode debug affiche ou non :
        /// - Les réponses JSON
        /// - Le temps de chargement des pages
        /// - Le temps d'appel aux API's
        /// </summary>
        public static bool FullDebug = Convert.ToBoolean(ConfigurationManager.AppSettings.Get("FullDebug")) || Debugger.IsAttached;

        #region Panier

        /// <summary>
        /// This default basket has a fixed name and id. ChangerEtablissementEnCours later sets its
        /// EtablissementId.
        /// </summary>
        public static VueCommandeDetaillee? Panier { get; set; } = new()
	        {
		        NomCommande = "Mon Panier",
		        CommandeId = "PANIERPANIER"
	        };

        public static VueCommandeDetaillee? CommandeEnCours
        {
	        get
	        {
		        if (PageLigneCommande != null)
			        return PageLigneCommande.CommandeDetaillee;

		        return Panier;
	        }
        }

        #endregion

        public static IIdentityService? LocalIdentite { get; set; }

        #region variables Chonomètre

        private static bool _modeChrono;

        public static bool ModeChrono
        {
            get
            {
                // An attached debugger forces true, so the setter only has an effect when running
                // without one.
                if (Debugger.IsAttached)
                    return true;

                return _modeChrono;
            }
            set { _modeChrono = value; }
        }

        public static string? CheminConfigurationBase => AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

        public static bool MultiInstance { get; internal set; }

        #endregion

        #region Boite de dialogue

        public static async void OuvrirDialogue(MercudynUserControl control,
            DialogClosingEventHandler handlerClosing, object? tagValue = null)
        {
	        FenetrePrincipale?.Activate();
			// FenetrePrincipale is null-checked on the line above but dereferenced here to reach
			// the default DlgHost.
			Task? result = OuvrirDialogueTask(control, handlerClosing, tagValue, FenetrePrincipale!.DlgHost);
            // A null task means the host was already open, so nothing is awaited.
            if (result is not null) await result;
        }

        public static async void OuvrirDialogueSpecifique(MercudynUserControl control,
	        DialogClosingEventHandler handlerClosing, DialogHost dialogHost, object? tagValue = null)
        {
	        Task? result = OuvrirDialogueTask(control, handlerClosing, tagValue, dialogHost);
            if (result is not null) await result;
        }

		private static Task? OuvrirDialogueTask(MercudynUserControl control,
            DialogClosingEventHandler handlerClosing, object? tagValue, DialogHost dialogHost)
        {
	        // Returning null when a dialog is already open keeps a second dialog from being
	        // stacked on the same host.
	        if (dialogHost!.IsOpen)
		        return null;

            // The tag is set before Show, so it is already on the host while the dialog is open.
            dialogHost.Tag = tagValue;

			Task<object> result = DialogHost.Show(control, dialogHost.Identifier, control.SurOuverture, handlerClosing);

            // This only catches a task that is already faulted when Show returns. Later faults
            // surface through the await in the callers.
            if (result.IsFaulted)
                MessageBox.Show(string.Join(Environment.NewLine, new object[] { result.Exception }), "Erreurs",
                    MessageBoxButton.OK, MessageBoxImage.Error);

            return result;
        }

        public static void SupprimerPage(string pageNom)
        {
	        // An unknown name gives null, and Remove then returns false, so removing a page that
	        // is not cached does not throw.
	        PagesEnMemoire.TryGetValue(pageNom, out IMercudynPage? page);
	        page?.Dispose();
			PagesEnMemoire.Remove(pageNom);
	        // The main window is notified whenever this key is requested, even if no such page was
	        // cached.
	        if (pageNom.Equals("CommandeLignesPage"))
				FenetrePrincipale!.NotifierCommandeEncours();
        }

        public static Dictionary<string, IMercudynPage> PagesEnMemoire { get; set; } = new();

        public static void SupprimerToutesPages()
        {
            // The dictionary is cleared only after the loop, because changing it during
            // enumeration would throw.
            foreach (IMercudynPage page in PagesEnMemoire.Values)
				page.Dispose();
			PagesEnMemoire.Clear();
        }

        public static void AjouterPageLigneCommande(string nomBouton)
        {
	        Outils.SupprimerCommandeSauvegardee();
	        // The old page is disposed and removed first, because Dictionary.Add throws
	        // ArgumentException on an existing key.
	        SupprimerPage("CommandeLignesPage");
	        PagesEnMemoire.Add("CommandeLignesPage", new CommandeLignesPage(nomBouton));
        }

        #endregion Boite de dialogue

        #region Files

        public static FixedSizedQueue<string> HistoriqueService { get; set; } = new(3);

        #endregion Files
    }
}
