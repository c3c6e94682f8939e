/*
 * Runs the login dialog. The constructor prefills the login from the -U/-P command-line arguments
 * or from the last saved login, restores an encrypted saved password and shows how many local
 * items wait for synchronisation. Both connect buttons and Enter go through EtablirConnexion,
 * which calls TenterConnection to put either a local offline API or a cached online API in
 * Globals.Api, then registers the user through App.ChangerUser. The dialog closes only when no
 * error text was set, with FermetureLogin attached to Closed just before. The remember-password
 * checkbox binds to MotDePasseEnregistre, which encrypts and saves the current user's password.
 */
using System;
using System.Deployment.Application;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxneRo.Infrastructure;
using MercuDyn4.Classes;
using MercuDyn4.Classes.API;
using MercuDyn4.Classes.UI;
using MercuDynDonnees.Vues.Utilisateur;

namespace MercuDyn4.Controles.Utilisateurs
{
    public partial class LoginControl : MercudynWinUIDialog
    {
        private string _texteErreur;

        public string TexteErreur
        {
            get
            {
                return _texteErreur;
            }
            set
            {
                if (value == _texteErreur)
                    return;
                _texteErreur = value;
                OnPropertyChanged();
            }
        }

        private string _loginSaisi;

        public string LoginSaisi
        {
            get
            {
                return _loginSaisi;
            }
            set
            {
                if (value == _loginSaisi)
                    return;
                _loginSaisi = value;
                OnPropertyChanged();
            }
        }

        public string TexteSynchro
        {
            // With no stored sync date, the null-conditional yields null and the text is just the
            // prefix; otherwise the date is appended as dd/MM/yyyy HH:mm.
            get { return "Derniere mise à jour par le serveur " + Parametres.DateDerniereSynchro?.ToString("dd/MM/yyyy HH:mm"); }
        }

        public bool SynchroPossible { get { return Parametres.AUneSynchroValide; } }
        
        public bool LoginPasswordEnArgument { get; set; }
        private EventHandler FermetureLogin { get; set; }
        private readonly LocalPasswordReversible _lpr = new LocalPasswordReversible();
        private bool _peutConnecter = true;
        public LoginControl(EventHandler fermetureLogin)
        {
            InitializeComponent();
            VeltavikDebug.Visibility = Visibility.Hidden;
            FermetureLogin = fermetureLogin;
            string texteVersion = Outils.ChaineVersion(true);
            ImgLogo.ToolTip = texteVersion;
            LoginPasswordEnArgument = false;
            // -P is read only when -U is present; LoginPasswordEnArgument then keeps the saved
            // password from overwriting the one passed in.
            if (Globals.Arguments.ContainsKey("-U"))
            {
                LoginSaisi = Globals.Arguments["-U"];
                if (Globals.Arguments.ContainsKey("-P"))
                {
                    TxtPassword.Password =Globals.Arguments["-P"];
                    LoginPasswordEnArgument = true;
                }
            }
            else
            {
                LoginSaisi = Parametres.DernierLogin;
            }
            // The offline connect button is offered only once a synchronisation date exists.
            BtnConnexionDeconnecté.Visibility = Parametres.DateDerniereSynchro != null ? Visibility.Visible : Visibility.Collapsed;
            // Focus goes to the first thing still missing: the login, then the password unless one
            // is saved, else the connect button.
            if (String.IsNullOrEmpty(LoginSaisi))
                txtLogin.Focus();
            else if (!MotDePasseEnregistre)
                TxtPassword.Focus();
            else
                BtnConnexion.Focus();
            if (Parametres.AUneSynchroValide)
            {
                int elements = LocalAPI.ObtenirCompteElementsASynchroniser(Parametres.DateDerniereSynchro.Value);
                // A count of -1 clears the stored sync date and refreshes SynchroPossible so
                // offline-related bindings update.
                if (elements == -1)
                {
                    Parametres.DateDerniereSynchro = null;
                    Parametres.Sauver();
                    OnPropertyChanged("SynchroPossible");
                }
                // For 1 this reads "1 élément", for 3 "3 éléments"; 0 and -1 also take the
                // singular.
                LblElementsSync.Content = $"{elements} élément{(elements > 1 ? "s" : "")} à synchroniser";
            }
            // The saved password is restored only when a last login exists too and no password
            // came from the arguments.
            if (!string.IsNullOrEmpty(Parametres.MotDePasseEnregistre) && !String.IsNullOrEmpty(Parametres.DernierLogin) && !LoginPasswordEnArgument)
                TxtPassword.Password = _lpr.DecryptString(Parametres.MotDePasseEnregistre);

            if (!String.IsNullOrEmpty(TxtPassword.Password))
            {   // délai pour sélectionner le mot de passe
                // The worker thread sleeps in SelectPassword, then queues SelectAll back on the UI
                // thread.
                Thread t = new Thread(SelectPassword);
                t.Start();
            }
            OnPropertyChanged(nameof(MotDePasseRempli));
        }

