/*
 * Base for the application's MahApps Metro windows. It builds a window title from global settings,
 * exposes a waiting flag and waiting text with change notification for bindings, and checks
 * validation errors across the logical tree. Derived windows pass an owner to the constructor,
 * then call InitialisationPostComponent to copy size and state from that owner or from saved
 * parameters. MettreEnAttente is the intended way to toggle the waiting state.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DevExpress.Xpf.Editors;
using MahApps.Metro.Controls;
using MercuDyn4.Annotations;

namespace MercuDyn4.Classes.UI
{
    public abstract class MercuDynDxWindow : MetroWindow, INotifyPropertyChanged
    {
        #region CTOR
        /// <summary>
        /// The owner stored here is what InitialisationPostComponent later reads to size the
        /// window, so it must be supplied before that call.
        /// </summary>
        protected MercuDynDxWindow(Window ownerWindow)
        {
            Owner = ownerWindow;
        }
        #endregion

        #region Propriétés

        #region Titre
        public string Titre
        {
            get
            {
                // The version string is kept only when global settings exist; otherwise the whole
                // title is replaced by the fixed name.
                string titre = Outils.ChaineVersion(false);
                if (Globals.ParametrageGlobal != null)
                    titre = Globals.ParametrageGlobal.TitreApplication + titre;
                else
                    titre = "Mercudyn 4";
                // The establishment name is added only when the current user has more than one
                // establishment, since a single one needs no distinction.
                if (Globals.EtablissementChoisi != null &&
                    Globals.CurrentUser != null &&
                    Globals.CurrentUser.UtilisateurMercudyn != null &&
                    Globals.CurrentUser.UtilisateurMercudyn.Etablissements.Count > 1)
                    titre += " - " + Globals.EtablissementChoisi.RaisonSociale;

                if (Globals.ModeDeconnecte)
                    titre += " (Déconnecté)";
                // This suffix is appended last in every case, after the disconnected marker.
                titre += Outils.ObtenirMercurialeParPassword();
                return titre;
            }
        } 
        #endregion

        #region ModeDeconnecté
        public bool ModeDeconnecte => Globals.ModeDeconnecte;
        #endregion

        #region EnAttente
        private bool _enAttente;
        public bool EnAttente
        {
            get { return _enAttente; }
            set
            {
                // Notification fires only on an actual change, so setting the same value twice
                // raises nothing.
                if (_enAttente != value)
                {
                    _enAttente = value;
                    OnPropertyChanged();
                }
            }
        }
        #endregion

        #region TexteAttente 
        private string _texteAttente;
        public string TexteAttente
        {
            get { return _texteAttente; }
            set
            {
                if (_texteAttente != value)
                {
                    _texteAttente = value;
                    OnPropertyChanged();
                }
            }
        } 
        #endregion

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the event to a local means a subscriber removed between the null check and
            // the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Méthodes
        protected void InitialisationPostComponent()
        {
            if (Owner != null)
            {
                this.Width = Owner.Width;
                this.Height = Owner.Height;
                this.WindowState = Owner.WindowState;
            }
            else
            {


                //Position de la fenêtre
                if (Parametres.Largeur <= SystemParameters.PrimaryScreenWidth)
                    this.Width = Parametres.Largeur;
                // A saved size larger than the primary screen is ignored. For example, a height of
                // 1200 on a 1080-pixel screen keeps the window's existing height.
                if (Parametres.Hauteur <= SystemParameters.PrimaryScreenHeight)
                    this.Height = Parametres.Hauteur;

                //Etat de la fenêtre
                if (Parametres.EstMaximise)
                    WindowState = WindowState.Maximized;
            }

            // A class handler applies to every TextEdit in the application, not only those in this
            // window.
            EventManager.RegisterClassHandler(typeof(TextEdit), GotFocusEvent, new RoutedEventHandler((s, e) =>
            {
                var textbox = (TextEdit)s;
                // Queuing SelectAll on the dispatcher runs it after the current focus handling has
                // finished, rather than inside it.
                textbox.Dispatcher.BeginInvoke(new SimpleDelegate(textbox.SelectAll));
            }));
        }

        protected bool EstValide()
        {
            return IsValid(this);
        }


        private delegate void SimpleDelegate();

        /// <summary>
        /// Walks the logical tree depth first and stops at the first element that reports a
        /// validation error, because both &amp;&amp; and All short-circuit.
        /// </summary>
        private bool IsValid(DependencyObject obj)
        {
            return !Validation.GetHasError(obj) &&
                   LogicalTreeHelper.GetChildren(obj)
                                    .OfType<DependencyObject>()
                                    .All(IsValid);
        }

        /// <summary>
        /// Permet de mettre en attente l'application pendant un traitement long.
        /// </summary>
        /// <param name="enAttente">Booléen indiquant si on entre ou on sort d'attente</param>
        /// <param name="texte">L'éventuel texte à afficher, null n'affectera pas le texte présent.</param>
        protected void MettreEnAttente(bool enAttente, string texte = null)
        {
            //Robustesse: on ne redéfinit pas le texte s'il n'y en a pas.
            if (!string.IsNullOrEmpty(texte))
                TexteAttente = texte;

            // The text is set before the flag, so anything bound to EnAttente already sees the new
            // text when waiting becomes visible.
            EnAttente = enAttente;
        }

        #endregion
    }
}
