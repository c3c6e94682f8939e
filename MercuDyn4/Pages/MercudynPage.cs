using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using DevExpress.Xpf.Core;
using MercuDyn4.Annotations;
using MercuDyn4.Classes;

namespace MercuDyn4.Pages
{
    /// <summary>
    /// Base of every page shown in the main window. A page is the Content of the window's
    /// ContentControl, so it is a UserControl (a WPF Page only accepts a Window or a Frame as
    /// parent). Pages are kept in Globals.PagesEnMemoire and reused, so a page is told when it is
    /// shown again (ApresNavigationSur) and when the window closes (PreparerFermeture).
    /// </summary>
    public class MercudynPage : UserControl, IMercudynPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Name of the x:Name="LdAttente" loading decorator that pages place around their content.
        /// </summary>
        private const string NomDecorateurAttente = "LdAttente";

        private bool _enAttente;
        private string _texteAttente;

        /// <summary>
        /// Public, as XAML requires of a root element that carries an x:Name.
        /// </summary>
        public MercudynPage()
        {
        }

        /// <summary>
        /// The navigation button's name is kept in Tag: the main window checks the button whose
        /// name equals the Tag of the page on display.
        /// </summary>
        protected MercudynPage(string buttonName)
        {
            Tag = buttonName;
        }

        #region Options de l'utilisateur

        /// <summary>
        /// The user has the Hodis option; false when no user is signed in.
        /// </summary>
        public bool AOptionHodis => Globals.CurrentUser?.UtilisateurMercudyn?.AHodis == true;

        /// <summary>
        /// The user has the order validation option; false when no user is signed in.
        /// </summary>
        public bool AOptionValidationCmd => Globals.CurrentUser?.UtilisateurMercudyn?.AOPtionValidationCmd == true;

        public bool ModeDeconnecte => Globals.ModeDeconnecte;

        #endregion

        #region IMercudynPage

        /// <summary>
        /// Set when something changed elsewhere while the page was kept in memory; the page reloads
        /// on its next display.
        /// </summary>
        public bool DoitEtreMiseAjour { get; set; }

        /// <summary>
        /// Called when the window closes or leaves the page; nothing to do by default.
        /// </summary>
        public virtual void PreparerFermeture()
        {
        }

        /// <summary>
        /// Called each time the page is put back on display; nothing to do by default.
        /// </summary>
        public virtual void ApresNavigationSur()
        {
        }

        public virtual void Dispose()
        {
        }

        #endregion

        #region Attente

        public bool EnAttente
        {
            get => _enAttente;
            set
            {
                if (value == _enAttente) return;
                _enAttente = value;
                OnPropertyChanged();
            }
        }

        public string TexteAttente
        {
            get => _texteAttente;
            set
            {
                if (value == _texteAttente) return;
                _texteAttente = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Puts the page in or out of its waiting state during a long operation.
        /// </summary>
        /// <param name="enAttente">True to enter the waiting state, false to leave it.</param>
        /// <param name="texte">The text to show; null or empty keeps the current text.</param>
        protected void MettreEnAttente(bool enAttente, string texte = null)
        {
            if (!string.IsNullOrEmpty(texte))
                TexteAttente = texte;

            EnAttente = enAttente;
        }

        /// <summary>
        /// To call after InitializeComponent: the page's "LdAttente" loading decorator, when it has
        /// one, shows its splash screen while the page is waiting (EnAttente), whatever the page's
        /// DataContext.
        /// </summary>
        protected void InitialisationPostComponent()
        {
            if (FindName(NomDecorateurAttente) is LoadingDecorator decorateur)
                decorateur.SetBinding(LoadingDecorator.IsSplashScreenShownProperty,
                    new Binding(nameof(EnAttente)) { Source = this });
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
