/*
 * Connectivity panel that checks, on a background thread, whether the internet and the
 * application's REST services can be reached. The constructor starts Tester, which calls
 * TesterConnexion for each target; TesterConnexion updates an icon and a tooltip through
 * Dispatcher.Invoke. The retry button shows when either check fails. EstPasEnTest is false while a
 * run is in progress. The services check retries once with the static Parametres.RemoveHTTPS flag
 * set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FontAwesome.WPF;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Annotations;
using MercuDyn4.Classes.API;

namespace MercuDyn4.Classes.UI
{
    /// <summary>
    /// Interaction logic for VELTAVIKConnectivite.xaml
    /// </summary>
    public partial class VELTAVIKConnectivite : UserControl, INotifyPropertyChanged
    {
        public VELTAVIKConnectivite()
        {
            // DataContext is set to the control itself so the XAML bindings find EstPasEnTest,
            // ConnecteInternet and ConnecteServices.
            DataContext = this;
            InitializeComponent();
            // A local base URL is marked by a light blue background on the services label.
            if (Parametres.BaseUrl.Contains("localhost") ||
                Parametres.BaseUrl.Contains("127.0.0.1"))
            {
                txtAccesDonnees.Background = Brushes.LightBlue;
            }

            // The checks run on a new foreground thread so the network calls do not block
            // construction.
            var threadConnectivite = new Thread(Tester);
            threadConnectivite.Start();
        }

        private void Tester()
        {
            // RemoveHTTPS is reset so each run tries the services with the flag cleared first.
            EstPasEnTest = false;
            Parametres.RemoveHTTPS = false;
            ConnecteInternet = TesterConnexion("http://www.google.com", IAInternet, txtGoogle);
            ConnecteServices = TesterConnexion("/famille/toutes", IAServices, txtAccesDonnees);
            // btnRetry belongs to the UI thread, so its visibility is set through its dispatcher.
            btnRetry.Dispatcher.Invoke(
                () => btnRetry.Visibility = ConnecteInternet && ConnecteServices
                    ? Visibility.Hidden
                    : Visibility.Visible);
            EstPasEnTest = true;
        }

        private bool _estPasEnTest = true;

        public bool EstPasEnTest
        {
            get => _estPasEnTest;
            set
            {
                if (value == _estPasEnTest) return;
                _estPasEnTest = value;
                OnPropertyChanged();
            }
        }


        private bool _connecteInternet;

        public bool ConnecteInternet
        {
            get => _connecteInternet;
            set
            {
                if (value == _connecteInternet) return;
                _connecteInternet = value;
                OnPropertyChanged();
            }
        }

        private bool _connecteServices;

        public bool ConnecteServices
        {
            get => _connecteServices;
            set
            {
                if (value == _connecteServices) return;
                _connecteServices = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// url selects the mode: a URL containing "/famille/toutes" means the services check, and
        /// anything else is opened directly. control shows a grey spinner while the check runs,
        /// then a green check or an orange-red exclamation icon.
        /// </summary>
        public static bool TesterConnexion(string url, ImageAwesome control, TextBlock txt)
        {
            var result = false;
            var API = url.Contains("/famille/toutes");
            var myUrl = url;
            // For example, "/famille/toutes" becomes BaseUrl + "/famille/toutes". This value is
            // used only for the success tooltip; the actual call goes through RestAccess.
            if (API) myUrl = Parametres.BaseUrl + url;
            control.Dispatcher.Invoke(() =>
            {
                control.Foreground = Brushes.Gray;
                control.Icon = FontAwesomeIcon.Spinner;
                control.Spin = true;
            });
            try
            {
                // Success means ObtenirFamilles returned, or the stream opened, without throwing;
                // nothing that comes back is read.
                if (API)
                    new RestAccess(null, null, Parametres.BaseUrl).ObtenirFamilles();
                else
                    using (var client = new WebClient())
                    using (client.OpenRead(url))
                    {
                    }

                result = true;
            }
            catch (Exception ex)
            {
                // On failure the tooltip holds the URL, the exception message and any inner
                // exception message, one per line.
                txt.Dispatcher.Invoke(() =>
                {
                    var message = url + Environment.NewLine + ex.Message;
                    if (ex.InnerException != null)
                        message = message + Environment.NewLine + ex.InnerException.Message;
                    txt.ToolTip = message;
                });
            }
            finally
            {
                control.Dispatcher.Invoke(() =>
                {
                    control.Spin = false;
                    control.Foreground = result ? Brushes.Green : Brushes.OrangeRed;
                    control.Icon = result ? FontAwesomeIcon.CheckCircle : FontAwesomeIcon.ExclamationCircle;
                });
                // On success the tooltip is replaced by the full URL that was checked.
                if (result)
                    txt.Dispatcher.Invoke(() => txt.ToolTip = myUrl);
            }

            //Tester l'URL avec HTTPS


            if (!result && !Parametres.RemoveHTTPS & API)
            {
                //Tester sans HTTPS
                Parametres.RemoveHTTPS = true;
                // A failed services check with RemoveHTTPS false sets the flag and runs once more.
                // The second call sees the flag set, so there is never a third attempt, and the
                // flag stays true after the call.
                return TesterConnexion(url, control, txt);
            }

            return result;
        }

        /// <summary>
        /// This overload gives a plain reachability answer with no UI; the bare catch turns any
        /// failure into false.
        /// </summary>
        public static bool TesterConnexion(string url)
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead(url))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void UIElement_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The base configuration file opens in Notepad, and the retry button is shown so the
            // edited settings can be tested.
            Process.Start("notepad.exe", Globals.CheminConfigurationBase);
            btnRetry.Visibility = Visibility.Visible;
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // The appSettings section is refreshed so its next read comes from the file on disk.
            // The retry then runs Tester on the UI thread under the wait cursor, so each
            // Dispatcher.Invoke runs inline.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
            using (new WaitCursor())
            {
                Tester();
            }
        }
    }
}
