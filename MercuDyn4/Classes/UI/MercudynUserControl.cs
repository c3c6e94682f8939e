/*
 * Base user control for dialog content. It keeps a title that raises change notification and holds
 * the MaterialDesign dialog session it is given when the dialog opens. It can check every
 * validation error in its logical tree and offers input handlers for numeric text boxes.
 * SurOuverture has to run before DialogSession is read, and Dispose only clears that session.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxneRo;
using MaterialDesignThemes.Wpf;
using MercuDyn4.Annotations;

namespace MercuDyn4.Classes.UI
{
    public class MercudynUserControl : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// This is worked out once, when the control is built, and is false whenever no current
        /// user is set.
        /// </summary>
        public bool AOptionTiers { get; } = Globals.CurrentUser != null && Globals.CurrentUser.UtilisateurMercudyn.AHodis;

        public MercudynUserControl()
        {
        }

        private string _titre = string.Empty;

        /// <summary>
        /// Hook this to the dialog's opened event, because DialogSession stays null until it runs.
        /// </summary>
        public virtual void SurOuverture(object sender, DialogOpenedEventArgs eventargs)
        {
            DialogSession = eventargs.Session;
        }

        public DialogSession DialogSession { get; set; }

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
        /// The check is recursive and stops at the first error found on obj or any logical
        /// descendant; children that are not DependencyObjects are skipped.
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
                // Returning early on an unchanged value stops bindings from being notified for
                // nothing.
                if (value == _titre) return;
                _titre = value;
                OnPropertyChanged();
            }
        }

        protected void ConvertirPointSurPreviewKeyDown(object sender, KeyEventArgs e)
        {
            Outils.ConvertirPointSurPreviewKeyDown(e, sender);
        }

        protected void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Typed text that EstNonNumerique flags is rejected; an accepted comma or dot is still
            // rejected when Outils.ContientDejaVirgule returns true for the sender.
            e.Handled = IxneRo.Extensions.EstNonNumerique(e.Text, true);
            if (!e.Handled)
                if (e.Text == "," || e.Text == ".")
                    e.Handled = Outils.ContientDejaVirgule(sender);
        }

        public void Dispose()
        {
            DialogSession = null;
        }
    }
}
