/*
 * Provides the content of a message-box style dialog with a text, a title, a dialog type and a
 * chosen set of buttons. The constructor stores these values and sets a title default. It then
 * hides the buttons that are not in the set and presets Resultat to the outcome for a dialog that
 * closes without a click. Each click handler records its own result and closes the DialogSession
 * with that same value. ActionApresFermeture is only stored here, for a caller to invoke.
 */
using MaterialDesignThemes.Wpf;
using MercuDyn4.Classes;
using MercuDyn4.Classes.UI;
using System;
using System.Windows;

namespace MercuDyn4.Controles
{
    /// <summary>
    /// Logique d'interaction pour MercuMessageBox.xaml
    /// </summary>
    public partial class MercuMessageBox : MercudynUserControl
    {
        private string _texte;
        public string Texte
        {
            get => _texte;
            set
            {
                var pndp = nameof(Texte);
                // An equal value returns early, so bindings get no change notification when
                // nothing changed.
                if(value == _texte) { return; }
                _texte = value;
                OnPropertyChanged(pndp);
            }
        }

        private EnumTypeDialog _typeDialog;
        public EnumTypeDialog TypeDialog
        {
            get => _typeDialog;
            set
            {
                var pndp = nameof(TypeDialog);
                if (value == _typeDialog) { return; }
                _typeDialog = value;
                OnPropertyChanged(pndp);
            }
        }
        public MessageBoxButton Boutons { get; set; }

        public MessageBoxResult Resultat { get; private set; }

        public Action<MessageBoxResult> ActionApresFermeture { get; private set; }

        public MercuMessageBox(string texte, string titre, MessageBoxButton boutons, EnumTypeDialog typeDialog, Action<MessageBoxResult> apresFermeture)
        {
            // The backing field is set directly, so no PropertyChanged is raised for Texte during
            // construction.
            _texte = texte;
            // A null, empty or whitespace-only title falls back to "Message".
            Titre = string.IsNullOrWhiteSpace(titre) ? "Message" : titre;
            Boutons = boutons;
            TypeDialog = typeDialog;
            ActionApresFermeture = apresFermeture;
            InitializeComponent();


            // Each case presets Resultat and collapses the buttons outside the set; for example,
            // YesNo starts at No and leaves only Oui and Non visible.
            switch (boutons)
            {
                case MessageBoxButton.YesNo:
                    Resultat = MessageBoxResult.No;
                    BtnOk.Visibility = BtnAnnuler.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.YesNoCancel:
                    Resultat = MessageBoxResult.Cancel;
                    BtnOk.Visibility = Visibility.Collapsed;
                    BtnAnnuler.Margin = new Thickness(16, 0, 0, 0);
                    break;

                case MessageBoxButton.OKCancel:
                    Resultat = MessageBoxResult.Cancel;
                    BtnOui.Visibility = BtnNon.Visibility = Visibility.Collapsed;
                    break;

                case MessageBoxButton.OK:
                    Resultat = MessageBoxResult.OK;
                    BtnOui.Visibility = BtnNon.Visibility = BtnAnnuler.Visibility = Visibility.Collapsed;
                    break;
                default:
                    // Any other MessageBoxButton value stops construction, so the dialog is never
                    // built with an unhandled button set.
                    throw new NotImplementedException($"Boutons {boutons} non implémentés");
            }
        }

        private void ClickSurOui(object sender, RoutedEventArgs e)
        {
            Resultat = MessageBoxResult.Yes;
            // Resultat is updated even when the session has already ended. Close is called only
            // while the session is still open, so a second click or a late click does not close it
            // twice.
            if(!DialogSession.IsEnded)
            {
                DialogSession.Close(MessageBoxResult.Yes);
            }
        }

        private void ClickSurNon(object sender, RoutedEventArgs e)
        {
            Resultat = MessageBoxResult.No;
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(MessageBoxResult.No);
            }

        }

        private void ClickSurOk(object sender, RoutedEventArgs e)
        {
            Resultat = MessageBoxResult.OK;
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(MessageBoxResult.OK);
            }
        }

        private void ClickSurAnnuler(object sender, RoutedEventArgs e)
        {
            Resultat = MessageBoxResult.Cancel;
            if (!DialogSession.IsEnded)
            {
                DialogSession.Close(MessageBoxResult.Cancel);
            }
        }
    }
}
