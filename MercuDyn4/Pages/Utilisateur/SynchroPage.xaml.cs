/*
 * Runs two-way synchronisation between a local database and the server, and shows each step's
 * progress and timing in the Statuts list. Retrieval (Recuperer) opens a resetting LocalAPI and
 * creates the local base. It then downloads the server's SQL script, applies it and stores the new
 * sync date. Sending pushes local changes made since that date, then runs the same retrieval so
 * the local copy is rebuilt from the server. Both paths can end in Reconnection, which logs in
 * again in connected or disconnected mode and refreshes the main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxneRo.Loggers;
using MercuDyn4.Annotations;
using MercuDyn4.Classes;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes.UI;
using DevExpress.Xpf.Core;
using IxneRo.Identite;
using MercuDyn4.Controles.Utilisateurs;
using MercuDynDonnees.Vues;
using User = IxneRo.Interface.IUtilisateurIdentity;

namespace MercuDyn4.Pages.Utilisateur
{
    /// <summary>
    /// Logique d'interaction pour SynchroPage.xaml
    /// </summary>
    public partial class SynchroPage : MercudynPage
    {
        /// <summary>
        /// One line of the progress list; Id is the step number (1 to 5, or 99 for errors), which
        /// later lookups use to append a duration to the right line.
        /// </summary>
        public class Message : System.ComponentModel.INotifyPropertyChanged
        {
            private string _texte;

            public Message()
            {
                
            }

            public Message(int id, string texte)
            {
                Texte = texte;
                Id = id;
            }

            /// <summary>
            /// Numéro d'étape
            /// </summary>
            public int Id { get; set; }

            /// <summary>
            /// Texte à afficher
            /// </summary>
            public string Texte
            {
                get => _texte;
                // Raises change notification so that appending " N ms" to an existing entry
                // updates the bound list in place; Id has no notification, so it is only meant to
                // be set at creation.
                set
                {
                    _texte = value;
                    OnPropertyChanged1(nameof(Texte));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            [NotifyPropertyChangedInvocator]
            protected virtual void OnPropertyChanged1([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Only assigned in disconnected mode, from the global API; when null, sending and
        /// reconnection fall back to the current user's credentials and a freshly built LocalAPI.
        /// </summary>
        private readonly LocalAPI _localAPI;
        private bool _peutEnvoyer;
        private bool _peutRecuperer;
        public System.Collections.ObjectModel.ObservableCollection<Message> Statuts { get; set; } = new System.Collections.ObjectModel.ObservableCollection<Message>();

        public SynchroPage(string buttonName)
            : base(buttonName)
        {
            InitializeComponent();
            InitialisationPostComponent();

            InitialiserTexte();

            // In disconnected mode the global API must be a LocalAPI, since the cast throws
            // otherwise; pending items since the last sync date are listed, and sending is enabled
            // only if there is at least one.
            if (ModeDeconnecte)
            {
                _localAPI = (LocalAPI)Globals.Api;
                var tousLesElements =
                    _localAPI.ObtenirTexteDetailtASynchroniser(Parametres.DateDerniereSynchro.Value);
                LboElementsASync.ItemsSource = tousLesElements;
                _peutEnvoyer = tousLesElements.Any();
            }
            else
            {
                // In connected mode nothing is listed; sending is enabled only when a valid
                // earlier sync exists and the count of local changes since its date is above zero.
                if (Parametres.AUneSynchroValide)
                {
                    int eltsASynchroniser = LocalAPI.ObtenirCompteElementsASynchroniser(Parametres.DateDerniereSynchro.Value);
                    if (eltsASynchroniser > 0)
                    {
                        _peutEnvoyer = true;
                    }
                }
            }

            // If this LocalDB folder under the 32-bit program files exists, both download buttons
            // get an "already installed" suffix.
            string cheminMicrosoftSql64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft SQL Server\120\LocalDB";

            if (Directory.Exists(cheminMicrosoftSql64))
            {
                BtnTelechargerLocalDB.Content += " (Déjà installé)";
                BtnTelechargerLocalDB64.Content += " (Déjà installé)";
            }
        }

        private void InitialiserTexte()
        {
            LblDerniereSynchro.Content = "Derniere synchronisation: " + Parametres.ChaineDateDerniereSynchro;
            // The connectivity test runs on a worker thread so building the page does not wait for
            // the network; its result sets PeutRecuperer, which notifies only on change.
            Task.Run(() => PeutRecuperer = VELTAVIKConnectivite.TesterConnexion("http://www.google.com"));
        }

        public bool SynchroPossible => Parametres.AUneSynchroValide;
        public bool OS64 => Environment.Is64BitOperatingSystem;
        /// <summary>
        /// Tests connectivity on every read, so the send button stays disabled offline even when
        /// local changes exist.
        /// </summary>
        public bool PeutEnvoyer => VELTAVIKConnectivite.TesterConnexion("http://www.google.com") && _peutEnvoyer;
        public bool PeutRecuperer
        {
            get => _peutRecuperer;
            set
            {
                // Skipping equal values avoids redundant notifications, e.g. when Recuperer sets
                // false while the last test also gave false.
                if (value == _peutRecuperer) return;
                _peutRecuperer = value;
                OnPropertyChanged();
            }
        }

        public bool PeutSupprimer => SynchroPossible && VELTAVIKConnectivite.TesterConnexion("http://www.google.com");

        /// <summary>
        /// After a successful retrieval in connected mode the user may switch to disconnected mode;
        /// in disconnected mode Recuperer has already logged in again itself.
        /// </summary>
        private void RecupererDonneesDuServeur()
        {
            if (!Recuperer())
                return;

            if (!ModeDeconnecte)
            {
                if (MessageBox.Show("Voulez-vous passer en mode déconnecté ?", "Passage en mode déconnecté", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Reconnection(false);
                }
            }
        }


        /// <summary>
        /// Runs retrieval in numbered steps 1 to 5, each appending its elapsed milliseconds to its
        /// own status line; returns false when applying the server script fails, and true after the
        /// new sync date is saved.
        /// </summary>
        private bool Recuperer()
        {
            lblErreurSynchronisation.Visibility = Visibility.Hidden;
            MettreEnAttente(true, "Récupération distante");
            PeutRecuperer = false;
            Statuts.Clear();
            Stopwatch sw = new Stopwatch();

            if (ModeDeconnecte)
            {
                // The global API is dropped before the new LocalAPI (created with true) is opened.
                // In disconnected mode it is then replaced by that new instance, and once the
                // local base is rebuilt the session logs in again on it.
                Globals.Api = null;
            }

            // Ouverture API Locale ( et RAZ si besoin)
            AddToLog(1, "Ouverture API Locale ( et RAZ si besoin) ");
            sw.Start();
            // The true argument is the reset option named in the step 1 label; the send handler
            // builds its LocalAPI with false instead.
            var api =
                new LocalAPI(new LocalIdentiteService(Globals.CurrentUser.Id, Globals.CurrentUser.Roles), true);
            if (ModeDeconnecte)
            {
                Globals.Api = api;
            }
            sw.Stop();
            // Statuts was cleared above and only step 1 has been added, so the last entry is step
            // 1.
            Statuts.Last().Texte += $@" {sw.ElapsedMilliseconds} ms";

            CreationLocal(api);

            sw.Restart();
            AddToLog(3, "Récuperation données");
            var donneesScriptServeur = new RestAccess(Globals.CurrentUser.UserName,
                    Globals.CurrentUser.Password, Parametres.BaseUrl)
                .ObtenirScriptSynchroDuServeur();
            sw.Stop();

            Statuts.Single(x => x.Id == 3).Texte += $@" {sw.ElapsedMilliseconds} ms";

            AddToLog(4, "Application Données => Local");
            sw.Restart();

            try
            {
                api.AppliquerSynchroDistante(donneesScriptServeur);
            }
            catch (Exception e)
            {
                // The downloaded script is written to the temporary log folder under a fixed name
                // before the error is reported, so the failing SQL can be inspected; each failure
                // overwrites the previous file.
                File.WriteAllText(Path.Combine(Globals.ParametresStandard.CheminTemporaireLogs, "synchroSQLEnErreur.sql"), donneesScriptServeur);
                sw.Stop();
                GereurErreurSynchro(e, "Echec application SQL");
                MettreEnAttente(false, null);
                lblErreurSynchronisation.Visibility = Visibility.Visible;
                return false;
            }

            sw.Stop();
            Statuts.Single(x => x.Id == 4).Texte += $@" {sw.ElapsedMilliseconds} ms";
            AddToLog(5, "Opération terminée");

            Globals.Logger.LogDebug("Temps Application SQL " + sw.ElapsedMilliseconds + " ms", new ContexteLog((User)Globals.CurrentUser));

            // The saved date is five seconds past completion; the constructor and the send handler
            // use it as the lower bound for local changes to send.
            Parametres.DateDerniereSynchro = DateTime.Now.AddSeconds(5);
            Parametres.Sauver();

            LblDerniereSynchro.Content = "Derniere synchronisation: " +
                                         Parametres.ChaineDateDerniereSynchro;
            TxbRecupDistante.Text = "Synchronisé localement";
            MettreEnAttente(false, null);
            // Logs in again in disconnected mode so the session runs on the rebuilt local base.
            if (ModeDeconnecte)
                Reconnection(false);
            return true;
        }

        /// <summary>
        /// Step 2, timed around a first read (ObtenirFamilles) on the new API under the local base
        /// creation label; an exception is reported through GereurErreurSynchro and gives false.
        /// </summary>
        private bool CreationLocal(LocalAPI localAPI)
        {
            Stopwatch sw = new Stopwatch();
            AddToLog(2, "Création base Locale");
            sw.Start();
            try
            {
                localAPI.ObtenirFamilles();
            }
            catch (Exception e)
            {
                GereurErreurSynchro(e, "Echec Création base locale");
                return false;
            }
            sw.Stop();
            Statuts.Single(x => x.Id == 2).Texte += $@" {sw.ElapsedMilliseconds} ms";
            return true;
        }

        /// <summary>
        /// Adds an error line with id 99, showing the exception message when there is one and the
        /// given text otherwise. It then logs the given text with the exception, shows that text
        /// under the retrieval button and ends the busy state.
        /// </summary>
        private void GereurErreurSynchro(Exception e, string texteErreur)
        {
            if (e != null)
            {
                AddToLog(99, e.Message);
            }
            else
            {
                AddToLog(99, texteErreur);
            }

            Globals.Logger.LogError(texteErreur, new ContexteLog((User) Globals.CurrentUser), e);
            TxbRecupDistante.Text = texteErreur;
            MettreEnAttente(false, null);
        }

        /// <summary>
        /// Appends a status line on the UI thread; from another thread the call is re-sent through
        /// Dispatcher.Invoke, which waits until the line is added, because a bound
        /// ObservableCollection may only be changed on its dispatcher thread.
        /// </summary>
        public void AddToLog(int id, string texte)
        {
            //Rajout avec invoke car thread différent
            if (!Equals(Thread.CurrentThread, Dispatcher.Thread))
            {
                Dispatcher.Invoke(() => AddToLog(id, texte), DispatcherPriority.Normal);
                return;
            }
            Statuts.Add(new Message(id, texte));
            lboInfo.Refresh();
        }

        private void btnEnvoiDistant(object sender, RoutedEventArgs e)
        {
            // Sending is disabled first, and this handler never sets _peutEnvoyer back, so the
            // button stays off until the page is built again.
            _peutEnvoyer = false;
            OnPropertyChanged(nameof(PeutEnvoyer));
            MettreEnAttente(true, "Envoi vers le serveur");
            // Without a disconnected-mode API, a LocalAPI is built with false, unlike the true
            // used by retrieval; the remote access uses the matching credentials.
            var api = _localAPI ?? new LocalAPI(new LocalIdentiteService(Globals.CurrentUser.Id, Globals.CurrentUser.Roles), false);
            var accesDistant = _localAPI != null
                ? new CacheFirstAccess(_localAPI.Login, _localAPI.Password, Parametres.BaseUrl)
                : new CacheFirstAccess(Globals.CurrentUser.UserName, Globals.CurrentUser.Password, Parametres.BaseUrl);
            var Synchro = api.ObtenirElementsASynchroniser(Parametres.DateDerniereSynchro.Value);

            // When nothing changed since the last sync date, the user is told, and no upload or
            // retrieval happens.
            if (Synchro.Compte == 0)
            {
                MettreEnAttente(false, null);
                Outils.OuvrirMessageBox("Aucun élément à synchroniser");
                return;
            }

            accesDistant.EnvoyerSynchro(Synchro);
            MettreEnAttente(false, null);
            MessageBox.Show("Votre copie locale va être mise à jour", "Attention", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            // After the upload, the local copy is rebuilt from the server; if that fails, the
            // handler stops before asking to reconnect or navigating.
            if (!Recuperer()) 
                return;
            if (MessageBox.Show("Voulez-vous repasser en mode connecté ?", "Passage en mode connecté", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Reconnection(true);
            }

            // All open pages are dropped and the main window returns to the home page, whatever
            // the answer to the reconnect question.
            Globals.SupprimerToutesPages();
            Globals.FenetrePrincipale.NaviguerVersAccueil();
        }

        /// <summary>
        /// Logs in again with the current user name, taking the password from the disconnected-mode
        /// API when present. The third argument is true for a disconnected login, and a null result
        /// ends the application after a message.
        /// </summary>
        private void Reconnection(bool enModeConnecte)
        {
            string login = Globals.CurrentUser.UserName;
            string password;

            if (_localAPI != null)
            {
                password = _localAPI.Password;
            }
            else
            {
                password = Globals.CurrentUser.Password;
            }

            if (LoginControl.TenterConnection(login, password, !enModeConnecte) == null)
            {
                MessageBox.Show("Erreur de reconnection, l'application va se terminer.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }

            Globals.FenetrePrincipale.RafraichirTitresEtRepartirAccueil();
        }

        private void btnRecupérationDistante(object sender, RoutedEventArgs e)
        {
            RecupererDonneesDuServeur();
        }

        private void BtnSupprimerSynchroLocale_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears the sync date, reconnects in connected mode when disconnected, saves, then
            // refreshes the label and reruns the connectivity test.
            Parametres.DateDerniereSynchro = null;
            if (ModeDeconnecte)
            {
                Reconnection(true);
            }
            Parametres.Sauver();
            InitialiserTexte();
        }

        /// <summary>
        /// Opens the 32-bit LocalDB installer address with the system's default handler; the 64-bit
        /// button below does the same for the 64-bit package.
        /// </summary>
        private void BtnTelechargerLocalDB_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://install.downloads.example/SqlLocalDB-2014-32.msi");
        }

        private void BtnTelechargerLocalDB64_OnClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://install.downloads.example/SqlLocalDB-2014-64.msi");
        }
    }
}
