/*
 * DevExpress WinUI dialog window that gives the same title notification and recursive validation
 * check as MercudynUserControl. It also turns the decimal keys into the current culture's decimal
 * separator inline, without calling a shared helper.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.WindowsUI;
using MercuDyn4.Annotations;

namespace MercuDyn4.Classes.UI
{
    public class MercudynWinUIDialog : WinUIDialogWindow, INotifyPropertyChanged
    {
        public MercudynWinUIDialog()
        {
        }
        
        private string _titre = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool EstValide()
        {
            return IsValid(this);
        }

        /// <summary>
        /// A logical tree is valid only if no node has Validation.HasError set; the search stops at
        /// the first error.
        /// </summary>
        private bool IsValid(DependencyObject obj)
        {
            return !Validation.GetHasError(obj) &&
                   LogicalTreeHelper.GetChildren(obj)
                       .OfType<DependencyObject>()
                       .All(IsValid);
        }
        
        public string Titre
        {
            get => _titre;
            set
            {
                if (value == _titre) return;
                _titre = value;
                OnPropertyChanged();
            }
        }

        protected void ConvertirPointSurPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Numpad decimal and comma keys are swallowed and replaced by a TextInput event that
            // carries the culture separator, so with fr-FR a numpad "." types ",". The event is
            // raised on the focused element, not on the sender. If the separator is empty, the key
            // is only swallowed.
            if (e.Key == Key.Decimal || e.Key == Key.OemComma)
            {
                e.Handled = true;
                if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.Length > 0)
                    Keyboard.FocusedElement.RaiseEvent(new TextCompositionEventArgs(InputManager.Current.PrimaryKeyboardDevice,

                        new TextComposition(InputManager.Current, Keyboard.FocusedElement, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                    { RoutedEvent = TextCompositionManager.TextInputEvent });
            }
        }
    }
}