        public bool MotDePasseRempli
        {
            get
            {
                return !String.IsNullOrWhiteSpace(TxtPassword.Password);
            }
        }

        public bool MotDePasseEnregistre
        {
            get
            {
                return !String.IsNullOrEmpty(Parametres.MotDePasseEnregistre);
            }
            set
            {
                // The property reflects whether Parametres holds a non-empty saved password, so
                // setting the same state saves nothing.
                if (value == !String.IsNullOrEmpty(Parametres.MotDePasseEnregistre))
                    return;
                SauverMotDePasse(value);
                OnPropertyChanged();
            }
        }

        private void SauverMotDePasse(bool estCoche)
        {
            // Checking encrypts Globals.CurrentUser.Password, so it needs a user already set;
            // unchecking stores an empty string.
            Parametres.MotDePasseEnregistre = estCoche ? _lpr.EncryptToString(Globals.CurrentUser.Password) : String.Empty;
            Parametres.Sauver();
        }

        public bool PeutConnecter
        {
            get
            {
                return _peutConnecter;
            }
            set
            {
                if (value == _peutConnecter)
                    return;
                _peutConnecter = value;
                OnPropertyChanged();
            }
        }

        private void btnConnexion_Click(object sender, RoutedEventArgs e)
        {
            // Disables connecting while the attempt runs; EtablirConnexion sets it back to true
            // whatever the outcome.
            PeutConnecter = false;
            string p = TxtPassword.Password;
            EtablirConnexion(LoginSaisi, p, false);
        }

        private void EtablirConnexion(string login, string password, bool modeDeconnecte = false)
        {
            VueIdentityUtilisateurMercu tentativeUser = null;
            TexteErreur = String.Empty;
            // Running an empty action at Background priority lets higher-priority work, such as
            // showing the cleared error text, run before the blocking connection.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
            
            using (new WaitCursor())
            {
                try
                {
                    // Both login and password are trimmed before use.
                    tentativeUser = TenterConnection(login.Trim(), password.Trim(), modeDeconnecte);
                }
                catch (SecurityException appexc)
                {
                    TexteErreur = appexc.Message;
                }
                catch (Exception appexc)
                {
                    string texteErreur = Globals.FullDebug ? Outils.TexteException(appexc) : $"Erreur inattendue lors de votre connexion ({appexc.Message})";
                    TexteErreur = WebUtility.HtmlDecode(texteErreur);
                    Globals.Logger.LogError("Erreur inattendue Login - " + appexc.GetType().Name, null, appexc);
                }
                // After a successful connection with saving enabled, the checkbox decides again:
                // unchecked clears the stored password, checked re-encrypts the new user's
                // password.
                if (tentativeUser != null && MotDePasseEnregistre)
                    SauverMotDePasse(chkPassword.IsChecked.Value);

            }
            // Removing before adding keeps FermetureLogin attached once, even after several failed
            // attempts.
            Closed -= FermetureLogin;
            Closed += FermetureLogin;

            PeutConnecter = true;
            // On error the dialog stays open with the message shown.
            if (String.IsNullOrEmpty(TexteErreur))
                Close();

        }
        internal static VueIdentityUtilisateurMercu TenterConnection(string login, string password, bool modeDeconnecte)
        {
            Globals.ModeDeconnecte = modeDeconnecte;
            // Offline mode uses LocalAPI with the credentials; online mode uses CacheFirstAccess
            // against Parametres.BaseUrl.
            Globals.Api = modeDeconnecte ? (MercuDynDonnees.Interfaces.IMercudynAPI) new LocalAPI(login, password) : new CacheFirstAccess(login, password, Parametres.BaseUrl);
            // Builds the client tag sent with the connection, e.g. a non-ClickOnce install over
            // http sends "WPF MSI HTTP"; the http check ignores case.
            string typesoft = "WPF";
            if (!App.EstClickOnce) typesoft += " MSI";
            if (Parametres.BaseUrl.StartsWith("http:", true, null)) typesoft += " HTTP";

            VueIdentityUtilisateurMercu tentativeUser = Globals.Api.ConnexionApplication(typesoft);
            if (tentativeUser != null)
            {
                // When the API returns no user name, the typed login is used instead.
                if (String.IsNullOrEmpty(tentativeUser.UserName))
                    tentativeUser.UserName = login;
                TerminerConnexionApplication(tentativeUser, password);
            }
            return tentativeUser;
        }

        private static void TerminerConnexionApplication(VueIdentityUtilisateurMercu urm, string password)
        {
            // The user is built from the view and its UtilisateurMercudyn, given the password,
            // then handed to App.ChangerUser.
            UtilisateurIdentiteMercudyn utilisateurConnexion = new UtilisateurIdentiteMercudyn(urm, urm.UtilisateurMercudyn);
            utilisateurConnexion.SetPassword(password);
            App.ChangerUser(utilisateurConnexion);
        }

        private void TxtLogin_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
                TxtPassword.Focus();  
        }

        private void TxtPassword_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Enter connects online here without changing PeutConnecter; MotDePasseRempli is
            // refreshed on every key because PasswordBox.Password raises no change notification
            // for bindings.
            if (e.Key == Key.Enter || e.Key == Key.Return)
                EtablirConnexion(LoginSaisi, TxtPassword.Password);
            OnPropertyChanged(nameof(MotDePasseRempli));
        }

        private void ButtonAnnuler_Click(object sender, RoutedEventArgs e)
        {
            // Detaching first stops cancelling from running the handler meant for a completed
            // login.
            if (FermetureLogin != null)
                Closed -= FermetureLogin;
            App.CleanShutDown();
        }

        private void btnConnexionDeco_Click(object sender, RoutedEventArgs e)
        {
            EtablirConnexion(LoginSaisi, TxtPassword.Password, true);
            // The typed login is copied onto the current user only when its Id is not -1.
            if (Globals.CurrentUser.Id != -1) Globals.CurrentUser.UserName = LoginSaisi;
        }

        private void AffichageDebug(object sender, ExecutedRoutedEventArgs e)
        {
            // Toggles the debug panel between Hidden and Visible.
            VeltavikDebug.Visibility = VeltavikDebug.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        private void TxtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(TxtPassword.Password))
            {   // délai pour sélectionner le mot de passe
                Thread t = new Thread(SelectPassword);
                t.Start();
            }
        }

        private delegate void SimpleDelegate();
        private void SelectPassword()
        {
            Thread.Sleep(10);
            // BeginInvoke is needed because this runs on a worker thread and the PasswordBox
            // belongs to the UI thread.
            TxtPassword.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (SimpleDelegate)(() =>
            {
                TxtPassword.SelectAll();
            }));
        }

        private void MercudynUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the same restore and selection once the control is loaded.
            if (!string.IsNullOrEmpty(Parametres.MotDePasseEnregistre) && !String.IsNullOrEmpty(Parametres.DernierLogin) && !LoginPasswordEnArgument)
                TxtPassword.Password = _lpr.DecryptString(Parametres.MotDePasseEnregistre);

            if (!String.IsNullOrEmpty(TxtPassword.Password))
            {   // délai pour sélectionner le mot de passe
                Thread t = new Thread(SelectPassword);
                t.Start();
            }

            OnPropertyChanged(nameof(MotDePasseRempli));
        }

        private void AffichageDepannage(object sender, ExecutedRoutedEventArgs e)
        {
            Depannage.Visibility = Depannage.Visibility == Visibility.Hidden ? Visibility.Visible : Visibility.Hidden;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click starts the remote help tool.
            if (e.ClickCount == 2)
                VELTAVIKDebug.StartTeamViewer();
        }
    }
}
